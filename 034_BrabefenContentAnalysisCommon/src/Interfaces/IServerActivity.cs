/*
 * Disposable record of a job running on a server, with insert, delete and remark updates.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Interfaces
{
    public interface IServerActivity : IDisposable
    {
        int ServerId { get; set; }

        Guid JobId { get; set; }

        int JobType { get; set; }

        string Remarks { get; set; }

        /// <summary>
        /// Takes a message with params arguments, so callers pass the values separately from the
        /// text.
        /// </summary>
        void UpdateRemarks(string message, params object[] args);

        void DeleteServerActivity();

        bool InsertServerActivity();
    }
}
