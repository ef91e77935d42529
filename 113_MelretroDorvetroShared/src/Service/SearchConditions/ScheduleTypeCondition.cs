/*
 * Filters requests by a list of schedule types with the In operator, passed as a comma-separated
 * string of their integer values.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [SearchConditionAppliesTo(SearchType.Request)]
    public sealed class ScheduleTypeCondition : SearchCondition
    {
        public ScheduleTypeCondition(IList<ScheduleType> scheduleTypes)
        {
            Operator = ConditionOperator.In;
            Value = scheduleTypes;
            ValueParameterName = "@ScheduleTypes";
        }

        public override void EvaluateToParameters(Dictionary<string, IDataParameter> parameters)
        {
            var scheduleTypes = (IList<ScheduleType>)Value;

            // Returning early on an empty list writes nothing and keeps Substring from being
            // called with a length of -1, which would throw.
            if (scheduleTypes.Count == 0)
                return;

            var valueString = "";

            foreach (var scheduleType in scheduleTypes)
            {
                valueString += ((int)scheduleType) + ",";
            }

            parameters[ValueParameterName].Value = valueString.Substring(0, valueString.Length - 1);
        }
    }
}
