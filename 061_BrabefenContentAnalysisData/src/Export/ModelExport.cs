/*
 * Exports the default tenant's full models list to one storage file, without filtering by type,
 * and returns a Models element whose FileName child names that file. Errors are logged and
 * swallowed, and the element then comes back without a FileName child.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Dynamic;

namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// ModelExport
    /// </summary>
    public class ModelExport : ExportBase
    {
        #region Public Methods

        public override XElement Export()
        {
            Logger.Instance.Info($"Export All Data started for Models with Version Number {this.ModelVersionNumber}");
            XElement objectsElement = XmlUtility.CreateElement("Models");

            IDataReader dataReader = null;

            try
            {
                ModelData mData = new ModelData();
                dataReader = mData.GetDefaultTenantModels();

                if (dataReader != null)
                {
                    string fileName = this.ExportToCSVFile(dataReader);
                    // Only the GUID file name is kept; on import, the version folder is rebuilt
                    // from ModelVersionNumber.
                    objectsElement.Add(XmlUtility.CreateElement("FileName", Path.GetFileName(fileName)));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }

            Logger.Instance.Info($"Export All Data ended for Models with Version Number {this.ModelVersionNumber}");
            return objectsElement;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Write Model to CSV file
        /// </summary>
        /// <param name="dataReader"></param>
        private string ExportToCSVFile(IDataReader dataReader)
        {
            // WriteCsvFile reads the reader to its end, and the returned path still includes the
            // version folder.
            var fileName = this.GenerateFileName();
            this.WriteCsvFile(dataReader, fileName);

            return fileName;
        }
        #endregion
    }
}
