/*
 * Filters operations by a list of status codes, always with the In operator. The codes are sent as
 * a single comma-separated string of their integer values.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Operation)]
    public sealed class OperationStatusCodeSearchCondition : SearchCondition
    {
        public OperationStatusCodeSearchCondition(IList<OperationStatusCode> statusCodes)
        {
            Operator = ConditionOperator.In;
            Value = statusCodes;
            ValueParameterName = "@OperationStatusCodes";
        }

        public override void EvaluateToParameters(Dictionary<string, IDataParameter> parameters)
        {
            var statusCodes = (IList<OperationStatusCode>)Value;

            // An empty list returns early and writes no value, which also avoids cutting a
            // character from an empty string.
            if (statusCodes.Count == 0)
                return;

            var valueString = "";

            foreach (var statusCode in statusCodes)
            {
                valueString += ((int)statusCode) + ",";
            }

            // The trailing comma is cut off: codes whose values are 2 and 5 build "2,5," and send
            // "2,5".
            parameters[ValueParameterName].Value = valueString.Substring(0, valueString.Length - 1);
        }
    }
}
