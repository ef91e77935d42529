/*
 * Gathers the results of installing on several servers: the exceptions raised and the names of the
 * servers that finished. Each report method locks its own list so several threads can add entries.
 * The lists are exposed directly, and reading them does not take those locks.
 */
using System;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.Service
{
    [Serializable]
    public class ServiceInstallationResult
    {
        private readonly List<Exception> _ExceptionList;
        private readonly List<string> _CompletationList;
        public List<Exception> ExceptionList
        {
            get { return _ExceptionList; }
        }
        public List<string> CompletationList
        {
            get { return _CompletationList; }
        }

        public ServiceInstallationResult()
        {
            _ExceptionList = new List<Exception>();
            _CompletationList = new List<string>();
        }

        public void ReportException(Exception exception)
        {
            lock (ExceptionList)
            {
                ExceptionList.Add(exception);
            }
        }

        public void InstallationCompletation(string serverName)
        {
            lock (CompletationList)
            {
                CompletationList.Add(serverName);
            }
        }
    }
}
