/*
 * Calls stored procedures for corpus items, their import sources and import batches, and maps each
 * result row into a CorpusInfo, CorpusItemSourceInfo or CorpusImportsInfo. Most methods create a
 * new DBConnection for every call; GetAllAnalyzedCorpusItems instead uses a connection supplied by
 * the caller. The read methods log any exception and then return null, zero, or the list as filled
 * so far, so a caller sees a failure as an empty or shorter result. UpdateCorpusItemSource and
 * UpdateCorpusImports log and rethrow. AddCorpusItemSource and AddCorpusImports have no handler,
 * so their exceptions reach the caller unlogged here.
 */
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// Holds no fields, so calls share no state beyond what the procedures keep in the database.
    /// </summary>
    public class CorpusData
    {
        /// <summary>
        /// AddCorpus
        /// </summary>
        /// <param name="corpusInfo"></param>
        /// <returns></returns>
        public bool AddCorpus(CorpusInfo corpusInfo)
        {
            // A new connection object is created for each call; nothing is reused between methods.
            DBConnection dbConnection = new DBConnection();
            // insertedId starts as null, so after a logged failure the conversion below still runs
            // on null instead of on a procedure result.
            object insertedId = null;
            try
            {
                // SourceID and ItemText are passed in this order without parameter names, and the
                // value handed back is kept for the bool conversion.
                insertedId = dbConnection.InsertRecord("proc_InsertCorpus", corpusInfo.SourceID, corpusInfo.ItemText);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller gets a bool either way
                // and never sees the error.
                Logger.Instance.Error(ex);
            }

            return insertedId.ConvertToBoolean();
        }

        /// <summary>
        /// GetUnanalyzedCorpusItems
        /// </summary>
        /// <returns></returns>
        public CorpusInfo GetUnanalyzedCorpusItems(int corpusItemId)
        {
            IDataReader dataReader = null;
            DBConnection dbConnection = new DBConnection();
            try
            {
                // The procedure receives corpusItemId, and the loop below keeps only the first row
                // it returns.
                dataReader = dbConnection.GetDataReader("proc_GetUnAnalyzedCorpusItems", corpusItemId);

                if (dataReader != null)
                {
                    // The return inside the loop makes this behave like an if: at most one item
                    // comes back, and any later rows are never read.
                    while (dataReader.Read())
                    {
                        var corpusItem = new CorpusInfo();
                        // Only ItemText and ItemID are set; the other CorpusInfo properties keep
                        // their defaults.
                        corpusItem.ItemText = dataReader["ItemText"].ConvertToString();
                        corpusItem.ItemID = dataReader["ItemID"].ConvertToInt32();
                        return corpusItem;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                // The finally block also runs when the loop returns early, so the reader is closed
                // on a found row, on no rows and on an exception.
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            // Reached when the reader is null, has no rows, or a logged exception occurred, so
            // null covers all three cases.
            return null;
        }

        /// <summary>
        /// GetAnalyzedCorpusItems
        /// </summary>
        /// <param name="isNext"></param>
        /// <returns></returns>
        public CorpusInfo GetAnalyzedCorpusItems(int itemId, CorpusNavigation isNext)
        {
            IDataReader dataReader = null;
            DBConnection dbConnection = new DBConnection();
            try
            {
                // The CorpusNavigation value is cast to int, so the procedure receives the
                // member's underlying number rather than its name.
                dataReader = dbConnection.GetDataReader("proc_GetAnalyzedCorpusItems", itemId, (int)isNext);

                if (dataReader != null)
                {
                    // As in GetUnanalyzedCorpusItems, the first row returns at once and later rows
                    // are ignored.
                    while (dataReader.Read())
                    {
                        var corpusItem = new CorpusInfo();
                        corpusItem.ItemText = dataReader["ItemText"].ConvertToString();
                        corpusItem.ItemID = dataReader["ItemID"].ConvertToInt32();
                        return corpusItem;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            return null;
        }
        /// <summary>
        /// GetAllAnalyzedCorpusItems
        /// </summary>
        /// <returns></returns>
        public List<CorpusInfo> GetAllAnalyzedCorpusItems(DBConnection connection)
        {
            // The caller owns the connection, so this method never creates one and only closes the
            // reader it opens on it.
            IDataReader dataReader = null;
            // The list is created before the try so that, after a logged exception, the rows
            // already added are still returned.
            List<CorpusInfo> corpusItems = new List<CorpusInfo>();
            try
            {
                dataReader = connection.GetDataReader("proc_GetAllAnalyzedCorpusItems");

                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusItem = new CorpusInfo();
                        corpusItem.ItemText = dataReader["ItemText"].ConvertToString();
                        corpusItem.ItemID = dataReader["ItemID"].ConvertToInt32();
                        // Unlike the single-item lookups, every row is collected; when there are
                        // no rows the result is an empty list, not null.
                        corpusItems.Add(corpusItem);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            return corpusItems;
        }

        /// <summary>
        /// GetPartiallyAnalyzedCorpusItems
        /// </summary>
        /// <returns></returns>
        public CorpusInfo GetPartiallyAnalyzedCorpusItems(int corpusItemId)
        {
            IDataReader dataReader = null;
            DBConnection dbConnection = new DBConnection();
            try
            {
                // The same pattern returns the first row only, or null when there are no rows or
                // an error occurs.
                dataReader = dbConnection.GetDataReader("proc_GetPartiallyAnalyzedCorpusItems", corpusItemId);

                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusItem = new CorpusInfo();
                        corpusItem.ItemText = dataReader["ItemText"].ConvertToString();
                        corpusItem.ItemID = dataReader["ItemID"].ConvertToInt32();
                        return corpusItem;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// UpdatePresentationDate
        /// </summary>
        /// <returns>int</returns>
        public int UpdatePresentationDate(int corpusItemId)
        {
            DBConnection dbConnection = new DBConnection();
            try
            {
                // GetValue yields a single value, which is converted to int and returned directly
                // from inside the try.
                return dbConnection.GetValue("proc_UpdatePresentationDate", corpusItemId).ConvertToInt32();
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }

            // Zero is returned only after a logged exception, so callers see a failure as the
            // value 0.
            return 0;
        }

        /// <summary>
        /// AddCorpusItemSource
        /// </summary>
        /// <param name="corpusItemSourceInfo"></param>
        /// <returns></returns>
        public int AddCorpusItemSource(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            var dbConnection = new DBConnection();
            // With no try here, exceptions from the insert or the conversion go straight to the
            // caller. The five source fields are sent in this order, and the value handed back is
            // returned as an int.
            return dbConnection.InsertRecord("proc_InsertCorpusItemSource", corpusItemSourceInfo.SourceDesc,
                corpusItemSourceInfo.ImportStatusId, corpusItemSourceInfo.FileExtension, corpusItemSourceInfo.Tenant, corpusItemSourceInfo.UserName).ConvertToInt32();
        }

        /// <summary>
        /// UpdateCorpusItemSource
        /// </summary>
        /// <param name="corpusItemSourceInfo"></param>
        public void UpdateCorpusItemSource(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            var dbConnection = new DBConnection();
            try
            {
                // Sends the two paragraph counts, the source id and the upload status in this
                // positional order.
                dbConnection.UpdateRecord("proc_UpdateCorpusItemSource", corpusItemSourceInfo.ParagraphsImported, corpusItemSourceInfo.ParagraphsSkipped, corpusItemSourceInfo.SourceId, corpusItemSourceInfo.FileUploadStatus);
            }
            catch(Exception ex)
            {
                 Logger.Instance.Error(ex);
                 // A bare throw rethrows the logged exception with its original stack trace, so
                 // callers must still handle it.
                 throw;
            }
        }

        /// <summary>
        /// GetCorpusSourceFileInfo
        /// </summary>
        /// <returns>List<CorpusItemSourceInfo></returns>
        public List<CorpusItemSourceInfo> GetCorpusSourceFileInfo(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            var corpusItemSourceInfos = new List<CorpusItemSourceInfo>();
            try
            {
                // Only ImportStatusId is read from the argument; it is the sole filter sent to the
                // procedure.
                dataReader = dbConnection.GetDataReader("proc_GetCorpusItemSourceFileInfo", corpusItemSourceInfo.ImportStatusId);
                // The null check is part of the loop condition, so a null reader gives an empty
                // list without a separate branch.
                while (dataReader != null && dataReader.Read())
                {
                    // Each row fills only ImportStatusId, SourceDesc and FileUploadStatus; all
                    // other properties stay at their defaults.
                    var corpusItemSource = new CorpusItemSourceInfo();
                    corpusItemSource.ImportStatusId = dataReader["ImportStatusId"].ConvertToInt32();
                    corpusItemSource.SourceDesc = dataReader["SourceDesc"].ConvertToString();
                    corpusItemSource.FileUploadStatus = dataReader["FileUploadStatus"].ConvertToInt32();
                    corpusItemSourceInfos.Add(corpusItemSource);
                }
            }
            catch(Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return corpusItemSourceInfos;
        }

        /// <summary>
        /// AddCorpusImports
        /// </summary>
        /// <param name="corpusImportsInfo"></param>
        /// <returns></returns>
        public int AddCorpusImports(CorpusImportsInfo corpusImportsInfo)
        {
            var dbConnection = new DBConnection();
            // Has no handler, like AddCorpusItemSource, so failures propagate; the returned value
            // is converted to int.
            return dbConnection.InsertRecord("proc_InsertCorpusImports", corpusImportsInfo.UploadType, corpusImportsInfo.ImportSourceName, 
                corpusImportsInfo.Tenant, corpusImportsInfo.UserName).ConvertToInt32();
        }

        /// <summary>
        /// UpdateCorpusImports
        /// </summary>
        /// <param name="corpusImportsInfo"></param>
        public bool UpdateCorpusImports(CorpusImportsInfo corpusImportsInfo)
        {
            var dbConnection = new DBConnection();
            try
            {
                // Only ImportId from the argument is sent to the procedure.
                dbConnection.UpdateRecord("proc_UpdateCorpusImports", corpusImportsInfo.ImportId);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                // Because the exception is rethrown, the method never returns false: it either
                // returns true or throws.
                throw;
            }
            return true;
        }

        /// <summary>
        /// GetImportsHistory 
        /// </summary>
        /// <param name="corpusStatusInfo"></param>
        public List<CorpusImportsInfo> GetImportsHistory(CorpusImportsInfo corpusStatusInfo)
        {
            IDataReader dataReader = null;
            var dbConnection = new DBConnection();
            var corpusStatusInfos = new List<CorpusImportsInfo>();
            try
            {
                // UploadedDate on the argument is the only value passed to the procedure; its
                // other properties are ignored.
                dataReader = dbConnection.GetDataReader("proc_GetCorpusImports", corpusStatusInfo.UploadedDate);
                if (dataReader != null)
                {
                    while (dataReader.Read())
                    {
                        var corpusInfo = new CorpusImportsInfo();
                        corpusInfo.ImportId = dataReader["ImportId"].ConvertToInt32();
                        corpusInfo.ImportSourceName = dataReader["ImportSourceName"].ConvertToString();
                        corpusInfo.UploadedDate = dataReader["UploadedDate"].ConvertToDateTime();
                        // UploadType is read as a 16-bit value, unlike the other numeric columns,
                        // which are read as Int32.
                        corpusInfo.UploadType = dataReader["UploadType"].ConvertToInt16();
                        corpusInfo.FilesImported = dataReader["FilesImported"].ConvertToInt32();
                        corpusInfo.FilesSkipped = dataReader["FilesSkipped"].ConvertToInt32();
                        corpusInfo.FilesUploaded = dataReader["FilesUploaded"].ConvertToInt32();
                        corpusInfo.ParagraphsImported = dataReader["ParagraphsImported"].ConvertToInt32();
                        corpusInfo.ParagraphsSkipped = dataReader["ParagraphsSkipped"].ConvertToInt32();
                        corpusStatusInfos.Add(corpusInfo);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            return corpusStatusInfos;
        }
    }
}
