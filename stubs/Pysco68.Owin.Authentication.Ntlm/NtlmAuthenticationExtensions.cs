// Stands in for Pysco68.Owin.Authentication.Ntlm (not served by NuGet). NTLM sign-in is a Windows host service; the
// middleware is passive (it only answers a challenge an action asks for), so the stand-in registers nothing.
using Owin;

namespace Pysco68.Owin.Authentication.Ntlm
{
    public static class NtlmAuthenticationExtensions
    {
        public static IAppBuilder UseNtlmAuthentication(this IAppBuilder app) => app;
    }
}
