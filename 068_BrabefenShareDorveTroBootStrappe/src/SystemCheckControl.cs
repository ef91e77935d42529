/*
 * Runs the installer's prerequisite checks one at a time, shows each as a table row with a status
 * icon and text, and enables the host form's Next button only when none failed. Open builds the
 * check list once, and InitializeChecks adds a row per check. A 100 ms timer then drives
 * TimerEventProcessor, which runs the check at nextCheckIndex through ExecuteCheck and restarts
 * itself until the list ends or a check throws. The errors counter shared by these steps decides
 * the outcome in FinalizeChecks. The control must be hosted in a SystemCheckForm, whose buttons it
 * enables and disables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Brabefen.ShareDorveTro.BootStrapper.Properties;
using Microsoft.Win32;

namespace Brabefen.ShareDorveTro.BootStrapper
{
    public class SystemCheckControl : UserControl
    {
        /// <summary>
        /// A Windows Forms timer, so the ticks and the checks they run happen on the UI thread and
        /// can update labels directly.
        /// </summary>
        private readonly Timer timer = new Timer();
        private SystemCheckList checks;
        /// <summary>
        /// Index of the next check to run. It also selects the row, because row index and check
        /// index match.
        /// </summary>
        private int nextCheckIndex;
        /// <summary>
        /// Count of failed or throwing checks; only zero enables Next.
        /// </summary>
        private int errors;
        private IContainer components;
        private Label messageLabel;
        private TableLayoutPanel tableLayoutPanel;

        public SystemCheckControl()
        {
            InitializeComponent();
            Load += SystemCheckControl_Load;
        }

        private void SystemCheckControl_Load(object sender, EventArgs e)
        {
        }

        protected internal void OpenControl(bool isForBackupService)
        {
            Open(isForBackupService);
        }

        /// <summary>
        /// Does nothing after the first call, because checks is then non-null, so rows and tick
        /// handlers are never added twice. isForBackupService chooses the port and whether the VSS
        /// check is added.
        /// </summary>
        protected internal void Open(bool isForBackupService)
        {
            if (checks == null)
            {
                Form.NextButton.Enabled = false;
                Form.ReloadButton.Enabled = false;

                checks = new SystemCheckList();
                InitializeChecks(isForBackupService);
                // The first check runs only on the first tick, after the message loop has had a
                // chance to paint the new rows.
                timer.Interval = 100;
                timer.Tick += TimerEventProcessor;
                timer.Start();
            }
        }

        protected internal void Close()
        {
        }

        /// <summary>
        /// Adds the checks in run order: admin rights, .NET 4, port, then VSS only for the backup
        /// service. Layout is suspended while rows are added and performed once at the end.
        /// </summary>
        private void InitializeChecks(bool isForBackupService)
        {
            tableLayoutPanel.SuspendLayout();
            AdminRightsCheck adminRightsCheck = new AdminRightsCheck();
            adminRightsCheck.QuestionText = "Checking: You are a Local Administrator.";
            adminRightsCheck.OkText = "You are a Local Administrator.";
            adminRightsCheck.ErrorText = "You are a Local Administrator.";
            AddCheck(adminRightsCheck);

            NetFrameworkVersionCheck netFrameworkVersionCheck = new NetFrameworkVersionCheck();
            netFrameworkVersionCheck.QuestionText = "Checking: The .NET Framework v4.0 or later.";
            netFrameworkVersionCheck.OkText = "The .NET Framework v4.0 or later.";
            netFrameworkVersionCheck.ErrorText = "The .NET Framework v4.0 or later.";
            AddCheck(netFrameworkVersionCheck);

            // Example: for the backup service the check uses port 7485 and adds the VSS row,
            // giving four checks; otherwise it uses port 7484 and there are three checks.
            int port = isForBackupService ? 7485 : 7484;
            AvailablePortCheck availablePortCheck = new AvailablePortCheck(port);
            availablePortCheck.QuestionText = String.Format("Checking: Port {0} is available for use.", port);
            availablePortCheck.OkText = String.Format("Port {0} is available for use.", port);
            availablePortCheck.ErrorText = String.Format("Port {0} is available for use.", port);
            AddCheck(availablePortCheck);

            if (isForBackupService)
            {
                VSSServiceCheck vssServiceCheck = new VSSServiceCheck();
                vssServiceCheck.QuestionText = "Checking: The Volume Shadow Copy (VSS) service is running.";
                vssServiceCheck.OkText = "The Volume Shadow Copy (VSS) service is running.";
                vssServiceCheck.ErrorText = "The Volume Shadow Copy (VSS) service is running.";
                AddCheck(vssServiceCheck);
            }

            // Create an empty row at the bottom.
            tableLayoutPanel.RowCount++;
            // This filler row takes all remaining height, so the fixed 20-pixel check rows stay
            // packed at the top. It has no labels, so after the last check the next-icon lookup in
            // ExecuteCheck returns null.
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tableLayoutPanel.ResumeLayout(false);
            tableLayoutPanel.PerformLayout();
        }

        /// <summary>
        /// Finds the row's labels by name, relying on AddCheck having used the same index; for
        /// index 2 these are imageLabel2 and textLabel2. Inconclusive leaves the wait icon and
        /// question text in place and does not count as an error. Returns false only after an
        /// exception, which ends the sequence with the remaining checks not run.
        /// </summary>
        private bool ExecuteCheck(int index)
        {
            SystemCheck check = checks[index];
            string imageLabelName = "imageLabel" + index;
            string textLabelName = "textLabel" + index;
            Label imageLabel = (Label) tableLayoutPanel.Controls[imageLabelName];
            Label textLabel = (Label) tableLayoutPanel.Controls[textLabelName];

            try
            {
                SystemCheckResult result = check.Execute();
                if (result == SystemCheckResult.Success)
                {
                    imageLabel.Image = Resources.CheckOk;
                    textLabel.Text = check.OkText;
                }
                else if (result == SystemCheckResult.Error)
                {
                    errors++;
                    imageLabel.Image = Resources.CheckFail;
                    textLabel.Text = check.ErrorText;
                }

                // Advance to the next check even if the check was inconclusive.
                int nextCheckAt = index + 1;
                string nextimageLabelname = "imageLabel" + nextCheckAt;
                Label nextimageLabel = (Label) tableLayoutPanel.Controls[nextimageLabelname];
                if (nextimageLabel != null)
                {
                    nextimageLabel.Image = Resources.CheckPlay;
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception message replaces the row text, so the messages the checks rethrow
                // are what the user sees.
                errors++;
                imageLabel.Image = Resources.CheckFail;
                textLabel.Text = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Next is enabled only when the run has zero errors; otherwise it stays disabled and an
        /// error message is shown.
        /// </summary>
        private void FinalizeChecks()
        {
            if (errors == 0)
            {
                Form.NextButton.Enabled = true;
                messageLabel.Text = "All checks succeeded. Please click Next to proceed with the installation.";
            }
            else
            {
                messageLabel.Text = "Error! Please correct the above errors before installing.";
            }
        }

        /// <summary>
        /// The row index is read before RowCount is incremented, and the panel starts with no rows.
        /// So the first check lands in row 0, and each label name carries the check's index in the
        /// list, which ExecuteCheck relies on.
        /// </summary>
        private void AddCheck(SystemCheck check)
        {
            int rowCount = tableLayoutPanel.RowCount;

            // Create the controls within a row.
            Label imageLabel = new Label
                                   {
                                       Dock = DockStyle.Fill,
                                       Image = Resources.CheckWait,
                                       Location = new Point(3, 0),
                                       Name = "imageLabel" + rowCount,
                                       Size = new Size(24, 20)
                                   };
            Label textLabel = new Label
                                  {
                                      AutoSize = true,
                                      Dock = DockStyle.Fill,
                                      Location = new Point(33, 0),
                                      Name = "textLabel" + rowCount,
                                      Size = new Size(390, 20),
                                      Text = check.QuestionText,
                                      TextAlign = ContentAlignment.MiddleLeft
                                  };
            tableLayoutPanel.Controls.Add(imageLabel, 0, rowCount);
            tableLayoutPanel.Controls.Add(textLabel, 1, rowCount);
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            tableLayoutPanel.RowCount++;

            // Add it to checks.
            checks.Add(check);
        }

        /// <summary>
        /// Casts the parent form, so hosting the control in another form type throws
        /// InvalidCastException.
        /// </summary>
        private SystemCheckForm Form
        {
            get { return (SystemCheckForm) ParentForm; }
        }

        /// <summary>
        /// The timer is stopped first so no further tick runs while a check executes, and it is
        /// restarted only after a check returns true. When the index passes the last check, or a
        /// check throws, FinalizeChecks runs once and the timer stays stopped.
        /// </summary>
        private void TimerEventProcessor(object myObject, EventArgs myEventArgs)
        {
            // Check cannot be immediately executed.
            timer.Stop();

            if (nextCheckIndex < checks.Count && ExecuteCheck(nextCheckIndex))
            {
                // Advance to the next check.
                nextCheckIndex++;

                // Resume the timer.
                timer.Start();
            }
            else
            {
                FinalizeChecks();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// messageLabel shows "Please wait..." at the bottom until FinalizeChecks replaces it. The
        /// panel has a fixed 30-pixel icon column and a text column that fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            messageLabel = new Label();
            tableLayoutPanel = new TableLayoutPanel();
            SuspendLayout();

            messageLabel.Dock = DockStyle.Bottom;
            messageLabel.Location = new Point(30, 340);
            messageLabel.Name = "messageLabel";
            messageLabel.Padding = new Padding(0, 10, 0, 0);
            messageLabel.Size = new Size(446, 40);
            messageLabel.TabIndex = 1;
            messageLabel.Text = "Please wait...";

            tableLayoutPanel.BackColor = Color.White;
            tableLayoutPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.InsetDouble;
            tableLayoutPanel.ColumnCount = 2;
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30));
            tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            tableLayoutPanel.Dock = DockStyle.Fill;
            tableLayoutPanel.Location = new Point(30, 30);
            tableLayoutPanel.Name = "tableLayoutPanel";
            tableLayoutPanel.Size = new Size(446, 310);
            tableLayoutPanel.TabIndex = 0;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(tableLayoutPanel);
            Controls.Add(messageLabel);
            Name = "SystemCheckControl";
            Padding = new Padding(55, 30, 10, 30);
            Size = new Size(500, 310);
            ResumeLayout(false);
        }

        #region Explicit Check Classes

        /// <summary>
        /// Inconclusive is the first member and therefore the default value. ExecuteCheck treats it
        /// as neither a pass nor a failure.
        /// </summary>
        private enum SystemCheckResult
        {
            Inconclusive,
            Success,
            Error
        }

        #region SystemCheck

        /// <summary>
        /// Base class for one prerequisite test and its three display texts. Execute calls
        /// DoExecute only when CanRun is true, which holds unless a subclass overrides it;
        /// otherwise it returns Inconclusive without testing.
        /// </summary>
        private abstract class SystemCheck
        {
            private readonly string id;
            private string questionText;
            private string okText;
            private string errorText;

            protected SystemCheck(string id)
            {
                this.id = id;
            }

            public string Id
            {
                get { return id; }
            }

            public string QuestionText
            {
                get { return questionText; }
                set { questionText = value; }
            }

            public string OkText
            {
                get { return okText; }
                set { okText = value; }
            }

            public string ErrorText
            {
                get { return errorText; }
                set { errorText = value; }
            }

            internal SystemCheckResult Execute()
            {
                return CanRun ? DoExecute() : SystemCheckResult.Inconclusive;
            }

            protected abstract SystemCheckResult DoExecute();

            protected virtual bool CanRun
            {
                get { return true; }
            }
        }

        #endregion

        #region SystemCheckList
        /// <summary>
        /// The string indexer searches linearly by Id and returns the first match, or null when
        /// none matches. The inherited int indexer still works by position.
        /// </summary>
        private class SystemCheckList : List<SystemCheck>
        {
            internal SystemCheck this[string id]
            {
                get
                {
                    foreach (SystemCheck systemCheck in this)
                        if (systemCheck.Id == id)
                            return systemCheck;
                    return null;
                }
            }
        }

        #endregion

        #region AdminRightsCheck

        private class AdminRightsCheck : SystemCheck
        {
            internal AdminRightsCheck()
                : base("AdminRightsCheck")
            {
            }

            /// <summary>
            /// IsInRole tests the token of the current process, so under User Account Control an
            /// Administrators member running without elevation gets Error. Exceptions are rewrapped
            /// so their message can appear in the check row.
            /// </summary>
            protected override SystemCheckResult DoExecute()
            {
                try
                {
                    //If the user is a Administrator they return success otherwise error
                    WindowsIdentity user = WindowsIdentity.GetCurrent();
                    WindowsPrincipal principal = new WindowsPrincipal(user);
                    if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        return SystemCheckResult.Success;
                    }
                    return SystemCheckResult.Error;
                }
                catch (NullReferenceException)
                {
                    throw new Exception("A null Reference was launched checking if you are a Local Administrator.");
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }
        #endregion

        #region NetFrameworkVersionCheck

        private class NetFrameworkVersionCheck : SystemCheck
        {
            internal NetFrameworkVersionCheck()
                : base("NetFrameworkVersionCheck")
            {
            }

            protected override SystemCheckResult DoExecute()
            {
                try
                {
                    bool is64BitProcess = (IntPtr.Size == 8);


                    // A 64-bit process reads SOFTWARE\Wow6432Node\Microsoft\NET Framework
                    // Setup\NDP, which is the 32-bit registry view. A 32-bit process reads the
                    // path without Wow6432Node, and Windows redirects it to that same view on
                    // 64-bit systems.
                    string registryRoot = String.Format("SOFTWARE\\{0}Microsoft\\",
                                                        (is64BitProcess ? @"Wow6432Node\" : ""));
                    string registryPath = String.Format("{0}NET Framework Setup\\NDP", registryRoot);

                    using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(registryPath))
                    {
                        if (ndpKey != null)
                        {
                            // Any subkey whose name starts with v4 counts as success. A missing
                            // NDP key, or one with no such subkey, gives Error.
                            foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                            {
                                if (versionKeyName.StartsWith("v4"))
                                {
                                    return SystemCheckResult.Success;
                                }
                            }
                        }
                    }
                    return SystemCheckResult.Error;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }

        #endregion

        #region AvailablePortCheck

        private class AvailablePortCheck : SystemCheck
        {
            private int _port;

            internal AvailablePortCheck(int port)
                : base("AvailablePortCheck")
            {
                _port = port;
            }

            /// <summary>
            /// True when any installed Windows service matches one of the names, ignoring case.
            /// </summary>
            private bool IsServiceInstalled(List<string> serviceNames)
            {
                var services = ServiceController.GetServices();
                try
                {
                    return services.Any(s => serviceNames.Any(sn=>sn.Equals(s.ServiceName, StringComparison.CurrentCultureIgnoreCase )));
                }
                finally
                {
                    foreach (var service in services)
                        service.Dispose();
                }
            }
            

            /// <summary>
            /// If either product service is already installed, the port is not examined and the
            /// check passes. Otherwise the check fails when any active TCP listener uses the port
            /// on any local address. Exceptions from the service lookup are outside the try and
            /// reach ExecuteCheck unwrapped.
            /// </summary>
            protected override SystemCheckResult DoExecute()
            {
                var serviceNames = new List<string>();
                serviceNames.Add(Resources.PBManagementServiceName);
                serviceNames.Add(Resources.PBBackupServiceName);

                if (IsServiceInstalled(serviceNames))
                    return SystemCheckResult.Success;

                try
                {
                    var global = IPGlobalProperties.GetIPGlobalProperties();
                    var isPortOpen = global.GetActiveTcpListeners().Any(endPoint => endPoint.Port == _port);
                    return isPortOpen ? SystemCheckResult.Error : SystemCheckResult.Success;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message, ex);
                }
            }
        }
        #endregion

        #region VSSServiceCheck

        private class VSSServiceCheck : SystemCheck
        {
            internal VSSServiceCheck()
                : base("VSSServiceCheck")
            {
            }

            /// <summary>
            /// A running VSS service passes at once. Otherwise a start is requested and the check
            /// passes without waiting for the Running state. Start throws InvalidOperationException
            /// when the service cannot be started or does not exist, and both caught exception
            /// types are rewrapped so their message appears in the row.
            /// </summary>
            protected override SystemCheckResult DoExecute()
            {
                try
                {
                    using (var vssService = new ServiceController("VSS"))
                    if (vssService.Status == ServiceControllerStatus.Running)
                    {
                        return SystemCheckResult.Success;
                    }
                    else
                    {
                        vssService.Start();
                    }
                    return SystemCheckResult.Success;
                }
                catch (Win32Exception winEx)
                {
                    throw new Exception(winEx.Message, winEx);
                }
                catch (InvalidOperationException installEx)
                {
                    throw new Exception(installEx.Message, installEx);
                }
            }
        }
        #endregion
        #endregion
    }
}
