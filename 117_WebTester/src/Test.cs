using System;
using System.Threading;
using System.Net;
using System.IO;
using System.Windows.Forms;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Web_Tester
{
    public abstract class Test
    {
        string m_webAddress;        //The URL passed in for the desired tests environment
        ICredentials m_credentials; //The credentials to be used for the test

        public string WebAddress { get { return m_webAddress; } set { m_webAddress = value; } } 
        public ICredentials Credentials { get { return m_credentials; } set { m_credentials = value; } }

        string DetailedReport = "";     //detailed status reports of each step taken
        string StatusLog = "";          //condensed descriptive event report

        protected Test(string webAddress, ICredentials credentials)
        {
            m_webAddress = webAddress;
            m_credentials = credentials;
        }
        //The RunTest method is the meat of the test. It performs all the logic
        //necessary for testing one case, or set of cases.
        protected abstract void RunTest(string webAddress, ICredentials credentials);

        private void middleMan(object stuff)
        {
            TestStuff tStuff = (TestStuff)stuff;
            FireThreadStarted();
            try
            {
                RunTest(tStuff.sWebAddress, tStuff.credentials);
            }
            catch (Exception ex)
            {
                string message = GetErrorMessage(ex);
                FireStatus("Test Failed: " + message);
                AddReportEntry("An Error Occured", message + "\n\nSource: " + ex.Source + "\n\n" + ex.StackTrace);
            }
            FireThreadEnded();
        }

        private struct TestStuff
        {
            public ICredentials credentials;
            public string sWebAddress;
        }

        bool testHasBeenRun = false;

        //RunTestThreaded is the public method called by whatever
        //initiates the test. It takes care of running RunTest in
        //it's own thread.
        public void RunTestThreaded()
        {
            if (!testHasBeenRun)
            {
                testHasBeenRun = true;
                TestStuff tStuff = new TestStuff();
                tStuff.credentials = m_credentials;
                tStuff.sWebAddress = m_webAddress;
                ParameterizedThreadStart par = new ParameterizedThreadStart(middleMan);
                Thread testRunner = new Thread(par);
                testRunner.Start(tStuff);
            }
        }

        //AddReportEntry adds a detailed event report that is not
        //sent over the FireStatus delegate. This is used to record
        //more detailed things, like Xml responses and errors from
        //web services.
        protected void AddReportEntry(string title, string notes)
        {
            if (DetailedReport != "") DetailedReport += "\n\n\n\n\n";
            DetailedReport += title + ":\n" + notes;
        }

        //Status Changed handler:
        public delegate void StatusChangedHandler(string status);
        private StatusChangedHandler statusChangedHandler;
        public event StatusChangedHandler StatusChanged
        {
            add { statusChangedHandler += value; }
            remove { statusChangedHandler -= value; }
        }
        //Fires the status changed handler:
        protected void FireStatus(string status)
        {
            StatusLog = StatusLog + status + "\n";
            if (statusChangedHandler != null) statusChangedHandler(status);
        }

        //Thread Started Handler:
        public delegate void ThreadStartedHandler();
        private ThreadStartedHandler threadStartedHandler;
        public event ThreadStartedHandler ThreadStarted
        {
            add { threadStartedHandler += value; }
            remove { threadStartedHandler -= value; }
        }
        //Fires the thread started handler:
        private void FireThreadStarted()
        {
            if(threadStartedHandler != null) threadStartedHandler();
        }

        //Thread Ended Handler:
        public delegate void ThreadEndedHandler();
        private ThreadEndedHandler threadEndedHandler;
        public event ThreadEndedHandler ThreadEnded
        {
            add { threadEndedHandler += value; }
            remove { threadEndedHandler -= value; }
        }
        //Fires the thread ended handler:
        private void FireThreadEnded()
        {
            if(threadEndedHandler != null) threadEndedHandler();
        }

        //SaveReport dialog saves the two report entries
        public void SaveReport()
        {
            try 
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.AddExtension = true;
                dlg.DefaultExt = ".report";
                dlg.Filter = "Report Files (*.report)|*.report";
                DialogResult res = dlg.ShowDialog();
                if (res != DialogResult.OK) return;
                StreamWriter writer = new StreamWriter(dlg.FileName);
                if (writer == null) return;
                try
                {
                    string sToWrite = Scrambler.Scramble(Name + "\n\n" + StatusLog + "\n\n\n\n\n" + DetailedReport);
                    writer.Write(sToWrite.Replace("\n", "\r\n"));
                    writer.Flush();
                }
                finally
                {
                    writer.Close();
                }
            }
            catch
            {
                MessageBox.Show("Failed to save file", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        //GetErrorMessage just ignores the outer shell of a SOAP failed
        //response, so these messages are cleaner.
        protected string GetErrorMessage(Exception ex)
        {
            string message = ex.Message;
            if (ex is System.Web.Services.Protocols.SoapException && ((System.Web.Services.Protocols.SoapException)ex).Detail != null)
            {
                message = ex.Message + ": " + ((System.Web.Services.Protocols.SoapException)ex).Detail.OuterXml;
            }
            return message;
        }

        public abstract string Name { get; }     //the title that will be printed to the user
                                        //upon selection of the test

        public virtual void ConfigureSettings()
        {
            MessageBox.Show("There are no settings to configure in this test.", "Configure Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ClearEvents()
        {
            statusChangedHandler = null;
            threadEndedHandler = null;
            threadStartedHandler = null;
        }
    }
}
