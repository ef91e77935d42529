/*
 * Immutable, data-contract serializable record of a farm's name, central administration URL and
 * user name. Each constructor argument defaults to an empty string.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared
{
    [Serializable]
    [DataContract]
    public class FarmGeneralInfo
    {
        [DataMember]
        private readonly string _farmName;
        [DataMember]
        private readonly string _centralAdminUrl;
        [DataMember]
        private readonly string _userName;

        /// <summary>
        /// Shared instance with all three values empty, the same as calling the constructor with no
        /// arguments.
        /// </summary>
        public static FarmGeneralInfo Default = new FarmGeneralInfo(centralAdminUrl: "", userName: "", farmName: "");
        public FarmGeneralInfo( string centralAdminUrl = "", string userName = "", string farmName = "")
        {
            _centralAdminUrl = centralAdminUrl;
            _userName = userName;
            _farmName = farmName;
        }

        public string FarmName
        {
            get { return _farmName; }
        }

        public string CentralAdminUrl
        {
            get { return _centralAdminUrl; }
        }
        public string UserName
        {
            get { return _userName; }
        }

    }
}
