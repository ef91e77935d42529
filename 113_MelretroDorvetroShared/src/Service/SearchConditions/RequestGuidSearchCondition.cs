/*
 * Request and operation search filter that matches one request Guid by equality through
 * @RequestGuid.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class RequestGuidSearchCondition : SearchCondition
    {
        public RequestGuidSearchCondition (Guid value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@RequestGuid";
        }
    }
}
