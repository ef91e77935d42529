// Stands in for the platform's discovery service (not in this tree): answers GET <prefix>api/v1.0/ServiceCatalog with the
// catalogue held in a JSON file ({"value":[{"Name":..,"Url":..,"IsActive":true}, ...]}), read on each request; without
// a file the catalogue is empty.
//   mono DiscoveryService.exe http://127.0.0.1:47811/ [catalog.json]
using System;
using System.IO;
using System.Net;
using System.Text;

namespace DiscoveryService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:47811/";
            var file = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Discovery service on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var found = context.Request.Url.AbsolutePath.TrimEnd('/').EndsWith("/api/v1.0/ServiceCatalog", StringComparison.OrdinalIgnoreCase);
                var body = Encoding.UTF8.GetBytes(found ? (file != null ? File.ReadAllText(file) : "{\"value\":[]}") : "");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
