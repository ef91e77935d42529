/*
 * A fixed in-memory user context. Every member is a plain settable value except Language, which is
 * always "en", and ContextIsKnown, which always returns true. Role checks test membership in the
 * role list passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Server.Utilities
{
	public class FauxUserContextProvider : IUserContextProvider
	{
		public FauxUserContextProvider(List<Guid> userRoles = null)
		{
			this.UserRoles = userRoles;
		}

		public string CorrelationId { get; set; }

		public string CurrentTenant { get; set; }

		public string Language
		{
			get { return "en"; }
		}

		public Guid SessionId { get; set; }

		public Guid UserId { get; set; }

		public string UserName { get; set; }

		public  List<Guid> UserRoles { get; set; }

		public bool ContextIsKnown()
		{
			return true;
		}

		public bool IsUserInRole(Guid roleId)
		{
			// With a null role list, every role check returns false.
			return UserRoles != null && UserRoles.Contains(roleId);
		}

		public string RefreshToken { get; set; }

		public string ClientId { get; set; }

		public string AccessToken { get; set; }

		public DateTime AccessTokenExpiryUtc { get; set; }
	}
}
