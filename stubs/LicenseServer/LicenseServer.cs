// Plain stand-in for the licence service (LicenseService) that 085's LicenseClient calls. It holds no licence:
// app-permission queries (api/v1.0/apppermissions/app/...) answer "not allowed", every other request 403 Forbidden.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class RefusingLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public RefusingLicenseServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); } catch { return; }
                var refusal = ctx.Request.Url.AbsolutePath.IndexOf("/apppermissions/app/", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "{\"IsAllowed\":false,\"NotAllowedReason\":\"No licence\",\"LicenseStatus\":\"NoLicense\"}"
                    : "{\"error\":{\"code\":\"Forbidden\",\"message\":\"No licence\"}}";
                var bytes = Encoding.UTF8.GetBytes(refusal);
                ctx.Response.StatusCode = refusal.StartsWith("{\"IsAllowed\"") ? 200 : 403;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8095/";
            using (new RefusingLicenseServer(prefix))
            {
                Console.WriteLine("Licence service stand-in on " + prefix + " (refuses every request); Enter stops.");
                if (Console.ReadLine() == null) // no input (started with & from a script): serve until killed
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
