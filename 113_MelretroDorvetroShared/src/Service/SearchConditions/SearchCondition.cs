/*
 * Base for every search condition. It holds an operator, a value and the names of the SQL
 * parameters they go into. EvaluateToParameters writes into parameters the caller must already
 * have created under those names. Subclasses either set just the names and rely on the default, or
 * override it to turn list values into comma-separated strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    [KnownType("GetServiceModelKnownTypes")]
    public abstract class SearchCondition : ISearchCondition
    {
        public ConditionOperator Operator { get; set; }
        public object Value { get; set; }

        public string ValueParameterName { get; set; }
        public string OperatorParameterName { get; set; }

        /// <summary>
        /// Writes Value unchanged to the value parameter. Then, when an operator parameter name is
        /// set, it writes that operator's SQL comparison symbol. The dictionary indexer throws
        /// KeyNotFoundException if a name was not added beforehand.
        /// </summary>
        public virtual void EvaluateToParameters(Dictionary<string, IDataParameter> parameters)
        {
            parameters[ValueParameterName].Value = Value;

            if (!string.IsNullOrEmpty(OperatorParameterName))
            {
                // Operators without a case here, such as In and NotIn, leave the operator
                // parameter as it was.
                switch (Operator)
                {
                    case ConditionOperator.Equals:
                        parameters[OperatorParameterName].Value = "=";
                        break;
                    case ConditionOperator.GreaterThan:
                        parameters[OperatorParameterName].Value = ">";
                        break;
                    case ConditionOperator.GreaterThanEqualTo:
                        parameters[OperatorParameterName].Value = ">=";
                        break;
                    case ConditionOperator.LessThan:
                        parameters[OperatorParameterName].Value = "<";
                        break;
                    case ConditionOperator.LessThanEqualTo:
                        parameters[OperatorParameterName].Value = "<=";
                        break;
                }
            }
        }

        /// <summary>
        /// Named by the KnownType attribute, so the data contract serializer can recognise these
        /// subclasses wherever a SearchCondition is declared. A new subclass has to be added to
        /// this list to be carried that way.
        /// </summary>
        private static IEnumerable<Type> GetServiceModelKnownTypes()
        {
            return new[]
                   {
                       typeof(AlertDateSearchCondition),
                       typeof(IncludeRelatedFullBackupsSearchCondition),
                       typeof(LastFullBackupSetGuidCondition),
                       typeof(LastModifiedDateSearchCondition),
                       typeof(OperationEndDateSearchCondition),
                       typeof(OperationQueuedDateSearchCondition),
                       typeof(OperationStartDateSearchCondition),
                       typeof(OperationStatusCodeSearchCondition),
                       typeof(OperationTypeSearchCondition),
                       typeof(RequestExecutionGuidSearchCondition),
                       typeof(RequestGuidSearchCondition),
                       typeof(RequestTypeSearchCondition),
                       typeof(ScheduleTypeCondition),
                       typeof(WebApplicationNameCondition),
                       typeof(RequestFarmIdSearchCondition)
                   };
        }
    }
}
