using System;
using System.Net;
using Brabefen.Cloud.Core.Server.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.ContentAnalysis.Data;
using Brabefen.ContentAnalysis.Utility;

namespace ResultsService.Controllers
{
    public static class ValidationHelper
    {
        /// <summary>Refuses (403) a file of another tenant, or of another user unless the caller is an administrator.</summary>
        public static void ThrowIfInvalidFileTenancy(int fileId, IUserContextProvider userContext)
        {
            var tenancy = new FileAnalysisJobData().GetFileTenancy(fileId);
            if (tenancy == null || !string.Equals(tenancy.Item1, userContext.CurrentTenant, StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(tenancy.Item2, userContext.UserName, StringComparison.OrdinalIgnoreCase)
                    && !userContext.IsUserInRole(SystemRoles.TenantAdmins) && !userContext.IsUserInRole(AppRoles.ScmAdmin)))
            {
                ResponseHelper.ThrowError("Invalid file.", HttpStatusCode.Forbidden);
            }
        }
    }
}
