/*
 * Fixed copy of who is acting: tenant, user, session, roles, language, client id and tokens, taken
 * once from an IUserContextProvider. Holding the values as data-contract members lets them travel
 * inside messages such as ServiceResponseMessage. Later changes in the provider are not reflected
 * here.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.Models
{
	[DataContract]
	public class UserContext
	{
		public UserContext(IUserContextProvider provider)
		{
			// Both checks run before any value is copied, so a partly filled context is never
			// built from a provider.
			Guard.ArgumentNotNull(provider, "provider");

			if(!provider.ContextIsKnown())
				throw new ArgumentOutOfRangeException("UserContext cannot be created from a provider when the provider indicates that the current context is not known.  (ContextIsKnown()==false)");

			this.CurrentTenant = provider.CurrentTenant;
			this.SessionId = provider.SessionId;
			this.UserId = provider.UserId;
			this.UserName = provider.UserName;
            this.UserRoles = provider.UserRoles;
            this.Language = provider.Language;
            this.ClientId = provider.ClientId;
            this.RefreshToken = provider.RefreshToken;
			this.AccessToken = provider.AccessToken;
			this.AccessTokenExpiryUtc = provider.AccessTokenExpiryUtc;
		}

		/// <summary>
		/// Leaves every property at its default: null strings and list, Guid.Empty ids, and
		/// DateTime.MinValue for the expiry.
		/// </summary>
		public UserContext()
		{

		}

        [DataMember]
		public string CurrentTenant { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public Guid UserId { get; set; }

        [DataMember]
        public Guid SessionId { get; set; }

        [DataMember]
        public List<Guid> UserRoles { get; set; }

        [DataMember]
        public string Language { get; set; }

        [DataMember]
        public string RefreshToken { get; set; }

        [DataMember]
        public string ClientId { get; set; }

		[DataMember]
		public string AccessToken { get; set; }

		[DataMember]
		public DateTime AccessTokenExpiryUtc { get; set; }
    }
}
