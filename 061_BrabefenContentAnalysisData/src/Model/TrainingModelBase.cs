#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Data.Infrastructure;
using Brabefen.ContentAnalysis.Utility;
#endregion

namespace Brabefen.ContentAnalysis.Data.Model
{
    /// <summary>
    /// Base of Training Model
    /// </summary>
    public abstract class TrainingModelBase : ModelBase, ITrainingModel
    {
        #region Properties

        /// <summary>
        /// Get or Sets Model Name
        /// </summary>
        public ModelTypes ModelName { get; set; }

        /// <summary>
        /// Get or Sets Model ID
        /// </summary>
        public int ModelID { get; set; }
        /// <summary>
        /// Get or sets training set contents
        /// </summary>
        public List<ModelCorpusInfo> TrainingSetContents { get; set; }

        /// <summary>
        /// Get or sets testing set contents
        /// </summary>
        public List<ModelCorpusInfo> TestingSetContents { get; set; }
        /// <summary>
        /// Get or sets Server Activity to store logs
        /// </summary>
        public IServerActivity ServerActivity { get; set; }
        #endregion
        #region Functional Methods
        /// <summary>
        /// Split ALL Analyzed Contents
        /// </summary>
        public void SplitAnalyzedContents()
        {
            //Not copying Item Answer to TestedItem or TrainedItem table
            //so relationship would be generated between corpusItem and split items table.
            //as answer chage in corpus item, results should be reflected.
            SplitContentIntoTraningAndTestingSet();
        }

        /// <summary>
        ///   Generate test set data table
        /// </summary>
        /// <returns>Returns testing set data table</returns>
        public DataTable GenerateTestSetDataTable()
        {
            using (var dtTestSet = new DataTable())
            {
                dtTestSet.Columns.Add("TestedItemID");
                dtTestSet.Columns.Add("ModelResult");
                dtTestSet.Columns.Add("ModelResult2");
                return dtTestSet;
            }
        }
        /// <summary>
        /// Generate Row for Test Dataset datatable
        /// </summary>
        /// <param name="dtTestSet">Data table reference</param>
        /// <param name="testedItemId">Tested Item Id</param>
        /// <param name="modelResult">Model Result</param>
        /// <param name="modelResult2">Model Result2</param>
        public void GenerateTestDataRow(DataTable dtTestSet, int testedItemId, double modelResult, double? modelResult2 = null)
        {
            //Generate data table row for TestedSet.
            var dr = dtTestSet.NewRow();
            dr["TestedItemID"] = testedItemId;
            dr["ModelResult"] = modelResult;
            if (modelResult2 != null)
                dr["ModelResult2"] = modelResult2;
            dtTestSet.Rows.Add(dr);
        }

        /// <summary>
        /// Update Testing Set Results with datatable   
        /// </summary>
        /// <param name="dtTestSet">Datatable for Testing Set Results</param>
        public void UpdateTestingSetDataTable(DataTable dtTestSet)
        {
            if (dtTestSet != null)
            {
                DatabaseInstance.UpsertRecordUsingDataTable("proc_Model_UpdateTestRecords", dtTestSet, "@TestResult");
                dtTestSet.Clear();
            }
        }

