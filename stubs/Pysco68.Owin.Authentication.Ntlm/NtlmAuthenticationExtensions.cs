// Stands in for Pysco68.Owin.Authentication.Ntlm (not served by NuGet). NTLM sign-in of Windows users is a Windows host
// service; here, plainly, a request that comes without a signed-in user is taken as the Windows user the host runs as.
using System.Security.Principal;
using System.Threading;
using Owin;

namespace Pysco68.Owin.Authentication.Ntlm
{
    public static class NtlmAuthenticationExtensions
    {
        public static IAppBuilder UseNtlmAuthentication(this IAppBuilder app) => app.Use((context, next) =>
        {
            if (context.Request.User?.Identity?.IsAuthenticated != true)
                Thread.CurrentPrincipal = context.Request.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return next();
        });
    }
}
