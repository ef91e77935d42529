/*
 * Operation search flag passed as @IncludeRelatedFullBackups. This constructor sets no Operator.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)] 
    public sealed class IncludeRelatedFullBackupsSearchCondition : SearchCondition
    {
        public IncludeRelatedFullBackupsSearchCondition(bool include)
        {
            Value = include;
            ValueParameterName = "@IncludeRelatedFullBackups";
        }
    }
}
