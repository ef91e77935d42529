// Stands in for System.Security.Claims.ClaimsAuthenticationManager (System.IdentityModel of .NET Framework 4.5+), missing
// from Mono 6.8's System.IdentityModel: the base of a claims transformation, which by default hands the principal on unchanged.
namespace System.Security.Claims
{
    public class ClaimsAuthenticationManager
    {
        public virtual ClaimsPrincipal Authenticate(string resourceName, ClaimsPrincipal incomingPrincipal) => incomingPrincipal;
    }
}
