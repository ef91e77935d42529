/*
 * Holds the settings for the version middleware: the URL fragment it answers on and the file name
 * of the library whose version it reports. Both setters replace null with an empty string, and
 * VersionPath is stored in lower case to match the middleware's lower-cased URL test.
 */
using System;
using Owin;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenVersionOptions
    {
        public readonly string DEFAULT_VERSION_PATH = "/api/service-version";

        private string _versionPath;
        private string _library;

        public BrabefenVersionOptions(IAppBuilder app, string library)
        {
            VersionPath = DEFAULT_VERSION_PATH;
            Library = library;
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string VersionPath
        {
            get { return _versionPath; }
            // An empty path would match every URL, because any string contains the empty string.
            set { _versionPath = (value ?? String.Empty).ToLower(); }
        }

        public string Library
        {
            get { return _library; }
            set { _library = value ?? String.Empty; }
        }
    }
}
