using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Brabefen.ShareDorveTro.BootStrapper;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>The bootstrapper's prerequisite checks (068) in their form.</summary>
    public class BootStrapperTests
    {
        [Fact]
        public void SystemCheckFormRunsTheChecksInTurnAndKeepsNextDisabledAfterAFailure()
        {
            using (var form = new SystemCheckForm(true))
            {
                form.Show();
                Label message = ObjectModelToolTests.Find<Label>(form, "messageLabel");
                var deadline = DateTime.Now.AddSeconds(30);
                while (message.Text == "Please wait..." && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // Mono has no service control manager: the port check's service lookup throws, its row shows the
                // error and the VSS check after it is not run
                Assert.Equal(new[] { "You are a Local Administrator.", "The .NET Framework v4.0 or later.",
                        "The method or operation is not implemented.", "Checking: The Volume Shadow Copy (VSS) service is running." },
                    Enumerable.Range(0, 4).Select(i => ObjectModelToolTests.Find<Label>(form, "textLabel" + i).Text));
                Assert.Equal("Error! Please correct the above errors before installing.", message.Text);
                Assert.False(form.NextButton.Enabled);
            }
        }
    }
}