        /// <summary>
        /// Calculate Thresholds
        /// </summary>
        public void CalculateThreshold()
        {
            double falsePositive = 0.5;
            double falseNegative = 0.25;
            GetFalsePositiveFalseNegativeValues(ref falsePositive, ref falseNegative);
            //Calculate Number of Item that have answer as 0
            int numberOfFalsePositive = (int)(TestingSetContents.Count * falsePositive / 100);
            int numberOfFalseNegative = (int)(TestingSetContents.Count * falseNegative / 100);
            Logger.Instance.Info($"Model ID:{ModelID}, False Positive Count :{numberOfFalsePositive}.");
            Logger.Instance.Info($"Model ID:{ModelID}, False Negative Count :{numberOfFalseNegative}.");
            if (numberOfFalsePositive == 0 || numberOfFalseNegative == 0)    // Can't Calculate Threshold
                return;
            var corpuses = TestingSetContents.OrderByDescending(p => p.ModelResult).ToList();
            var numberOfItems = 0;
            double upperThreshold = 0;
            var numberOfItemAboveUpperThreshold = 0;
            foreach (var corpus in corpuses)
            {
                if (corpus.ItemAnswer.Equals(0))
                {
                    numberOfItems++;
                    if (numberOfItems >= numberOfFalsePositive)
                    {
                        upperThreshold = corpus.ModelResult;
                        break;
                    }
                }
                numberOfItemAboveUpperThreshold++;
            }
            Logger.Instance.Info(
                $"Model ID:{ModelID}, Number of Items above upper threshold : {numberOfItemAboveUpperThreshold}.");
            corpuses = TestingSetContents.OrderBy(p => p.ModelResult).ToList();
            numberOfItems = 0;
            double lowerThreshold = 0;
            var numberOfItemBelowLowerThreshold = 0;
            foreach (var corpus in corpuses)
            {
                if (corpus.ItemAnswer.Equals(1))
                {
                    numberOfItems++;
                    if (numberOfItems >= numberOfFalseNegative)
                    {
                        lowerThreshold = corpus.ModelResult;
                        break;
                    }
                }
                numberOfItemBelowLowerThreshold++;
            }
            Logger.Instance.Info(
                $"Model ID:{ModelID}, Number of Items Below Lower threshold : {numberOfItemBelowLowerThreshold}.");
            var resultScore = (numberOfItemBelowLowerThreshold + numberOfItemAboveUpperThreshold) * 1.0 / (TestingSetContents.Count) * 100.0;
            if (lowerThreshold > upperThreshold)
                resultScore = 0;
            DatabaseInstance.UpdateRecord("proc_Model_UpdateThreshold", new object[] { ModelID, lowerThreshold, upperThreshold, resultScore });
        }
        /// <summary>
        /// Calculate Thresholds for Neural Network
        /// </summary>
        public void CalculateNNThreshold()
        {
            double falsePositive = 0.5;
            double falseNegative = 0.25;
            GetFalsePositiveFalseNegativeValues(ref falsePositive, ref falseNegative);
            // Calculate Number of Item that have answer as 0
            int numberOfFalsePositive = (int)(TestingSetContents.Count * falsePositive / 100.0);
            int numberOfFalseNegative = (int)(TestingSetContents.Count * falseNegative / 100.0);
            Logger.Instance.Info($"Model ID:{ModelID}, False Positive Count :{numberOfFalsePositive}.");
            Logger.Instance.Info($"Model ID:{ModelID}, False Negative Count :{numberOfFalseNegative}.");
            if (numberOfFalsePositive == 0 || numberOfFalseNegative == 0)    // Can't Calculate Threshold
                return;
            var corpuses = TestingSetContents.OrderByDescending(p => p.ModelResult).ToList();
            var numberOfItems = 0;
            double upperThreshold = 0;
            var numberOfItemAboveUpperThresholdFirstParameter = 0;
            foreach (var corpus in corpuses)
            {
                if (corpus.ItemAnswer.Equals(0))
                {
                    numberOfItems++;
                    if (numberOfItems >= numberOfFalsePositive)
                    {
                        upperThreshold = corpus.ModelResult;
                        break;
                    }
                }
                numberOfItemAboveUpperThresholdFirstParameter++;
            }
            Logger.Instance.Info(
                $"Model ID:{ModelID}, Number of Items above upper threshold : {numberOfItemAboveUpperThresholdFirstParameter}.");

            corpuses = TestingSetContents.OrderByDescending(p => p.ModelResult2).ToList();
            numberOfItems = 0;
            var lowerThreshold = 0.0;
            var numberOfItemBelowLowerThresholdSecondParameter = 0;
            foreach (var corpus in corpuses)
            {
                if (corpus.ItemAnswer.Equals(1))
                {
                    numberOfItems++;
                    if (numberOfItems >= numberOfFalseNegative)
                    {
                        lowerThreshold = corpus.ModelResult2;
                        break;
                    }
                }
                numberOfItemBelowLowerThresholdSecondParameter++;
            }
            Logger.Instance.Info(
                $"Model ID:{ModelID}, Number of Items above Lower threshold : {numberOfItemBelowLowerThresholdSecondParameter}.");

            var itemsAboveUpperAndBelowLowerThreshold = TestingSetContents.Count(p => p.ModelResult > upperThreshold && p.ModelResult2 > lowerThreshold);
            Logger.Instance.Info(
                $"Model ID:{ModelID}, Number of Items above Upper and Lower threshold : {itemsAboveUpperAndBelowLowerThreshold}.");
            var resultScore = ((numberOfItemBelowLowerThresholdSecondParameter + numberOfItemAboveUpperThresholdFirstParameter - itemsAboveUpperAndBelowLowerThreshold) / (1.0 * TestingSetContents.Count)) * 100.0;
            DatabaseInstance.UpdateRecord("proc_Model_UpdateThreshold", new object[] { ModelID, lowerThreshold, upperThreshold, resultScore });
        }

