using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading; //For Mutex!
using System.Windows.Forms;
using Melretro.WebHelp.CommandLine.ObjectModel;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;

namespace Melretro.WebHelp
{
    /// <summary>
    /// Helper class to assist users in launching the internal class Main remotely.
    /// </summary>
    public class WebHelpLauncher
    {
        // Arguments used by this program
        private static readonly CommandLineArgumentToken ARG_CONFIGFILE = new CommandLineArgumentToken("-configfile", 1, 0, 1);
        private static readonly CommandLineArgumentToken ARG_TOPIC = new CommandLineArgumentToken("-topic", 1, 0, 1);

        // Command line parser
        private static readonly CommandLineParser PARSER_CLI = new CommandLineParser('-', false, new CommandLineArgumentToken[] { ARG_CONFIGFILE, ARG_TOPIC });

        // Command line arguments
        private static CommandLineArgumentCollection startupArguments = new CommandLineArgumentCollection();

        internal string ApplicationName
        {
            get
            {
                if (settings == null)
                    return string.Empty;

                return settings.Application;
            }
        }
        internal string Topic
        {
            get
            {
                return startupArguments != null && startupArguments.Contains(ARG_TOPIC) == true ?
                startupArguments.GetFirst(ARG_TOPIC).Value : string.Empty;
            }
        }
        internal string ConfigFile
        {
            get
            {
                return startupArguments != null && startupArguments.Contains(ARG_CONFIGFILE) == true ?
                    startupArguments.GetFirst(ARG_CONFIGFILE).Value : string.Empty;
            }
        }
        internal CommandLineArgumentCollection StartupArguments { get { return startupArguments; } }

