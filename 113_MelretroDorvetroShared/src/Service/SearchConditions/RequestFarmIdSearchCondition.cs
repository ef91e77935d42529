/*
 * Search filter that matches one farm Guid by equality, bound to @FarmId, for request, operation
 * and alert searches.
 */
using System;
using System.Data.SqlClient;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    [SearchConditionAppliesTo(SearchType.Operation)]
    [SearchConditionAppliesTo(SearchType.Alert)]
    public class RequestFarmIdSearchCondition : SearchCondition
    {
        public RequestFarmIdSearchCondition(Guid value)
        {
            Operator = ConditionOperator.Equals;
            Value = value;
            ValueParameterName = "@FarmId";
        }
    }
}
