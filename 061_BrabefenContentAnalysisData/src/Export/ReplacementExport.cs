using System;
using System.Data;
using System.IO;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// This class contains the methods to export Replacement model data from database to CSV files
    /// </summary>
    public class ReplacementExport : ExportBase
    {
        /// <summary>
        /// This method calls the methods that exports Replacements table data to CSV file
        /// </summary>
        public override XElement Export()
        {
            Logger.Instance.Info(String.Format("Export All Data started for Replacements with Version Number {0}", ModelVersionNumber));
            var modelElement = Utility.XmlUtility.CreateElement("Replacements");
            IDataReader dataReader = null;
            try
            {
                ReplacementData objReplacementData = new ReplacementData();
                dataReader = objReplacementData.GetDefaultReplacements();
                if (dataReader != null)
                {
                    var fileName = ExportToCSVFile(dataReader);
                    modelElement.Add(Utility.XmlUtility.CreateElement("FileName", Path.GetFileName(fileName)));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                //Consume Exception
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader.Dispose();
                }
            }
            Logger.Instance.Info(String.Format("Export All Data end for Replacements with Version Number {0}", ModelVersionNumber));
            return modelElement;
        }

        /// <summary>
        /// This method creates a CSV file for each of the Replacements table data
        /// </summary>
        /// <param name="dataReader">A pointer that gives access to the data read from the DB</param>
        private String ExportToCSVFile(IDataReader dataReader)
        {
            var fileName = GenerateFileName();
            WriteCsvFile(dataReader, fileName);
            return fileName;
        }
    }
}
