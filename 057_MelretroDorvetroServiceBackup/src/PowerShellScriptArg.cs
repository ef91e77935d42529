/*
 * Carries one PowerShell script request between the thread that asks for it and the handler that
 * runs it; the handler fills Result or Exception and then sets CommandExecuted, which the asker
 * waits on.
 */
using System;
using System.Threading;

namespace Melretro.Dorvetro.Service.Backup
{
    internal sealed class PowerShellScriptArg: EventArgs
    {
        private Exception m_Exception;
        private string m_Result;
        private readonly string m_Script;
        /// <summary>
        /// Starts unsignaled, so the waiter blocks until the handler sets it.
        /// </summary>
        private readonly ManualResetEvent m_CommandExecuted = new ManualResetEvent(false);

        internal PowerShellScriptArg(string script)
        {
            m_Script = script;
        }

        internal Exception Exception
        {
            get { return m_Exception; }
            set { m_Exception = value; }
        }

        internal string Result
        {
            get { return m_Result; }
            set { m_Result = value; }
        }

        internal string Script
        {
            get { return m_Script; }
        }

        public ManualResetEvent CommandExecuted
        {
            get { return m_CommandExecuted; }
        }
    }
}
