// Stand-in for the cloud platforms' web APIs: starts PlatformApiServer on a 127.0.0.1 prefix over a data folder.
using System;

namespace PlatformApis
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PlatformApis.exe http://127.0.0.1:PORT/ DATA_FOLDER [https://127.0.0.1:TLSPORT/]");
                return 1;
            }
            using (var server = new PlatformApiServer(args[0], args[1]))
            {
                if (args.Length > 2)
                    server.AddTlsPrefix(args[2]);
                server.Start();
                Console.WriteLine("Platform APIs on " + args[0] + " (Enter stops)");
                if (Console.ReadLine() == null) // no input (started with & from a script): serve until killed
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            return 0;
        }
    }
}
