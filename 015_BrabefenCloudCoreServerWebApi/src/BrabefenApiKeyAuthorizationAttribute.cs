using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Core.Server.WebApi
{
	/// <summary>
	/// Indicates that a controller's HTTP protocol requests must be authorized.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
	public class BrabefenApiKeyAuthorizationAttribute : Attribute, Interfaces.IBrabefenFilterAttribute
	{
	    private List<string> _appNames;
	    private bool _acceptsAnyValidApiKey;

        /// <summary>
		/// Gets the names of the apps whose API keys may execute a controller's HTTP protocol request method.
		/// </summary>
		public IReadOnlyList<string> AppNames
		{
			get { return _appNames; }
		}

		public bool AcceptsAnyValidApiKey
		{
			get { return _acceptsAnyValidApiKey; }
		}

		public Type FilterType
		{
            get { return typeof(BrabefenApiKeyAuthorizationFilter); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BrabefenApiKeyAuthorizationAttribute"/> class.
		/// </summary>
		/// <param name="appNames">A collection of Apps with which
		/// the attribute is applied to the controller.</param>
		public BrabefenApiKeyAuthorizationAttribute(params string[] appNames)
		{
		    _appNames = new List<string>();
			foreach (string appId in appNames)
			{
				_appNames.Add(appId);
			}
		}

		public BrabefenApiKeyAuthorizationAttribute(bool acceptsAnyValidApiKey)
		{
			_appNames = new List<string>();
			_acceptsAnyValidApiKey = acceptsAnyValidApiKey;
		}
	}
}
