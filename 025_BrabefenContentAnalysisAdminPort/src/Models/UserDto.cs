/*
 * Carries the current user's profile to API clients as a data contract filled from two sources.
 * The user context supplies id, name and tenant. A lookup of the Windows account in the machine or
 * domain directory supplies given name, surname and email. The validation attributes bound field
 * lengths, but the mapping here does not check them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Admin.Portal.Models
{
    [DataContract]
    public class UserDto
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        [Required]
        [MaxLength(50)]
        public string UserName { get; set; }

        [DataMember]
        [Required]
        [MaxLength(100)]
        public string Email { get; set; }

        [DataMember]
        [Required]
        [MaxLength(30)]
        public string FirstName { get; set; }

        [DataMember]
        [Required]
        [MaxLength(50)]
        public string LastName { get; set; }

        [DataMember]
        [Required]
        [MaxLength(30)]
        public string BusinessPhone { get; set; }

        [DataMember]
        [Required]
        [MaxLength(50)]
        public string CompanyName { get; set; }

        [DataMember]
        [MaxLength(25)]
        public string Language { get; set; }

        [DataMember]
        public bool PrimaryInThisTenant { get; set; }

        [DataMember]
        public bool Active { get; set; }
        
        [DataMember]
        public string Tenant { get; set; }

        /// <summary>
        /// Copy user fields from <paramref name="factory"/>.  Currently, only the windows user is returned.  This is (arguably)
        /// where we'd include other providers.
        /// </summary>
        /// <param name="factory">ICoreServiceFactory instance</param>
        /// <returns>Mapped UserDto instance.</returns>
        internal static UserDto CopyFrom(ICoreServiceFactory factory)
        {
            var userCtx = factory.GetUserContextProvider();

            // SetUser runs first, then Id, UserName and Tenant are set from the context. UserName
            // therefore keeps the context's full form, such as HOST\account, not the bare account
            // id used for the lookup.
            var user = SetUser(userCtx.UserName);

            user.Id = userCtx.UserId;
            user.UserName = userCtx.UserName;
            user.Tenant = userCtx.CurrentTenant;

            return user;
        }

        private static UserDto SetUser(string windowsUserName)
        {
            var user = new UserDto();

            try
            {
                string userId = string.Empty;
                string domainOrHost = string.Empty;
                // A name like HOST\account splits into prefix HOST and account id account. A name
                // without a backslash leaves both empty, and the lookup runs with empty values;
                // any exception from that lands in the catch below.
                if (windowsUserName.IndexOf('\\') != -1)
                {                    
                    var values = windowsUserName.Split('\\');
                    domainOrHost = values[0];
                    userId = values[1];
                }
                // A prefix equal to this machine's name, compared case-insensitively, selects the
                // local account store. Any other prefix, including an empty one, is treated as a
                // domain name.
                var contextType = (domainOrHost.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ? ContextType.Machine : ContextType.Domain;
                var domainOrMachineName = (domainOrHost.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) ? Environment.MachineName : domainOrHost;
                using (var p = new PrincipalContext(contextType, domainOrMachineName))
                {
                    using (var u = UserPrincipal.FindByIdentity(p, userId))
                    {
                        // If no account matches, the profile fields stay null and only the context
                        // fields are filled in later.
                        if (u != null)
                        {
                            user.FirstName = u.GivenName;
                            user.LastName = u.Surname;
                            user.Email = u.EmailAddress;
                            // Language is set to "en" whenever the account is found, whatever the
                            // directory holds.
                            user.Language = "en";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and swallowed, and the partly filled DTO is returned,
                // so the caller still gets id, name and tenant.
                Logger.Instance.Error(ex);
            }
            
            return user;
        }
    }
}
