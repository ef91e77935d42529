using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Brabefen.SharePoint.Adapters
{
    /// <summary>Conversions the SharePoint adapters share (dates, URLs, SIDs, workflow names).</summary>
    public static class Utils
    {
        /// <summary>Fields whose values may hold characters XML attributes can't carry; they are written as they are.</summary>
        public static readonly List<string> RemoveHexCharsFromFields = new List<string> { "metainfo", "_versionmetainfo" };

        private static readonly byte[] s_key = NewRandom(32);
        private static readonly byte[] s_iv = NewRandom(16);

        /// <summary>The date as SharePoint's XML writes it: yyyy-MM-ddTHH:mm:ssZ.</summary>
        public static string FormatDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static string FormatDateToUTC(DateTime date)
        {
            return FormatDate(date.ToUniversalTime());
        }

        /// <summary>Marks a date read from the content database (stored in UTC) as UTC.</summary>
        public static DateTime MakeTrueUTCDateTime(DateTime date)
        {
            return DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }

        public static DateTime ParseDateAsUtc(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>Splits a server-relative URL into its folder and its last segment.</summary>
        public static void ParseUrlForLeafName(string url, out string dirName, out string leafName)
        {
            string trimmed = (url ?? "").Trim('/');
            int slash = trimmed.LastIndexOf('/');
            dirName = slash < 0 ? "" : trimmed.Substring(0, slash);
            leafName = slash < 0 ? trimmed : trimmed.Substring(slash + 1);
        }

        public static string GetNameFromURL(string url)
        {
            string dir, leaf;
            ParseUrlForLeafName(url, out dir, out leaf);
            return leaf;
        }

        public static string GetFileNameFromPath(string path, bool withExtension)
        {
            string name = Path.GetFileName(path.Replace('\\', '/').Split('/')[path.Replace('\\', '/').Split('/').Length - 1]);
            return withExtension ? name : Path.GetFileNameWithoutExtension(name);
        }

        public static bool IsGuid(string value)
        {
            Guid guid;
            return Guid.TryParse(value, out guid);
        }

        public static string SidToString(byte[] sid)
        {
            return new SecurityIdentifier(sid, 0).Value;
        }

        /// <summary>Text from a hex string such as 0x3C68313E.</summary>
        public static string HexToText(string hex)
        {
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex.Substring(2);
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>A workflow association's name without the "(Previous Version:date)" suffix SharePoint adds.</summary>
        public static string RemoveAssociationInformationFromWorkflowName(string name)
        {
            return Regex.Replace(name ?? "", @"\s*\(Previous Version:[^)]*\)\s*$", "");
        }

        public static string GetWorkflowName(string name)
        {
            return RemoveAssociationInformationFromWorkflowName(name);
        }

        public static void LogExceptionDetails(Exception ex, string method, string type, string details)
        {
            System.Diagnostics.Trace.TraceError("{0}.{1}: {2}{3}", type, method, ex, details == null ? "" : " " + details);
        }

        /// <summary>The key that protects what this process hands to its helper utilities (made once per process).</summary>
        public static string GetSymmetricAlgoEncryptionKey()
        {
            return Convert.ToBase64String(s_key);
        }

        public static string GetSymmetricAlgoEncryptionIV()
        {
            return Convert.ToBase64String(s_iv);
        }

        private static byte[] NewRandom(int length)
        {
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }
    }

    public static class SharePointUtils
    {
        public static bool IsRegistryKeyExists(string localMachinePath)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(localMachinePath))
                return key != null;
        }
    }

    public class NotSharePointDatabaseException : Exception
    {
        public NotSharePointDatabaseException() : base("The database is not a SharePoint content database.")
        {
        }
    }
}
