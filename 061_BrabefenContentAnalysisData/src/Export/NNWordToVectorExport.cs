using System;
using System.Data;
using System.IO;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// This class contains the methods to export Neural Word to Vector data from database to CSV files
    /// </summary>
    public class NNWordToVectorExport : ExportBase
    {
        /// <summary>
        /// This method calls the methods that exports NN Word2Vector table data to CSV file
        /// </summary>
        public override XElement Export()
        {
            Logger.Instance.Info(String.Format("Export All Data started for NN Word to Vector with Version Number {0}", ModelVersionNumber));
            var wordToVectorElement = Utility.XmlUtility.CreateElement("WordToVector");
            IDataReader dataReader = null;
            try
            {
                var modelIDs = RetrieveModelByType(Common.Enumerations.ModelTypes.NN);
                if (modelIDs != null && modelIDs.Count > 0)
                {
                    ModelData objWord2VecData = new ModelData();
                    dataReader = objWord2VecData.GetAllWord2Vectors(modelIDs[0]);
                    if (dataReader != null)
                    {
                        var fileName = ExportToCSVFile(dataReader);
                        wordToVectorElement.Add(Utility.XmlUtility.CreateElement("FileName", Path.GetFileName(fileName)));
                    }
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
            Logger.Instance.Info(String.Format("Export All Data ended for NN Word to Vector with Version Number {0}", ModelVersionNumber));
            return wordToVectorElement;
        }

        /// <summary>
        /// This method creates a CSV file for each of the NN Word2Vector table data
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