        /// <summary>
        /// Tries to show the web help to the specified topic.  Uses the default ini file, ::WebHelp.ini in the same directory as this program file.
        /// </summary>
        /// <param name="topic">Name of the page to open.  When null or empty string, opens the default topic.</param>
        /// <param name="helpWindowHandle">Handle to the web help window created by this process.</param>
        /// <returns>true when successful; otherwise false.</returns>
        /// <remarks>The file, "WebHelp.ini" must be next to this program file.</remarks>        
        public static bool TryShowWebHelp(string topic, out IntPtr helpWindowHandle)
        {
            try
            {
                //Register with the remoting system
                IpcChannel loChannel = new IpcChannel();
                ChannelServices.RegisterChannel(loChannel, false);

                Assembly loAssembly = typeof(WebHelpLauncher).Assembly;
                helpWindowHandle = IntPtr.Zero;
                WebHelpSettings settings = WebHelpSettings.GetSettings();

                if (string.IsNullOrEmpty(topic))
                    topic = settings.DefaultTopic;

                try
                {
                    try
                    {
                        //Try an IPC connection.
                        IWebHelp work = (IWebHelp)Activator.GetObject(typeof(IWebHelp),
                            string.Format("ipc://{0}/IWebHelp", GetApplicationIdentifier(settings)));
                        helpWindowHandle = new IntPtr(work.ShowWebHelp(topic));
                        return true;
                    }
                    catch (RemotingException)
                    {
                        string webexe = loAssembly.Location;
                        string loArgs = string.Format("-topic \"{0}\"", EscapeArgument(topic));

                        using (Process loProcess = Process.Start(webexe, loArgs))
                        {
                            loProcess.WaitForInputIdle();
                            helpWindowHandle = loProcess.MainWindowHandle;
                            return true;
                        }
                    }
                }
                finally
                {
                    ChannelServices.UnregisterChannel(loChannel);
                    if (helpWindowHandle != IntPtr.Zero)
                    {
                        Melretro.WebHelp.NativeMethods.SetForegroundWindow(helpWindowHandle);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Unhandled error in TryShowWebHelp!", ex);
                helpWindowHandle = IntPtr.Zero;
                return false;
            }
        }

        /// <summary>
        /// Tries to show the web help to the specified topic.  Uses the default ini file, ::WebHelp.ini in the same directory as this program file.
        /// </summary>
        /// <param name="topic">Name of the page to open.  When null or empty string, opens the default topic.</param>
        /// <param name="helpWindowHandle">Handle to the web help window created by this process.</param>
        /// <returns>true when successful; otherwise false.</returns>
        /// <remarks>The file, "WebHelp.ini" must be next to this program file.</remarks>        
        public static bool TryShowWebHelp(string topic, out IntPtr helpWindowHandle, bool failIfOffline)
        {
            if (failIfOffline && NativeMethods.InternetCheckConnection("http://www.brabefen.example", 1, 0) == false)
            {
                helpWindowHandle = IntPtr.Zero;
                return false;
            }
            else
            {
                return TryShowWebHelp(topic, out helpWindowHandle);
            }
        }

        /// <summary>
        /// Tries to show the web help to the specified topic.
        /// </summary>
        /// <param name="iniFile">
        /// This INI file must be next to the webhelp.exe file, in a "data" directory relative to the webhelp.exe file.
        /// </param>
        /// <param name="topic">Name of the page to open.  When null or empty string, opens the default topic.</param>
        /// <param name="helpWindowHandle">Handle to the web help window created by this process.</param>
        /// <returns>true when successful; otherwise false.</returns>
        public static bool TryShowWebHelp(string iniFile, string topic, out IntPtr helpWindowHandle)
        {
            try
            {
                //Register with the remoting system
                IpcChannel loChannel = new IpcChannel();
                ChannelServices.RegisterChannel(loChannel, false);

                Assembly loAssembly = typeof(WebHelpLauncher).Assembly;
                helpWindowHandle = IntPtr.Zero;

                WebHelpSettings settings = WebHelpSettings.GetSettings(iniFile);

                if (string.IsNullOrEmpty(topic))
                    topic = settings.DefaultTopic;

                try
                {
                    //Try an IPC connection.
                    IWebHelp work = (IWebHelp)Activator.GetObject(typeof(IWebHelp),
                        string.Format("ipc://{0}/IWebHelp", GetApplicationIdentifier(settings)));
                    helpWindowHandle = new IntPtr(work.ShowWebHelp(topic));
                    return true;
                }
                catch (RemotingException)
                {
                    string webexe = loAssembly.Location;
                    string loArgs = string.Format("{0} \"{1}\" {2} \"{3}\"", ARG_CONFIGFILE.Name, EscapeArgument(iniFile), ARG_TOPIC.Name, EscapeArgument(topic));

                    using (Process loProcess = Process.Start(webexe, loArgs))
                    {
                        loProcess.WaitForInputIdle();
                        helpWindowHandle = loProcess.MainWindowHandle;
                        return true;
                    }
                }
                finally
                {
                    ChannelServices.UnregisterChannel(loChannel);
                    if (helpWindowHandle != IntPtr.Zero)
                    {
                        Melretro.WebHelp.NativeMethods.SetForegroundWindow(helpWindowHandle);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Unhandled error in TryShowWebHelp!", ex);
                helpWindowHandle = IntPtr.Zero;
                return false;
            }
        }

        /// <summary>
        /// Tries to show the web help to the specified topic.
        /// </summary>
        /// <param name="iniFile">
        /// This INI file must be next to the webhelp.exe file, in a "data" directory relative to the webhelp.exe file.
        /// </param>
        /// <param name="topic">Name of the page to open.  When null or empty string, opens the default topic.</param>
        /// <param name="helpWindowHandle">Handle to the web help window created by this process.</param>
        /// <returns>true when successful; otherwise false.</returns>
        public static bool TryShowWebHelp(string iniFile, string topic, out IntPtr helpWindowHandle, bool failIfOffline)
        {
            if (failIfOffline && NativeMethods.InternetCheckConnection("http://www.brabefen.example", 1, 0) == false)
            {
                helpWindowHandle = IntPtr.Zero;
                return false;
            }
            else
            {
                return TryShowWebHelp(iniFile, topic, out helpWindowHandle);
            }
        }

        // Escapes a value so that it stays a single quoted command line argument.
        private static string EscapeArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

        internal static string GetApplicationIdentifier(WebHelpSettings settings)
        {
            StringBuilder applicationIdentifier = new StringBuilder();
            applicationIdentifier.AppendFormat("{0}_WebHelp_{1}", settings.Application, settings.Version).Replace(' ', '_').Replace('-', '_');

            for (int characterCounter = 0; characterCounter < applicationIdentifier.Length; characterCounter++)
            {
                if (!char.IsLetterOrDigit(applicationIdentifier[characterCounter]))
                    applicationIdentifier[characterCounter] = '_';
            }
            return applicationIdentifier.ToString();
        }

        internal void Run(string[] args)
        {
            string[] errors;

            if (PARSER_CLI.Parse(args, out startupArguments, out errors))
            {
                bool createdNew = true;

                if (string.IsNullOrEmpty(ConfigFile))
                {
                    settings = WebHelpSettings.GetSettings();
                }
                else
                {
                    settings = WebHelpSettings.GetSettings(ConfigFile);
                }

                using (Mutex mutex = new Mutex(true, GetApplicationIdentifier(settings), out createdNew))
                {
                    // Mono keeps named mutexes inside one process: there, a first instance is found by handing it the topic over IPC.
                    if (createdNew && !TryForwardToRunningInstance(settings, Topic))
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Application.Run(new Main(settings, Topic));
                    }
                    else
                    {
                        try
                        {
                            IntPtr loHelpWindow;

                            //Always try to show (because "failIfOffline" = false)
                            if ((string.IsNullOrEmpty(ConfigFile) ? TryShowWebHelp(Topic, out loHelpWindow) : TryShowWebHelp(ConfigFile, Topic, out loHelpWindow)) && loHelpWindow != IntPtr.Zero)
                            {
                                Melretro.WebHelp.NativeMethods.SetForegroundWindow(loHelpWindow);
                            }
                        }
                        catch (Exception ex2)
                        {
                            ExceptionLogger.Log("Messaging already open instance failed! ", ex2);
                        }
                    }
                }
            }
            else
            {
                using (StringWriter message = new StringWriter())
                {
                    message.WriteLine("Brabefen Web Help was not started correctly.  More information about missing/invalid options are shown below.");
                    message.WriteLine();

                    foreach (var error in errors)
                        message.WriteLine(error);

                    message.WriteLine();
                    message.WriteLine("Please note that any options that contain spaces must be surround with double-quotes.");

                    MessageBox.Show(message.ToString(), "Brabefen Web Help", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        // True when an instance that already runs took the topic over IPC.
        private static bool TryForwardToRunningInstance(WebHelpSettings settings, string topic)
        {
            IpcChannel loChannel = new IpcChannel();
            ChannelServices.RegisterChannel(loChannel, false);
            try
            {
                IWebHelp work = (IWebHelp)Activator.GetObject(typeof(IWebHelp), string.Format("ipc://{0}/IWebHelp", GetApplicationIdentifier(settings)));
                work.ShowWebHelp(string.IsNullOrEmpty(topic) ? settings.DefaultTopic : topic);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                ChannelServices.UnregisterChannel(loChannel);
            }
        }

        static private WebHelpSettings settings;
    }
}
