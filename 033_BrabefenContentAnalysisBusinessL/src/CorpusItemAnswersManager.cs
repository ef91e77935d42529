/*
 * Business layer over CorpusItemAnswersData that saves an item's answers, reads them back with
 * each answerer shown by directory display name, and places a user in today's analyst ranking.
 * GetAnalystStatus loads the ranking through GetAnalystRanking, finds the user with a
 * case-insensitive match, and passes the entry to GetLeadingAnalyst when its rank is 1 or to
 * GetTrailingAnalyst otherwise. Both helpers return the same tuple: the user's analyzed count, the
 * name of the analyst compared against, a number whose meaning depends on the status, and the
 * AnalystStatus. Each public method creates its own data object, so no state carries over between
 * calls.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Data;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.BusinessLogic.Helper;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class CorpusItemAnswersManager
    {
        /// <summary>
        /// Both lists are flattened to comma-separated strings before the data layer sees them, so
        /// ["3","7"] arrives as "3,7" and an empty list as an empty string; a null list fails at
        /// ToArray before anything is saved.
        /// </summary>
        public void AddUpdateCorpusItemAnswers(CorpusItemAnswersInfo itemAnswersInfo, List<string> subQuestionsChecked,List<string> subQuestionsUnchecked)
        {
            CorpusItemAnswersData corpusItemAnswersData = new CorpusItemAnswersData();
            var checkedQuestions = String.Join(",", subQuestionsChecked.ToArray()); 
            var unCheckedQuestions = String.Join(",", subQuestionsUnchecked.ToArray());
            corpusItemAnswersData.AddUpdateCorpusItemAnswers(itemAnswersInfo,checkedQuestions,unCheckedQuestions);
        }


        public List<CorpusItemAnswersInfo> GetCorpusItemAnswers(int itemId)
        {
            CorpusItemAnswersData corpusItemAnswersData = new CorpusItemAnswersData();
            List<CorpusItemAnswersInfo> lstCorpusItemAnswersInfo = corpusItemAnswersData.GetCorpusItemAnswers(itemId);
            // One domain context serves the whole list and is disposed after the loop. Entries
            // with a blank AnswerBy, or whose account is not found, keep their stored value; the
            // list items are changed in place before being returned.
            using (PrincipalContext pcontext = new PrincipalContext(ContextType.Domain))
            {
                foreach (var item in lstCorpusItemAnswersInfo)
                {
                    if (!string.IsNullOrWhiteSpace(item.AnswerBy))
                    {
                        using (var foundUserPrincipal = UserPrincipal.FindByIdentity(pcontext, item.AnswerBy))
                        {
                            if (foundUserPrincipal != null)
                                item.AnswerBy = foundUserPrincipal.DisplayName;
                        }
                    }
                }
            }
            return lstCorpusItemAnswersInfo;
        }

        /// <summary>
        /// Returns null only when the ranking itself is null; an empty ranking still yields a
        /// Trailing result for the user.
        /// </summary>
        public Tuple<int, string, int,AnalystStatus> GetAnalystStatus(string userName)
        {
            List<CorpusItemAnswersInfo> analystRanking = GetAnalystRanking();
            if (analystRanking == null)
            {
                return null;
            }

            CorpusItemAnswersInfo currentAnalyst = analystRanking
                        .Where(foundAnalyst => foundAnalyst.AnswerBy.Equals(userName, StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();

            if (currentAnalyst != null)
            {
                // Rank 1 can be shared, so the leading path also has to look for ties.
                if (currentAnalyst.Ranking == 1)
                    return GetLeadingAnalyst(analystRanking, currentAnalyst);
                else
                    return GetTrailingAnalyst(analystRanking, currentAnalyst);
            }
            else
            {
                // A user with no answers today gets a made-up entry one rank below the last, e.g.
                // with 4 ranked analysts it is rank 5 and is compared with the analyst at rank 4.
                currentAnalyst = new CorpusItemAnswersInfo();
                currentAnalyst.AnswerBy = userName;
                currentAnalyst.Ranking = analystRanking.Count + 1;
                return GetTrailingAnalyst(analystRanking, currentAnalyst);
            }
        }

        //When Analyst is in leading position
        private Tuple<int, string, int, AnalystStatus> GetLeadingAnalyst(List<CorpusItemAnswersInfo> analystRanking, CorpusItemAnswersInfo currentAnalyst)
        {
            // Another analyst also at rank 1 means a tie; the third tuple value is then that
            // analyst's own analyzed count, not a difference.
            CorpusItemAnswersInfo trailingAnalyst = analystRanking
                                        .Where(foundAnalyst => foundAnalyst.Ranking == 1 && !foundAnalyst.AnswerBy.Equals(currentAnalyst.AnswerBy, StringComparison.OrdinalIgnoreCase))
                                         .FirstOrDefault();
            if (trailingAnalyst != null)
            {
                return new Tuple<int, string, int, AnalystStatus>(currentAnalyst.AnalyzedCount, trailingAnalyst.AnswerBy, trailingAnalyst.AnalyzedCount, AnalystStatus.TieRank);
            }
            else
            {
                // With no tie, the user is compared with rank 2, e.g. 12 against 9 gives a lead of
                // 3.
                CorpusItemAnswersInfo nextAnalyst = analystRanking
                                        .Where(foundAnalyst => foundAnalyst.Ranking == currentAnalyst.Ranking + 1)
                                         .FirstOrDefault();
                int difference = 0;
                if (nextAnalyst != null)
                    difference = currentAnalyst.AnalyzedCount - nextAnalyst.AnalyzedCount;
                else
                    nextAnalyst = new CorpusItemAnswersInfo() { AnswerBy = string.Empty };
                return new Tuple<int, string, int, AnalystStatus>(currentAnalyst.AnalyzedCount, nextAnalyst.AnswerBy, difference, AnalystStatus.Leading);
            }
        }

        //When Analyst is not in leading position
        private Tuple<int, string, int, AnalystStatus> GetTrailingAnalyst(List<CorpusItemAnswersInfo> analystRanking, CorpusItemAnswersInfo currentAnalyst)
        {
            int difference = 0;
            // Compares with the entry exactly one rank higher, e.g. rank 3 with 5 items against
            // rank 2 with 9 gives 4. If no entry holds that rank, the name is empty and the
            // difference stays 0.
            CorpusItemAnswersInfo leadingAnalyst = analystRanking
                                        .Where(foundAnalyst => foundAnalyst.Ranking == currentAnalyst.Ranking - 1)
                                         .FirstOrDefault();
            if (leadingAnalyst != null)
                difference = leadingAnalyst.AnalyzedCount - currentAnalyst.AnalyzedCount;
            else
                leadingAnalyst = new CorpusItemAnswersInfo() { AnswerBy = string.Empty };
            return new Tuple<int, string, int, AnalystStatus>(currentAnalyst.AnalyzedCount, leadingAnalyst.AnswerBy, difference, AnalystStatus.Trailing);
        }

        private List<CorpusItemAnswersInfo> GetAnalystRanking()
        {
            CorpusItemAnswersData corpusItemAnswersData = new CorpusItemAnswersData();
            // The ranking covers only the dates returned for the Daily interval.
            var dates = DateIntervalHepler.GetDatesBasedOnFilter(DatesInterval.Daily);
            return corpusItemAnswersData.GetAnalystRanking(dates);
        }
    }
}
