using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Data.Export;
using Brabefen.ContentAnalysis.Utility;
using System.Xml.Linq;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class ExportModelService
    {
        private delegate XElement ExportDelegate();

        private readonly ParallelOptions _paralleOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount*ExportModelService.defaultParallelThreads
        };

        // Default maximum parallel export thread, is to set from the Configuration file 
        private static int defaultParallelThreads = SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32();

        /// <summary>
        ///     Gets model version
        /// </summary>
        /// <returns>Model version</returns>
        public int GetModelVersion()
        {
            return new ModelData().GetModelVersionNumber();   
        }

        /// <summary>
        ///     Gets file location
        /// </summary>
        /// <returns>Model's file location</returns>
        public string GetFileLocation()
        {
            return new ModelData().GetFileLocation();
        }

        /// <summary>
        ///     Update model version information
        /// </summary>
        /// <param name="modelVersionNumber">Model version</param>
        /// <param name="exportedModelPath">Exported model location</param>
        public void UpdateModelVersionInformation(int modelVersionNumber, string exportedModelPath)
        {
            new ModelData().UpdateModelVersionInformation(modelVersionNumber, exportedModelPath);
        }

        /// <summary>
        ///     This code gets all the vectors for the words passed
        /// </summary>
        /// <param name="words">Request caller sends words as input</param>
        /// <returns>returns vectors for the words passed along with coressponding words</returns>
        public WordToVectorInfo GetWordToVectors(string words)
        {
            var wordToVectorInfo = new WordToVectorInfo();
            wordToVectorInfo.WordVectors = new ConcurrentBag<WordInfo>();

            try
            {
                if (!string.IsNullOrEmpty(words))
                {
                    List<NNWordToVectorInfo> wordToVectorsList;
                    var word2Vector = words.Split(',');
                    var wordsToProcess = PrepareWordsDataTable(word2Vector);
                    wordToVectorsList = GetNNWordToVectors(wordsToProcess);

                    var foundWordsCount = 0;
                    Parallel.ForEach(word2Vector, _paralleOptions, (word, parallelWordState) =>
                    {
                        var wordInfo = new WordInfo {Vectors = new List<VectorInfo>(), Word = word};
                        var vectorList = new ConcurrentBag<VectorInfo>();

                        var vectorsForTheWord = wordToVectorsList.FindAll(x => x.Word == wordInfo.Word);

                        if (vectorsForTheWord != null && vectorsForTheWord.Count > 0)
                        {
                            wordInfo.Found = true;
                            Parallel.ForEach(vectorsForTheWord, _paralleOptions, (wordToVector, parallelState) =>
                            {
                                var vectorInfo = new VectorInfo();
                                vectorInfo.Vector = wordToVector.Vector;
                                vectorInfo.VectorID = wordToVector.Sequence;
                                vectorList.Add(vectorInfo);
                            });

                            wordInfo.Vectors = vectorList.OrderBy(p => p.VectorID).ToList();
                            Interlocked.Increment(ref foundWordsCount);
                        }
                        else
                            wordInfo.Found = false;

                        wordToVectorInfo.WordVectors.Add(wordInfo);
                    });

                    wordToVectorInfo.WordsSubmitted = word2Vector.Length;
                    wordToVectorInfo.WordsFound = foundWordsCount;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }

            return wordToVectorInfo;
        }

        /// <summary>
        ///     Exports the model types, models, questions, replacements, word vectors and all the models as the manifest of the version
        /// </summary>
        /// <param name="modelVersionNumber">Model version number</param>
        /// <returns>The manifest's root element</returns>
        public XElement ExportAllData(int modelVersionNumber)
        {
            var rootElement = XmlUtility.CreateElement("Manifest", "Version", modelVersionNumber.ToString());
            rootElement.AddChildNodes(new[]
            {
                this.ExportModelType(modelVersionNumber), this.ExportModel(modelVersionNumber), this.ExportQuestions(modelVersionNumber),
                this.ExportReplacements(modelVersionNumber), new NNWordToVectorExport { ModelVersionNumber = modelVersionNumber }.Export()
            });
            return this.ExportAllModels(modelVersionNumber, rootElement);
        }

        /// <summary>
        /// This method exports all the models available in the model repository in parallel
        /// </summary>
        /// <param name="modelVersionNumber">Model version number</param>
        /// <param name="rootElement">Root XML element which is passed by the caller</param>
        /// <returns>XML element with exported models</returns>
        private XElement ExportAllModels(int modelVersionNumber, XElement rootElement)
        {
            var modelTypes = new ModelData().GetAllModelTypes();
            var xElementCollection = new ConcurrentBag<XElement>();
           
            Parallel.ForEach(modelTypes, _paralleOptions, (modelType, parallelState) =>
            {
                IExport iExport = null;

                switch ((ModelTypes) modelType.ModelTypeID)
                {
                    case ModelTypes.FA:
                        iExport = new FAExport();
                        break;
                    case ModelTypes.HMM:
                        iExport = new HMMExport();
                        break;
                    case ModelTypes.Regex:
                        iExport = new RegexExport();
                        break;
                    case ModelTypes.NN:
                        iExport = new NNExport();
                        break;
                }

                if (iExport != null)
                {
                    iExport.ModelType = (ModelTypes) modelType.ModelTypeID;
                    iExport.ModelVersionNumber = modelVersionNumber;
                    var result = iExport.Export();
                    xElementCollection.Add(result);
                }
            });

            XmlUtility.AddChildNodes(rootElement, xElementCollection.ToArray());

            return rootElement;
        }

        /// <summary>
        ///     This method exports all the model types
        /// </summary>
        /// <returns> returns xml element with exported model types</returns>
        private XElement ExportModelType(int modelVersionNumber)
        {
            IExport iExport = new ModelTypeExport();
            iExport.ModelVersionNumber = modelVersionNumber;
            return iExport.Export();
        }

        /// <summary>
        ///     This method exports all the questions
        /// </summary>
        /// <returns>returns xml element with exported questions</returns>
        private XElement ExportQuestions(int modelVersionNumber)
        {
            IExport iExport = new QuestionExport();
            iExport.ModelVersionNumber = modelVersionNumber;
            return iExport.Export();
        }

        /// <summary>
        ///     This method exports all the models
        /// </summary>
        /// <returns> returns xml element with exported models</returns>
        private XElement ExportModel(int modelVersionNumber)
        {
            IExport iExport = new ModelExport();
            iExport.ModelVersionNumber = modelVersionNumber;
            return iExport.Export();
        }

        /// <summary>
        ///     This method exports all the Replacements
        /// </summary>
        /// <returns>returns xml element with exported Replacements</returns>
        private XElement ExportReplacements(int modelVersionNumber)
        {
            IExport iExport = new ReplacementExport();
            iExport.ModelVersionNumber = modelVersionNumber;
            return iExport.Export();
        }

        /// <summary>
        ///     this code gets the word vectors
        /// </summary>
        /// <param name="words">Passes words</param>
        /// <returns>returns word vectors</returns>
        private List<NNWordToVectorInfo> GetNNWordToVectors(DataTable words)
        {
            return new ModelData().GetWord2Vectors(words);
        }

        /// <summary>
        /// Prepares Datatable which is submitted as a input with the sent words 
        /// </summary>
        private DataTable PrepareWordsDataTable(string[] wordsArray)
        {
            using (var wordsTable = new DataTable())
            {
                wordsTable.TableName = "WordList";
                wordsTable.Columns.Add(new DataColumn("Word"));
                foreach (var word in wordsArray)
                {
                    var row = wordsTable.NewRow();
                    row["Word"] = word;
                    wordsTable.Rows.Add(row);
                }

                return wordsTable;
            }
        }
    }
}
