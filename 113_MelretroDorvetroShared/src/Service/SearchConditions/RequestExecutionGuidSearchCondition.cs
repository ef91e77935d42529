/*
 * Matches a single operation execution by Guid with Equals. The base class writes the Guid to
 * @RequestExecutionGuid and sets no operator parameter.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class RequestExecutionGuidSearchCondition : SearchCondition
    {
        public RequestExecutionGuidSearchCondition(Guid value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@RequestExecutionGuid";
        }
    }
}
