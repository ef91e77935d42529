/*
 * Loads the match rows for one file and tenant, decrypting each row's stored matches before
 * returning them as a list.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// FileMatches data layer class
    /// </summary>
    public class FileMatchesData
    {
        /// <summary>
        /// Get matches from file analysis job information
        /// </summary>
        public List<FileMatchesInfo> GetAnalyzedMatchCollection(int fileId, string tenant)
        {
            var matches = new List<FileMatchesInfo>();
            var dbConnection = new DBConnection();

            // The connection is non-transactional, so this read is retried on the errors the retry
            // policy handles.
            using (var reader = dbConnection.GetDataReader("proc_GetAnalyzedMatchCollection", fileId, tenant))
            {
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        var item = new FileMatchesInfo
                        {
                            FileId = reader["FileId"].ConvertToInt32(),
                            SubQuestionId = reader["SubQuestionID"].ConvertToNullableInt32()
                        };

                        // A null Matches column leaves FileMatches unset; any other value is
                        // passed to MachineKeyProtector.DecryptText, and a failure there stops the
                        // whole load.
                        var encryptedMatches = reader["Matches"].ConvertToNullableString();

                        if (encryptedMatches != null)
                        {
                            item.FileMatches = MachineKeyProtector.DecryptText(encryptedMatches);
                        }

                        matches.Add(item);
                    }
                }
            }

            // The list is empty when the procedure returns no rows or the reader is null.
            return matches;
        }
    }
}
