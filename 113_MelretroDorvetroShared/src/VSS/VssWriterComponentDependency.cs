/*
 * A dependency on a writer component, identified by logical path and writer id. Its server name is
 * worked out from the logical path when the object is built. Parsing logs the path, turns a
 * UNC-style path into a host name through a SQL alias or DNS lookup, and otherwise uses the local
 * machine name.
 */
using System;
using Melretro.Dorvetro.Shared.Helpers;

namespace Melretro.Dorvetro.Shared.VSS
{
    [Serializable]
    public sealed class VssWriterComponentDependency : VssComponentDependency
    {
        private string logicalPath;
        private readonly Guid writerId;

        public string LogicalPath
        {
            get { return logicalPath; }
            // Null is ignored. Setting a new path does not recompute ServerName, which keeps the
            // value parsed at construction.
            set
            {
                if (value != null)
                    logicalPath = value;
            }
        }

        public Guid WriterId
        {
            get { return writerId; }
        }

        public VssWriterComponentDependency(string logicalPath, Guid writerId, string name)
            : base(name)
        {
            this.logicalPath = logicalPath;
            this.writerId = writerId;
            ServerName = ParseServerNameFromLogicalPath(logicalPath);
        }

        /// <summary>
        /// Example: "\\SQLA\Inst" becomes "SQLA\Inst" and then "SQLA". If ResolveSqlAlias returns a
        /// value it is used; otherwise GetComputerNameFromDns("SQLA") is used. A UNC path with no
        /// further backslash goes straight to DNS, and an empty or non-UNC path gives the local
        /// machine name. The returned value is upper-cased.
        /// </summary>
        private static string ParseServerNameFromLogicalPath(string logicalPath)
        {
            Logger.Instance.Verbose(String.Format("Parsing server name from logical path {0}...", logicalPath));
            string returnValue;
            if (String.IsNullOrEmpty(logicalPath))
            {
                returnValue = Environment.MachineName;
            }
            else if (logicalPath.StartsWith(@"\\"))
            {
                returnValue = logicalPath.Substring(2);
                var idx = returnValue.IndexOf(@"\");
                // A backslash right after the leading pair (idx 0) also takes the DNS branch, with
                // the whole remaining string.
                if (idx > 0)
                {
                    returnValue = returnValue.Substring(0, idx);
                    var resolvedSqlAlias = SharedHelper.ResolveSqlAlias(returnValue);
                    if (resolvedSqlAlias != null)
                    {
                        returnValue = resolvedSqlAlias;
                    }
                    else
                    {
                        returnValue = SharedHelper.GetComputerNameFromDns(returnValue);
                    }
                }
                else
                {
                    returnValue = SharedHelper.GetComputerNameFromDns(returnValue);
                }
            }
            else
            {
                returnValue = Environment.MachineName;
            }

            return returnValue.ToUpper();
        }
    }
}
