/*
 * Date filter for alert searches. Its operator decides whether the date is bound to the start or
 * the end of the range.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Alert)] 
    public sealed class AlertDateSearchCondition : SearchCondition
    {
        public AlertDateSearchCondition(ConditionOperator conditionOperator, DateTime value)
        {
            Operator = conditionOperator;
            Value = value;

            // Equals, GreaterThan and GreaterThanEqualTo fill the start parameters, and the two
            // less-than operators fill the end ones. For example, LessThan fills
            // @AlertDateEndOperator and @AlertDateEndRange. Any other operator leaves both
            // parameter names unset.
            switch (Operator)
            {
                case ConditionOperator.Equals:
                case ConditionOperator.GreaterThan:
                case ConditionOperator.GreaterThanEqualTo:
                    OperatorParameterName = "@AlertDateStartOperator";
                    ValueParameterName = "@AlertDateStartRange";
                    break;

                case ConditionOperator.LessThan:
                case ConditionOperator.LessThanEqualTo:
                    OperatorParameterName = "@AlertDateEndOperator";
                    ValueParameterName = "@AlertDateEndRange";
                    break;

                default:
                    break;
            }
        }
    }
}
