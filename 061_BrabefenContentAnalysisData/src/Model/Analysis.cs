/*
 * Scores a file's paragraphs against the sub-questions of a profile and saves a file score,
 * detected content types, tags and, optionally, the text that matched. ProcessParagraphs drives
 * the whole run: GetUpdatedContent counts custom regex hits and cleans each paragraph, the
 * profile's models are split by type, and CalculateScore runs a per-paragraph, per-sub-question
 * cascade of regex, FA, HMM and NN scoring that stops as soon as a stage settles the result.
 * CalculateFileScore then turns the determined search terms into a weighted file score and tags.
 * FileId, set at the start of ProcessParagraphs, and _fileMatchCollection, filled from parallel
 * workers, are shared by every step, so one instance handles one file at a time. Trained model
 * data is read from static TrainedModel dictionaries, and HMM data is loaded into them on first
 * use.
 */
using Brabefen.ContentAnalysis.Algorithms;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Common.Interfaces;
using Brabefen.ContentAnalysis.Data.Provider;
using Brabefen.ContentAnalysis.Data.SupportService;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Brabefen.ContentAnalysis.Data.Model
{

    public class Analysis : ModelBase
    {
        #region Class-Level Member Variables

        /// <summary>
        /// Limits the paragraph loop, the nested sub-question loop and the file score loop in this
        /// class; each loop gets its own limit. Example: 8 processors with MaxParallelThreads set
        /// to 2 allow up to 16 concurrent iterations per loop. The setting must be positive,
        /// because ParallelOptions throws when MaxDegreeOfParallelism is set to 0.
        /// </summary>
        private readonly ParallelOptions _paralleOptions = new ParallelOptions()
        {
            MaxDegreeOfParallelism = Environment.ProcessorCount * SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32()
        };

        /// <summary>
        /// Holds regex definitions for every model. ProcessParagraphs loads it once per instance,
        /// and it must be filled before GetModelsInfo builds the regex model list and before
        /// CalculateRegexScore looks up a model's expressions.
        /// </summary>
        private List<ModelRegexInfo> _modelRegexCollection;
        /// <summary>
        /// Sets the interval, in paragraphs, between progress remarks. It is used as a modulus, so
        /// a value of 0 would throw DivideByZeroException inside the parallel loops.
        /// </summary>
        private readonly int _paragraphsForHeartbeatUpdate;

        /// <summary>
        /// Sets how many highest-valued FA words are kept, both per paragraph in CalculateFAScore
        /// and per collection entry in CollectTopRankingMatches.
        /// </summary>
        private readonly int _numOfTopRankingWords;

        /// <summary>
        /// Format arguments are job id, paragraphs done, total paragraphs and file id, in that
        /// order.
        /// </summary>
        private const string ParagraphScanned =
             "JobId:{0}, {1} of {2} paragraphs scanned for file Id {3}";

        private const string ParagraphPreprocessed =
             "JobId:{0}, {1} of {2} paragraphs pre-processed for file Id {3}";

        /// <summary>
        /// Holds the match text collected during a run, keyed by UpsertFileMatchCollection as
        /// "Regex_{RegexId}" or "Model_{SubQuestionId}_{ModelTypeId}". Workers on several threads
        /// merge into the same entry under one key.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileMatchesInfo> _fileMatchCollection;

        private readonly AnalysisData _analysisData;

        private readonly AnalysisHelper _analysisHelper;

        /// <summary>
        /// When false, no match text is gathered or stored. UpsertFileMatchCollection and
        /// CollectTopRankingMatches check it again, so callers that skip the check are still
        /// covered.
        /// </summary>
        private readonly bool _canCollectMatches;

        /// <summary>
        /// The lock is static, so every Analysis instance shares it. It serialises the
        /// check-and-load of HMM model data into the static TrainedModel dictionaries, so each
        /// model is read and added only once.
        /// </summary>
        private static readonly object _hmmModelLock = new object();
        #endregion

        #region Public Member Variable
        /// <summary>
        /// Must be assigned before ProcessParagraphs runs: the pre-processing, scoring and file
        /// score steps call UpdateRemarks on it without a null check.
        /// </summary>
        public IServerActivity ServerActivity { get; set; }
        #endregion

        /// <summary>
        /// Reads the heartbeat interval, the top-word count and the match-collection switch from
        /// settings once, so later setting changes do not affect this instance. It also creates the
        /// database connection that AnalysisData and the file score update share.
        /// </summary>
        public Analysis()
        {
            _paragraphsForHeartbeatUpdate =
                SettingHelper.GetSettingValue("ParagraphsForHeartbeatUpdate").ConvertToInt32();

            _fileMatchCollection = new ConcurrentDictionary<string, FileMatchesInfo>();
            _numOfTopRankingWords = SettingHelper.GetSettingValue("NumberOfTopRankingWords").ConvertToInt32();
            _canCollectMatches =
                SettingHelper.GetSettingValue("CanCollectMatches").ConvertToBoolean();
            DatabaseInstance = new DBConnection();
            _analysisData = new AnalysisData(DatabaseInstance);
            _analysisHelper = new AnalysisHelper();
            _modelRegexCollection = new List<ModelRegexInfo>();


        }

        #region Private Properties

        /// <summary>
        /// Assigned at the start of ProcessParagraphs and read by logging, regex matching, database
        /// inserts and progress remarks throughout the run.
        /// </summary>
        private int FileId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Get paragraph list and profile identifier and process associated models on these paragraphs
        /// </summary>
        /// <param name="fileId">File identifier</param>
        /// <param name="paragraphList">A list of extracted paragraphs</param>
        /// <param name="profileId">Profile Identifier</param>
        /// <param name="jobId">JobId of the file</param>
        /// <param name="tenant"></param>
        public void ProcessParagraphs(int fileId, List<string> paragraphList, int profileId, Guid? jobId, string tenant)
        {
            // FileId has to be set before pre-processing, because GetUpdatedContent logs its
            // progress and stores regex match counts under this id.
            FileId = fileId;
            // apply custom pre-processing regex 
            ConcurrentBag<ParagraphInfo> remainingParagraphList = GetUpdatedContent(paragraphList, profileId, jobId);

            // Empties the caller's list. From here on, each paragraph's text survives only as
            // OriginalText on the ParagraphInfo objects.
            paragraphList.Clear();

            MemoryUsageHelper.LogUsage($"JobId:{jobId}, File Id: {FileId}, After paragraph pre-processing");
            ProfileData profileData = new ProfileData();

            // get all profile subquestions with models
            IEnumerable<int> profileQuestionList = profileData.GetProfileQuestions(profileId);
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {fileId}, Get Profile Search Terms");

             // Loads the regex definitions once per instance; later files processed by the same
             // instance reuse them.
             if (_modelRegexCollection.Count == 0)
                 _modelRegexCollection = _analysisData.GetAllRegexModelsInfo();

            // When every paragraph was dropped during pre-processing, the run stops here. Custom
            // regex counts have already been saved, but no file score, content types or tags are
            // written.
            if (remainingParagraphList == null || !remainingParagraphList.Any())
                return;

            List<ModelInfo> modelList = _analysisData.GetAllModelsInfo(profileId);
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {fileId}, Get all models");

            ModelData modelData = new ModelData();
            // The filtered list is what all later type splitting works from.
            modelList = modelData.FilterModels(modelList); 

            // get and segregate model list based on model types
            List<ModelInfo> modelFAList = GetModelsInfo(modelList, ModelTypes.FA);
            List<ModelInfo> modelHMMList = GetModelsInfo(modelList, ModelTypes.HMM);
            List<ModelInfo> modelNNList = GetModelsInfo(modelList, ModelTypes.NN);
            List<ModelInfo> modelRegexList = GetModelsInfo(modelList, ModelTypes.Regex);

            // Each per-type list was materialised with ToList, so clearing the source list leaves
            // those lists intact.
            modelList.Clear();

            // create a profile model if it does not exist for default profile
            _analysisHelper.EnsureModelExists(profileQuestionList, modelFAList, ModelTypes.FA);
            // Runs after model splitting, so it checks against the filtered NN list.
            _analysisHelper.EnsureModelExists(profileQuestionList, modelNNList, ModelTypes.NN);
            _analysisHelper.EnsureNameDictionaryExists(profileQuestionList, modelRegexList);
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {fileId}, Ensure model exists");

            // calculate score and get paragraph list whose score have not been calculated yet
            ConcurrentDictionary<int, ConcurrentDictionary<int, ParagraphResultInfo>> paragraphResult = CalculateScore(remainingParagraphList,
                profileQuestionList, modelFAList, modelHMMList, modelNNList, modelRegexList, jobId);

            MemoryUsageHelper.LogUsage($"JobId:{jobId}, File Id: {FileId}, After paragraph score calculation");
            JobsData jobsData = new JobsData();
            // With no job id, results are always saved. With a job id, nothing is saved if
            // JobsData reports that job as deleted, though the scoring work has already been done.
            if (!jobId.HasValue || !jobsData.IsDeletedJob(jobId.ConvertToGuid()))
            {
                // calculate file score
                CalculateFileScore(profileId, paragraphResult, jobId);

                // insert the input file's relevant regex and suche term matche
                if (_canCollectMatches)
                {
                    // Sends everything gathered in _fileMatchCollection, after CalculateScore has
                    // trimmed the FA word pairs to the top-ranking ones.
                    _analysisData.InsertFileMatches(FileId, tenant, _fileMatchCollection);
                }

                Logger.Instance.Debug($"JobId:{jobId}, File Id: {fileId}, Relevant search term and regex matches are saved");
            }

            MemoryUsageHelper.LogUsage($"JobId:{jobId}, File Id: {FileId}, After file score calculation");

        }

        /// <summary>
        /// Apply replacements, Normalize, tokenize and strip special character of paragraph list
        /// </summary>
        /// <param name="paragraphList"></param>
        /// <param name="profileId"></param>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private ConcurrentBag<ParagraphInfo> GetUpdatedContent(List<string> paragraphList, int profileId, Guid? jobId)
        {
            // get all profile custom pre-processing regex
            ConcurrentBag<ProfileReplacementsInfo> profileRegexList = _analysisData.GetProfileRegexList(profileId);
            // Pre-processing runs in three stages per paragraph: count custom regex hits on the
            // raw text, apply the default replacements, then strip special characters.
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, Get Profile regex");

            // Counts every paragraph handled, including ones dropped as empty, so progress reaches
            // totalParagraphs.
            int iterationParagraphCount = 0;
            int totalParagraphs = paragraphList.Count;
            // Ids are assigned through Interlocked.Add, so each kept paragraph gets a unique id
            // starting at 1. The ids follow thread completion order, not document order.
            int paragraphId = 0;

            // get default pre-processing regex
            GetRegexForPreProcessing();
            // GetRegexForPreProcessing is called before the loop so the default replacements are
            // ready when ApplyPreProcessingReplacements runs.
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, Get default regex");

            // create bag to store paragraphs
            ConcurrentDictionary<int,int> profileRegexMatchCount = new ConcurrentDictionary<int, int>();
            // Shared by all workers; a ConcurrentBag allows concurrent Add without locking.
            ConcurrentBag<ParagraphInfo> updatedParagraphList = new ConcurrentBag<ParagraphInfo>();

            // Uses half the processors, with a floor of one. Example: 8 processors give 4 workers,
            // and 1 processor gives Math.Max(0, 1) = 1.
            ParallelOptions parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(Environment.ProcessorCount / 2, 1)
            };

            // apply custom pre-processing regex to each line of list
            Parallel.ForEach(paragraphList, parallelOptions, (paragraph, parallelState) =>
            {
                // Apply custom regex on paragraph 
                ProcessCustomRegex(paragraph, profileRegexList, profileRegexMatchCount);

                // processing regex on texts
                string itemText = ApplyPreProcessingReplacements(paragraph);
                
                //split based normalized paragraph
                itemText = StripSpecialChars(itemText);

                // Paragraphs that become blank after cleaning get no ParagraphInfo and no id, so
                // they are never scored.
                if (!string.IsNullOrWhiteSpace(itemText))
                {
                    updatedParagraphList.Add(new ParagraphInfo
                    {
                        OriginalText = paragraph,
                        ItemText = itemText,
                        ParagraphID = Interlocked.Add(ref paragraphId, 1)
                    });
                }
                    
                // Interlocked.Add returns the new total, so each worker tests its own count.
                // Example: with an interval of 50, remarks go out at 50, 100 and so on.
                int currentParagraphCount = Interlocked.Add(ref iterationParagraphCount, 1);
                if (currentParagraphCount % _paragraphsForHeartbeatUpdate == 0)
                    ServerActivity.UpdateRemarks(ParagraphPreprocessed, jobId, currentParagraphCount,
                        totalParagraphs, FileId);
            });

            // Reports the final count once the loop completes, so the last partial interval is
            // also shown.
            ServerActivity.UpdateRemarks(ParagraphPreprocessed, jobId, iterationParagraphCount, totalParagraphs,
                FileId);

            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, paragraphs pre-processed is done.");

            // Runs after the loop so the per-regex totals summed across all paragraphs are stored
            // in a single insert.
            _analysisData.InsertRegexFileMatchingCount(FileId, profileRegexMatchCount);

            // By this point the cleaned paragraphs are built and the custom regex counts are
            // saved. The returned bag is all that later scoring sees.
            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, Insert regex matching count is done.");
            return updatedParagraphList;
        }

        /// <summary>
        /// Processes the custom regex on paragraph.
        /// </summary>
        /// <param name="paragraph">The paragraph.</param>
        /// <param name="profileRegexList">The profile regex list.</param>
        /// <param name="profileRegexMatchCount">Stores the count of regex matches.</param>
        private void ProcessCustomRegex(string paragraph, ConcurrentBag<ProfileReplacementsInfo> profileRegexList, ConcurrentDictionary<int,int> profileRegexMatchCount )
        {
            // Custom regexes are matched against the original paragraph after only unicode and
            // newline normalisation, not against the cleaned text. The method returns nothing; its
            // effects are the shared counts and the collected matches.
            string text = _regexService.ReplaceUnicodes(paragraph);
            text = _regexService.ReplaceNewLineWithSpace(text);

            foreach (ProfileReplacementsInfo regexInfo in profileRegexList)
            {
                // Every profile regex is tried on every paragraph; FileId is passed through to the
                // regex service.
                MatchCollection matchCollection = _regexService.GetMatchCollection(text, regexInfo.RegularExpression, FileId);

                if (matchCollection != null && matchCollection.Count > 0)
                {
                    int regexCount = matchCollection.Count;
                    // AddOrUpdate keeps a running total per RegexID across paragraphs and threads.
                    // Example: 2 hits in one paragraph and 3 in another store 5.
                    profileRegexMatchCount.AddOrUpdate(regexInfo.RegexID, regexCount, (key, oldValue) => oldValue + regexCount);
                    
                    if (_canCollectMatches)
                    {
                        // Copies each match's Value text into a new bag so the entry no longer
                        // refers to the MatchCollection.
                        ConcurrentBag<string> matches = new ConcurrentBag<string>(from Match match in matchCollection
                                                                                  select match.Value);


                        FileMatchesInfo fileMatches = new FileMatchesInfo
                        {
                            RegexId = regexInfo.RegexID,
                            Matches = matches
                        };
                        // The entry has a RegexId, so it is stored under "Regex_{id}", and its
                        // Matches are merged into any existing entry for that regex.
                        UpsertFileMatchCollection(fileMatches);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the models information.
        /// </summary>
        /// <param name="modelList">The model list.</param>
        /// <param name="modelType">Type of the model.</param>
        /// <returns></returns>
        private List<ModelInfo> GetModelsInfo(List<ModelInfo> modelList, ModelTypes modelType)
        {
            // Splits the profile's models by type, with different admission rules for regex models
            // and the others.
            List<ModelInfo> modelInfo;

            if (modelType == ModelTypes.Regex)
            {
                // The join yields a model once for each of its regex rows. Example: a model with
                // three rows appears three times. Callers take the first match per sub-question,
                // so the repeats do not change which model is used.
                modelInfo = (from p in modelList
                    join r in _modelRegexCollection
                    on p.ModelID equals r.ModelID
                    where p.ModelTypeID.Equals(modelType)
                    select p).ToList();
            }

            else
            {
                // Non-regex models with ExpectedAccuracy of 0 are left out, so they never take
                // part in scoring.
                modelInfo = modelList.Where(p => p.ModelTypeID.Equals(modelType) && p.ExpectedAccuracy != 0)
                    .ToList();
            }
            return modelInfo ?? new List<ModelInfo>();
        }

        /// <summary>
        ///  Checks if profile question exists in the given list.
        /// </summary>
        /// <param name="modelList">The model list.</param>
        /// <param name="profileQuestion">The profile question.</param>
        /// <returns></returns>
        private bool IsProfileQuestionExists(IEnumerable<ModelInfo> modelList, int profileQuestion)
        {
            // A sub-question counts as covered only by an Active model for it; inactive matches
            // are ignored.
            return modelList.Any(p => p.SubQuestionID.Equals(profileQuestion) && p.Active);
        }

        /// <summary>
        /// Gets the winning system score on the basis of score calculation
        /// </summary>
        /// <param name="remainingParagraphList"></param>
        /// <param name="profileQuestionList"></param>
        /// <param name="modelFAList"></param>
        /// <param name="modelHMMList"></param>
        /// <param name="modelNNList"></param>
        /// <param name="modelRegexList"></param>
        /// <param name="jobId"></param>
        /// <returns></returns>
        private ConcurrentDictionary<int, ConcurrentDictionary<int, ParagraphResultInfo>> CalculateScore(
            ConcurrentBag<ParagraphInfo> remainingParagraphList, IEnumerable<int> profileQuestionList,
            List<ModelInfo> modelFAList, List<ModelInfo> modelHMMList, List<ModelInfo> modelNNList, List<ModelInfo> modelRegexList, Guid? jobId)
        {
            /* Paragraph and its model list
                {
                p1->[q1->[NN-score, FA-score,regex-score,HMM-score], q2->[NN-score, FA-score,regex-score,HMM-score]...],
                p2->[q1->[NN-score, FA-score,regex-score,HMM-score], q2->[NN-score, FA-score,regex-score,HMM-score]...],
                ...
                ...
                } */
            ConcurrentDictionary<int, ConcurrentDictionary<int, ParagraphResultInfo>> paragraphResultDic =
                new ConcurrentDictionary<int, ConcurrentDictionary<int, ParagraphResultInfo>>();

            // Together with totalParagraphs, this drives the scanned-paragraph progress remarks.
            int iterationParagraphCount = 0;
            int totalParagraphs = remainingParagraphList.Count;

            // Paragraphs are scored concurrently, and sub-questions within each paragraph are
            // scored concurrently too, both under _paralleOptions.
            Parallel.ForEach(remainingParagraphList, _paralleOptions, (paragraph, parallelState) =>
            {
                // Paragraph ids are unique, so this creates exactly one inner dictionary per
                // paragraph. Keying results by id lets CalculateFileScore treat each paragraph on
                // its own.
                if (!paragraphResultDic.ContainsKey(paragraph.ParagraphID))
                {
                    paragraphResultDic.GetOrAdd(paragraph.ParagraphID,
                        new ConcurrentDictionary<int, ParagraphResultInfo>());
                }
                // The same inner dictionary is shared by all sub-question workers for this
                // paragraph. Each worker writes only its own sub-question key.
                ConcurrentDictionary<int, ParagraphResultInfo> subQuestionDic = paragraphResultDic[paragraph.ParagraphID];

                // For each sub-question, the stages run in a fixed order: regex, FA, HMM, NN. A
                // stage is skipped if there is no active model for it. A settled result returns
                // early, so later stages are never run or stored.
                Parallel.ForEach(profileQuestionList, _paralleOptions, (profileQuestion, parallelStateQuestion) =>
                {
                    // Carries regex match text into the FA stage, but only when the regex model
                    // has UseMatchCollection set.
                    string regexResult = null;
                    if (IsProfileQuestionExists(modelRegexList, profileQuestion))
                    {
                        ModelInfo modelRegex = modelRegexList.FirstOrDefault(p => p.SubQuestionID.Equals(profileQuestion));
                        // GenerateModelInfo returns the one shared result object for this
                        // sub-question, so each stage updates the same object. Scores from earlier
                        // stages stay, and Determination is overwritten.
                        ParagraphResultInfo paraResultInfo = GenerateModelInfo(modelRegex, subQuestionDic);
                        regexResult = CalculateRegexScore(paragraph.OriginalText, modelRegex, paraResultInfo);
                        subQuestionDic[modelRegex.SubQuestionID] = paraResultInfo;
                        // A regex determination of 1 ends the cascade for this sub-question, and
                        // no statistical model is consulted.
                        if (paraResultInfo.Determination == 1)
                            return;

                        // Without UseMatchCollection, the matched text is dropped and FA scores
                        // the whole cleaned paragraph.
                        if (regexResult != null && !modelRegex.UseMatchCollection)
                            regexResult = null;
                    }

                    // Reached when regex did not return early, or when there is no regex model. FA
                    // then scores either the regex match text, ignoring unknown words, or the
                    // cleaned paragraph text.
                    if (IsProfileQuestionExists(modelFAList, profileQuestion))
                    {
                        ModelInfo modelFA = modelFAList.FirstOrDefault(p => p.SubQuestionID.Equals(profileQuestion));
                        ParagraphResultInfo paraResultInfo = GenerateModelInfo(modelFA, subQuestionDic);
                        paraResultInfo = CalculateFAScore(modelFA, regexResult ?? paragraph.ItemText, paraResultInfo, regexResult != null);
                        subQuestionDic[modelFA.SubQuestionID] = paraResultInfo;

                        // Only a determination of 3 from FA passes the sub-question on to HMM; any
                        // other value ends the cascade.
                        if (paraResultInfo.Determination != 3)
                            return;
                    }

                    // If there is no FA model, HMM runs directly after the regex stage.
                    if (IsProfileQuestionExists(modelHMMList, profileQuestion))
                    {
                        ModelInfo modelHMM = modelHMMList.FirstOrDefault(p => p.SubQuestionID.Equals(profileQuestion));
                        ParagraphResultInfo paraResultInfo = GenerateModelInfo(modelHMM, subQuestionDic);
                        paraResultInfo = CalculateHMMScore(paragraph.ItemText, modelHMMList, modelHMM.SubQuestionID,
                            paraResultInfo);
                        subQuestionDic[modelHMM.SubQuestionID] = paraResultInfo;

                        // As with FA, only a determination of 3 lets the NN stage run.
                        if (paraResultInfo.Determination != 3)
                            return;
                    }

                    // NN is the last stage, so its determination is final whenever it runs.
                    if (IsProfileQuestionExists(modelNNList, profileQuestion))
                    {
                        ModelInfo modelNN = modelNNList.FirstOrDefault(p => p.SubQuestionID.Equals(profileQuestion));
                        ParagraphResultInfo paraResultInfo = GenerateModelInfo(modelNN, subQuestionDic);
                        paraResultInfo = CalculateNNScore(paragraph.ItemText, modelNNList, modelNN.SubQuestionID,
                            paraResultInfo);
                        subQuestionDic[modelNN.SubQuestionID] = paraResultInfo;
                    }
                });

                // Re-stores the same inner dictionary instance.
                paragraphResultDic[paragraph.ParagraphID] = subQuestionDic;

                // A paragraph is counted once all its sub-questions finish, and the total is then
                // tested against the heartbeat interval.
                Interlocked.Add(ref iterationParagraphCount, 1);
                if (iterationParagraphCount % _paragraphsForHeartbeatUpdate == 0)
                    ServerActivity.UpdateRemarks(ParagraphScanned, jobId, iterationParagraphCount, totalParagraphs,
                        FileId);
            });

            // Runs after every paragraph is scored, so the FA word pairs merged from all
            // paragraphs are ranked together before saving.
            CollectTopRankingMatches();
            // The final remark reports the full count; after it, the input bag is emptied to
            // release the ParagraphInfo objects.
            ServerActivity.UpdateRemarks(ParagraphScanned, jobId, iterationParagraphCount, totalParagraphs, FileId);

            while (remainingParagraphList.TryTake(out _)) { };

            // Every kept paragraph has an entry. A paragraph with no applicable models has an
            // empty inner dictionary.
            return paragraphResultDic;
        }

        /// <summary>
        /// Gets the paragraph result info object for each subquestion
        /// </summary>
        /// <param name="model"></param>
        /// <param name="subQuestionDic"></param>
        /// <returns></returns>
        private ParagraphResultInfo GenerateModelInfo(ModelInfo model, ConcurrentDictionary<int, ParagraphResultInfo> subQuestionDic)
        {
            // Creates the result for a sub-question on the first stage that reaches it; later
            // stages get the same object back. ProfileID and SubQuestionID are reassigned from
            // each stage's model.
            if (!subQuestionDic.ContainsKey(model.SubQuestionID))
            {
                subQuestionDic.GetOrAdd(model.SubQuestionID, new ParagraphResultInfo());
            }

            var paraResultInfo = subQuestionDic[model.SubQuestionID];
            paraResultInfo.ProfileID = model.ProfileID;
            paraResultInfo.SubQuestionID = model.SubQuestionID;

            return paraResultInfo;
        }

        /// <summary>
        /// Calculates the file score.
        /// </summary>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="paragraphResults">The paragraph results.</param>
        private void CalculateFileScore(int profileId, ConcurrentDictionary<int, ConcurrentDictionary<int, ParagraphResultInfo>> paragraphResults, Guid? jobId)
        {
            // The format string takes only job id and file id, unlike the paragraph remarks.
            ServerActivity.UpdateRemarks("JobId:{0}, Calculate file score started for file Id {1}", jobId,
                FileId);

            ProfileData profileData = new ProfileData();
            // Supplies the weight for each search term, matched to result keys through
            // SubQuestionId.
            IEnumerable<ProfileSubQuestionInfo> profileSearchTermsList = profileData.GetProfileSearchTerms(profileId);

            ConcurrentDictionary<int, int> paragraphScore = new ConcurrentDictionary<int, int>();
            ConcurrentBag<int> determinedParagraphs = new ConcurrentBag<int>();
            ConcurrentBag<int> determinedSearchTerms = new ConcurrentBag<int>();

            // Each paragraph is scored on its own; the results are combined only by the sum after
            // the loop.
            Parallel.ForEach(paragraphResults, _paralleOptions, (paragraphResult, parallelState) =>
            {
                // Keeps sub-questions whose result has determination 1 and that are profile search
                // terms, along with their weights. A sub-question listed more than once among the
                // search terms appears once per listing.
                var searchTermScoreList = (from p in paragraphResult.Value
                                           join q in profileSearchTermsList
                                           on p.Key equals q.SubQuestionId
                                           where p.Value.Determination == 1
                                           select new { p, q })
                                           .Select(c => new { c.q.SubQuestionId, c.q.Weight }).ToList();

                // Despite its name, sum holds how many search terms matched. The score multiplies
                // total weight by that count. Example: weights 3 and 5 determined in one paragraph
                // give (3 + 5) × 2 = 16; a single weight of 4 gives 4.
                var sum = searchTermScoreList.Count;
                int score = searchTermScoreList.Sum(x => x.Weight) * sum;

                if (sum != 0)
                {
                    foreach (var searchTerm in searchTermScoreList)
                    {
                        // The bag collects one entry per hit, so a term found in several
                        // paragraphs is added several times.
                        determinedSearchTerms.Add(searchTerm.SubQuestionId.ConvertToInt32());
                    }                    
                }

                // A paragraph is marked as determined if it hit a search term or if any of its
                // sub-question results has determination 0.
                if (sum != 0 || paragraphResult.Value.Values.Any(x => x.Determination == 0))
                {
                    determinedParagraphs.Add(paragraphResult.Key);
                }
                // Each paragraph key occurs once in the outer loop, so GetOrAdd always stores this
                // paragraph's own score.
                paragraphScore.GetOrAdd(paragraphResult.Key, score);
            });

            // A total of 0 with no determined paragraph is stored as -10, while a zero total with
            // some determined paragraph stays 0. Example: all results undetermined gives -10; one
            // paragraph at determination 0 gives 0.
            var result = paragraphScore.Sum(x => x.Value);
            if (result == 0 && determinedParagraphs.Count == 0)
                result = -10;

            // Saves the file score through a stored procedure, with FileId, the score and
            // profileId as parameters.
            DatabaseInstance.UpdateRecordUsingCommand("proc_WS_UpdateFileScore",
                FileId, result, profileId);

            ServerActivity.UpdateRemarks("JobId:{0}, File score calculation is done for file Id {1}", jobId,
                FileId);

            // Saves the search terms collected above as the file's content types.
            _analysisData.InsertContentTypes(FileId, determinedSearchTerms);

            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, Detected Content types are saved");

            // Tags are derived from the same search term bag used for the content types.
            FileTags(profileId, determinedSearchTerms);

            Logger.Instance.Debug($"JobId:{jobId}, File Id: {FileId}, Detected Tags are saved");
        }

        /// <summary>
        /// Assigns the file tags based on profile search term weights.
        /// </summary>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="determinedSearchTerms">The determined search terms.</param>
        private void FileTags(int profileId, ConcurrentBag<int> determinedSearchTerms)
        {
            // AnalysisHelper reads the profile's tags and picks those that the detected search
            // terms qualify for; the result is saved against FileId.
            IEnumerable<TagInfo> profileTags = _analysisHelper.GetProfileTags(profileId);
            IEnumerable<int> detectedFileTags = _analysisHelper.DetectFileTags(determinedSearchTerms, profileTags);
            _analysisData.InsertFileTags(detectedFileTags, FileId);
        }

        /// <summary>
        ///     Using Father algorithm to get score for each sub question
        /// </summary>
        /// <param name="model"></param>
        /// <param name="paragraphText"></param>
        /// <param name="paraResultInfo"></param>
        /// <param name="ignoreWords"></param>
        /// <returns></returns>
        private ParagraphResultInfo CalculateFAScore(ModelInfo model, string paragraphText,
            ParagraphResultInfo paraResultInfo, bool ignoreWords)
        {
            // Words are lowercased before lookup, so the model's FA word list is matched without
            // regard to case.
            string[] words = GetWordList(paragraphText.ToLowerInvariant());
            // With no words, the result object comes back unchanged, carrying whatever
            // Determination an earlier stage set.
            if (words.Length == 0)
                return paraResultInfo;

            // Sets the value for words not in the model's list: 1.0 normally, or 0.0 when scoring
            // regex match text, where unknown words add nothing.
            double defaultRatio = ignoreWords ? 0.0 : 1.0;

            // The model's FA word list must exist in TrainedModel.faWordList under this ModelID;
            // the indexer throws otherwise. Only distinct words found in the list are kept, each
            // with its trained value.
            Dictionary<string, double> paraWords = words.Distinct().AsParallel()
                .Where(word => TrainedModel.faWordList[model.ModelID].ContainsKey(word))
                .ToDictionary(word => word, word => TrainedModel.faWordList[model.ModelID][word]);

            // square of root of (total probability of each word)/(total words in the paragraph)
            double result = Math.Sqrt(words.AsParallel()
                .Sum(arg => Math.Pow(paraWords.ContainsKey(arg) ? paraWords[arg] : defaultRatio, 2)) / words.Length);

            paraResultInfo.FAScore = result;
            // The score is compared with the model's thresholds as described in
            // SetModelDetermination.
            paraResultInfo.Determination = SetModelDetermination(model, result);

            // For a determination of 1, the paragraph's highest-valued known words are kept as the
            // match evidence.
            if (paraResultInfo.Determination == 1 && _canCollectMatches)
            {
                ConcurrentDictionary<string, double> possibleMatchList = new ConcurrentDictionary<string, double>(
                    paraWords.OrderByDescending(pair => pair.Value).Take(_numOfTopRankingWords));

                if (possibleMatchList?.Count != 0)
                {
                    FileMatchesInfo fileMatches = new FileMatchesInfo();
                    // Model type id 1 makes UpsertFileMatchCollection merge these as word-value
                    // pairs under "Model_{SubQuestionId}_1" instead of as plain matches.
                    fileMatches.ModelTypeId = 1;
                    fileMatches.SubQuestionId = paraResultInfo.SubQuestionID;
                    fileMatches.MatchPairs = possibleMatchList;

                    UpsertFileMatchCollection(fileMatches);
                }
            }

            return paraResultInfo;
        }


        /// <summary>
        /// Sets the determination of the model if it is determined or not.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        private byte SetModelDetermination(ModelInfo model, double result)
        {
            // The maximum threshold is checked first, so it wins if the thresholds overlap.
            // Example with Max 0.7 and Min 0.3: 0.75 is Determined, 0.2 is NotDetermined and 0.5
            // is Undetermined.
            if (result >= model.MaxThreshold)
                return (byte)ParagraphState.Determined;
            if (result <= model.MinThreshold)
                return (byte)ParagraphState.NotDetermined;

            return (byte)ParagraphState.Undetermined;
        }

        /// <summary>
        /// Sets the score and determination for the maximum threshold of NN models.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="paraResultInfo"></param>
        /// <param name="neuronOutput1">First Neuron output probability</param>
        /// <param name="neuronOutput2">Second Neuron output probability</param>
        private ParagraphResultInfo SetNNModelDetermination(ModelInfo model, ParagraphResultInfo paraResultInfo, double neuronOutput1, double neuronOutput2)
        {
           
            // Reads the two neuron outputs as a pair. Example with Max 0.8 and Min 0.2: (0.9, 0.1)
            // is Determined and (0.5, 0.5) is NotDetermined, while (0.9, 0.5) and (0.5, 0.1) fall
            // through to Undetermined.
            if (neuronOutput1 >= model.MaxThreshold && neuronOutput2 <= model.MinThreshold)
                paraResultInfo.Determination = (byte)ParagraphState.Determined;
            else if (neuronOutput1 <= model.MaxThreshold && neuronOutput2 >= model.MinThreshold)
                paraResultInfo.Determination = (byte)ParagraphState.NotDetermined;
            else
                paraResultInfo.Determination = (byte)ParagraphState.Undetermined;

            return paraResultInfo;
        }

        /// <summary>
        ///     Using Nueral Network algorithm to get score for each sub question
        /// </summary>
        /// <param name="paragraphText"></param>
        /// <param name="modelNNList"></param>
        /// <param name="faSubQuestionId"></param>
        /// <param name="paraResultInfo"></param>
        /// <returns>Paragraph with score and status</returns>
        private ParagraphResultInfo CalculateNNScore(string paragraphText, List<ModelInfo> modelNNList,
            int faSubQuestionId, ParagraphResultInfo paraResultInfo)
        {
            // Without an NN model for the sub-question, the result is returned untouched.
            ModelInfo model = modelNNList.FirstOrDefault(p => p.SubQuestionID.Equals(faSubQuestionId));

            if (model == null)
                return paraResultInfo;

            // The model's layer, connection and neuron tables are read from TrainedModel by
            // ModelID. Batch size is derived from them, the lowercased words are padded to fill
            // whole batches, and the words are then split into batches and time steps. Words are
            // then turned into vectors, run through the network forward, and the final outputs
            // become the score.
            int totalNeuronLayers = TrainedModel.nnLayerNeuronsInfo[model.ModelID].Count;

            // Batch size to train and predict, depended upon one of the layer in network
            int batchSize = TrainedModel.nnNeuronLayer[model.ModelID].Values.Count(p => p == 0);

            // Get array of words
            string[] paragraphWords = paragraphText.ToLowerInvariant()
                .Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            // Replace unknown words with Unknown word predefined for training and prediction purpose
            paragraphWords = ReplaceWordWithUnknownWord(paragraphWords);

            // Ensure the paragraph can be divided into equal parts (batch and time steps)
            // and add one more batch size empty word to show ending sequence
            paragraphWords = AddEmptyPlaceHolder(batchSize, paragraphWords);

            // Calculate time steps needed
            int timeSteps = GetNNTimeSteps(paragraphWords.Length, batchSize);

            // Get words based on times steps and batch size
            List<string[]> wordsBatch = GetNNWordsBatch(paragraphWords, batchSize);

            // Get word 2 vectors associated words from bias CSV
            Dictionary<string, List<double>> word2VectorDic = GetWord2Vec(paragraphWords);

            // Hold neurons of forward network
            Dictionary<int, Dictionary<int, NeuronOutputInfo>> neuronOutputDictionary =
                new Dictionary<int, Dictionary<int, NeuronOutputInfo>>();

            // Forward network calculation
            ForwardPropagation(TrainedModel.nnLayerNeuronsInfo[model.ModelID],
                TrainedModel.nnNeuronConnection[model.ModelID],
                TrainedModel.nnNeuronLayer[model.ModelID],
                neuronOutputDictionary,
                timeSteps, wordsBatch, word2VectorDic, totalNeuronLayers, 0);

            // Get the output of last words
            Tuple<double, double> result = CalculateModelResultForNN(
                TrainedModel.nnLayerNeuronsInfo[model.ModelID],
                neuronOutputDictionary,
                totalNeuronLayers,
                timeSteps);

            // Both outputs are stored so the two-output threshold rule can use them.
            paraResultInfo.NNScore = result.Item1;
            paraResultInfo.NNScore2 = result.Item2;

            // The determination is set on the same result object that is returned.
            return SetNNModelDetermination(model, paraResultInfo, result.Item1, result.Item2);
        }

        /// <summary>
        /// Calculate score for each regular expression models
        /// </summary>
        /// <param name="paragraphText"></param>
        /// <param name="model"></param>
        /// <param name="paraResultInfo"></param>
        /// <returns></returns>
        private string CalculateRegexScore(string paragraphText, ModelInfo model, ParagraphResultInfo paraResultInfo)
        {
            // A model can own several expressions; they are tried in collection order.
            IEnumerable<ModelRegexInfo> modelRegexList = _modelRegexCollection.Where(p => p.ModelID.Equals(model.ModelID)).ToList();
            // Only unicode normalisation is shared by all rows; further cleaning depends on the
            // row type.
            string text = _regexService.ReplaceUnicodes(paragraphText);
            string result = null;

            foreach (ModelRegexInfo modelRegex in modelRegexList)
            {
                // When the expression maps to an algorithm object, that object finds the matches;
                // otherwise the text is used as a plain regex.
                IAlgorithm iAlgo = AlgorithmHelper.GetAlgorithmObject(modelRegex.RegularExpression);

                // A fresh entry is built for each row; it is stored only if that row finds matches
                // and collection is enabled.
                FileMatchesInfo fileMatchInfo = new FileMatchesInfo
                {
                    SubQuestionId = model.SubQuestionID,
                    ModelTypeId = (int)model.ModelTypeID
                };

                if (iAlgo != null)
                {
                    iAlgo.ContentFileId = FileId;

                    // Stripping works on a copy, so the text passed to later rows keeps its
                    // brackets and special characters.
                    string algoText = text;
                    if (iAlgo.IsStripSpecialChars)
                    {
                        algoText = _regexService.RemoveSquareBracket(algoText);
                        algoText = _regexService.ReplaceNewLineWithSpace(algoText);
                        algoText = _regexService.StripSpecialCharacter(algoText);
                    }
                   
                    // Each row overwrites the determination, so the value left at the end comes
                    // from the last row tried.
                    paraResultInfo.Determination = SetDetermination(algoText, fileMatchInfo, iAlgo);

                    // Only algorithm rows produce returned text: their matches joined with spaces.
                    // A later row with no matches keeps an earlier row's text.
                    if (iAlgo.RegexMatches != null && iAlgo.RegexMatches.Any())
                        result = String.Join(" ", iAlgo.RegexMatches);
                        
                }

                else
                {
                    // Unlike the algorithm path, newline replacement changes text itself, so later
                    // rows see the replaced text.
                    text = _regexService.ReplaceNewLineWithSpace(text);
                    paraResultInfo.Determination = SetDetermination(text, fileMatchInfo, modelRegex.RegularExpression);
                }

                // The first row to reach Determined ends the search. If no rows exist, the
                // determination is left as it was.
                if (paraResultInfo.Determination == (int)ParagraphState.Determined)
                    return result;
            }
            return result;
        }

        /// <summary>
        /// Sets the determination for new algorithm classes.
        /// </summary>
        /// <param name="paragraphText">The paragraph text.</param>
        /// <param name="fileMatchInfo">The file match information.</param>
        /// <param name="iAlgo">The i algo.</param>
        /// <returns></returns>
        private byte SetDetermination(string paragraphText, FileMatchesInfo fileMatchInfo, IAlgorithm iAlgo)
        {
            // Wraps whatever FindMatches returns; any match at all makes the paragraph Determined
            // for this row.
            ConcurrentBag<string> possibleMatchList = new ConcurrentBag<string>(iAlgo.FindMatches(paragraphText));

            if (possibleMatchList?.Count > 0)
            {
                if (_canCollectMatches)
                {
                    fileMatchInfo.Matches = possibleMatchList;
                    UpsertFileMatchCollection(fileMatchInfo);
                }
                return (byte)ParagraphState.Determined;
            }
            return (byte)ParagraphState.NotDetermined;
        }

        /// <summary>
        /// Sets the determination for old regular expression models.
        /// </summary>
        /// <param name="paragraphText">The paragraph text.</param>
        /// <param name="fileMatchInfo">The file match information.</param>
        /// <param name="regularExpression">The regular expression.</param>
        /// <returns></returns>
        private byte SetDetermination(string paragraphText, FileMatchesInfo fileMatchInfo, string regularExpression)
        {
            // The regex service receives FileId along with the pattern; a null or empty result
            // counts as NotDetermined.
            MatchCollection matchCollection = _regexService.GetMatchCollection(paragraphText, regularExpression, FileId);

            if (matchCollection != null && matchCollection.Count > 0)
            {
                if (_canCollectMatches)
                {
                    // Stores each match's text so it can be merged with other paragraphs' matches
                    // under the model key.
                    fileMatchInfo.Matches = new ConcurrentBag<string>(from Match match in matchCollection
                                                                      select match.Value);
                    UpsertFileMatchCollection(fileMatchInfo);
                }
                return (byte)ParagraphState.Determined;
            }
            return (byte)ParagraphState.NotDetermined;
        }

        /// <summary>
        /// Upserts the file match collection.
        /// </summary>
        /// <param name="fileMatchInfo">The file match information.</param>
        private void UpsertFileMatchCollection(FileMatchesInfo fileMatchInfo)
        {
            // The switch is checked here too, so every path is covered even if a caller skipped
            // its own check.
            if(!_canCollectMatches)
                return;

            // Entries with a RegexId come from custom profile regexes; all others are model
            // matches. Example: RegexId 7 gives "Regex_7", and sub-question 12 with model type 1
            // gives "Model_12_1".
            string key = fileMatchInfo.RegexId != null
                ? "Regex_" + fileMatchInfo.RegexId
                : "Model_" + fileMatchInfo.SubQuestionId + "_" + fileMatchInfo.ModelTypeId;

            // GetOrAdd returns the instance already stored when the key exists. A different
            // instance means an earlier entry exists, and this entry's data is merged into it.
            if (!ReferenceEquals(_fileMatchCollection.GetOrAdd(key, fileMatchInfo), fileMatchInfo))
            {
                // Model type 1 entries carry word-value pairs from FA scoring; all other entries
                // carry plain match strings.
                if (fileMatchInfo.ModelTypeId == 1 && fileMatchInfo.ModelTypeId.HasValue)
                {
                    _fileMatchCollection[key].MatchPairs.AddRange(fileMatchInfo.MatchPairs);
                }
                else
                {
                    _fileMatchCollection[key].Matches.AddRange(fileMatchInfo.Matches);
                }
            }
        }

        /// <summary>
        /// Trims the merged FA word pairs of each entry to the highest-valued
        /// _numOfTopRankingWords. Entries with no pairs are left unchanged.
        /// </summary>
        private void CollectTopRankingMatches()
        {
            if (!_canCollectMatches)
                return;

            // Each worker replaces only its own entry's MatchPairs, so no two workers touch the
            // same entry.
            Parallel.ForEach(_fileMatchCollection, _paralleOptions, (fileMatchInfo, parallelState) =>
            {
                var collection = fileMatchInfo.Value.MatchPairs;

                if (collection != null)
                    fileMatchInfo.Value.MatchPairs = new ConcurrentDictionary<string, double>(
                        collection.OrderByDescending(pair => pair.Value).Take(_numOfTopRankingWords));
            });
        }

        /// <summary>
        /// Calculates the HMM score for paragraph based on model type
        /// </summary>
        /// <param name="paragraphText"></param>
        /// <param name="modelHMMList"></param>
        /// <param name="faSubQuestionId"></param>
        /// <param name="paraResultInfo"></param>
        /// <returns></returns>
        private ParagraphResultInfo CalculateHMMScore(string paragraphText, List<ModelInfo> modelHMMList,
                                                        int faSubQuestionId, ParagraphResultInfo paraResultInfo)
        {
            // Without an HMM model for the sub-question, the result is returned untouched.
            ModelInfo modelInfo = modelHMMList.FirstOrDefault(p => p.SubQuestionID.Equals(faSubQuestionId));
            if (modelInfo == null)
                return paraResultInfo;

            // The lock covers only the check and the load that follows, so two threads cannot both
            // load the same model. Later reads of the HMM dictionaries happen outside the lock.
            lock (_hmmModelLock)
            if (!TrainedModel.hmmStates.ContainsKey(modelInfo.ModelID))
            {
                var states = new Dictionary<int, int>();
                var initialProbabilities = new Dictionary<int, double>();
                var transitions = new Dictionary<int, Dictionary<int, double>>();
                var symbolDistributions = new Dictionary<string, Dictionary<int, double>>();

                // Fills the four new dictionaries for this model before any of them is published.
                RetriveHmmModel(modelInfo.ModelID, states, initialProbabilities, transitions, symbolDistributions);

                // The four dictionaries are added together, and hmmStates is the one checked, so a
                // present state entry means the other three are present too.
                TrainedModel.hmmStates.Add(modelInfo.ModelID, states);
                TrainedModel.hmmStateInitialProbabilities.Add(modelInfo.ModelID, initialProbabilities);
                TrainedModel.hmmStateTransitions.Add(modelInfo.ModelID, transitions);
                TrainedModel.hmmStateSymbolDistributions.Add(modelInfo.ModelID, symbolDistributions);
            }

            // Splits on single spaces and drops empty entries, so repeated spaces do not produce
            // empty words.
            string[] paragraphWords = paragraphText.ToLowerInvariant()
                    .Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            // With no words, the result object is returned as it came in.
            if (paragraphWords.Length != 0)
            {
                // Words are checked against the model's symbol distributions before any
                // probability is computed.
                paragraphWords = CheckWordInSymbolDistributions(paragraphWords, TrainedModel.hmmStateSymbolDistributions[modelInfo.ModelID]);

                // alpha list temporarily stores forward and backward probability of all the words so that beta probabilities can be calculated with same word list
                Dictionary<int, Dictionary<int, double>> alpha = new Dictionary<int, Dictionary<int, double>>();
                // Per-word scale factors are kept next to the alpha values and filled by the same
                // passes.
                Dictionary<int, Dictionary<int, double>> scale = new Dictionary<int, Dictionary<int, double>>();

                // Create an alpha matrix for number of words and states
                CreateAlphaMatrix(paragraphWords, TrainedModel.hmmStates[modelInfo.ModelID], alpha, scale);

                // This method calculates forward probability of all the words from current state
                CalculateAlphaValue(paragraphWords, alpha, scale, TrainedModel.hmmStates[modelInfo.ModelID],
                    TrainedModel.hmmStateInitialProbabilities[modelInfo.ModelID],
                        TrainedModel.hmmStateTransitions[modelInfo.ModelID],
                        TrainedModel.hmmStateSymbolDistributions[modelInfo.ModelID]
                    );

                // Gets result by adding scale array in exponential
                double faFinalResult = GetHmmResult(alpha, modelInfo.ModelID, paragraphWords);

                // The HMM score goes through the same threshold rule as FA to set the
                // determination.
                paraResultInfo.HMMScore = faFinalResult;
                paraResultInfo.Determination = SetModelDetermination(modelInfo, faFinalResult);
            }
            return paraResultInfo;
        }
    }

    #endregion
}
