/*
 * Lists the security principals that hold access to one location on one platform. Principals are
 * added by Id but removed by Id and Name, all compared without case. A principal must therefore keep the
 * same Id and Name between the two calls to be found.
 */
namespace Brabefen.Cloud.Core.Server.Interfaces.Models
{
    using Brabefen.Cloud.Core.Interfaces.Constants;
    using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
    using Brabefen.Cloud.Platform.Schema;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public class PlatformSecurityDescriptor : IPlatformSecurityDescriptor
    {
        /// <summary>
        /// Serialized as SecurityPrincipals. The property below returns this list as it is, not a
        /// copy.
        /// </summary>
        [DataMember(Name = "SecurityPrincipals")]
        private List<IPlatformSecurityPrincipal> _principals = new List<IPlatformSecurityPrincipal>();
        
        [DataMember]
        public string LocationId { get; set; }

        [DataMember]
        public PlatformType Platform { get; set; }

        public IReadOnlyList<IPlatformSecurityPrincipal> SecurityPrincipals
        {
            get
            {
                return _principals;
            }
        }

        public void AddSecurityPrincipal(IPlatformSecurityPrincipal principal)
        {
            Guard.ArgumentNotNull(principal, "principal");
            var exisitingPrincipal = _principals.FirstOrDefault(r => r.Id.Equals(principal.Id, System.StringComparison.CurrentCultureIgnoreCase));
            if (exisitingPrincipal == null)
            {
                _principals.Add(principal);
            }
            else
            {
                // A duplicate Id throws rather than replaces, so each Id appears at most once.
                throw new System.ArgumentException("PlatformSecurityPrincipal already exists in collection");
            }
        }

        public void RemoveSecurityPrincipal(IPlatformSecurityPrincipal principal)
        {
            Guard.ArgumentNotNull(principal, "principal");

            // Matched by both Id and Name here. Only the stored principal with that Id and Name is
            // removed.
            var exisitingPrincipal = _principals.FirstOrDefault(r => r.Id.Equals(principal.Id, System.StringComparison.CurrentCultureIgnoreCase)
                && r.Name.Equals(principal.Name, System.StringComparison.CurrentCultureIgnoreCase));
            if (exisitingPrincipal != null)
            {
                _principals.Remove(exisitingPrincipal);
            }
            else
            {
                throw new System.ArgumentException("PlatformSecurityPrincipal does not exist in collection");
            }
        }
    }
}
