/*
 * Reads and rewrites SharePoint content-database rows directly over SqlClient for the DBAdapter
 * partial class. It looks up content type IDs, converts SID strings to binary form, rewrites a
 * document's stored stream, and collects externalization metadata keyed by document id plus UI
 * version. It also overwrites a workflow association's timestamps. Each public method builds its
 * own SqlConnection from ConnectionString and passes it to the version-specific helper. Which SQL
 * runs depends on the SharePointVersion flags, checked in a fixed order, so the same call reads or
 * writes different tables and columns on 2007, 2010 and 2013-or-later databases.
 */
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.Expert;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Text;

namespace Brabefen.SharePoint.Adapters.DB
{
    public partial class DBAdapter : SharePointAdapter, IDBWriter, IDBReader, ISharePointReader, IDB2013CheckOverride, ISharePointAdapterCommand, IMigrationExpertReports
    {
        /// <summary>
        /// Returns the binary content type ID for either the "DomainGroup" resource of a site or
        /// the user-information-list row of a named user, or null when no query applies or no
        /// usable value comes back. The caller's connection may arrive open or closed.
        /// </summary>
        private byte[] GetUserContentTypeID(string sSiteID, SqlConnection connection, string ContentTypeName, string sUserInfoListID, string sCurrentUserName)
        {
            try
            {
                using (SqlCommand command = new SqlCommand())
                {
                    command.Connection = connection;
                    command.CommandTimeout = AdapterConfigurationVariables.SQLQueryTimeoutTime;
                    // The content type name is bound as the ResourceDir value, so this branch only
                    // finds content types whose ResourceDir literally equals "DomainGroup".
                    if (ContentTypeName == "DomainGroup")
                    {
                        command.CommandText = "select ContentTypeID from ContentTypes where SiteId = @SiteId and ResourceDir = @ResourceDir";
                        command.Parameters.Add(new SqlParameter("SiteId", (object)sSiteID ?? string.Empty));
                        command.Parameters.Add(new SqlParameter("ResourceDir", (object)ContentTypeName ?? string.Empty));
                    }
                    else if (this.SharePointVersion.IsSharePoint2010OrLater)
                    {
                        // On 2010 and later the user is matched by the nvarchar3 column of the
                        // given list's rows. On older versions with a name other than
                        // "DomainGroup", no command text is set and the method returns null
                        // without touching the database.
                        command.CommandText = "select tp_ContentTypeId from AllUserData where nvarchar3 = @UserName and tp_ListID = @ListId";
                        command.Parameters.Add(new SqlParameter("UserName", (object)sCurrentUserName ?? string.Empty));
                        command.Parameters.Add(new SqlParameter("ListId", (object)sUserInfoListID ?? string.Empty));
                    }
                    if (!String.IsNullOrEmpty(command.CommandText))
                    {
                        // Tracks ownership of the connection: it is closed here only if this
                        // method opened it, so a caller's already-open connection stays open.
                        bool bOwned = false;
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                            bOwned = true;
                        }
                        // ExecuteScalar yields null when the query returns no rows and DBNull when
                        // the first column is NULL; both end up as a null return below.
                        object oContentTypeID = command.ExecuteScalar();
                        if (bOwned)
                            connection.Close();
                        try
                        {
                            // A null scalar casts to a null array. DBNull or any non-binary value
                            // throws InvalidCastException, and the catch below turns that into
                            // null instead of an error.
                            byte[] bContentTypeID = (byte[])oContentTypeID;
                            return bContentTypeID;
                        }
                        catch
                        {
                            return null;
                        }
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any SQL or connection failure is rethrown as a plain Exception that carries only
                // the original message text, not the original exception object.
                throw new Exception("Failed to fetch ContentType ID: " + e.Message);
            }
        }

        /// <summary>
        /// Parses a SID string through SecurityIdentifier and returns its binary form, sized by
        /// BinaryLength. Any parse failure returns null rather than throwing, so callers must check
        /// for null.
        /// </summary>
        private byte[] StringToSid(string Sid)
        {
            try
            {
                SecurityIdentifier si = new SecurityIdentifier(Sid);
                byte[] sidarray = new byte[si.BinaryLength];
                si.GetBinaryForm(sidarray, 0);
                return sidarray;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a dedicated connection and dispatches to the 2007 or 2010 writer. Checks run 2007
        /// first, then 2010. SharePoint 2013 or later, and any version matching none of the flags,
        /// get false without a write.
        /// </summary>
        public bool UpdateDocstreamContent(Guid docId, int iUIVersion, int iDocFlags, long lFileSize, byte[] content, byte[] rbsId)
        {
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                conn.Open();
                if (this.SharePointVersion.IsSharePoint2007)
                    return UpdateDocstreamContent2007(docId, iUIVersion, iDocFlags, lFileSize, content, conn);
                else if (this.SharePointVersion.IsSharePoint2010)
                    return UpdateDocstreamContent2010(docId, iUIVersion, iDocFlags, lFileSize, content, rbsId, conn);
                else if (this.SharePointVersion.IsSharePoint2013OrLater)
                {
                    // No docstream rewrite is implemented for 2013 or later, so this reports
                    // failure rather than throwing.
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Overwrites the stored content and size of one document version in place on a 2007
        /// database. Nothing is returned on failure; any SQL error surfaces as an exception from
        /// ExecuteNonQuery.
        /// </summary>
        public bool UpdateDocstreamContent2007(Guid docId, int iUIVersion, int iDocFlags, long lFileSize, byte[] content, SqlConnection conn)
        {
            // The stream row's Level is read from AllDocs before the transaction starts, because
            // AllDocStreams is keyed by Id and Level rather than by UIVersion. If no AllDocs row
            // matches, @Level is NULL and the stream update touches no row.
            string sql = "Declare @Level int\n" +
                "Select @Level = (Select Level from AllDocs with (rowlock) where Id=@DocId and UIVersion=@UIVersion)\n" +
                "begin tran ContentUpdating\n" +
                "Update AllDocs with (rowlock)\n" +
                "Set DocFlags = @DocFlags, Size = @FileSize\n" +
                "Where Id=@DocId and UIVersion=@UIVersion\n" +
                "Update AllDocStreams with (rowlock)\n" +
                "Set Content = @Content,\n" +
                "Size = @FileSize\n" +
                "Where Id=@DocId and Level=@Level\n" +
                "commit tran ContentUpdating";
            using (SqlCommand cmd = GetSqlCommand(sql, conn))
            {
                cmd.Parameters.Add(new SqlParameter("DocId", docId));
                cmd.Parameters.Add(new SqlParameter("UIVersion", iUIVersion));
                cmd.Parameters.Add(new SqlParameter("DocFlags", iDocFlags));
                cmd.Parameters.Add(new SqlParameter("FileSize", lFileSize));
                // An untyped parameter with a null value would be left unsupplied, so a null
                // content array is sent as an explicit VarBinary DBNull that stores SQL NULL.
                if (content == null)
                {
                    SqlParameter blobParam = new SqlParameter("Content", SqlDbType.VarBinary);
                    blobParam.Value = DBNull.Value;
                    cmd.Parameters.Add(blobParam);
                }
                else
                    cmd.Parameters.Add(new SqlParameter("Content", content));
                cmd.ExecuteNonQuery();
            }
            // True only means the batch ran; the affected row counts are not checked on this path.
            return true;
        }

        /// <summary>
        /// Points a 2010 document version at its content. The content array is used as a store blob
        /// reference, not as file bytes. If RBS data is usable, the version is linked to an
        /// existing or newly inserted RBS blob row. Otherwise the bytes go into the Content column
        /// as an EBS-style shallow copy. The caller's open connection is used throughout.
        /// </summary>
        public bool UpdateDocstreamContent2010(Guid docId, int iUIVersion, int iDocFlags, long lFileSize, byte[] content, byte[] rbsId, SqlConnection conn)
        {
            long blobNumber = 0;
            int collectionId = 0;
            int blobStoreId = 0;
            byte[] poolId = null;
            bool blobExists = false;
            bool hasRbs = false;

            //First we go check if the RBS references exist in the content table.
            //if they do, we need to see if any new address info is available to recalculate the RbsId.
            //if they don't, then we need to switch to EBS mode, set the blob references null,
            //and execute a shallow EBS migration.
            string checkForReferenceSql = @"
                                DECLARE @blobRow TABLE
                                (
                                   blob_number bigint,
                                   collection_id int,
                                   blob_store_id int,
                                   store_pool_id varbinary(255),
                                   already_exists bit
                                )

                                --If the RBS tables exist, do the RBS data fetching
                                IF EXISTS (SELECT 1 from INFORMATION_SCHEMA.TABLES 
                                            WHERE TABLE_SCHEMA='mssqlrbs_resources' and TABLE_NAME = 'rbs_internal_blobs')
                                    BEGIN
                                        --Get a row with all the necessary data to rebuild the RBS Id for the existing value
                                        INSERT INTO @blobRow (blob_number, collection_id, blob_store_id, store_pool_id, already_exists)
                                            SELECT [blob_number], [collection_id], [blob_store_id], [store_pool_id],1 FROM mssqlrbs_resources.rbs_internal_blobs
		                                        WHERE store_blob_id = @blobRef
                                        --If we don't have the row, get the necessary info to generate a new blob id, except for the
                                        --actual number.
                                        IF ((SELECT COUNT(*) FROM @blobRow) = 0)
	                                        BEGIN
		                                        DECLARE @collection_id int
		                                        DECLARE @blob_store_id int
		                                        SELECT @collection_id = ric.collection_id FROM mssqlrbs_resources.rbs_internal_collections ric INNER JOIN mssqlrbs_resources.rbs_internal_pools rip ON ric.collection_id = rip.collection_id WHERE owning_application='Microsoft.SharePoint' AND rip.can_store_new_blobs = 1
		                                        SELECT @blob_store_id = blob_store_id FROM mssqlrbs_resources.rbs_internal_blob_stores WHERE blob_store_name='StoragePointRBS'
		                                        INSERT INTO @blobRow (blob_number, collection_id, blob_store_id, store_pool_id, already_exists)
			                                        SELECT 0, @collection_id, @blob_store_id, (SELECT TOP 1 store_pool_id FROM mssqlrbs_resources.rbs_internal_pools WHERE collection_id = @collection_id AND blob_store_id = @blob_store_id AND can_store_new_blobs=1), 0
	                                        END
                                    END
                                ELSE
                                    --Otherwise, we just blank out the return values to indicate an EBS shallow copy.
                                    BEGIN
                                        INSERT INTO @blobRow (blob_number, collection_id, blob_store_id, store_pool_id, already_exists)
			                                SELECT 0, null, null, null, 0
	                                END
                                SELECT * FROM @blobRow";
            // The batch always emits at least one row. It returns the matching rbs_internal_blobs
            // row(s) with already_exists = 1. If none match, it returns a candidate row with
            // blob_number 0 and already_exists = 0. That row uses the writable SharePoint-owned
            // collection and the store named 'StoragePointRBS'. Without the RBS schema it returns
            // an all-null row.
            using (SqlCommand cmd = GetSqlCommand(checkForReferenceSql, conn))
            {
                if (content == null)
                {
                    //shallow RBS
                    SqlParameter blobParam = new SqlParameter("blobRef", SqlDbType.VarBinary);
                    blobParam.Value = DBNull.Value;
                    cmd.Parameters.Add(blobParam);
                }
                else
                    cmd.Parameters.Add(new SqlParameter("blobRef", content));
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first returned row is used; if the reader yields nothing the method
                    // reports failure without writing.
                    if (reader.Read())
                    {
                        // A null collection or store means either the RBS tables are absent or no
                        // matching collection or blob store was found. Both cases fall back to the
                        // shallow EBS write.
                        if (reader["blob_store_id"] == System.DBNull.Value || reader["collection_id"] == System.DBNull.Value) //No RBS data found - do Shallow EBS migration.
                        {
                            hasRbs = false;
                        }
                        else
                        {
                            hasRbs = true;
                            // already_exists is a bit column, read here as bool; it picks between
                            // relinking an existing blob row and inserting a new one.
                            blobExists = (bool)reader["already_exists"];
                            // RBS data without a writable pool cannot host a new blob reference,
                            // so this path throws instead of writing.
                            if (reader["store_pool_id"] == System.DBNull.Value)
                                throw new System.ArgumentNullException("store_pool_id", "There is no pool available to store new blob references.");
                            
                            // The casts follow the table variable's column types: bigint to long,
                            // int to int, varbinary to byte[].
                            blobNumber = (long)reader["blob_number"];
                            collectionId = (int)reader["collection_id"];
                            blobStoreId = (int)reader["blob_store_id"];
                            poolId = (byte[])reader["store_pool_id"];
                        }                        
                    }
                    else
                        return false;
                }
            }

            //This is where we check for RBS content.  If the rbsReference is there, we update the content with the blob id.
            //If it is not there, we need to add the content to the rbs table, then update the content with the blob id.
            if (!hasRbs) //No RBS reference - do Shallow EBS migration.
            {
                // Setting bit 65536 in DocFlags marks the version as stored in the Content column.
                // Content is written there and RbsId is cleared. The stream row is located through
                // AllDocs.InternalVersion, read before the transaction.
                string sql = @"
                                          Declare @InternalVersion int
                                          Select @InternalVersion = (Select InternalVersion from AllDocs with (rowlock) where Id=@DocId and UIVersion=@UIVersion)
                                          begin tran ContentUpdating
                                          Update AllDocs with (rowlock)
                                          Set DocFlags = @DocFlags | 65536, Size = @FileSize
                                          Where Id=@DocId and UIVersion=@UIVersion
                                          Update AllDocStreams with (rowlock)
                                          Set Content = @Content, RbsId = null
                                          Where Id=@DocId and InternalVersion=@InternalVersion
                                          commit tran ContentUpdating";
                using (SqlCommand cmd = GetSqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("DocId", docId));
                    cmd.Parameters.Add(new SqlParameter("UIVersion", iUIVersion));
                    cmd.Parameters.Add(new SqlParameter("DocFlags", iDocFlags));
                    cmd.Parameters.Add(new SqlParameter("FileSize", lFileSize));
                    if (content == null)
                    {
                        SqlParameter blobParam = new SqlParameter("Content", SqlDbType.VarBinary);
                        blobParam.Value = DBNull.Value;
                        cmd.Parameters.Add(blobParam);
                    }
                    else
                        cmd.Parameters.Add(new SqlParameter("Content", content));
                    int result = cmd.ExecuteNonQuery();
                    // Success requires exactly two affected rows, one in AllDocs and one in
                    // AllDocStreams; a missing row in either table returns false.
                    return (result == 2);
                }
            }
            // An RBS blob row already holds this reference, so only the document rows need to
            // point at it.
            if (blobExists)
            {
                //Update the actual rbs ID if the number or collection ID has changed.
                bool changedValue = false;
                // With no RbsId supplied by the caller, one is always built from the looked-up
                // blob number and collection.
                if (rbsId == null)
                {
                    changedValue = true;
                }
                else
                {
                    long partialBlobNumber;
                    int partialCollectionId;
                    // The supplied RbsId is decoded and compared with the blob table values. It is
                    // re-encoded only when the blob number or collection differs, so a matching
                    // reference is written back unchanged.
                    DecodeRbsBlobReference(rbsId, out partialBlobNumber, out partialCollectionId);
                    if (partialBlobNumber != blobNumber || partialCollectionId != collectionId)
                    {
                        changedValue = true;
                    }
                }
                if (changedValue)
                    rbsId = EncodeRbsBlobReference(blobNumber, collectionId);

                // Clears bit 65536 in DocFlags, empties Content and stores the RbsId, so the
                // version resolves through RBS instead of inline bytes.
                string sql = @"
                                          Declare @InternalVersion int
                                          Select @InternalVersion = (Select InternalVersion from AllDocs with (rowlock) where Id=@DocId and UIVersion=@UIVersion)
                                          begin tran ContentUpdating
                                          Update AllDocs with (rowlock)
                                          Set DocFlags = @DocFlags & ~65536, Size = @FileSize
                                          Where Id=@DocId and UIVersion=@UIVersion
                                          Update AllDocStreams with (rowlock)
                                          Set Content = null, RbsId = @RbsId
                                          Where Id=@DocId and InternalVersion=@InternalVersion
                                          commit tran ContentUpdating";
                using (SqlCommand cmd = GetSqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("DocId", docId));
                    cmd.Parameters.Add(new SqlParameter("UIVersion", iUIVersion));
                    cmd.Parameters.Add(new SqlParameter("DocFlags", iDocFlags));
                    cmd.Parameters.Add(new SqlParameter("FileSize", lFileSize));
                    cmd.Parameters.Add(new SqlParameter("RbsId", rbsId));
                    int result = cmd.ExecuteNonQuery();
                    // As on the EBS path, exactly one AllDocs row and one AllDocStreams row must
                    // change for success.
                    return (result == 2);
                }
            }
            else
            {
                //Need to generate an RbsId.
                //The RBS Id is the 14 bytes of a varbinary in use.
                //The first 8 bytes are the blob number in binary.
                //The second 6 bytes are the RBS PartialId in binary.
                byte[] partialIdBytes = new byte[6];
                // Builds the 6-byte partial ID sent as @PartialRbsId: the first four bytes carry
                // collectionId most-significant first, byte 4 stays 0 and byte 5 is 0x02. For
                // example, collectionId 3 gives {0, 0, 0, 3, 0, 2}.
                partialIdBytes[5] = 0x02;
                for (int i = 0; i < 4; i++)
                {
                    // Each divisor is 256 raised to 3, 2, 1 and 0. Integer division by the
                    // divisor, then a cast to byte, extracts one base-256 digit per position.
                    double divisor = Math.Pow(256, 3 - i);
                    partialIdBytes[i] = (byte)((long)collectionId / divisor);
                }
                //Now we need to add this information into the blobs table
                string sql = @"
                                  Declare @InternalVersion int
                                  Declare @BlobNumber bigint
                                  Declare @RbsId binary(14)

                                  Select @InternalVersion = (Select InternalVersion from AllDocs with (rowlock) where Id=@DocId and UIVersion=@UIVersion)
                                  begin tran ContentUpdating
                                          
                                  Declare @charPartialRbsId char(6)
                                  Declare @binBlobNumber binary(8)
                                  Declare @charBlobNumber char(8)
                                          
                                  Select @BlobNumber = 1 + IsNull(
                                  (Select top 1 blob_number from mssqlrbs_resources.rbs_internal_blobs 
                                  Where collection_id = @CollectionId and blob_store_id = @BlobStoreId
                                  Order by blob_number desc), 0)
                                          
                                  Select @binBlobNumber = @BlobNumber
                                  Select @charPartialRbsId = Convert(char(6), @PartialRbsId)
                                  Select @charBlobNumber = Convert(char(8), @binBlobNumber)
                                  Select @RbsId = Convert(binary(14), @charBlobNumber + @charPartialRbsId)
                   
                                  SET IDENTITY_INSERT mssqlrbs_resources.rbs_internal_blobs  ON

                                  INSERT INTO mssqlrbs_resources.rbs_internal_blobs 
                                  (blob_number, collection_id, blob_store_id, store_pool_id, store_blob_id, create_time, length)
                                  SELECT @BlobNumber, @CollectionId, @BlobStoreId, @PoolId, @BlobRef, GetDate(), @FileSize
                                            
                                  SET IDENTITY_INSERT mssqlrbs_resources.rbs_internal_blobs  OFF

                                  Update AllDocs with (rowlock)
                                  Set DocFlags = @DocFlags & ~65536, Size = @FileSize
                                  Where Id=@DocId and UIVersion=@UIVersion
                                  Update AllDocStreams with (rowlock)
                                  Set Content = null, RbsId = @RbsId
                                  Where Id=@DocId and InternalVersion=@InternalVersion
                                  commit tran ContentUpdating";
                // The batch picks the next blob number as one above the highest existing number
                // for this collection and store, or 1 if none exist. It packs that number as 8
                // binary bytes followed by the 6 partial-ID bytes into a 14-byte RbsId. With
                // IDENTITY_INSERT on, it inserts the blob row holding the reference, timestamp and
                // file size. It then updates both document tables inside the same transaction.
                using (SqlCommand cmd = GetSqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("DocId", docId));
                    cmd.Parameters.Add(new SqlParameter("UIVersion", iUIVersion));
                    cmd.Parameters.Add(new SqlParameter("DocFlags", iDocFlags));
                    cmd.Parameters.Add(new SqlParameter("FileSize", lFileSize));
                    // The C# EncodeRbsBlobReference helper is not used on this path; the RbsId is
                    // assembled in SQL from these bytes and the computed blob number.
                    cmd.Parameters.Add(new SqlParameter("PartialRbsId", partialIdBytes));
                    cmd.Parameters.Add(new SqlParameter("CollectionId", collectionId));
                    cmd.Parameters.Add(new SqlParameter("BlobStoreId", blobStoreId));
                    cmd.Parameters.Add(new SqlParameter("PoolId", poolId));
                    if (content == null)
                    {
                        SqlParameter blobParam = new SqlParameter("BlobRef", SqlDbType.VarBinary);
                        blobParam.Value = DBNull.Value;
                        cmd.Parameters.Add(blobParam);
                    }
                    else
                        cmd.Parameters.Add(new SqlParameter("BlobRef", content));
                    int result = cmd.ExecuteNonQuery();
                    // Three affected rows are expected here: the inserted blob row plus the
                    // AllDocs and AllDocStreams updates.
                    return (result == 3);
                }
            }
        }

        /// <summary>
        /// Returns externalization metadata for current document versions, optionally limited to a
        /// list of ids and/or a folder. 2003 databases get null.
        /// </summary>
        public Hashtable GetExternalizationMetadata(string[] docIds, string sParentFolder, bool bRecursive)
        {
            if (this.SharePointVersion.IsSharePoint2003)
                return null;
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                // The connection is handed over unopened; SqlDataAdapter.Fill opens and closes a
                // closed connection itself.
                return GetExternalizationMetadata(docIds, sParentFolder, bRecursive, conn);
            }
        }

