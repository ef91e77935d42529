using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.WebApi
{
	/// <summary>
	/// Indicates that a controller's HTTP protocol requests must be authorized.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
	public class BrabefenAuthorizationAttribute : Attribute, Interfaces.IBrabefenFilterAttribute
	{
		private List<Guid> _roles;

		/// <summary>
		/// Gets the roles in which a user must be a part of to execute a controller's HTTP protocol request method.
		/// </summary>
		public IReadOnlyList<Guid> Roles
		{
			get { return _roles; }
		}

		public Type FilterType
		{
			get { return typeof(BrabefenAuthorizationFilter); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BrabefenAuthorizationAttribute"/> class.
		/// </summary>
		/// <param name="roleIds">A collection of roles 
		/// (represented as <see cref="Guid"/> IDs) with which
		/// the attribute is applied to the controller.</param>
		public BrabefenAuthorizationAttribute(params string[] roleIds)
		{
            this._roles = new List<Guid>();
			foreach (var role in roleIds)
			{
			    Guid g;
			    if (Guid.TryParse(role, out g))
				    _roles.Add(new Guid(role));
			}
		}
	}
}
