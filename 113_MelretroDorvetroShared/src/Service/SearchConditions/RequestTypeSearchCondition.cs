/*
 * Filters requests, operations or alerts by request type, sending the selected types as a
 * comma-separated string of integer values. Only In and NotIn are accepted; any other operator
 * throws NotSupportedException at construction.
 */
using System;
using System.Collections.Generic;
using System.Data;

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

        public override void EvaluateToParameters(Dictionary<string, IDataParameter> parameters)
        {
            var requestTypes = (IList<RequestType>)Value;
            var valueString = "";

            // NotIn is passed on as the list of every other request type.
            foreach (RequestType requestType in Enum.GetValues(typeof(RequestType)))
            {
                // A type is kept when its presence in the list matches the operator. If the enum
                // had values 0, 1 and 2 and the list held 1, In would send "1" and NotIn would
                // send "0,2".
                if (requestTypes.Contains(requestType) == (Operator == ConditionOperator.In))
                    valueString += ((int)requestType) + ",";
            }

            // When nothing is selected, such as an empty list with In or a list of every type with
            // NotIn, the parameter is left untouched.
            if (valueString.Length == 0)
                return;

            parameters[ValueParameterName].Value = valueString.Substring(0, valueString.Length - 1);
        }
    }
}