        #endregion

        #region Get Methods
        /// <summary>
        ///Get Analyzed Contents in trainig set.
        /// </summary>
        /// <param name="numberOfTrainingItem">Number of Training Items</param>
        /// <param name="corpusItemId">Particular Item's ID to train on.</param>
        /// <returns>Returns list of training corpuses</returns>
        public List<ModelCorpusInfo> GetAnalyzedTrainingContents(int numberOfTrainingItem, int corpusItemId)
        {
            IDataReader reader = null;
            var analyzedTrainingContents = new List<ModelCorpusInfo>();
            try
            {
                reader = DatabaseInstance.GetDataReaderUsingCommand("proc_Model_GetTrainingItem", numberOfTrainingItem, corpusItemId, ModelID);
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        var corpusItemInfo = new ModelCorpusInfo();
                        corpusItemInfo.ItemID = reader["ItemID"].ConvertToInt32();
                        corpusItemInfo.ItemText = reader["ItemText"].ConvertToString();
                        corpusItemInfo.ItemAnswer = reader["ItemAnswer"].ConvertToInt32();
                        corpusItemInfo.TrainedItemID = reader["TrainedItemID"].ConvertToInt32();
                        analyzedTrainingContents.Add(corpusItemInfo);
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }

            return analyzedTrainingContents;
        }

        /// <summary>
        /// Get Analyzed Testing Contents
        /// </summary>
        /// <returns>Returns Model Corpus</returns>
        public List<ModelCorpusInfo> GetAnalyzedTestingContents()
        {
            return GetAnalyzedTestingContents(0);
        }

        /// <summary>
        /// Get Analyzed Testing Contents
        /// </summary>
        /// <param name="testedItemId">Get TestedItemID from previous execution</param>
        /// <returns>Returns Model Corpus</returns>
        public List<ModelCorpusInfo> GetAnalyzedTestingContents(int testedItemId)
        {
            var analyzedTestingContents = new List<ModelCorpusInfo>();
            using (var reader = DatabaseInstance.GetDataReaderUsingCommand("proc_Model_GetTestingItems", ModelID, testedItemId))
            {
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        var corpusItemInfo = new ModelCorpusInfo();
                        corpusItemInfo.ItemID = reader["ItemID"].ConvertToInt32();
                        corpusItemInfo.ItemText = reader["ItemText"].ConvertToString();
                        corpusItemInfo.ItemAnswer = reader["ItemAnswer"].ConvertToInt32();
                        corpusItemInfo.TestedItemID = reader["TestedItemID"].ConvertToInt32();
                        corpusItemInfo.ModelResult = reader["ModelResult"].ConvertToDouble();
                        corpusItemInfo.ModelResult2 = reader["ModelResult2"].ConvertToDouble();
                        analyzedTestingContents.Add(corpusItemInfo);
                    }
                }
            }

