using System;

namespace Brabefen.Cloud.Telemetry
{
    /// <summary>
    /// Connection information necessary to communicate with the PreEmptive server and establish a session.
    /// </summary>
    /// <exclude />
    public class PreEmptiveClientOptions
    {
        /// <summary>
        /// Constructs a new instance of <see cref="PreEmptiveClientOptions"/>.
        /// </summary>
        public PreEmptiveClientOptions(Guid appId, string appName, string appVersion, Guid farmId)
        {
            // AppId, AppName, AppVersion and FarmId are fixed once built; OptIn and Endpoint start
            // with defaults and can be changed before the options are handed to the factory.
            AppId = appId;
            AppName = appName;
            AppVersion = appVersion;
            FarmId = farmId;
            // Clients built from unchanged options are opted in; set OptIn to false before
            // creating the client to start opted out.
            OptIn = true;
            // Default collector endpoint; callers may overwrite it before the client is created,
            // since the configuration reads it only once.
            Endpoint = "collector.example";
        }

        /// <summary>
        /// The App ID for this project.
        /// </summary>
        public Guid AppId { get; private set; }

        /// <summary>
        /// The name of the application
        /// </summary>
        public string AppName { get; private set; }

        /// <summary>
        /// The version of the application
        /// </summary>
        public string AppVersion { get; private set; }

        /// <summary>
        /// The farmId for this instance of migration service.
        /// </summary>
        public Guid FarmId { get; private set; }

        /// <summary>
        /// Flags whether or not the PreEmptive client is in an opted in state.
        /// </summary>
        public bool OptIn { get; set; }

        /// <summary>
        /// The endpoint used to communicate with PreEmptive.
        /// </summary>
        public string Endpoint { get; set; }
    }
}
