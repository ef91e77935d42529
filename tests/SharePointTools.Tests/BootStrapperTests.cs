using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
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

        // A setup .exe that ends without ever showing a window: the launch worker stops polling and takes its output.
        [Fact]
        public void LaunchWorkerEndsWhenTheSetupExitsWithoutAWindow()
        {
            string setup = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "setup" + Guid.NewGuid().ToString("N") + ".exe");
            System.IO.File.WriteAllText(setup, "#!/bin/sh\necho installed\n");
            System.Diagnostics.Process.Start("chmod", "+x " + setup).WaitForExit();
            // a domain of its own, so that the stand-in below stays out of this one
            AppDomain domain = AppDomain.CreateDomain("launch", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var launch = (Launch)domain.CreateInstanceAndUnwrap(typeof(Launch).Assembly.FullName, typeof(Launch).FullName);
                Assert.Equal("installed", launch.Run(typeof(SystemCheckForm).Assembly.Location, setup));
            }
            finally
            {
                AppDomain.Unload(domain);
                System.IO.File.Delete(setup);
            }
        }

        class Launch : MarshalByRefObject
        {
            public string Run(string bootstrapper, string setup)
            {
                // Mono has no WPF: a bare window and progress bar stand in so that the launcher, whose field holds its progress
                // window, loads. A fresh copy of the bootstrapper is loaded, as Mono keeps a type that once failed to load broken.
                var wpf = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
                var module = wpf.DefineDynamicModule("PresentationFramework");
                module.DefineType("System.Windows.Window", TypeAttributes.Public).CreateType();
                module.DefineType("System.Windows.Controls.ProgressBar", TypeAttributes.Public).CreateType();
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("PresentationFramework,") ? wpf : null;
                var flags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                Type launcher = Assembly.Load(System.IO.File.ReadAllBytes(bootstrapper)).GetType("Brabefen.ShareDorveTro.BootStrapper.BootStrapperExecutionCode");
                var code = Activator.CreateInstance(launcher);
                var worker = (BackgroundWorker)Activator.CreateInstance(launcher.GetNestedType("BackgroundWorkerExt", BindingFlags.NonPublic));
                worker.WorkerReportsProgress = true;
                worker.GetType().GetProperty("FileName").SetValue(worker, System.IO.Path.GetFileName(setup));
                worker.GetType().GetProperty("FullFilePath").SetValue(worker, setup);
                launcher.GetField("_bw", flags).SetValue(null, worker);
                var args = new DoWorkEventArgs(null);
                var work = System.Threading.Tasks.Task.Run(() => launcher.GetMethod("bw_DoWork", flags).Invoke(code, new object[] { worker, args }));
                return work.Wait(TimeSpan.FromSeconds(30)) ? (string)args.Result : "the worker still polls for a window";
            }
        }
    }
}
