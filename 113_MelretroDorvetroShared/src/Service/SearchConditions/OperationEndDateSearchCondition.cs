/*
 * Search condition on an operation's end date. Depending on the operator, it fills either the
 * start-of-range or the end-of-range pair of SQL parameters. Combining one lower-bound and one
 * upper-bound condition fills both pairs and so describes a date range.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class OperationEndDateSearchCondition : SearchCondition
    {
        public OperationEndDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;

            // Equals and both greater-than operators set the lower bound, and the less-than
            // operators set the upper bound. Any other operator leaves both parameter names unset.
            switch (Operator)
            {
                case ConditionOperator.Equals:
                case ConditionOperator.GreaterThan:
                case ConditionOperator.GreaterThanEqualTo:
                    OperatorParameterName = "@OperationEndDateStartOperator";
                    ValueParameterName = "@OperationEndDateStartRange";
                    break;
                case ConditionOperator.LessThan:
                case ConditionOperator.LessThanEqualTo:
                    OperatorParameterName = "@OperationEndDateEndOperator";
                    ValueParameterName = "@OperationEndDateEndRange";
                    break;
            }
        }
    }
}
