/*
 * Matches operations of exactly one OperationType. The base class writes the enum value to
 * @OperationType and, with no operator parameter name, sets no operator.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class OperationTypeSearchCondition : SearchCondition
    {
        public OperationTypeSearchCondition(OperationType value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@OperationType";
        }
    }
}
