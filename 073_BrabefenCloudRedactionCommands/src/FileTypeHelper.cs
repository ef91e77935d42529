/*
 * Maps a file extension to a member of the caller's save-format enum, ignoring case, after
 * rewriting a few extensions to that enum's member names, and throws when no member matches.
 */
using System;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Redaction.Commands
{
    internal static class FileTypeHelper
    {
        internal static T GetFileType<T>(this T fileFormat, string extension) where T : struct
        {
            Guard.ArgumentNotNullOrEmptyString(extension, "extension");

            string fileExtension;
            // E.g. "LOG" becomes "text" and "ppt" becomes "pptx"; other extensions keep their case
            // because Enum.TryParse is told to ignore it.
            switch (extension.ToLowerInvariant())
            {
                case "txt" :
                case "log" :
                    fileExtension = "text";
                    break;
                case "ppt":
                    fileExtension = "pptx";
                    break;
                case "pps":
                    fileExtension = "ppsx";
                    break;
                default:
                    fileExtension = extension;
                    break;
            }

            if(!Enum.TryParse(fileExtension, true, out fileFormat))
                throw new Exception($"'{fileExtension}' File format is not supported for Redaction.");

            return fileFormat;
        }
    }
}
