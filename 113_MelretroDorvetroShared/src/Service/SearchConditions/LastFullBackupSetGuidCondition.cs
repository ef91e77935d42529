/*
 * Operation search filter that requires equality with a full backup set Guid, passed as
 * @LastFullBackupSetGuid.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class LastFullBackupSetGuidCondition : SearchCondition
    {
        public LastFullBackupSetGuidCondition(Guid value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@LastFullBackupSetGuid";
        }
    }
}
