using System.Windows.Forms;
using Brabefen.Actions;
using Brabefen.Jobs;

namespace Brabefen.UI.WinForms.Jobs
{
    /// <summary>Follows a job's run: one line per operation the action reports, and its status when it finishes.</summary>
    public class JobStatusDialog : Form
    {
        private readonly ListBox w_lbOperations = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label w_lblStatus = new Label { Dock = DockStyle.Top, Height = 24, Text = "Running..." };

        public JobStatusDialog(Job job)
        {
            Job = job;
            Text = "Job Status";
            Width = 480;
            Height = 320;
            ShowInTaskbar = false;
            Button close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
            close.Click += (s, e) => Close();
            Controls.Add(w_lbOperations);
            Controls.Add(w_lblStatus);
            Controls.Add(close);
            job.Action.OperationStarted += item => Report(item, false);
            job.Action.OperationUpdated += item => Report(item, false);
            job.Action.OperationFinished += item => Report(item, true);
        }

        public Job Job { get; private set; }

        /// <summary>The lines shown so far.</summary>
        public string[] Operations
        {
            get
            {
                string[] lines = new string[w_lbOperations.Items.Count];
                w_lbOperations.Items.CopyTo(lines, 0);
                return lines;
            }
        }

        private void Report(LogItem item, bool finished)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new System.Action(() => Report(item, finished)));
                return;
            }
            w_lbOperations.Items.Add(item.Operation + ": " + (item.Information ?? item.ItemName) + " (" + item.Status + ")");
            if (finished)
                w_lblStatus.Text = "Finished: " + item.Status;
        }
    }
}
