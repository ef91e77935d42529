using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Melretro.WebHelp
{
    /// <summary>
    /// The system calls the help viewer makes, done in managed code: the connection check, reading
    /// the ini file, and restoring and activating a window of this process.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>True when the server of the URL answers (any HTTP status); false without an answer.
        /// Requests go through the configured proxy (App.config).</summary>
        public static bool InternetCheckConnection(string url, int flags, int reserved)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.Timeout = 3000;
                using (request.GetResponse())
                    return true;
            }
            catch (WebException ex)
            {
                return ex.Response != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Reads key from [section] of an ini file into value (at most size - 1 characters); the default when missing.</summary>
        public static int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, int size, string fileName)
        {
            string result = defaultValue;
            if (File.Exists(fileName))
            {
                string current = null;
                foreach (string raw in File.ReadAllLines(fileName))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        current = line.Substring(1, line.Length - 2).Trim();
                    else if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') > 0
                        && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        result = line.Substring(line.IndexOf('=') + 1).Trim();
                        break;
                    }
                }
            }
            if (result.Length > size - 1)
                result = result.Substring(0, size - 1);
            value.Length = 0;
            value.Append(result);
            return result.Length;
        }

        /// <summary>Restores (9, SW_RESTORE) a minimised window of this process; false for another process's window.</summary>
        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            if (nCmdShow == 9 && form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            return true;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Form form = Control.FromHandle(hWnd) as Form;
            if (form == null)
                return false;
            form.Activate();
            return true;
        }
    }
}
