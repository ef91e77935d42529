/*
 * Reads and updates trained-model data through stored procedures, and loads active models into the
 * shared TrainedModel dictionaries. List-returning methods copy each row of a DataReader into
 * entity objects and close the reader themselves. The export-style methods instead return an open
 * reader, which the caller must dispose once it has written the rows out. EnsureModelExists ties
 * the loaders together: for each active FA or NN model not yet cached it creates empty containers
 * in TrainedModel, fills them through RetriveFAModel or RetriveNNModel, and removes them again if
 * loading fails or the model is inactive. Vector and version queries use the
 * ConnectionString_Vectors connection string, while the others use DBConnection's default
 * constructor.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Utility;
using System.Data;
using System.Collections.Concurrent;
using System.Configuration;

namespace Brabefen.ContentAnalysis.Data
{
    /// <summary>
    /// Has no fields of its own; each method creates its own DBConnection, and the only shared
    /// state it touches is TrainedModel.
    /// </summary>
    public class ModelData
    {
        /// <summary>
        /// Passes the enum's integer value to proc_FA_UpdateModel; a failure is logged and then
        /// rethrown, so the caller still sees it.
        /// </summary>
        public void UpdateModel(ModelTypes modelType)
        {
            try
            {
                DBConnection connection = new DBConnection();
                connection.UpdateRecord("proc_FA_UpdateModel",
                    (int)modelType);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Check for Job exists or note for perticular model.
        /// </summary>
        public bool CheckJobExistsForModel(JobCode jobCode)
        {
            // The scalar result is converted to an int, and any nonzero value counts as an
            // existing job, so 0 means none and 1 or 5 both mean true.
            DBConnection connection = new DBConnection();
            return connection.GetValue("proc_SS_CheckJobExists",
                (int)jobCode).ConvertToInt32() != 0;
        }

        /// <summary>
        /// Get All Model Ids by Model Type
        /// </summary>
        /// <param name="modelType">Model Type such as Field Analysis,Name Detection or neural network.</param>
        /// <returns>list of model id</returns>
        public List<int> GetAllModelIdsByModelType(ModelTypes modelType)
        {
            DBConnection connection = new DBConnection();
            IDataReader dsModels = null;
            List<int> modelIds = new List<int>();
            try
            {
                // The enum is passed to the procedure as is here, whereas UpdateModel and
                // GetEntireRegexModel cast it to int first.
                dsModels = connection.GetDataReader("proc_Model_GetModelData",
                    modelType);

                if (dsModels != null)
                {
                    while (dsModels.Read())
                    {
                        // Only the ModelID column is read, and ids are added in the order the
                        // procedure returns its rows.
                        modelIds.Add(dsModels["ModelID"].ConvertToInt32());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                // Closing in finally releases the reader whether the loop finished or threw.
                if (dsModels != null)
                {
                    dsModels.Close();
                    dsModels.Dispose();
                }
            }
            return modelIds;
        }

        /// <summary>
        /// Get all model types from model type table.
        /// </summary>
        /// <returns>List of ModelTypeInfo</returns>
        public List<ModelTypeInfo> GetAllModelTypes()
        {
            DBConnection connection = new DBConnection();
            IDataReader dsModelTypes = null;
            List<ModelTypeInfo> modelTypeList = new List<ModelTypeInfo>();
            try
            {
                dsModelTypes = connection.GetDataReader("proc_Model_GetAllModelTypes");
                if (dsModelTypes != null)
                {
                    while (dsModelTypes.Read())
                    {
                        ModelTypeInfo model = new ModelTypeInfo();
                        model.ModelTypeID = dsModelTypes["ModelTypeID"].ConvertToInt32();
                        model.Name = dsModelTypes["Name"].ConvertToString();
                        // LastTrainingDate is read as a nullable value, so a model type that has
                        // never been trained keeps null rather than a default date.
                        model.LastTrainingDate = dsModelTypes["LastTrainingDate"].ConvertToNullableDateTime();
                        modelTypeList.Add(model);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch does not rethrow, unlike the other list readers, so after a failure
                // the caller receives the types read so far, possibly an empty list.
                Logger.Instance.Error(ex);
            }
            finally
            {
                if (dsModelTypes != null)
                {
                    dsModelTypes.Close();
                    dsModelTypes.Dispose();
                }
            }
            return modelTypeList;
        }

        /// <summary>
        /// Uses the same procedure as GetAllModelTypes but returns the open reader so the caller
        /// can stream the rows; the caller owns the reader and must dispose it.
        /// </summary>
        public IDataReader GetAllModelTypesForExport()
        {
            DBConnection connection = new DBConnection();
            IDataReader dsModelTypes = connection.GetDataReader("proc_Model_GetAllModelTypes");
            //Do not dispose because we will be using this DataReader to write in file. After this operation dispose this DataReader
            return dsModelTypes;
        }

        /// <summary>
        /// Get all Models
        /// </summary>
        public List<ModelInfo> GetAllModels()
        {
            DBConnection connection = new DBConnection();
            List<ModelInfo> modelList = new List<ModelInfo>();
            try
            {
                // The using block disposes the reader even when an exception escapes, so this
                // method needs no finally block.
                using (IDataReader dsModels = connection.GetDataReader("proc_WS_GetAllModels"))
                {
                    if (dsModels != null)
                    {
                        while (dsModels.Read())
                        {
                            ModelInfo model = new ModelInfo();
                            model.ModelID = dsModels["ModelID"].ConvertToInt32();
                            model.SubQuestionID = dsModels["SubQuestionID"].ConvertToInt32();
                            // The integer is cast straight to ModelTypes, and FilterModels and
                            // EnsureModelExists later branch on this value.
                            model.ModelTypeID = (ModelTypes)dsModels["ModelTypeID"].ConvertToInt32();
                            model.ExpectedAccuracy = dsModels["ExpectedAccuracy"].ConvertToDouble();
                            model.Active = dsModels["Active"].ConvertToBoolean();
                            model.UseMatchCollection = dsModels["UseMatchCollection"].ConvertToBoolean();
                            modelList.Add(model);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return modelList;
        }

        /// <summary>
        /// Gets the default tenant model from the database.
        /// </summary>
        public IDataReader GetDefaultTenantModels()
        {
            // Returns the reader from proc_Export_Models unread and open; disposing it is left to
            // the caller.
            DBConnection connection = new DBConnection();
            return connection.GetDataReaderUsingCommand("proc_Export_Models");
        }

        /// <summary>
        /// Fills the caller's dictionary in place. Words already present, whether added earlier or
        /// by a previous row, are skipped, so Add never throws on a repeated word and the first
        /// ratio seen wins.
        /// </summary>
        public void RetriveFAModel(int modelId, IDictionary<string, double> faWords)
        {
            DBConnection connection = new DBConnection();
            using (IDataReader dsModels = connection.GetDataReaderUsingCommand("proc_FA_GetModel", modelId))
            {
                while (dsModels.Read())
                {
                    string word = dsModels["Word"].ConvertToString();

                    if (!faWords.ContainsKey(word))
                    {
                        // A null or DBNull Ratio falls back to 1; for example, a row with word
                        // "invoice" and a DBNull ratio stores invoice → 1.
                        double ratio = 1;
                        if (dsModels["Ratio"] != null && dsModels["Ratio"] != DBNull.Value)
                        {
                            ratio = dsModels["Ratio"].ConvertToDouble();
                        }
                        faWords.Add(word, ratio);
                    }
                }
            }
        }

        /// <summary>
        /// Get entire Field Analysis model
        /// </summary>
        public IDataReader GetEntireFAModel(int modelId)
        {
            DBConnection connection = new DBConnection();
            // The reader is handed back open so its rows can be written to a file; the caller
            // disposes it afterwards.
            IDataReader dsModels = connection.GetDataReaderUsingCommand("proc_FA_EntireModel", modelId);
            //Do not dispose because we will be using this DataReader to write in file. After this operation dispose this DataReader
            return dsModels;
        }

        /// <summary>
        /// Get trained Neural Network
        /// </summary>
        public void RetriveNNModel(int modelId, ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>> nnLayerNeuronsInfo,
            Dictionary<int, Dictionary<int, NeuronConnectionInfo>> nnNeuronConnection, Dictionary<int, int> nnNeuronLayer)
        {
            // Reads two result sets into the caller's three dictionaries. The first set gives one
            // row per neuron, stored as layer → neuron → NeuronInfo with its Bias, plus a neuron →
            // layer map. The second set gives the connection weights.
            IDataReader dsModels = null;
            try
            {
                DBConnection connection = new DBConnection();

                dsModels = connection.GetDataReaderUsingCommand("proc_NN_GetModel", modelId);

                while (dsModels.Read())
                {
                    int neuronLayer = dsModels["NeuronLayer"].ConvertToInt32();
                    if (!nnLayerNeuronsInfo.ContainsKey(neuronLayer))
                    {
                        // GetOrAdd after the ContainsKey check guarantees the layer entry exists
                        // before the indexer on the next line reads it.
                        nnLayerNeuronsInfo.GetOrAdd(neuronLayer, new ConcurrentDictionary<int, NeuronInfo>());
                    }
                    ConcurrentDictionary<int, NeuronInfo> neuronInfo = nnLayerNeuronsInfo[neuronLayer];
                    int neuronId = dsModels["NeuronID"].ConvertToInt32();
                    if (!neuronInfo.ContainsKey(neuronId))
                    {
                        neuronInfo.GetOrAdd(neuronId, new NeuronInfo());
                    }
                    // Bias is assigned on every row, so for a neuron repeated within one layer the
                    // last row's bias wins, while nnNeuronLayer keeps the layer from the first row
                    // carrying that id.
                    neuronInfo[neuronId].Bias = dsModels["Bias"].ConvertToDouble();
                    if (!nnNeuronLayer.ContainsKey(neuronId))
                    {
                        nnNeuronLayer.Add(neuronId, neuronLayer);
                    }
                }

                // Connections come from a second result set; if the procedure returns none, only
                // the neurons are loaded and no exception is raised.
                if (dsModels.NextResult())
                {
                    while (dsModels.Read())
                    {
                        int fromNeuronId = dsModels["FromNeuronID"].ConvertToInt32();
                        int toNeuronId = dsModels["ToNeuronID"].ConvertToInt32();
                        double weight = dsModels["Weight"].ConvertToDouble();
                        // Connections are grouped by the receiving neuron, so a row with From 3,
                        // To 7 and Weight 0.5 ends up as nnNeuronConnection[7][3].Weight = 0.5.
                        if (!nnNeuronConnection.ContainsKey(toNeuronId))
                        {
                            nnNeuronConnection.Add(toNeuronId, new Dictionary<int, NeuronConnectionInfo>());
                        }
                        Dictionary<int, NeuronConnectionInfo> fromNeuroninfo = nnNeuronConnection[toNeuronId];
                        if (!fromNeuroninfo.ContainsKey(fromNeuronId))
                        {
                            // The weight is set only when the from/to pair is first seen, so a
                            // duplicate row keeps the first weight.
                            fromNeuroninfo.Add(fromNeuronId, new NeuronConnectionInfo());
                            fromNeuroninfo[fromNeuronId].Weight = weight;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                if (dsModels != null)
                {
                    dsModels.Close();
                    dsModels.Dispose();
                }
            }
        }

        /// <summary>
        ///  Get entire neural network model
        /// </summary>
        public 
            IDataReader GetEntireNNModel(int modelId)
        {
            DBConnection connection = new DBConnection();
            // Returned open for writing to a file; the caller must dispose it.
            IDataReader dsModels = connection.GetDataReaderUsingCommand("proc_NN_EntireModel", modelId);
            //Do not dispose because we will be using this DataReader to write in file. After this operation dispose this DataReader
            return dsModels;
        }

        /// <summary>
        /// Get model training words weights
        /// </summary>
        public List<NNWordToVectorInfo> GetWord2Vectors(DataTable words)
        {
            // Passes the caller's words table, together with its TableName, to
            // proc_NN_GetAllWord2Vectors and maps each returned row to a word, a vector value and
            // a sequence number.
            List<NNWordToVectorInfo> wordList = new List<NNWordToVectorInfo>();
            try
            {
                // This runs against the vectors database. If the ConnectionString_Vectors entry is
                // missing from config, the lookup throws, and the error is logged and rethrown.
                DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);

                // The using statement covers the if block that follows, so the reader is disposed
                // after all rows are read.
                using (IDataReader dsModels = connection.GetDataReaderUsingDataTable("proc_NN_GetAllWord2Vectors", words,
                     words.TableName, null))

                if (dsModels != null)
                {
                    while (dsModels.Read())
                    {
                        NNWordToVectorInfo vector = new NNWordToVectorInfo();
                        vector.Word = dsModels["Word"].ConvertToString();
                        vector.Vector = dsModels["Vector"].ConvertToDouble();
                        // Vector is read as a single double per row and Sequence as a 16-bit
                        // integer.
                        vector.Sequence = dsModels["Sequence"].ConvertToInt16();
                        wordList.Add(vector);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return wordList;
        }

        /// <summary>
        /// Check word to vector exists or not
        /// </summary>
        public bool IsVectorsExist()
        {
            // The connection-string lookup sits outside the try, so a missing config entry throws
            // to the caller; only failures of the query itself are logged and reported as false.
            DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);

            try
            {
                // Any nonzero count means vectors exist.
                return connection.GetValue("proc_NN_IsVectorExist").ConvertToInt32() != 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Get entire hmm model
        /// </summary>
        public IDataReader GetEntireHmm(int modelId)
        {
            DBConnection connection = new DBConnection();
            // Returns the HMM reader open; the caller reads it and disposes it.
            return connection.GetDataReaderUsingCommand("proc_HMM_EntireModel", modelId);
        }

        /// <summary>
        /// Get All Regex model
        /// </summary>
        /// <param name="modelType">Model Type such as Field Analysis,Name Detection or neural network.</param>
        /// <returns>Data reader for specific type of model</returns>
        public IDataReader GetEntireRegexModel(ModelTypes modelType)
        {
            DBConnection connection = new DBConnection();
            // The enum is cast to int for the procedure, and the reader is left open for the
            // caller to write out and dispose.
            IDataReader dsModels = connection.GetDataReaderUsingCommand("proc_Regex_EntireModel", (int)modelType);
            //Do not dispose because we will be using this DataReader to write in file. After this operation dispose this DataReader
            return dsModels;
        }

        /// <summary>
        /// Ensure that the model are loaded into memmory.
        /// we will be using this function to check if model has been predict and if model is already in 
        /// memmory then it will not load further.
        /// </summary>
        /// <param name="modelTypeList">list of model</param>
        /// <param name="modelType">perticular model type</param>
        public void EnsureModelExists(List<ModelInfo> modelTypeList, ModelTypes modelType)
        {
            // A null list is treated as nothing to load.
            if (modelTypeList == null)
            {
                return;
            }

            foreach (ModelInfo info in modelTypeList)
            {
                // Only FA and NN are handled; for any other modelType the loop visits the models
                // but changes nothing.
                if (modelType == ModelTypes.FA)
                {
                    if (info.Active)
                    {
                        // A model that is already cached is not reloaded, so database changes
                        // reach memory only after its entry is removed, for example when the model
                        // becomes inactive.
                        if (!TrainedModel.faWordList.ContainsKey(info.ModelID))
                        {
                            // The empty dictionary is registered first so that RetriveFAModel
                            // fills the cached instance directly; on failure it is removed so the
                            // next call retries instead of keeping a partial model.
                            TrainedModel.faWordList.Add(info.ModelID, new Dictionary<string, double>());
                            try
                            {
                                RetriveFAModel(info.ModelID, TrainedModel.faWordList[info.ModelID]);
                            }
                            catch
                            {
                                TrainedModel.faWordList.Remove(info.ModelID);
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Inactive models are evicted from the cache so they are no longer used.
                        TrainedModel.faWordList.Remove(info.ModelID);
                    }
                }
                else if (modelType == ModelTypes.NN)
                {
                    if (info.Active)
                    {
                        // Only nnNeuronLayer is checked to decide whether the model is cached, so
                        // the three NN dictionaries must always be added and removed together.
                        if (!TrainedModel.nnNeuronLayer.ContainsKey(info.ModelID))
                        {
                            TrainedModel.nnNeuronLayer.Add(info.ModelID, new Dictionary<int, int>());
                            TrainedModel.nnNeuronConnection.Add(info.ModelID, new Dictionary<int, Dictionary<int, NeuronConnectionInfo>>());
                            TrainedModel.nnLayerNeuronsInfo.Add(info.ModelID, new ConcurrentDictionary<int, ConcurrentDictionary<int, NeuronInfo>>());
                            try
                            {
                                RetriveNNModel(info.ModelID, TrainedModel.nnLayerNeuronsInfo[info.ModelID], TrainedModel.nnNeuronConnection[info.ModelID], TrainedModel.nnNeuronLayer[info.ModelID]);
                            }
                            catch
                            {
                                // Rolls back all three entries so a partly loaded network never
                                // stays cached, then rethrows.
                                TrainedModel.nnNeuronLayer.Remove(info.ModelID);
                                TrainedModel.nnNeuronConnection.Remove(info.ModelID);
                                TrainedModel.nnLayerNeuronsInfo.Remove(info.ModelID);
                                throw;
                            }
                        }
                    }
                    else
                    {
                        //if the model is not active remove it from trained model dictionary.
                        TrainedModel.nnNeuronLayer.Remove(info.ModelID);
                        // Removal mirrors the rollback above, keeping the three NN dictionaries
                        // consistent.
                        TrainedModel.nnNeuronConnection.Remove(info.ModelID);
                        TrainedModel.nnLayerNeuronsInfo.Remove(info.ModelID);
                    }
                }
            }
        }

        /// <summary>
        /// Get model version number from words vector database.
        /// </summary>
        public int GetModelVersionNumber()
        {
            // The connection-string lookup happens outside the try, so a missing entry throws to
            // the caller.
            DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);

            // Stays 0 if the query fails, since the catch below only logs the error.
            int modelVersionNumber = 0;
            try
            {
                modelVersionNumber = connection.GetValue("proc_Model_GetVersionNumber").ConvertToInt32();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return modelVersionNumber;
        }

        /// <summary>
        /// Get Model location on the sql server machine
        /// </summary>
        public string GetFileLocation()
        {
            DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);
            // Stays string.Empty if the query fails, since the error is only logged.
            string fileLocation = string.Empty;
            try
            {
                fileLocation = connection.GetValue("proc_Model_GetFileLocation").ConvertToString();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return fileLocation;
        }

        /// <summary>
        /// Get all neural network model words in and out weight
        /// </summary>
        public IDataReader GetAllWord2Vectors(int modelId)
        {
            IDataReader dsModels = null;
            try
            {
                // Vectors are looked up only for this model's well-known FA words.
                DataTable wellKnownWords = GetFAWellKnownWords(modelId);

                // With no words, or a null table, the vectors database is not queried and null is
                // returned, so callers must check for null before reading.
                if (wellKnownWords != null && wellKnownWords.Rows.Count > 0)
                {
                    DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);

                    // The table name, WordList from GetFAWellKnownWords, is passed along with the
                    // rows.
                    dsModels = connection.GetDataReaderUsingDataTable("proc_NN_GetAllWord2Vectors", wellKnownWords,
                      wellKnownWords.TableName, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            //Do not dispose because we will be using this DataReader to write in file. After this operation dispose this DataReader
            return dsModels;
        }

        /// <summary>
        /// Update model exported version and filepath in words vector database.
        /// </summary>
        /// <param name="modelVersionNumber">new model version number</param>
        /// <param name="exportedModelPath">path where model file is exported</param>
        public void UpdateModelVersionInformation(int modelVersionNumber, string exportedModelPath)
        {
            DBConnection connection = new DBConnection(ConfigurationManager.ConnectionStrings["ConnectionString_Vectors"].ConnectionString);
            // There is no try/catch here, so any failure reaches the caller without being logged.
            connection.UpdateRecord("proc_Model_UpdateVersionInformation", modelVersionNumber, exportedModelPath);
        }

        /// <summary>
        /// To filter models
        /// </summary>
        public List<ModelInfo> FilterModels(List<ModelInfo> models)
        {
            // In on-prem mode only FA and HMM models are kept; for example, a list of FA, NN and
            // HMM models yields the FA and HMM entries in a new list.
            if (SettingHelper.IsOnPremMode())
            {
                return models.Where(x => x.ModelTypeID == ModelTypes.FA || x.ModelTypeID == ModelTypes.HMM).ToList();
            }

            // Otherwise the same list instance is returned, unfiltered.
            return models;
        }

        /// <summary>
        /// Get well known words for field analysis model
        /// </summary>
        /// <param name="modelID">model id</param>
        private DataTable GetFAWellKnownWords(int modelID)
        {
            // Builds a single-column WordList table from the first result set of
            // proc_FA_GetWellKnownWords and adds any second result set to the same table.
            IDataReader dsWords = null;
            try
            {
                DBConnection connection = new DBConnection();

                dsWords = connection.GetDataReaderUsingCommand("proc_FA_GetWellKnownWords", modelID);

                DataTable temp = null;

                using (DataTable dt = new DataTable())
                {
                    // This name travels with the table and is passed as the table name to
                    // proc_NN_GetAllWord2Vectors by GetAllWord2Vectors.
                    dt.TableName = "WordList";
                    dt.Columns.Add(new DataColumn("Word"));

                    // Rows are copied only from a reader that exists and is still open.
                    if (dsWords != null && !dsWords.IsClosed)
                    {
                        while (dsWords.Read())
                        {
                            DataRow row = dt.NewRow();
                            row["Word"] = dsWords["Word"];
                            dt.Rows.Add(row);
                        }
                    }
                    // NextResult moves past the first set; when a second set exists,
                    // DataTable.Load merges its rows, and any extra columns, into the same table.
                    if (dsWords != null && dsWords.NextResult())
                    {
                        dt.Load(dsWords);
                    }

                    temp = dt;
                }

                return temp;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            finally
            {
                // The reader is closed in finally whether building the table succeeded or threw.
                if (dsWords != null)
                {
                    dsWords.Close();
                    dsWords.Dispose();
                }
            }
        }
    }
}
