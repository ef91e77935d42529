/*
 * Starts the application on a single-threaded apartment thread, turns on visual styles before any
 * window exists, then runs Form1 until it closes.
 */
using System;
using System.Windows.Forms;
using WebPartFetcher.Properties;

namespace TestWebParts
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
