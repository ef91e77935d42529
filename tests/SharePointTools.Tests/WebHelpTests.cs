using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>The web-help viewer (094), started as its own program with an ini and a proxy on 127.0.0.1.</summary>
    public sealed class WebHelpTests : IDisposable
    {
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "webhelp-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener m_proxy = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> m_requests = new List<string>();
        private readonly List<Process> m_started = new List<Process>();
        private readonly string m_id = Guid.NewGuid().ToString("N");

        public WebHelpTests()
        {
            Directory.CreateDirectory(m_dir);
            string exe = typeof(Melretro.WebHelp.WebHelpLauncher).Assembly.Location;
            File.Copy(exe, Path.Combine(m_dir, "MelretroWebHelp.exe"));
            m_proxy.Start();
            // the program's config, with its proxy set to this test's listener
            File.WriteAllText(Path.Combine(m_dir, "MelretroWebHelp.exe.config"), File.ReadAllText(exe + ".config")
                .Replace("http://127.0.0.1:8091", "http://127.0.0.1:" + ((IPEndPoint)m_proxy.LocalEndpoint).Port));
            File.WriteAllText(Path.Combine(m_dir, "WebHelp.ini"), "[settings]\nApplication=Demo " + m_id +
                "\nVersion=2.1\nOnline=http://www.melretro.example/help/{version}/{topic}.htm\nOffline=help\\{topic}.htm\nChmFile=help.chm\nDefaultTopic=intro\n");
            new Thread(Proxy) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            foreach (Process p in m_started) { if (!p.HasExited) p.Kill(); p.Dispose(); }
            m_proxy.Stop();
            Directory.Delete(m_dir, true);
            File.Delete(Path.Combine(Path.GetTempPath(), "Demo_" + m_id + "_WebHelp_2_1"));  // Mono's IPC socket
        }

        /// <summary>Answers every proxied request with 200 (404 for a "missing" topic) and records its request line.</summary>
        private void Proxy()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = m_proxy.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        string line = reader.ReadLine();
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        lock (m_requests) m_requests.Add(line);
                        string status = line.Contains("/missing") ? "404 Not Found" : "200 OK";
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        private Process Start(string arguments)
        {
            var info = new ProcessStartInfo("mono", "MelretroWebHelp.exe " + arguments) { WorkingDirectory = m_dir, UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            m_started.Add(process);
            return process;
        }

        private void WaitForRequest(string requestLine)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (true)
            {
                lock (m_requests) if (m_requests.Any(r => r.StartsWith(requestLine + " HTTP/"))) return;
                Assert.True(DateTime.Now < deadline, "no request " + requestLine + " in: " + string.Join(" | ", m_requests));
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void OpensTheTopicOnlineWhenConnected()
        {
            Start("-topic setup");
            WaitForRequest("HEAD http://www.melretro.example/");
            WaitForRequest("GET http://www.melretro.example/help/2.1/setup.htm");
        }

        [Fact]
        public void ASecondStartForwardsItsTopicToTheFirst()
        {
            Start("");
            WaitForRequest("GET http://www.melretro.example/help/2.1/intro.htm");
            Process second = Start("-topic backup");
            Assert.True(second.WaitForExit(30000));
            WaitForRequest("GET http://www.melretro.example/help/2.1/backup.htm");
        }

        private sealed class PumpedContext : SynchronizationContext
        {
            private readonly Queue<Action> m_work = new Queue<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (m_work) m_work.Enqueue(() => d(state));
            }

            public void Run()
            {
                Action next = null;
                while (true)
                {
                    lock (m_work) next = m_work.Count > 0 ? m_work.Dequeue() : null;
                    if (next == null) return;
                    next();
                }
            }
        }

        [Fact]
        public void AMissingTopicFallsBackOfflineThenShowsTheErrorPanel()
        {
            IWebProxy systemProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)m_proxy.LocalEndpoint).Port);
            // the settings are read relative to the running program's folder
            string up = string.Concat(Enumerable.Repeat("../", Application.ExecutablePath.Count(c => c == '/')));
            var settings = Melretro.WebHelp.WebHelpSettings.GetSettings(up + m_dir.TrimStart('/') + "/WebHelp.ini");
            var context = new PumpedContext();
            using (var main = new Melretro.WebHelp.Main(settings, "missing"))
            {
                // plays Application.Run's part: the window's background worker reports back on this thread
                SynchronizationContext.SetSynchronizationContext(context);
                main.Show();
                Control error = main.Controls["navError"];
                var deadline = DateTime.Now.AddSeconds(30);
                while (!error.Visible && DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    context.Run();
                }
                Assert.True(error.Visible, main.Text + " | " + string.Join(" | ", m_requests));
                Assert.Equal("Brabefen Demo " + m_id + " Help (Offline)", main.Text);
                WaitForRequest("GET http://www.melretro.example/help/2.1/missing.htm");
                main.Close();
            }
            WebRequest.DefaultWebProxy = systemProxy;
        }

        [Fact]
        public void ABadArgumentShowsItsMessage()
        {
            string text = null;
            new Thread(() =>
            {
                for (int i = 0; i < 300 && text == null; i++)
                {
                    Thread.Sleep(100);
                    Form box;
                    try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Brabefen Web Help"); }
                    catch (InvalidOperationException) { continue; }
                    if (box == null) continue;
                    box.Invoke((MethodInvoker)(() =>
                    {
                        // the box draws its message itself; read it from the form's string fields
                        text = box.Text + "\n" + string.Join("\n", box.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                            .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
                        box.Controls.OfType<Button>().First().PerformClick();
                    }));
                }
            }) { IsBackground = true }.Start();
            new Melretro.WebHelp.WebHelpLauncher().Run(new[] { "-colour", "red" });
            Assert.StartsWith("Brabefen Web Help\n", text);
            Assert.Contains("Brabefen Web Help was not started correctly.", text);
            Assert.Contains("Invalid argument: -colour", text);
        }
    }
}
