using System;
using System.Linq;
using System.Text.RegularExpressions;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Models;

namespace Brabefen.Cloud.Core.Server.Platform.AzureStorage
{
    /// <summary>
    /// An implementation of the sanitization guidelines outlined here.
    /// https://msdn.microsoft.com/en-us/library/azure/dd135715.aspx
    /// </summary>
    internal static class Sanitizer
    {
        /// <summary>
        /// Max char limit for Azure container
        /// </summary>
        private const byte CONTAINER_MAX_CHAR_LIMIT = 63;

        /// <summary>
        /// Return an Azure storage complient container name.
        /// This is done by replacing invalid characters with a dash.
        /// https://docs.microsoft.com/en-us/rest/api/storageservices/Naming-and-Referencing-Containers--Blobs--and-Metadata
        /// </summary>
        /// <param name="resourceName"></param>
        /// <returns></returns>
        public static string SafeGetContainerName(string resourceName)
        {
            //1. remove whitespace
            resourceName = Regex.Replace(resourceName, @"\s+", string.Empty, RegexOptions.Compiled).ToLowerInvariant();            
            //2. convert charas to dashes
            resourceName = Regex.Replace(resourceName, @"[^a-z0-9\-]", "-", RegexOptions.Compiled);
            //3. Use no more than one consecutive dash
            resourceName = Regex.Replace(resourceName, @"-{2,}", "-", RegexOptions.Compiled);
            //4. trim dashes
            resourceName = resourceName.Trim('-');
            //5. ensure we are less than the max character count
            if (resourceName.Length > CONTAINER_MAX_CHAR_LIMIT)
            {
                resourceName = string.Format("{0}", resourceName.Substring(0, CONTAINER_MAX_CHAR_LIMIT).Trim('-'));
            }
            return resourceName;
        }

        /// <summary>
        /// The total path is limited to 260 characters per the Azure storage guidelines and blob naming conventions
        /// https://docs.microsoft.com/en-us/rest/api/storageservices/Naming-and-Referencing-Containers--Blobs--and-Metadata
        /// </summary>
        /// <param name="cloudFile"></param>
        public static string SafeGetFileName(CloudFile cloudFile)
        {
            var elements = cloudFile.ParentId.Trim('/').Split('/');
            var container = elements.FirstOrDefault();
            var rest = elements.Skip(1);
            var derivedPath = string.Join("-", rest.Select(x => string.Join(string.Empty, x.Take(5))));
            cloudFile.ParentId = string.Format("{0}/{1}-[{2}]", container, string.Join(string.Empty, derivedPath.Take(120)), Guid.NewGuid().ToString("N"));

            if (cloudFile.Name.Count() > 20)
            {
                cloudFile.Name = string.Format("{0}-[{1}]{2}", 
                    string.Join(string.Empty, cloudFile.Name.Take(20)),
                    Guid.NewGuid().ToString("N"),
                    cloudFile.Extension);
            }
            return cloudFile.Name;
        }
    }
}
