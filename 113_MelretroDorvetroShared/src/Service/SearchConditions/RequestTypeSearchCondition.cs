using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    [SearchConditionAppliesTo(SearchType.Operation)]
    [SearchConditionAppliesTo(SearchType.Alert)]
    public sealed class RequestTypeSearchCondition : SearchCondition
    {
        public RequestTypeSearchCondition(ConditionOperator conditionOperator, IList<RequestType> requestTypes)
        {
            if (conditionOperator != ConditionOperator.In && conditionOperator != ConditionOperator.NotIn)
                throw new NotSupportedException("RequestTypeSearchCondition only supports ConditionOperators of In or NotIn.");

            Operator = conditionOperator;
            Value = requestTypes;
            ValueParameterName = "@RequestTypes";
        }
    }
}
