using System;

namespace Brabefen.SharePoint.Adapters.Expert
{
    /// <summary>Pre-migration analysis reports an adapter can run against its source.</summary>
    public interface IMigrationExpertReports
    {
        string AnalyzeChurn(DateTime pivotDate, string sListId, int iItemID, bool bRecursive);
        string SearchForDocument(string sSearchTerm, string sXmlOptions);
        string FindAlerts();
        string FindUniquePermissions();
    }
}
