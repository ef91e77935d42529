/*
 * Read-only statistics over CorpusStatisticData: model and user statistics for a date range and
 * the overall processing status. User statistics have AnswerBy replaced by the directory display
 * name, in the same way item answers are.
 */
using Brabefen.ContentAnalysis.Common;
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Common.Enumerations;
using Brabefen.ContentAnalysis.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.AccountManagement;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class CorpusStatisticService
    {
        public List<CorpusStatisticInfo> GetModelStatistic(Tuple<DateTime, DateTime> filterDate)
        {
            CorpusStatisticData crpsStatData = new CorpusStatisticData();
            
            return crpsStatData.GetCorpusModelStatistic(filterDate);
        }

        public List<CorpusStatisticInfo> GetUserStatistic(Tuple<DateTime, DateTime> filterDate)
        {
            CorpusStatisticData crpsStatData = new CorpusStatisticData();
            List<CorpusStatisticInfo> lstCorpusStatInfo= crpsStatData.GetCorpusUserStatistic(filterDate);
            // One domain context is opened per call and disposed afterwards; blank names and
            // accounts that are not found keep their stored value, and items are changed in place.
            using (PrincipalContext pcontext = new PrincipalContext(ContextType.Domain))
            {
                foreach (var item in lstCorpusStatInfo)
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
            return lstCorpusStatInfo;
        }

        public CorpusProcessStatusInfo GetCorpusProcessedStatus()
        {
            CorpusStatisticData crpsStatData = new CorpusStatisticData();
            return crpsStatData.GetCorpusStatus();
        }
    }
}
