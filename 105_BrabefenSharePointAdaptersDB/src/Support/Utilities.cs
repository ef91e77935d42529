using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace Brabefen.SharePoint.Adapters.DB
{
    /// <summary>Documents whose content sits in a remote blob store (RBS) instead of the content database.</summary>
    public static class ExternalizationUtils
    {
        public static bool IsExternalized(DataRow row)
        {
            return row.Table.Columns.Contains("RbsId") && !(row["RbsId"] is DBNull);
        }

        public static void WriteExternalizationData(DataRow row, XmlTextWriter writer)
        {
            writer.WriteAttributeString("_IsExternalized", IsExternalized(row).ToString());
            if (IsExternalized(row))
                writer.WriteAttributeString("_RbsId", BitConverter.ToString((byte[])row["RbsId"]).Replace("-", ""));
        }
    }

    /// <summary>Pulls the web parts out of a web-part page's markup into a WebParts element.</summary>
    public static class WebPartUtils
    {
        public static void ParseWebPartPageToXml(XmlTextWriter writer, string pageContent)
        {
            writer.WriteStartElement("WebParts");
            foreach (Match webPart in Regex.Matches(pageContent, @"<WebPart\b[\s\S]*?</WebPart>|<webParts>[\s\S]*?</webParts>", RegexOptions.IgnoreCase))
                writer.WriteRaw(webPart.Value);
            writer.WriteEndElement();
        }
    }

    /// <summary>Arguments of the BlobUnshredder utility that reassembles SharePoint 2013+ shredded documents.</summary>
    public class BlobUnshredderArgsBuilder
    {
        public string ConnectionString { get; set; }
        public Guid DocumentId { get; set; }
        public FileLevel Level { get; set; }
        public int UIVersion { get; set; }
        public string SaveFileName { get; set; }
        public int ChunkSize { get; set; }
        public string EncryptionKey { get; set; }
        public string EncryptionIV { get; set; }
        public string IsLargeFile { get; set; }
        public string SharePointVersion { get; set; }

        public override string ToString()
        {
            return string.Format("-documentId \"{0}\" -level {1} -uiVersion {2} -saveFile \"{3}\" -chunkSize {4} -isLargeFile {5} -spVersion {6}",
                DocumentId, (int)Level, UIVersion, SaveFileName, ChunkSize, IsLargeFile, SharePointVersion);
        }
    }

    /// <summary>Arguments of the ResourceLocalizer utility that resolves $Resources: strings of SharePoint 2013+.</summary>
    public class ResourceLocalizerArgsBuilder
    {
        public uint LCID { get; set; }
        public string Resource { get; set; }

        public override string ToString()
        {
            return string.Format("-lcid {0} -resource \"{1}\"", LCID, Resource);
        }
    }

    /// <summary>Starts the helper utilities that ship beside the adapter (BlobUnshredder.exe, ResourceLocalizer.exe).</summary>
    public static class UtilityLauncher
    {
        /// <summary>The reassembled document's content.</summary>
        public static byte[] LaunchBlobUnshredder(BlobUnshredderArgsBuilder args)
        {
            Run("BlobUnshredder.exe", args.ToString(), args.ConnectionString + "\n" + args.EncryptionKey + "\n" + args.EncryptionIV);
            try
            {
                return File.ReadAllBytes(args.SaveFileName);
            }
            finally
            {
                File.Delete(args.SaveFileName);
            }
        }

        /// <summary>The folder the utility wrote the document's chunks to.</summary>
        public static string LaunchBlobUnshredderForLargeFiles(BlobUnshredderArgsBuilder args)
        {
            Run("BlobUnshredder.exe", args.ToString(), args.ConnectionString + "\n" + args.EncryptionKey + "\n" + args.EncryptionIV);
            return args.SaveFileName;
        }

        public static string LaunchResourceLocalizer(ResourceLocalizerArgsBuilder args)
        {
            return Run("ResourceLocalizer.exe", args.ToString(), null).Trim();
        }

        private static string Run(string utility, string arguments, string input)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(UtilityLauncher).Assembly.Location), utility);
            if (!File.Exists(path))
                throw new FileNotFoundException("The " + utility + " utility is not installed beside the adapter.", path);
            ProcessStartInfo start = new ProcessStartInfo(path, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(start))
            {
                if (input != null)
                    process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(utility + " failed (" + process.ExitCode + "): " + output);
                return output;
            }
        }
    }
}

namespace Brabefen.SharePoint.Adapters.Properties
{
    /// <summary>Messages of the adapters.</summary>
    internal static class Resources
    {
        internal static string CommandNameIsNull { get { return "No command name was given."; } }
        internal static string InvalidCommandName { get { return "'{0}' is not an adapter command."; } }
        internal static string CommandNotImplemented { get { return "The command '{0}' is not implemented by the {1} adapter."; } }
        internal static string ErrorInCommandExecution { get { return "The command '{0}' failed in the {1} adapter."; } }
        internal static string HasUniquePermissionsNotNecessary { get { return "The database adapter reads permissions with the items; HasUniquePermissions is not needed."; } }
    }
}
