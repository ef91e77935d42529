/*
 * Provides the shared import path: an element from the export XML names a CSV file, the file is
 * read from storage into a list of row objects, and the list is bulk-copied into the SQL table
 * named by the row type's ClassAttribute. Before BulkImport runs, the caller must set DataElement,
 * ModelVersionNumber, DefaultTenant, ServerActivity and ImportManager. Row types are plain classes
 * whose public fields give the column names, and each CSV column is assigned to the field at the
 * same position.
 */
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// ImportBase
    /// </summary>
    public class ImportBase : IImport
    {        
        #region Public Properties

        public ModelTypes ModelType { get; set; }
        public int ModelVersionNumber { get; set; }
        /// <summary>
        /// Supplies the SQL connection and transaction that every BulkImport uses, so all bulk
        /// copies run inside that one transaction.
        /// </summary>
        public BulkCopyManager ImportManager { get; set; }
        /// <summary>
        /// The element whose FileName child names the file to load; NNImport replaces it for each
        /// model part before calling BulkImport.
        /// </summary>
        public XElement DataElement { get; set; }
        /// <summary>
        /// Tenant passed to storage when reading files; the exporters wrote them under the
        /// TenantOfAdminUser setting.
        /// </summary>
        public string DefaultTenant { get; set; }
        public IServerActivity ServerActivity { get; set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// Import
        /// </summary>
        /// <returns></returns>
        public virtual bool Import()
        {
            // Subclasses override this; the base version does nothing and reports success.
            return true;
        }
        #endregion

        #region Protected/Private Methods
        /// <summary>
        /// Get File path
        /// </summary>
        /// <param name="xElement"></param>
        /// <returns></returns>
        protected string GetFilePath(XElement xElement)
        {
            string fileName = string.Empty;
            // A missing FileName child or an empty value yields an empty string, which BulkImport
            // reads as nothing to import.
            XElement fileNameElement = xElement.GetChildNode("FileName");
            
            if (fileNameElement != null)
            {
                fileName = fileNameElement.Value.ConvertToString();
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            return this.GetStorageFilePath(fileName);
        }

        /// <summary>
        /// Get StorageFilePath
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string GetStorageFilePath(string fileName)
        {
            // Rebuilds the exporter's path: abc.csv with ModelVersionNumber 3 becomes
            // ContentAnalysisModels\3\abc.csv, so this version must match the one used at export.
            return string.Format("{0}\\{1}\\{2}", "ContentAnalysisModels", this.ModelVersionNumber, fileName);
        }

        /// <summary>
        /// Read Storage File
        /// </summary>
        /// <param name="storagefilePath"></param>
        /// <returns></returns>
        protected MemoryStream ReadStorageFile(string storagefilePath)
        {
            var cloudCoreHelper = new CloudCoreHelper();
            // The whole file is read into a MemoryStream under DefaultTenant, and the caller
            // disposes it.
            return cloudCoreHelper.GetMemoryStreamFromStorageLocation(DefaultTenant, storagefilePath);
        }

        /// <summary>
        /// BulkCopy Operation
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="infoClass"></param>
        /// <returns></returns>
        protected void BulkImport<T>(T infoClass) where T : class
        {
            ServerActivity.UpdateRemarks("Start Model Import - {0}", this.GetType().Name);

            // KeepIdentity inserts the identity values from the file instead of generating new
            // ones, and TableLock takes a table lock for the copy.
            var bulkCopyOptions = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock;
            string fileName = this.GetFilePath(DataElement);
            // A missing file is logged and skipped rather than treated as an error, so the
            // subclass Import still returns true.
            if (string.IsNullOrEmpty(fileName))
            {
                Logger.Instance.Info(string.Format("Model Import - File not found for {0} Import", this.GetType().Name));
                return;
            }
            // The ClassAttribute supplies the destination table; a row type without it fails here,
            // before the file is read.
            var classAttributes = Attribute.GetCustomAttribute(infoClass.GetType(), typeof(ClassAttribute)) as ClassAttribute;

            if (classAttributes == null)
            {
                throw new CustomAttributeFormatException(string.Format("{0} - {1}", infoClass.GetType().Name, "Not able to retrive class attribute"));
            }

            var fields = this.GetFieldCollction<T>(infoClass);
            // The whole file becomes objects before the copy starts, so memory use grows with file
            // size.
            List<T> genericList = this.GetCollection<T>(infoClass, fileName);

            using (var bulkCopy = new SqlBulkCopy(this.ImportManager.sqlConnection, bulkCopyOptions, this.ImportManager.sqlTransaction))
            {
                bulkCopy.DestinationTableName = classAttributes.TableName;

                // bulk copy settings                
                bulkCopy.BatchSize = 300; // 300 rows                
                bulkCopy.BulkCopyTimeout = 0;  // 0 - NO TIMEOUT

                foreach (var field in fields)
                {
                    // Each field maps to a column of the same name, so the table columns must
                    // carry the field names exactly.
                    bulkCopy.ColumnMappings.Add(new SqlBulkCopyColumnMapping(field.Name, field.Name));
                }

                // The list is exposed as a data reader for SqlBulkCopy, which sends it in batches
                // of 300 rows.
                using (var reader = new GenericDataReader<T>(genericList))
                {
                    // bulk copy load data
                    bulkCopy.WriteToServer(reader);
                }
            }

            // Reached only when the copy did not throw.
            ServerActivity.UpdateRemarks("Completed Model Import - {0}", this.GetType().Name);
        }
        /// <summary>
        /// Get field collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="infoClass"></param>
        /// <returns></returns>
        private FieldInfo[] GetFieldCollction<T>(T infoClass)where T : class
        {
            FieldInfo[] fields = infoClass.GetType().GetFields();

            if (fields == null)
            {
                MissingMemberException exception = new MissingMemberException(string.Format("{0} - {1}", infoClass.GetType().Name, "Not able to retrive fields from class"));

                Logger.Instance.Error(exception);
                throw exception;
            }

            return fields;
        }

        /// <summary>
        /// Generic collection from CSV file
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="infoClass"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private List<T> GetCollection<T>(T infoClass, string fileName) where T : class
        {
            using (MemoryStream memoryStream = this.ReadStorageFile(fileName))
            {
                // Rewinds the stream, because reading starts from the current position.
                memoryStream.Position = 0;

                using (var reader = new StreamReader(memoryStream))
                {
                   return  this.PrepareGenericList<T>(infoClass, reader);                   
                }
            }
        }

        /// <summary>
        /// Prepare generic List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="infoClass"></param>
        /// <param name="reader"></param>
        /// <returns></returns>
        private List<T> PrepareGenericList<T>(T infoClass, StreamReader reader) where T : class
        {
            List<T> genericList = new List<T>();
            FieldInfo[] fields = this.GetFieldCollction<T>(infoClass);

            // Skips the header that ColumnNames wrote on export; an empty file yields an empty
            // list.
            reader.ReadLine(); // Header field should be skipped

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                // Splits on ╣, the separator WriteCsvFile writes, so column i is simply the i-th
                // piece.
                var values = line.Split(new char[] { '╣' }); //This character is very less probability of occuring in actual document class
                // Each line gets a fresh instance, so fields whose values are blank keep their
                // defaults (0 or null).
                T tempClass = Activator.CreateInstance<T>();

                for (int i = 0; i < values.Length; i++)
                {
                    // Blank or whitespace-only values are skipped rather than converted, which is
                    // how DBNull values written as empty strings come back as defaults.
                    if (!string.IsNullOrWhiteSpace(values[i]))
                    {
                        object objValue;
                        // The field's declared type picks the converter, and any type not listed,
                        // such as string, takes the raw text.
                        if (fields[i].FieldType.Equals(typeof(int)))
                        {
                            objValue = values[i].ConvertToInt32();
                        }
                        else if (fields[i].FieldType.Equals(typeof(Nullable<int>)))
                        {
                            objValue = values[i].ConvertToNullableInt32();
                        }
                        else if (fields[i].FieldType.Equals(typeof(Int16)))
                        {
                            objValue = values[i].ConvertToInt16();
                        }
                        else if (fields[i].FieldType.Equals(typeof(Nullable<DateTime>)))
                        {
                            objValue = values[i].ConvertToNullableDateTime();
                        }
                        else if (fields[i].FieldType.Equals(typeof(DateTime)))
                        {
                            objValue = values[i].ConvertToDateTime();
                        }
                        else if (fields[i].FieldType.Equals(typeof(double)))
                        {
                            objValue = values[i].ConvertToDouble();
                        }
                        else if (fields[i].FieldType.Equals(typeof(Nullable<double>)))
                        {
                            objValue = values[i].ConvertToNullableDouble();
                        }
                        else if (fields[i].FieldType.Equals(typeof(bool)))
                        {
                            objValue = values[i].ConvertToBoolean();
                        }
                        else if (fields[i].FieldType.Equals(typeof(Guid)))
                        {
                            objValue = values[i].ConvertToGuid();
                        }
                        else
                        {
                            objValue = values[i];
                        }

                        fields[i].SetValue(tempClass, objValue);
                    }
                }

                genericList.Add(tempClass);
            }

            return genericList;
        }
        #endregion
    }
}
