/*
 * Submits a job by calling the submit procedure through InsertRecord with eight positional values,
 * three of them fixed nulls.
 */
using System;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Brabefen.Cloud.Scm.Common;
using Enumerations = Brabefen.Cloud.Scm.Common.Enumerations;

namespace Brabefen.Cloud.Scm.Data
{
    public class JobData
    {
        #region SubmitJob

        public void SubmitJob(string customeFields, DateTime? scheduledDate, Enumerations.JobCode code, string tenantJob, string tenant)
        {
            DBConnection dbConnection = new DBConnection();
            string tempPersonalFolderURL = null;
            string tempSiteURL = null;
            // Values are bound by position, so this order must match the procedure's parameters;
            // the scalar result is discarded.
            dbConnection.InsertRecord("proc_SS_SubmitJob", (int)code, customeFields, scheduledDate, tempPersonalFolderURL, tempSiteURL, tenantJob, tenant, null);
        }
        #endregion
    }
}
