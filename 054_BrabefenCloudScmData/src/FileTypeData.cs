/*
 * Lists the supported file types by running one stored procedure with no parameters and mapping
 * each row's FileType and Extension into a FileTypeInfo. Database errors are logged and rethrown,
 * and an empty result gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Brabefen.Cloud.Scm.Utility;
using Brabefen.ContentAnalysis.Utility;
using Brabefen.Cloud.Scm.Common.Entities;

namespace Brabefen.Cloud.Scm.Data
{
    public class FileTypeData
    {
        #region GetSupportedFileTypesCollection

        public List<FileTypeInfo> GetSupportedFileTypes()
        {
            DBConnection dbConnection = new DBConnection();

            List<FileTypeInfo> fileTypes = new List<FileTypeInfo>();
            try
            {

                // No parameter values are passed, so the procedure is called with none and
                // parameter discovery has nothing to bind.
                using (IDataReader dataReader = dbConnection.GetDataReader("proc_GetSupportedFileTypes"))
                {
                    if (dataReader != null)
                    {
                        while (dataReader.Read())
                        {
                            // Rows are added in the order the procedure returns them, with both
                            // columns converted to strings.
                            fileTypes.Add(new FileTypeInfo()
                            {
                                FileType = dataReader["FileType"].ConvertToString(),
                                Extension = dataReader["Extension"].ConvertToString()
                            });
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }
            return fileTypes;
        }
        #endregion
    }
}
