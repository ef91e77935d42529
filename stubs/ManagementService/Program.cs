// Plain stand-in for the management service: serves ManagementServiceAgent and ManagementServiceConsole on 127.0.0.1 until Enter is pressed.
using System;
using Melretro.Dorvetro.Shared.Service;
using Melretro.Dorvetro.Shared.Service.Management;

namespace Melretro.Dorvetro.Service.Management
{
    internal static class Program
    {
        /// <summary>Argument: the TCP port (default 7484).</summary>
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7484;
            Broker.RegisterService<ManagementServiceAgent, IManagementServiceAgent>(new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", port)));
            typeof(Broker).GetMethod("RegisterService").MakeGenericMethod(ManagementServiceConsole.Emit(), typeof(IManagementServiceConsole))
                .Invoke(null, new object[] { new Uri(Broker.GetBaseAddressForProvider("127.0.0.1", port)) });
            Console.WriteLine("Management service stand-in on 127.0.0.1:{0}. Press Enter to exit...", port);
            if (Console.ReadLine() == null) // no input (started with & from a script): serve until killed
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
