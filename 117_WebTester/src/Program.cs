/*
 * Starts the Windows Forms application on a single-threaded apartment thread and shows a
 * MultiTestWindow until it closes.
 */
using System;
using System.Windows.Forms;

namespace Web_Tester
{
    static class Program
    {
        ///
        /// The main entry point for the application.
        /// 
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MultiTestWindow());
        }
    }
}