        /// <summary>
        /// Builds a filtered SELECT for the version in use and returns each row in a Hashtable
        /// keyed by id text followed by UI version text. With no ids and no folder, every current
        /// document is returned.
        /// </summary>
        private Hashtable GetExternalizationMetadata(string[] docIds, string sParentFolder, bool bRecursive, SqlConnection conn)
        {
            DataTable table = new DataTable("Externalization");
            StringBuilder docIdList = new StringBuilder();
            int count = 1;
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (docIds != null && docIds.Length > 0)
            {
                foreach (var docId in docIds)
                {
                    if (docIdList.Length > 0)
                        docIdList.Append(",");
                    // Each id becomes its own numbered parameter, @DocId1, @DocId2 and so on, so
                    // the IN list never embeds raw id text in the SQL.
                    string docIdParam = "@DocId" + count.ToString();
                    docIdList.Append(docIdParam);
                    parameters.Add(new SqlParameter(docIdParam, docId));
                    count++;

                }
            }
            // Every filter fragment ends in "and ", so the final version-specific condition can
            // always be appended after zero, one or two fragments.
            string whereDocs = (docIdList.Length > 0) ? "d.ID in (" + docIdList.ToString() + ") and " : "";
            string whereFolder = "";
            if (!string.IsNullOrEmpty(sParentFolder))
            {
                // The recursive form uses a LIKE prefix match on DirName; the non-recursive form
                // requires the exact folder.
                whereFolder = bRecursive ? "d.DirName like @ParentFolder + '%' and " : "d.DirName = @ParentFolder and ";
                parameters.Add(new SqlParameter("@ParentFolder", sParentFolder));
            }

            string sql;
            // On 2013 or later only AllDocs is read and no RbsId column is returned. On 2010 the
            // stream row is joined by InternalVersion to expose RbsId. Earlier versions join
            // streams by Id and keep only Level 1 streams.
            if (this.SharePointVersion.IsSharePoint2013OrLater)
                sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize \n" +
                " From AllDocs d with (nolock)\n" +
                "  where " + whereDocs + whereFolder + "d.IsCurrentVersion='1'";
            else if (this.SharePointVersion.IsSharePoint2010OrLater)
                sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize, s.RbsId\n" +
                    " From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.InternalVersion=d.InternalVersion and s.Id=d.Id\n" +
                    "  where " + whereDocs + whereFolder + "d.IsCurrentVersion='1'";
            else
                sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize\n" +
                    "  From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.Id=d.Id\n" +
                    "  where " + whereDocs + whereFolder + "s.Level='1'";
            using (SqlCommand cmd = GetSqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters.ToArray());
                using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                    dataAdapter.Fill(table); 
            }

