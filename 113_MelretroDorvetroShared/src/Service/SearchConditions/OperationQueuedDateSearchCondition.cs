/*
 * Search condition on the date an operation was queued. The operator picks which SQL parameter
 * pair is filled: the start of the range or its end. A lower-bound and an upper-bound condition
 * used together therefore bound a date range from both sides.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class OperationQueuedDateSearchCondition : SearchCondition
    {
        public OperationQueuedDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;

            // Equals, GreaterThan and GreaterThanEqualTo fill the start-range pair, while LessThan
            // and LessThanEqualTo fill the end-range pair. Any other operator leaves both names
            // unset.
            switch (Operator)
            {
                case ConditionOperator.Equals:
                case ConditionOperator.GreaterThan:
                case ConditionOperator.GreaterThanEqualTo:
                    OperatorParameterName = "@OperationQueuedDateStartOperator";
                    ValueParameterName = "@OperationQueuedDateStartRange";
                    break;
                case ConditionOperator.LessThan:
                case ConditionOperator.LessThanEqualTo:
                    OperatorParameterName = "@OperationQueuedDateEndOperator";
                    ValueParameterName = "@OperationQueuedDateEndRange";
                    break;
            }
        }
    }
}
