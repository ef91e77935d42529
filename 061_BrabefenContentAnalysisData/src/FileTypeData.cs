/*
 * Reads the supported file types, each with its extension and redaction flag, from one stored
 * procedure called with no parameters.
 */
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// FileTypes data layer class.
    /// </summary>
    public class FileTypeData : IFileTypeData
    {
        /// <summary>
        /// Returns supported file types.
        /// </summary>
        public List<FileTypeInfo> GetSupportedFileTypes()
        {
            var dbConnection = new DBConnection();
            var fileTypes = new List<FileTypeInfo>();
            // No parameter values are passed, so the Parameters entry in the retry context is an
            // empty JSON array.
            using (var reader = dbConnection.GetDataReader("proc_GetSupportedFileTypes"))
            {
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        fileTypes.Add(new FileTypeInfo
                        {
                            FileType = reader["FileType"].ConvertToString(),
                            Extension = reader["Extension"].ConvertToString(),
                            Redaction = reader["Redaction"].ConvertToBoolean()
                        });
                    }
                }
            }

            // Returns an empty list rather than null when nothing comes back.
            return fileTypes;
        }
    }
}
