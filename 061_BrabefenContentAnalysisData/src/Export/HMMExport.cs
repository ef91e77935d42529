/*
 * Exports each HMM model's four database result sets to CSV files and returns an XML element
 * listing the file names for each model. Export gets the HMM model IDs and handles them in
 * parallel. For each ID, ExportToCSVFile walks one multi-result-set reader in a fixed order:
 * states, initial probabilities, transitions, then symbol distributions. Each model's element goes
 * into a shared concurrent bag and is attached to the root after the loop, so the ModelID children
 * may come out in any order.
 */
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// This class contains the methods to export Hidden Markov Model data from database to CSV files
    /// </summary>
    public class HMMExport : ExportBase
    {
        /// <summary>
        /// This method calls the methods that exports each of the HMM tables data to CSV file
        /// </summary>
        public override XElement Export()
        {
            Logger.Instance.Info(String.Format("Export All Data started for HMM with Version Number {0}", ModelVersionNumber));
            ModelData objModelData = new ModelData();
            // Model IDs are queried with the HMM type, while the root's Type attribute on the next
            // line comes from the ModelType property.
            var modelIDs = RetrieveModelByType(Common.Enumerations.ModelTypes.HMM);
            var dataElement = Utility.XmlUtility.CreateElement("Model", "Type", ModelType.ToString());
            // A concurrent bag is used because the parallel loop bodies add their elements from
            // several threads at once.
            ConcurrentBag<XElement> lstModelIDChildElement = new ConcurrentBag<XElement>();
            Parallel.ForEach(modelIDs, paralleOptions, (modelID, parallelState) =>
            {
                Logger.Instance.Info(String.Format("Hidden Markov Models : Export started for Model ID {0}", modelID));
                var modelIDChildElement = Utility.XmlUtility.CreateElement("ModelID", "ID", modelID.ToString());
                IDataReader dataReader = null;
                try
                {
                    dataReader = objModelData.GetEntireHmm(modelID);
                    if (dataReader != null)
                    {
                        // A missing result set gives an empty name, and Path.GetFileName turns it
                        // into an empty file element rather than skipping it.
                        var fileNames = ExportToCSVFile(dataReader);
                        modelIDChildElement.Add(CreateFileElement("States", Path.GetFileName(fileNames.Item1)));
                        modelIDChildElement.Add(CreateFileElement("StateInitialProbabilities", Path.GetFileName(fileNames.Item2)));
                        modelIDChildElement.Add(CreateFileElement("StateTransitions", Path.GetFileName(fileNames.Item3)));
                        modelIDChildElement.Add(CreateFileElement("StateSymbolDistributions", Path.GetFileName(fileNames.Item4)));
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so one failing model does not stop
                    // the others; its element may have only some file children, or none.
                    Logger.Instance.Error(ex);
                    //Consume exception
                }
                finally
                {
                    if (dataReader != null)
                    {
                        dataReader.Close();
                        dataReader.Dispose();
                    }
                    // This runs in finally, so every model ID gets a ModelID element, even when
                    // the fetch failed or returned a null reader.
                    lstModelIDChildElement.Add(modelIDChildElement);
                    Logger.Instance.Info(String.Format("Hidden Markov Models : Export ended for Model ID {0}", modelID));
                }
            });
            Utility.XmlUtility.AddChildNodes(dataElement, lstModelIDChildElement.ToArray());
            Logger.Instance.Info(String.Format("Export All Data ended for HMM with Version Number {0}", ModelVersionNumber));
            return dataElement;
        }

        /// <summary>
        /// This method creates a CSV file for each of the HMM tables data and returns all the 4 CSV file names
        /// </summary>
        /// <param name="dataReader">A pointer that gives access to the data read from the DB</param>
        private Tuple<String, String, String, String> ExportToCSVFile(IDataReader dataReader)
        {
            #region States
            // The reader is already on its first result set, so the states file is always written
            // without calling NextResult.
            var fileName = GenerateFileName();
            WriteCsvFile(dataReader, fileName);
            #endregion States

            #region StateInitialProbabilities
            var stateInitialProbabilitiesFileName = String.Empty;
            // NextResult moves to the next result set. For example, a reader with two result sets
            // yields (states, initial, "", "").
            if (dataReader.NextResult())
            {
                stateInitialProbabilitiesFileName = GenerateFileName();
                WriteCsvFile(dataReader, stateInitialProbabilitiesFileName);
            }
            #endregion StateInitialProbabilities

            #region StateTransitions
            var stateTransitionsFileName = String.Empty;
            if (dataReader.NextResult())
            {
                stateTransitionsFileName = GenerateFileName();
                WriteCsvFile(dataReader, stateTransitionsFileName);
            }
            #endregion StateTransitions

            #region StateSymbolDistributions
            var stateSymbolDistributionsFileName = String.Empty;
            if (dataReader.NextResult())
            {
                stateSymbolDistributionsFileName = GenerateFileName();
                WriteCsvFile(dataReader, stateSymbolDistributionsFileName);
            }
            #endregion StateSymbolDistributions

            // Tuple order must match the Item1 to Item4 element names that Export assigns.
            return Tuple.Create(fileName, stateInitialProbabilitiesFileName, stateTransitionsFileName, stateSymbolDistributionsFileName);
        }
    }
}
