/*
 * Holds the settings for the usage middleware: the path it answers on, the telemetry client that
 * sends events, and the application id used to pick metric catalog entries. The constructor
 * requires a telemetry client and starts UsagePath at DEFAULT_USAGE_PATH.
 */
using System;
using Owin;
using Brabefen.Cloud.Telemetry;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Identity.Middleware
{
    public class BrabefenUsageOptions
    {
        /// <summary>
        /// The middleware matches this path as a case-insensitive suffix after trailing slashes are
        /// trimmed.
        /// </summary>
        public readonly string DEFAULT_USAGE_PATH = "/api/usage";

        private string _usagePath;
        private ITelemetryServiceClient _telemetryClient;
        private Guid _appId;

        public BrabefenUsageOptions(IAppBuilder app, ITelemetryServiceClient telemetryClient, Guid appId)
        {
            Guard.ArgumentNotNull(telemetryClient, "telemetryClient");

            _usagePath = DEFAULT_USAGE_PATH;
            _telemetryClient = telemetryClient;
            _appId = appId;
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string UsagePath
        {
            get { return _usagePath; }
            // Unlike VersionPath in the version options, this setter accepts null and does not
            // change case.
            set { _usagePath = value; }
        }

        public ITelemetryServiceClient TelemetryClient
        {
            get { return _telemetryClient; }
            // The middleware copies this value when it is constructed, so setting it afterwards
            // does not affect a middleware that already exists.
            set { _telemetryClient = value; }
        }

        public Guid AppId
        {
            get { return _appId; }
            set { _appId = value; }
        }

    }
}
