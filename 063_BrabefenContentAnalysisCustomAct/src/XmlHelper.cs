/*
 * Saves and loads installer inputs as XML in Constants.InstallerInputFile using XmlSerializer.
 */
using Brabefen.ContentAnalysis.CustomActions.Models;
using System.IO;
using System.Xml.Serialization;

namespace Brabefen.ContentAnalysis.CustomActions
{
    public static class XmlHelper
    {
        public static void WriteXml(InstallerDto installerDto)
        {
            XmlSerializer xSer = new XmlSerializer(typeof(InstallerDto));
            // File.Create truncates any earlier file, so each write replaces the saved inputs
            // completely.
            using (FileStream xmlFileWriter = File.Create(Constants.InstallerInputFile))
            {
                xSer.Serialize(xmlFileWriter, installerDto);
            }
        }

        public static InstallerDto GetInstallerDto()
        {
            if (File.Exists(Constants.InstallerInputFile))
            {
                XmlSerializer xSer = new XmlSerializer(typeof(InstallerDto));
                using (FileStream reader = new FileStream(Constants.InstallerInputFile, FileMode.Open))
                {
                    return xSer.Deserialize(reader) as InstallerDto;
                }
            }
            // A missing file yields a new, empty InstallerDto rather than null, so callers get
            // defaults.
            return new InstallerDto();
        }
    }
}
