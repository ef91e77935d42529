/*
 * Exports frequency analysis models. It collects the IDs of models matching ModelType, then for
 * each one, in parallel, reads the full model. The first result set goes to a WordLists file and
 * the second to a ModelStats file. Each model becomes a ModelID element carrying those file names,
 * gathered in a thread-safe bag under one Model element, and all iterations share a single
 * ModelData instance.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;

#pragma warning disable 1573
namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// FAExport
    /// </summary>
    public class FAExport : ExportBase
    {
        #region Public Methods
        /// <summary>
        /// Export Model data
        /// </summary>
        /// <returns></returns>
        public override XElement Export()
        {
            Logger.Instance.Info($"Export All Data started for FA Model with Version Number {this.ModelVersionNumber}");

            ModelData modelData = new ModelData();

            // Called with no argument, so the filter uses this exporter's ModelType.
            List<int> modelCollection = this.RetrieveModelByType();
            XElement modelsElement = XmlUtility.CreateElement("Model", "Type", this.ModelType.ToString());

            // Elements arrive from parallel iterations, so the order of ModelID elements in the
            // output need not follow modelCollection.
            ConcurrentBag<XElement> xElementCollection = new ConcurrentBag<XElement>();

            // Process the list in parallel
            Parallel.ForEach(modelCollection, this.paralleOptions, (modelID, parallelState) =>
            {
                Logger.Instance.Info($"Frequency Analysis Models : Export started for Model ID {modelID}");

                XElement modelIDElement = XmlUtility.CreateElement("ModelID", "ID", modelID.ToString());

                IDataReader dataReader = null;

                try
                {
                    dataReader = modelData.GetEntireFAModel(modelID);

                    if (dataReader != null)
                    {
                        var fileName = this.ExportToCSVFile(dataReader);

                        modelIDElement.Add(this.CreateFileElement("WordLists", Path.GetFileName(fileName.Item1)));
                        modelIDElement.Add(this.CreateFileElement("ModelStats", Path.GetFileName(fileName.Item2)));
                    }

                }
                catch (Exception ex)
                {
                    // A failure on one model is logged and swallowed, so the other models still
                    // export.
                    Logger.Instance.Error(ex);
                }
                finally
                {
                    if (dataReader != null)
                    {
                        dataReader.Close();
                        dataReader.Dispose();
                    }

                    // Added in finally, so a model whose export failed still appears, only without
                    // file elements.
                    xElementCollection.Add(modelIDElement);
                    Logger.Instance.Info($"Frequency Analysis Models : Export ended for Model ID {modelID}");
                }
            });

            modelsElement.AddChildNodes(xElementCollection.ToArray());

            Logger.Instance.Info($"Export All Data ended for FA Model with Version Number {this.ModelVersionNumber}");
            return modelsElement;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Write FA model data to CSV file
        /// </summary>
        /// <param name="dataReader"></param>
        private Tuple<string, string> ExportToCSVFile(IDataReader dataReader)
        {
            var fileName1 = this.GenerateFileName();
            this.WriteCsvFile(dataReader, fileName1);

            var fileName2 = string.Empty;

            // Without a second result set, fileName2 stays empty and ModelStats gets an empty
            // FileName, which ImportBase.GetFilePath treats as no file.
            if (dataReader.NextResult())
            {
                fileName2 = this.GenerateFileName();
                this.WriteCsvFile(dataReader, fileName2);
            }

            return new Tuple<string, string>(fileName1, fileName2);
        }
        #endregion
    }
}
