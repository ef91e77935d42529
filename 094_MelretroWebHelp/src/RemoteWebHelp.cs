/*
 * A remoting object that passes an IPC caller's topic to Main.ShowWebHelp and returns its window
 * handle, logging any exception before rethrowing it to the caller.
 */
using System;

namespace Melretro.WebHelp
{
    internal class RemoteWebHelp : MarshalByRefObject, IWebHelp
    {
        public RemoteWebHelp()
        {
        }

        public long ShowWebHelp(string topic)
        {
            try
            {
                return Melretro.WebHelp.Main.ShowWebHelp(topic);
            }
            catch (Exception ex)
            {
                Melretro.WebHelp.Logger.Error(ex.ToString());
                throw;
            }
        }
    }
}
