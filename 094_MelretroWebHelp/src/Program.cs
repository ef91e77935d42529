using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;


namespace Melretro.WebHelp
{
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
        private static void Main(string[] args)
        {
			Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
			Thread.CurrentThread.Name = "WebHelp";

			launcher = new WebHelpLauncher();
			launcher.Run(args);
		}

		/// <summary>
		/// Needed for certain tasks, like navigating to static pages.
		/// </summary>
		public static string GetPathTo(string filename)
		{
			StringBuilder Sb = new StringBuilder(Path.GetDirectoryName(Application.ExecutablePath));

			if (Sb.Length > 0 && Sb[Sb.Length - 1] != '\\')
				Sb.Append('\\');

			Sb.Append(filename);

			return Sb.ToString();
		}

        static private WebHelpLauncher launcher = new WebHelpLauncher();
	}
}
