// The README example for the SharePoint installer (079) through the backup service: plays the management console's and the
// management service's part, calling the running PBBackupService's IContentBackupService (PBContentBackup.dll, 055) through
// the broker to detect, install on two site collections, repair and uninstall the self-service recovery solution.
// Arguments: the service's address (default tcp://127.0.0.1:7485), then the site collection URLs.
using System;
using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.Service.Backup;

internal static class PlayConsole
{
    private static void Main(string[] args)
    {
        IContentBackupService service = ContentBackupServiceBroker.GetProxy(new Uri(args.Length > 0 ? args[0] : "tcp://127.0.0.1:7485"));
        var sites = args.Skip(1).ToList();
        Func<string> urls = () => string.Join(", ", service.GetFarmProperties(new[] { "MelretroSPbackup_Solution_ee120370-3ba5-4a20-80c8-09b77f660ebf_SiteCollectionUrls",
            "MelretroSPbackup_Solution_9f220e9a-5c5d-4c90-b0bb-3def63f7971a_SiteCollectionUrls" }).Values.SelectMany(v => (IEnumerable<string>)v));
        Console.WriteLine("Detect: " + service.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
        service.DeploySharePointSolution(SharePointSolution.SelfServiceRecovery, sites);
        Console.WriteLine("Installed on " + urls());
        Console.WriteLine("Detect: " + service.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
        service.RepairSharePointSolution(SharePointSolution.SelfServiceRecovery);
        Console.WriteLine("Repaired on " + urls());
        service.RemoveSharePointSolution(SharePointSolution.SelfServiceRecovery);
        Console.WriteLine("Uninstalled; Detect: " + service.DetectSharePointSolution(SharePointSolution.SelfServiceRecovery));
    }
}
