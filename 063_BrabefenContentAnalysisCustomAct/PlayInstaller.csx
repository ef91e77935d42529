// Plays Windows Installer's part for the 063 custom actions: a session with the properties the analysis-service
// dialogs set, each action called in the order an install runs them; its .config is CustomAction.config (see README).
using System;
using System.Linq;
using Brabefen.ContentAnalysis.CustomActions;
using Microsoft.Deployment.WindowsInstaller;

static class PlayInstaller
{
  static void Main()
  {
    System.IO.Directory.CreateDirectory("/tmp/media/PowerShellPackage/Core");
    System.IO.File.WriteAllText("/tmp/media/PowerShellPackage/Core/Install.ps1", "Write-Host core");
    var session = new Session(new Database(new TableInfo("ComboBox", "Property", "Order", "Value", "Text")));
    session["CONFIGFILELOCATION"] = "/tmp/media";
    session["FROM_ANALYSIS_SERVICE"] = "1";
    Console.WriteLine("ResetProgressBar: " + ProgressBar.ResetProgressBar(session));
    Console.WriteLine("ReadUserInputs: " + ValidationAction.ReadUserInputs(session) + ", SQL_SERVER_NAME=" + session["SQL_SERVER_NAME"]);
    Console.WriteLine("BindCertificates: " + ValidationAction.BindCertificates(session) + ", certificates: " + session.Database.Tables["ComboBox"].Rows.Count);
    session["SQL_SERVER_NAME"] = "127.0.0.1,1"; session["SCM_SQL_DATABASE_NAME"] = "Scm"; session["SCM_SQL_USER_NAME"] = "scm";
    session["SCM_SQL_USER_PASSWORD"] = "pw"; session["SCM_WINDOW_ACCOUNT_USERNAME"] = "LAB\\scm"; session["SCM_WINDOW_ACCOUNT_PASSWORD"] = "pw";
    Console.WriteLine("ValidateServiceInputs: ISVALID=" + (ValidationAction.ValidateServiceInputs(session) == ActionResult.Success ? session["ISVALID"] : "?"));
    Console.WriteLine("TestDatabaseConnection: " + ValidationAction.TestDatabaseConnection(session) + ", " + session["MSG"]);
    Console.WriteLine("WriteUserInputs: " + ValidationAction.WriteUserInputs(session) + ", " + Constants.InstallerInputFile);
    Console.WriteLine("CopyPowerShellPackage: " + InstallerPackageAction.CopyPowerShellPackage(session) + ", into " + Constants.BrabefenPath);
    foreach (var message in session.Messages) Console.WriteLine(message.Key + ": " + string.Join(" ", Enumerable.Range(1, message.Value.FieldCount).Select(i => message.Value[i])));
  }
}
