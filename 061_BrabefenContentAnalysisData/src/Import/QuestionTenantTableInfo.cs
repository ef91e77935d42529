/*
 * Row layout for [CA-SubQuestion_Tenants_Staging]; fields are filled by CSV position and mapped to
 * columns by name.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[CA-SubQuestion_Tenants_Staging]")]
    public class QuestionTenantTableInfo
    {
        public int SubQuestion_TenantID;
        public int SubQuestionID;
        public string TenantID;
    }
}