            Hashtable metadata = new Hashtable(table.Rows.Count);
            foreach (DataRow row in table.Rows)
            {
                // The key is simple concatenation: a row with UIVersion 512 is stored under its Id
                // text followed by "512". Hashtable.Add throws if two rows produce the same key.
                metadata.Add(row["Id"].ToString() + row["UIVersion"].ToString(), row);
            }
            return metadata;
        }

        /// <summary>
        /// Returns metadata for one document: its current row only, or, with bIncludeVersions,
        /// every AllDocs row for the id plus its version-table rows. Everything is merged into one
        /// Hashtable under the same id-plus-version key. 2003 databases get null.
        /// </summary>
        public Hashtable GetExternalizationMetadata(string sDocId, bool bIncludeVersions)
        {
            if (this.SharePointVersion.IsSharePoint2003)
                return null;
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                // The connection is opened explicitly, so both Fill calls below reuse one open
                // connection instead of opening and closing it each time.
                conn.Open();
                DataTable currentItemTable = new DataTable("Externalization");
                string sql;
                // Without bIncludeVersions each query is narrowed to the current row, by
                // IsCurrentVersion on 2010 and later or by stream Level 1 on earlier versions.
                if (this.SharePointVersion.IsSharePoint2013OrLater)
                    sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize \n" +
                        "From AllDocs d with (nolock) \n" +
                        "Where d.ID=@DocId" + (bIncludeVersions ? "" : " and d.IsCurrentVersion='1'");
                else if (this.SharePointVersion.IsSharePoint2010OrLater)
                    sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize, s.RbsId \n" +
                        "From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.InternalVersion=d.InternalVersion and s.Id=d.Id \n" +
                        "Where d.ID=@DocId" + (bIncludeVersions ? "" : " and d.IsCurrentVersion='1'");
                else
                    sql = "Select d.Id, d.UIVersion, d.DocFlags as _DocFlags, d.Size as _FileSize\n" +
                        "From AllDocStreams s with (nolock) join AllDocs d with (nolock) on s.Level=d.Level and s.Id=d.Id \n" +
                        "Where d.ID=@DocId" + (bIncludeVersions ? "" : " and s.Level='1'");
                using (SqlCommand cmd = GetSqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new SqlParameter("DocId", sDocId));
                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                        dataAdapter.Fill(currentItemTable);
                }
                DataTable otherItemTable = new DataTable("VersionExternalization");
                if (bIncludeVersions)
                {
                    string versionSql;
                    // On pre-2010 databases the version number column is aliased as UIVersion, so
                    // version rows produce keys in the same form as current rows.
                    if (this.SharePointVersion.IsSharePoint2013OrLater)
                        versionSql = "Select v.Id, v.UIVersion, v.DocFlags as _DocFlags, v.Size as _FileSize \n" +
                            "From AllDocVersions v with (nolock) \n" +
                            "Where v.ID=@DocId";
                    else if (this.SharePointVersion.IsSharePoint2010OrLater)
                        versionSql = "Select v.Id, v.UIVersion, v.DocFlags as _DocFlags, v.Size as _FileSize, s.RbsId \n" +
                            "From AllDocStreams s with (nolock) join DocVersions v with (nolock) on s.InternalVersion=v.InternalVersion and s.Id=v.Id \n" +
                            "Where v.ID=@DocId";
                    else
                        versionSql = "Select v.Id, v.Version as UIVersion, v.DocFlags as _DocFlags, v.Size as _FileSize \n" +
                            "From DocVersions v with (nolock) where v.ID=@DocId";
                    using (SqlCommand cmd = GetSqlCommand(versionSql, conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("DocId", sDocId));
                        using (SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd))
                            dataAdapter.Fill(otherItemTable);
                    }
                }
                // otherItemTable is always created, so its row count is always added; it is simply
                // empty when versions were not requested.
                Hashtable metadata = new Hashtable(currentItemTable.Rows.Count + (otherItemTable != null ? otherItemTable.Rows.Count : 0));
                foreach (DataRow row in currentItemTable.Rows)
                {
                    metadata.Add(row["Id"].ToString() + row["UIVersion"].ToString(), row);
                }
                // Version rows go into the same Hashtable as current rows; a key already added
                // from the first table makes Add throw.
                foreach (DataRow row in otherItemTable.Rows)
                {
                    metadata.Add(row["Id"].ToString() + row["UIVersion"].ToString(), row);
                }
                return metadata;
            }
        }

        /// <summary>
        /// Updates the Modified and Created fields for the given <see cref="WorkflowAssociationInfo"/>.
        /// </summary>
        /// <param name="sWorkflowAssociationID">The Id of the <see cref="WorkflowAssociationInfo"/></param>
        /// <param name="sCreatedTime">The string serialized value of the created time.</param>
        /// <param name="sModifiedTime">The string serialized value of the modified time.</param>
        /// <returns> Whether this adapter can perform this operation. </returns>
        public bool UpdateWorkflowAssociationModifiedTime(string sWorkflowAssociationID, string sCreatedTime, string sModifiedTime)
        {
            DateTime modifiedTime;
            DateTime createdTime;
            // Both strings must parse under the current culture's rules before any database
            // access. If the modified time fails, the created time is not even parsed and the
            // method returns false.
            if (DateTime.TryParse(sModifiedTime, out modifiedTime) && DateTime.TryParse(sCreatedTime, out createdTime))
            {
                using (SqlConnection conn = new SqlConnection(this.ConnectionString))
                {
                    conn.Open();
                    string sql = "Update WorkflowAssociation " + "set Modified = @Modified, Created = @Created " + "where Id = @WorkflowAssociationID";
                    using (SqlCommand cmd = this.GetSqlCommand(sql, conn))
                    {
                        cmd.Parameters.Add(new SqlParameter("Modified", modifiedTime));
                        cmd.Parameters.Add(new SqlParameter("Created", createdTime));
                        cmd.Parameters.Add(new SqlParameter("WorkflowAssociationID", sWorkflowAssociationID));
                        cmd.ExecuteNonQuery();
                    }
                }
                // True is returned once the update runs, even if no WorkflowAssociation row has
                // that Id.
                return true;
            }
            return false;
        }
    }
}
