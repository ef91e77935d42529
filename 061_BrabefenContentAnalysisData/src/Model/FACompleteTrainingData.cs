/*
 * Trains and then tests a word-count model for one model ID. TrainModel opens a connection,
 * rebuilds an index, wipes the model's stored data, loads pre-processing rules and splits analysed
 * content into training and testing sets, then runs training and testing in that order. Training
 * pages through training items, groups them by answer flag, cleans their text and uploads
 * lower-cased word counts in batches tagged with that flag, then has the database compute
 * statistics and ratios. Testing cleans each test item the same way, scores it, writes the results
 * back in batches and then calculates a threshold.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Utility;

namespace Brabefen.ContentAnalysis.Data.Model
{
    public class FACompleteTrainingData : TrainingModelBase
    {
        //**********************************************************************************************
        /// <summary>
        /// To get the batch size from web config if it is not defined will initiate to 100.
        /// </summary>
        private readonly int _batchSize = string.IsNullOrEmpty(SettingHelper.GetSettingValue("FATrainingBatchSize"))
                ? 100
                : SettingHelper.GetSettingValue("FATrainingBatchSize").ConvertToInt32();
        //**********************************************************************************************

        //**********************************************************************************************
        /// <summary>
        /// Assign Model ID and Model Name properties when creating an instance of FACompleteTrainingData class.
        /// </summary>
        /// <param name="modelId">Model ID and Model Name</param>
        public FACompleteTrainingData(int modelId, ModelTypes modelName, IServerActivity serverActivity)
        {
            // No connection is made here; DatabaseInstance is assigned in this class only inside
            // TrainModel, which the database steps below rely on.
            ModelID = modelId;
            ModelName = modelName;
            ServerActivity = serverActivity;
        }
        //**********************************************************************************************

        #region Abstract methods of ModelTrainingData class
        //**********************************************************************************************
        /// <summary>
        /// Train FA model
        /// </summary>
        /// <returns>Return true when complete</returns>
        public override bool TrainModel()
        {
            // A new connection is made for each run and set to null at the end; if any step
            // throws, the null assignment is not reached.
            DatabaseInstance = new DBConnection();
            DatabaseInstance.UpdateRecordUsingCommand("proc_FA_RebuildIndex");

            //FA_Clean_Model_Data should be called before get the Complaint and Non-Complaint count for this the Training and Testing tables should be empty.
            ClearModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Model clean is completed.");

            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Training is Started.");

            //Get List of Static regex expressions as List<string>
            GetRegexForPreProcessing();

            //Will split the Analyzed contents into Training and Testing contents based on SplitRatioProvided.
            SplitAnalyzedContents();

            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Split Corpus Items is done");

            TrainFAModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Training is done.");

            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Testing is started.");
            TestFAModel();
            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Testing is done.");
            DatabaseInstance = null;

            return true;
        }

        //**********************************************************************************************
        /// <summary>
        /// Delete the details of the Model from the SQL server and recreate the Model
        /// </summary>
        public override void ClearModel()
        {
            DatabaseInstance.DeleteRecordUsingCommand("proc_FA_CleanModelData", ModelID);
        }

        //**********************************************************************************************
        /// <summary>
        /// Train the FA Model
        /// </summary>
        private void TrainFAModel()
        {
            // Running totals of items flagged 1 and 0 across all pages; items with any other flag
            // are counted in neither.
            var complaintCount = 0;
            var nonComplaintCount = 0;

            try
            {
                int cursorPosition = 0;
                var wordsBulk = new StringBuilder();
                //Currently, NotMatchViolation is 0 && MatchViolation is 1. If the ItemAnswer value is changed in Question.CorpusItemViolationFlags table, change NotMatchViolation and MatchViolation Value.
                int itemAnswer = 0;
                int executionCounter = 0;
                int prevItemID = 0;
                // A missing or empty setting gives 100,000 items per page read, which is separate
                // from the smaller upload batch size.
                int trainingBatchSize = string.IsNullOrEmpty(SettingHelper.GetSettingValue("TrainingSetBatchSize"))
                        ? 100000
                        : SettingHelper.GetSettingValue("TrainingSetBatchSize").ConvertToInt32();

                int BatchNumber = 0;

                while (true)
                {
                    // Pages through training items, passing the last page's final TrainedItemID as
                    // the starting point (0 at first); an empty page ends the loop.
                    TrainingSetContents = GetAnalyzedTrainingContents(trainingBatchSize, prevItemID);

                    if (TrainingSetContents.Count <= 0)
                    {
                        break;
                    }

                    prevItemID = TrainingSetContents[TrainingSetContents.Count - 1].TrainedItemID;

                    complaintCount += TrainingSetContents.Count(p => p.ItemAnswer.Equals(1));
                    nonComplaintCount += TrainingSetContents.Count(p => p.ItemAnswer.Equals(0));

                    // Sorting by answer puts items with the same flag together, so the flush below
                    // fires at each flag change and every upload holds words of one flag.
                    TrainingSetContents = TrainingSetContents.OrderBy(p => p.ItemAnswer).ToList();

                    foreach (var contentDetails in TrainingSetContents)
                    {
                        // Flushes when the batch is full or the flag changes. With batch size 100
                        // and a page of 150 items flagged 0, then 30 flagged 1: item 101 flushes
                        // 100 texts as flag 0, item 151 flushes the next 50 as flag 0, and the
                        // last 30 are flushed after the loop as flag 1.
                        if (cursorPosition >= _batchSize || itemAnswer != contentDetails.ItemAnswer)
                        {
                            // itemAnswer still holds the previous item's flag here, so buffered
                            // words are uploaded under the flag they were collected with.
                            BatchNumber++;

                            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Batch " + BatchNumber + " is Started.");
                            // cursorPosition and itemAnswer carry over between pages, so a page's
                            // first flush can come early or hit an empty buffer, which InsertWords
                            // ignores.
                            cursorPosition = 0; // Reset the cursor position
                                                //Insert words to the database in batch.
                            InsertWords(wordsBulk, itemAnswer);

                            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Batch " + BatchNumber + " : Insert Wordlist is done.");

                            wordsBulk.Clear();

                            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Batch " + BatchNumber + " is completed.");
                            ServerActivity.UpdateRemarks("Model ID:{0}, FA Complete Training - Batch {1} is completed.", ModelID, BatchNumber);
                        }

                        cursorPosition++;
                        // The same two cleaning steps run in TestFAModel; the added space keeps
                        // words of adjacent items from running together.
                        var updatedContent = ApplyPreProcessingReplacements(contentDetails.ItemText);
                        updatedContent = StripSpecialChars(updatedContent);
                        wordsBulk.Append(updatedContent + " ");
                        itemAnswer = contentDetails.ItemAnswer;
                    }

                    // The buffer left at the end of each page is uploaded under the last item's
                    // flag, so no words are held from one page to the next.
                    executionCounter++;
                    Logger.Instance.Info("ModelID:" + ModelID + ", FA Complete Training - Batch :" + executionCounter + " is completed for processing. Number of records processed:" + TrainingSetContents.Count);

                    //Insert words to the database in batch for remaining words.
                    InsertWords(wordsBulk, itemAnswer);

                    Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Batch word list is completed.");

                    wordsBulk.Clear();

                    Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Insert Training data is completed.");

                    TrainingSetContents.Clear();
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }

            // Statistics and ratios run only after every page is uploaded; an exception above is
            // rethrown, so neither procedure runs on a partial word list.
            DatabaseInstance.InsertRecordUsingCommand("proc_FA_GenerateModelStats", ModelID, complaintCount, nonComplaintCount);
            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Generate Model statistic  is completed.");

            DatabaseInstance.UpdateRecordUsingCommand("proc_FA_CalculateRatio", ModelID);
            Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Generate Model Calculate Ratio is completed.");
        }

        //**********************************************************************************************
        /// <summary>
        /// Get the Word list as data table (Word, Count) from updatedContent
        /// </summary>
        private DataTable ConvertWordsAndCountToDataTable(string updatedContent)
        {
            // Returns null when the text yields no words, which InsertWords treats as nothing to
            // upload.
            var wordList = GetWordList(updatedContent);
            if (!wordList.Any())
            {
                return null;
            }

            // Groups words case-insensitively under their lower-case form, e.g. "Loan loan LOAN
            // fee" gives (loan, 3) and (fee, 1); counts cover only this one buffer.
            var wordGroupsWithCount = wordList.GroupBy(p => p.ToLowerInvariant());
            using (var wordListTable = new DataTable())
            {
                wordListTable.Columns.Add(new DataColumn("Word"));
                wordListTable.Columns.Add(new DataColumn("Count"));

                foreach (var wordGroup in wordGroupsWithCount)
                {
                    var newRow = wordListTable.NewRow();
                    newRow["Word"] = wordGroup.Key;
                    newRow["Count"] = wordGroup.Count();
                    wordListTable.Rows.Add(newRow);
                }
                return wordListTable;
            }
        }

        //**********************************************************************************************
        /// <summary>
        /// Convert Words to XML and Insert words to DB and dictionary.
        /// </summary>
        /// <param name="updatedContentCollection">update content collection</param>
        /// <param name="itemAnswer">Item Answer</param>
        private void InsertWords(StringBuilder updatedContentCollection, int itemAnswer)
        {
            //Call Stored procedure to insert Words.
            if (updatedContentCollection.Length > 0)
            {
                var wordListTable = ConvertWordsAndCountToDataTable(updatedContentCollection.ToString());
                if (wordListTable != null)
                {
                    //Path Params
                    var paramSet = new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("@ModelId", ModelID.ConvertToString()),
                        new KeyValuePair<string, string>("@ViolationFlag", itemAnswer.ConvertToString())
                    };

                    // Every row in one upload shares the same model ID and violation flag, which
                    // is why the caller never mixes flags in one buffer.
                    DatabaseInstance.UpsertRecordUsingDataTable("proc_FA_GenerateWordList", wordListTable, "@WordList", paramSet);

                    wordListTable.Clear();
                    wordListTable.Dispose();
                }
            }
        }

        //**********************************************************************************************
        /// <summary>
        /// Test FA Model
        /// </summary>
        private void TestFAModel()
        {
            try
            {
                // One result table is used for every test item; a row is added per item and pushed
                // out every _batchSize items.
                var updatedDataTable = GenerateTestSetDataTable();

                var cursorPosition = 0;
                // Unlike training, all test items are loaded in one call, without paging.
                TestingSetContents = GetAnalyzedTestingContents();

                foreach (var contentItem in TestingSetContents)
                {
                    cursorPosition++;

                    var updatedContent = ApplyPreProcessingReplacements(contentItem.ItemText);
                    updatedContent = StripSpecialChars(updatedContent);

                    // Get the words and convert to xml
                    var uniqueWordsCount = 0;
                    // An item whose cleaned text gives an empty XML string is not scored and keeps
                    // whatever ModelResult it already had, but it still gets a row.
                    var wordsInXmlFormat = ConvertWordsToXml(updatedContent, out uniqueWordsCount);
                    if (!string.IsNullOrEmpty(wordsInXmlFormat))
                    {
                        double result = GetFAResult(ModelID, wordsInXmlFormat, uniqueWordsCount);
                        contentItem.ModelResult = result;
                    }

                    //Generate dataRow to Object Array
                    GenerateTestDataRow(updatedDataTable, contentItem.TestedItemID, contentItem.ModelResult, null);

                    //If batch is completed, call a stored procedure to update model result
                    if (cursorPosition >= _batchSize)
                    {
                        UpdateTestingSetDataTable(updatedDataTable);
                        cursorPosition = 0;

                        Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Batch is completed for TestFAModel.");
                        ServerActivity.UpdateRemarks("Model ID:{0}, FA Complete Training - Batch is completed for TestFAModel.", ModelID);
                    }
                }

                // Pushes out the last partial batch; e.g. 250 items with a batch size of 100
                // update at 100 and 200, and here for the final 50.
                if (cursorPosition > 0)
                {
                    UpdateTestingSetDataTable(updatedDataTable);
                }

                updatedDataTable.Dispose();

                // The threshold is calculated only after every test result has been written.
                CalculateThreshold();
                Logger.Instance.Info("Model ID:" + ModelID + ", FA Complete Training - Calculate Threshold is completed for TestFAModel.");
                TestingSetContents.Clear();
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception);
                throw;
            }
        }
        #endregion
    }
}
