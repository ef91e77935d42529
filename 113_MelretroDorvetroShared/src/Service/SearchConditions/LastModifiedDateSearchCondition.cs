/*
 * Last-modified date filter for request, operation and alert searches. Its operator decides
 * whether the date bounds the start or the end of the range.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    [SearchConditionAppliesTo (SearchType.Operation)]
    [SearchConditionAppliesTo(SearchType.Alert)]
    public sealed class LastModifiedDateSearchCondition : SearchCondition
    {
        public LastModifiedDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;

            // Equals and the lower bounds fill the StartOperator and StartRange parameters, and
            // the upper bounds fill the End ones. A bounded range therefore takes two instances,
            // for example GreaterThanEqualTo and LessThan. Operators not listed leave the
            // parameter names unset.
            switch (Operator)
            {
                case ConditionOperator.Equals:
                case ConditionOperator.GreaterThan:
                case ConditionOperator.GreaterThanEqualTo:
                    OperatorParameterName = "@LastModifiedDateStartOperator";
                    ValueParameterName = "@LastModifiedDateStartRange";
                    break;

                case ConditionOperator.LessThan:
                case ConditionOperator.LessThanEqualTo:
                    OperatorParameterName = "@LastModifiedDateEndOperator";
                    ValueParameterName = "@LastModifiedDateEndRange";
                    break;

                default:
                    break;
            }
        }
    }
}
