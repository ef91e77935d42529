using System;
using System.Collections.Generic;

namespace Brabefen.Actions
{
    /// <summary>One line of an action's operation log: what ran on which source and target, and how it ended.</summary>
    public class LogItem
    {
        private readonly Dictionary<string, long> m_completionDetails = new Dictionary<string, long>();

        public LogItem(string operation, string itemName, string source, string target, ActionOperationStatus status)
        {
            Operation = operation;
            ItemName = itemName;
            Source = source;
            Target = target;
            Status = status;
            TimeStamp = DateTime.Now;
        }

        public string Operation { get; set; }
        public string ItemName { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public ActionOperationStatus Status { get; set; }
        public string Information { get; set; }
        public string Details { get; set; }
        public DateTime TimeStamp { get; set; }

        /// <summary>The error behind a failed operation, when there was one.</summary>
        public Exception Exception { get; set; }

        /// <summary>Bytes of content this operation moved, counted against the data-volume licence.</summary>
        public long LicenseDataUsed { get; set; }

        public IDictionary<string, long> CompletionDetails
        {
            get { return m_completionDetails; }
        }

        public void AddCompletionDetail(string name, long count)
        {
            long current;
            m_completionDetails.TryGetValue(name, out current);
            m_completionDetails[name] = current + count;
        }

        public override string ToString()
        {
            return string.Format("{0} '{1}' {2}: {3}", Operation, ItemName, Status, Information);
        }
    }
}