            return analyzedTestingContents;
        }
        #endregion
        /// <summary>
        /// Train Model
        /// </summary>
        public abstract bool TrainModel();

        /// <summary>
        /// Clears Stored Model
        /// </summary>
        public abstract void ClearModel();

        #region protected Instance Methods

        /// <summary>
        /// Get Random Numbers
        /// </summary>
        /// <param name="lowerLimit">Lower Limit</param>
        /// <param name="upperLimit">Upper Limit</param>
        /// <param name="totalItems">Total Number of Items</param>
        /// <returns>Distinct random numbers</returns>
        protected List<int> GetRandomNumbers(int lowerLimit, int upperLimit, int totalItems)
        {
            var values = new List<int>();
            var random = new Random(Guid.NewGuid().GetHashCode());
            var i = 0;
            var maxIteration = totalItems + totalItems * 10;
            do
            {
                i++;
                var value = GetRandomNumber(random, lowerLimit, upperLimit + 1);
                if (!values.Contains(value))
                {
                    values.Add(value);
                    if (values.Count == totalItems)
                        break;
                }
            } while (i <= maxIteration);
            return values;
        }

        /// <summary>
        /// Get Random Number
        /// </summary>
        /// <param name="lowerLimit">Lower Limit</param>
        /// <param name="upperLimit">Upper Limit</param>
        /// <returns>Random number</returns>
        protected int GetRandomNumber(int lowerLimit, int upperLimit)
        {
            return random.Next(lowerLimit, upperLimit);
        }

        /// <summary>
        /// Adds Random Numbers to pi and aij
        /// </summary>
        /// <param name="distributionList">Distribution List</param>
        /// <param name="isSymbolDistribution">Symbol Distribution or not</param>
        /// <returns>Distribution list</returns>
        protected Dictionary<int, double> ApplyRandomNumber(Dictionary<int, double> distributionList, bool isSymbolDistribution = false)
        {
            var maxValue = 1000;
            if (isSymbolDistribution)
            {
                maxValue = SettingHelper.GetSettingValue("MaxHMMRandomNumber").ConvertToInt32();
            }
            var minValue = 1;
            var keys = new List<int>(distributionList.Keys);
            foreach (var key in keys)
            {
                var value = distributionList[key];
                value += GetRandomNumber(minValue, maxValue);
                distributionList[key] = value;
            }
            return distributionList;
        }

        /// <summary>
        /// Normalize value using S
        /// </summary>
        /// <param name="randomValue">Random Value</param>
        /// <param name="sumOfValues">Value of Sum</param>
        /// <returns>Normalized value</returns>
        protected double ApplyNormalization(double randomValue, double sumOfValues)
        {
            return randomValue / sumOfValues;
        }

        /// <summary>
        /// Applys Symbol Normalization
        /// </summary>
        /// <param name="hmmStateSymbolDistributions">State Symbol Distributions</param>
        /// <param name="state">State</param>
        /// <returns>State symbol distributions</returns>
        protected Dictionary<string, Dictionary<int, double>> ApplySymbolsNormalization(Dictionary<string, Dictionary<int, double>> hmmStateSymbolDistributions, int state)
        {
            var totalProbValue = hmmStateSymbolDistributions.SelectMany(p => p.Value).Where(q => q.Key.Equals(state)).Select(prop => prop.Value).Sum();
            var keys = new List<string>(hmmStateSymbolDistributions.Keys);
            foreach (var key in keys)
            {
                var value = hmmStateSymbolDistributions[key][state];
                value = value / totalProbValue;
                if (value == 0 || value < 1e-300)
                {
                    value = 1e-300;
                }
                hmmStateSymbolDistributions[key][state] = value;
            }
            return hmmStateSymbolDistributions;
        }
        #endregion
        #region Private Instance Methods
        /// <summary>
        /// Split Content data into Traning and Testing Set
        /// </summary>
        private void SplitContentIntoTraningAndTestingSet()
        {
            //Insert analyzed corpuses to model staging table
            DatabaseInstance.InsertRecordUsingCommand("proc_Model_SplitAllAnalyzedCorpusItems", ModelID, ModelName.ToString());
        }

        /// <summary>
        /// Get Random Number
        /// </summary>
        /// <param name="random">Random Class</param>
        /// <param name="lowerLimit">Lower Limit</param>
        /// <param name="upperLimit">Upper Limit</param>
        /// <returns>Random number</returns>
        private int GetRandomNumber(Random random, int lowerLimit, int upperLimit)
        {
            return random.Next(lowerLimit, upperLimit);
        }
        /// <summary>
        /// Gets False Positive False Negative Values
        /// </summary>
        /// <param name="falsePositive">False Positive</param>
        /// <param name="falseNegative">False Negative</param>
        private void GetFalsePositiveFalseNegativeValues(ref double falsePositive, ref double falseNegative)
        {
            try
            {
                using (var reader = DatabaseInstance.GetDataReader("proc_Model_GetFalsePositiveFalseNegative", ModelID, falsePositive, falseNegative))
                {
                    if (reader != null && reader.Read())
                    {
                        falsePositive = reader["FalsePositive"].ConvertToDouble();
                        falseNegative = reader["FalseNegative"].ConvertToDouble();
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Instance.Error(exc);
            }
        }
        #endregion
        #region static fields
        /// <summary>
        /// Random static field
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);
        #endregion
    }
}
