/*
 * Extends the file model with a version string, which Reset clears and the string form shows.
 */
using System.Runtime.Serialization;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Platform.Schema;

namespace Brabefen.Cloud.Core.Server.Models
{
    [DataContract]
    public class CloudFileVersion : CloudFile
    {
        [DataMember]
        [PlatformProperty("cntly.properties.version")]
        public string Version { get; set; }

        public override void Reset()
        {
            base.Reset();
            Version = null;
        }

        /// <summary>
        /// Only Box and Google leave out the id here. With Name "a.txt", Version "3" and Size 10 on
        /// Box, this gives "&lt;ResourceType&gt; (a.txt) Version 3 (size 10 bytes)".
        /// </summary>
        public static implicit operator string(CloudFileVersion file)
        {
            var name = file.Id + (file.Name != file.Id ? " (" + file.Name + ")" : string.Empty);
            if (file.Platform == PlatformType.Box || file.Platform == PlatformType.Google)
            {
                name = "(" + file.Name + ")";
            }

            return string.Format("{0} {1} Version {3} (size {2} bytes)", file.ResourceType, name, file.Size, file.Version);
        }

        public override string ToString()
        {
            // This picks this class's conversion over the base one, because it is the more
            // specific one.
            return this;
        }

    }
}
