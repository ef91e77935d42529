using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brabefen.ContentAnalysis.Utility;
namespace Brabefen.ContentAnalysis.Data.Export
{
    /// <summary>
    /// This class contains the methods to export Neural Network model data from database to CSV files
    /// </summary>
    public class NNExport : ExportBase
    {
        /// <summary>
        /// This method calls the methods that exports each of the NN tables data to CSV file
        /// </summary>
        public override XElement Export()
        {
            Logger.Instance.Info(String.Format("Export All Data started for NN Model with Version Number {0}", ModelVersionNumber));
            ModelData objModelData = new ModelData();
            var modelIDs = RetrieveModelByType(ModelType);
            var dataElement = Utility.XmlUtility.CreateElement("Model", "Type", ModelType.ToString());
            ConcurrentBag<XElement> lstModelIDChildElement = new ConcurrentBag<XElement>();
            Parallel.ForEach(modelIDs, paralleOptions, (modelID, parallelState) =>
            {
                Logger.Instance.Info(String.Format("Neural Network Models : Export started for Model ID {0}", modelID));
                var modelIDChildElement = Utility.XmlUtility.CreateElement("ModelID", "ID", modelID.ToString());
                IDataReader dataReader = null;
                try
                {
                    dataReader = objModelData.GetEntireNNModel(modelID);
                    if (dataReader != null)
                    {
                        var fileNames = ExportToCSVFile(dataReader);
                        modelIDChildElement.Add(CreateFileElement("Neurons", Path.GetFileName(fileNames.Item1)));
                        modelIDChildElement.Add(CreateFileElement("NeuronConnections", Path.GetFileName(fileNames.Item2)));
                        
                    }
                }
                catch (Exception ex)
                {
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
                    lstModelIDChildElement.Add(modelIDChildElement);
                    Logger.Instance.Info(String.Format("Neural Network Models : Export ended for Model ID {0}", modelID));
                }
            });
            
            Utility.XmlUtility.AddChildNodes(dataElement, lstModelIDChildElement.ToArray());
            Logger.Instance.Info(String.Format("Export All Data ended for NN Model with Version Number {0}", ModelVersionNumber));
            return dataElement;
        }

        /// <summary>
        /// This method creates a CSV file for each of the NN tables data and returns all the 2 CSV file names
        /// </summary>
        /// <param name="dataReader">A pointer that gives access to the data read from the DB</param>
        private Tuple<String, String> ExportToCSVFile(IDataReader dataReader)
        {
            #region Neurons
            var fileName = GenerateFileName();
            WriteCsvFile(dataReader, fileName);
            #endregion Neurons

            #region NeuronConnections
            var neuronConnectionsFileName = String.Empty;
            if (dataReader.NextResult())
            {
                neuronConnectionsFileName = GenerateFileName();
                WriteCsvFile(dataReader, neuronConnectionsFileName);
            }
            #endregion NeuronConnections

            return Tuple.Create(fileName, neuronConnectionsFileName);
        }
    }
}
