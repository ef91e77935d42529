/*
 * Turns a typed search condition into values on database command parameters. EvaluateToParameters
 * looks up the parameters by name, sets the value one from Value, and sets the operator one to a
 * SQL comparison symbol. ISearchCondition lets conditions with different value types be kept and
 * evaluated together.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Melretro.Dorvetro.Shared.Service.SearchConditions
{
    [Serializable]
    public abstract class SearchCondition<T> : ISearchCondition
    {
        #region Properties

        public ConditionOperator Operator
        {
            get; set;
        }

        public T Value
        {
            get; set;
        }

        public string ValueParameterName
        {
            get; set;
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Writes the condition's value and operator into the given parameters.
        /// </summary>
        public virtual void EvaluateToParameters( Dictionary<string, IDataParameter> parameters )
        {
            // ValueParameterName must be a key in the dictionary. A missing key makes the indexer
            // throw KeyNotFoundException, and a null name throws ArgumentNullException.
            parameters[ValueParameterName].Value = Value;

            // Writing the operator is optional. Leaving OperatorParameterName null or empty writes
            // only the value.
            if( !String.IsNullOrEmpty( OperatorParameterName ) )
            {
                // With GreaterThanEqualTo and names "@v" and "@op", "@v" gets Value and "@op" gets
                // ">=". Any operator not listed here leaves the operator parameter as it was.
                switch( Operator )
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

        #endregion

        #region Serialization

        /// <summary>
        /// Name of the parameter that receives the operator symbol.
        /// </summary>
        public string OperatorParameterName { get; set; }
        #endregion

        protected SearchCondition() { }

    }

    public interface ISearchCondition
    {
        void EvaluateToParameters(Dictionary<string, IDataParameter> parameters);
    }

}
