/*
 * Matches requests, operations and alerts whose web application name equals the given string. The
 * base class writes that string to @WebApplicationName and sets no operator parameter.
 */
using System;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    [SearchConditionAppliesTo(SearchType.Operation)]
    [SearchConditionAppliesTo(SearchType.Alert)]
    public sealed class WebApplicationNameCondition : SearchCondition
    {
        public WebApplicationNameCondition(string value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@WebApplicationName";
        }
    }
}
