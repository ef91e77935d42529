using Owin;
using System;
namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenCacheOptions
    {
		private string _noCachePath;
		public readonly string DEFAULT_NOCACHE_PATH = "/api/";
		public BrabefenCacheOptions(IAppBuilder app)
        {
			NoCachePath = DEFAULT_NOCACHE_PATH;
        }
		/// <summary>
		/// Defines the path (string uri) that should not be cached
		/// </summary>
		public string NoCachePath {
			get {
				return _noCachePath;
			}
			set {
				_noCachePath = (value??string.Empty).ToLower();
			}
		}
    }
}
