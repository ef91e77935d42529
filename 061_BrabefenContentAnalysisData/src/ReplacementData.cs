/*
 * Writes, checks and exports replacement regex records through stored procedures, with each call
 * on a fresh DBConnection.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System;
using System.Data;

namespace Brabefen.ContentAnalysis.Data
{
    public class ReplacementData
    {
        /// <summary>
        /// Any failure is logged and swallowed, leaving result null, so the bool comes from
        /// converting null rather than from the procedure.
        /// </summary>
        public bool AddUpdateRegex(ReplacementsInfo replacementInfo)
        {
            var dbConnection = new DBConnection();
            object result = null;
            try
            {
                result = dbConnection.InsertRecord("proc_InsertProfileRegex", replacementInfo.RegexID, replacementInfo.TenantID, replacementInfo.Name
                , replacementInfo.RegularExpression, replacementInfo.Sequence);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            return result.ConvertToBoolean();
        }

        /// <summary>
        /// Sends the name and regex ID to proc_CheckDuplicateSubQuestions and converts the single
        /// value to a bool. Failures are logged and rethrown.
        /// </summary>
        public bool CheckDuplicateRegex(ReplacementsInfo replacementInfo)
        {
            DBConnection dbConnection = new DBConnection();
            object result = null;
            try
            {
                result = dbConnection.GetValue("proc_CheckDuplicateSubQuestions",
                                replacementInfo.Name, replacementInfo.RegexID);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                throw;
            }
            return result.ConvertToBoolean();
        }

        /// <summary>
        /// Returns the open reader unread, so the caller owns it and must dispose it.
        /// </summary>
        public IDataReader GetDefaultReplacements()
        {
            var DBConnection = new DBConnection();
            return DBConnection.GetDataReaderUsingCommand("proc_Export_Replacements");
        }
    }
}
