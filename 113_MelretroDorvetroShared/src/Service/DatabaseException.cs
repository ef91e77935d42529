/*
 * Wraps a SqlException so that the message names the command text and each parameter's name and
 * value. A logged failure then shows exactly what was run. Number reads the SQL error number back
 * from the wrapped exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace Melretro.Dorvetro.Shared.Service
{
    [Serializable]
    public class DatabaseException : PBException
    {
        /// <summary>
        /// The SqlException becomes InnerException, which Number relies on. The message helper is
        /// static because it runs inside the base constructor call, where instance members are not
        /// yet usable.
        /// </summary>
        public DatabaseException(SqlException exception, string command, Dictionary<string, IDataParameter> parameters)
            : base(GenerateExceptionMessage(command, parameters), exception) {}


        /// <summary>
        /// Generates the database exception's message.
        /// </summary>
        /// <param name="command">The command that was executing when the exception occurred.</param>
        /// <param name="parameters">The parameters that were passed to the database command.</param>
        private static string GenerateExceptionMessage(string command, Dictionary<string, IDataParameter> parameters)
        {
            var builder = new StringBuilder();
            builder.AppendLine("A SqlException was thrown during the following database operation:");
            builder.AppendLine("\t" + command);
            // A null or empty dictionary gives only the two header lines, with no Parameters
            // section.
            if (parameters != null && parameters.Count > 0)
            {
                builder.AppendLine("Parameters:");
                // Only the values are read, so the dictionary keys never show up in the message.
                foreach (var parameter in parameters.Values)
                {
                    // For example, a parameter named @Id with value 5 adds a tab and "@Id = 5",
                    // while a null Value leaves nothing after the equals sign.
                    builder.AppendLine(string.Format("\t{0} = {1}", parameter.ParameterName, parameter.Value));
                }
            }
            return builder.ToString();
        }

        protected DatabaseException(SerializationInfo info, StreamingContext context)
            : base(info, context) {}

        public int Number
        {
            // Throws instead of returning a default, so read it only when a SqlException was
            // actually wrapped.
            get
            {
                if (InnerException == null)
                    throw new ArgumentNullException("InnerException", "Inner exception is null.");

                if (!(InnerException is SqlException))
                    throw new ArgumentOutOfRangeException("InnerException", "Inner exception is not a Sql exception.");
                return ((SqlException) InnerException).Number;
            }
        }
    }
}
