/*
 * Business layer over CorpusData for corpus items, item sources and imports; most methods create a
 * CorpusData and forward their arguments. AddCorpus is the main work: it removes duplicate
 * paragraphs, inserts the rest in parallel after regex cleanup, and totals imported and skipped
 * paragraphs into a CorpusItemSourceInfo. Per-paragraph failures are logged and counted as
 * skipped, other failures in AddCorpus are logged and the result returned as it stands, while
 * UpdateCorpusImports logs and rethrows.
 */
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brabefen.ContentAnalysis.FileParser.Contracts.Interfaces;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class CorpusManager
    {
        /// <summary>
        /// Multiplied by the processor count to cap parallelism in AddCorpus; a non-zero
        /// MaxParallelThreads setting overwrites it, and the new value stays on this instance for
        /// later calls.
        /// </summary>
        int _defaultParallelThreads = 10;
        public CorpusInfo GetUnanalyzedCorpusItemDetail(int corpusItemId)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.GetUnanalyzedCorpusItems(corpusItemId);
        }

        public CorpusInfo GetAnalyzedCorpusItems(int itemId, CorpusNavigation isNext)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.GetAnalyzedCorpusItems(itemId, isNext);
        }

        public CorpusInfo GetPartiallyAnalyzedCorpusItemDetail(int corpusItemId)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.GetPartiallyAnalyzedCorpusItems(corpusItemId);
        }


        public CorpusItemSourceInfo AddCorpus(int sourceFileId, List<string> paragraphList)
        {
            CorpusItemSourceInfo corpusItemSourceInfo = new CorpusItemSourceInfo();
            // Distinct compares exact strings, e.g. 10 paragraphs with 3 repeats leave 7 to import
            // and 3 counted as duplicates.
            List<string> distinctParagraphs = paragraphList.Distinct().ToList();
            int duplicateParagraphs = paragraphList.Count - distinctParagraphs.Count;
            try
            {
                CorpusData corups = new CorpusData();
                // A setting that converts to 0 leaves the current multiplier unchanged.
                if (SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32() != 0)
                {
                    _defaultParallelThreads = SettingHelper.GetSettingValue("MaxParallelThreads").ConvertToInt32();
                }
                // Each paragraph gets its own counter object, so parallel iterations never write
                // to the same object and the sums taken after the loop are consistent.
                List<CorpusParagraphInfo> lstCorpusParagraph = distinctParagraphs.Select(corpusItem => new CorpusParagraphInfo
                {
                    ItemText = corpusItem,
                    ImportCounter = 0,
                    ImportSkipCounter = 0
                }).ToList();
                // For example 8 processors with the default 10 allow up to 80 concurrent inserts.
                ParallelOptions po = new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount * _defaultParallelThreads };
                var result = Parallel.ForEach(lstCorpusParagraph, po, (corpusParagraph, parallelState) =>
                {
                    try
                    {
                        // Cleanup runs after de-duplication, so two paragraphs that differ only in
                        // what the regex removes are both sent to the data layer.
                        CorpusInfo corpusInfo = new CorpusInfo();
                        corpusInfo.SourceID = sourceFileId;
                        corpusInfo.ItemText = RegexHelper.ApplyRegexForCorpusItem(corpusParagraph.ItemText);
                        // A false return or an exception marks the paragraph as skipped; the loop
                        // goes on with the other paragraphs either way.
                        if (corups.AddCorpus(corpusInfo))
                        {
                            corpusParagraph.ImportCounter = 1;
                        }
                        else
                        {
                            corpusParagraph.ImportSkipCounter = 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        corpusParagraph.ImportSkipCounter = 1;
                        Logger.Instance.Error(ex);
                    }
                });

                // The body never calls Stop or Break, so this holds once every iteration has run;
                // if it did not, the returned info would keep its defaults.
                if (result.IsCompleted)
                {
                    int itemsSkipped = lstCorpusParagraph.Sum(p => p.ImportSkipCounter);
                    int itemsImported = lstCorpusParagraph.Sum(p => p.ImportCounter);
                    corpusItemSourceInfo.SourceId = sourceFileId;
                    // Duplicates removed up front count as skipped too, e.g. 3 duplicates plus 2
                    // rejected inserts give 5 skipped.
                    corpusItemSourceInfo.ParagraphsSkipped = duplicateParagraphs+ itemsSkipped;
                    corpusItemSourceInfo.ParagraphsImported = itemsImported;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-paragraph handler, such as reading the setting, are
                // logged and an empty or partly filled result is returned instead of throwing.
                Logger.Instance.Error(ex);
            }
            return corpusItemSourceInfo;
        }

        public void UpdatePresentationDate(int corpusItemId)
        {
            CorpusData corpusData = new CorpusData();
            corpusData.UpdatePresentationDate(corpusItemId);
        }

        public int AddCorpusItemSource(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.AddCorpusItemSource(corpusItemSourceInfo);
        }
        public void UpdateCorpusItemSource(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            CorpusData corpusData = new CorpusData();
            corpusData.UpdateCorpusItemSource(corpusItemSourceInfo);
        }

        public List<CorpusItemSourceInfo> GetCorpusSourceSkippedFileInfo(CorpusItemSourceInfo corpusItemSourceInfo)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.GetCorpusSourceFileInfo(corpusItemSourceInfo);
        }

        public int  AddCorpusImport(CorpusImportsInfo corpusImportsInfo)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.AddCorpusImports(corpusImportsInfo);
        }

        public List<CorpusImportsInfo> GetImportHistory(CorpusImportsInfo corpusImportsInfo)
        {
            CorpusData corpusData = new CorpusData();
            return corpusData.GetImportsHistory(corpusImportsInfo);
        }

        public void UpdateCorpusImports(CorpusImportsInfo corpusImportsInfo)
        {
            CorpusData corpusData = new CorpusData();
            try
            {
                corpusData.UpdateCorpusImports(corpusImportsInfo);
            }
            catch (Exception ex )
            {
                // The error is logged here and then rethrown with its original stack, so callers
                // still see the failure.
                Logger.Instance.Error(ex);
                throw;
            }
        }
    }
}
