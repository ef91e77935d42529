/*
 * Search condition on an operation's start date. The operator decides whether the lower or the
 * upper bound of the date range is written into SQL parameters. Two such conditions, one for each
 * bound, together express a window of start dates.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class OperationStartDateSearchCondition : SearchCondition
    {
        public OperationStartDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;

            // Equals and both greater-than operators map to the start-range parameters, and the
            // less-than operators map to the end-range parameters. Any other operator sets neither
            // name.
            switch (Operator)
            {
                case ConditionOperator.Equals:
                case ConditionOperator.GreaterThan:
                case ConditionOperator.GreaterThanEqualTo:
                    OperatorParameterName = "@OperationStartDateStartOperator";
                    ValueParameterName = "@OperationStartDateStartRange";
                    break;
                case ConditionOperator.LessThan:
                case ConditionOperator.LessThanEqualTo:
                    OperatorParameterName = "@OperationStartDateEndOperator";
                    ValueParameterName = "@OperationStartDateEndRange";
                    break;
            }
        }
    }
}
