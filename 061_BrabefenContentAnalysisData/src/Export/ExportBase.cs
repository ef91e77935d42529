/*
 * Supplies the shared pieces the exporters build on. It writes an IDataReader result set to a
 * storage file as lines of fields joined by the ╣ character, and names each file under a folder
 * for the model version. It also finds model IDs of one type among the default tenant's models,
 * and wraps file names in XML elements. ModelType and ModelVersionNumber must be set before any
 * export, because they choose the models and the folder.
 */
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

#pragma warning disable 1573
namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// ExportBase
    /// </summary>
    public class ExportBase : IExport
    {
        /// <summary>
        /// Read once, when the type is first used, from the MaxParallelThreads setting; it
        /// multiplies the processor count below.
        /// </summary>
        protected static readonly int defaultParallelThreads = SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32();

        #region Constructors
        public ExportBase()
        {

        }
        #endregion

        #region Protected Properties
        /// <summary>
        /// With 4 processors and MaxParallelThreads set to 2, at most 8 iterations run at once;
        /// FAExport passes this to Parallel.ForEach.
        /// </summary>
        protected ParallelOptions paralleOptions = new ParallelOptions { MaxDegreeOfParallelism = System.Environment.ProcessorCount * defaultParallelThreads };
        #endregion

        #region Public Methods
        public ModelTypes ModelType { get; set; }
        public int ModelVersionNumber { get; set; }
       
        public virtual XElement Export()
        {
            return new XElement("");
        }                
        #endregion

        #region Protected/Private Methods

        /// <summary>
        /// Write CSV file based on data reader
        /// </summary>
        /// <param name="dataReader"></param>
        /// <param name="filePath"></param>
        protected void WriteCsvFile(IDataReader dataReader, string filePath)
        {
            // The file is written to storage under the tenant named by the TenantOfAdminUser
            // setting, while ImportBase reads it back using its own DefaultTenant.
            var cloudCoreHelper = new CloudCoreHelper();
            string defaultTenant = SettingHelper.GetSettingValue("TenantOfAdminUser");

            using (System.IO.StreamWriter sw = cloudCoreHelper.GetStorageStreamWriter(filePath, defaultTenant))
            {
                // The header row comes first, and PrepareGenericList on the import side skips
                // exactly one line before reading data.
                sw.WriteLine(ColumnNames(dataReader));

                // Reads the current result set to its end, so a caller can then move on with
                // NextResult.
                while (dataReader.Read())
                {
                    string rowData = "";

                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        // Each value is appended through its string form, and a DBNull becomes an
                        // empty string, so the row (5, NULL, 0.5) is written as 5╣╣0.5.
                        rowData += dataReader[i];

                        if (i < dataReader.FieldCount - 1)
                        {
                            rowData += "╣";
                        }
                    }

                    sw.WriteLine(rowData);
                }
            }
        }

        /// <summary>
        /// Generate unique file path
        /// </summary>
        protected string GenerateFileName()
        {
            // Builds ContentAnalysisModels\<version>\<new GUID>.csv, for example
            // ContentAnalysisModels\3\<guid>.csv for version 3; the exporters keep only the last
            // part, and ImportBase.GetStorageFilePath rebuilds the folder.
            return string.Format("{0}\\{1}\\{2}{3}", "ContentAnalysisModels", ModelVersionNumber, Guid.NewGuid(), ".csv");
        }

        /// <summary>
        /// Retrieve specific Model by ModelType
        /// </summary>
        protected List<int> RetrieveModelByType(ModelTypes modelType = ModelTypes.None)
        {
            List<int> modelCollection = new List<int>();
            IDataReader dataReader = null;
            try
            {                
                ModelData mData = new ModelData();                
                // Reads all default-tenant models and keeps the ModelIDs whose ModelTypeID
                // matches, in the order the reader returns them.
                dataReader = mData.GetDefaultTenantModels();

                while (dataReader.Read())
                {
                    int type = dataReader["ModelTypeID"].ConvertToInt32();

                    // ModelTypes.None means no type was passed, so the instance's ModelType is
                    // used; an explicit argument overrides it.
                    if (type.Equals((int)(modelType == ModelTypes.None ? this.ModelType : modelType)))
                    {
                        modelCollection.Add(dataReader["ModelID"].ConvertToInt32());
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, while the finally block still closes the reader.
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            return modelCollection;
        }
        /// <summary>
        /// Create xml element with file name
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected XElement CreateFileElement(string elementName, string fileName)
        {
            // The result is an element named elementName holding one FileName child, the shape
            // ImportBase.GetFilePath looks for.
            XElement xElement = XmlUtility.CreateElement(elementName);
            xElement.Add(XmlUtility.CreateElement("FileName", fileName));

            return xElement;
        }
        /// <summary>
        /// Column Names
        /// </summary>
        /// <param name="dataReader"></param>
        /// <returns></returns>
        private string ColumnNames(IDataReader dataReader)
        {
            var headerString = new StringBuilder();

            for (int i = 0; i < dataReader.FieldCount; i++)
            {
                // A column without a name leaves an empty header cell, but its separator is still
                // written, so header and data lines keep the same field count.
                if (dataReader.GetName(i) != null)
                {
                    headerString.Append(dataReader.GetName(i));
                }

                if (i < dataReader.FieldCount - 1)
                {
                    headerString.Append('╣');
                }
            }

            return headerString.ToString();
        }

        #endregion
    }
}
