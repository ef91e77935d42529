// Plain stand-in for PreEmptive.Analytics.NET.PAClient of the PreEmptive Analytics client (not served). While the
// configuration is opted in, it queues application start, feature ticks and application stop as messages and, on a
// flushing stop, posts them as one JSON array to the configured endpoint (https when UseSSL). Each step and any
// failure to send is reported to the logger; the collector itself is a host that is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using PreEmptive.Analytics.Common;

namespace PreEmptive.Analytics.NET
{
    public class PAClient
    {
        private readonly Configuration _config;
        private readonly ILogger _logger;
        private readonly List<Dictionary<string, object>> _queue = new List<Dictionary<string, object>>();
        private readonly Guid _sessionId = Guid.NewGuid();

        public PAClient(Configuration config, ILogger logger)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger;
        }

        public void ApplicationStart() => Queue("ApplicationStart", null, null);

        public void FeatureTick(string name, ExtendedKeys keys) => Queue("FeatureTick", name, keys);

        public void ApplicationStopSync(ExtendedKeys keys, ExtendedKeys environmentKeys, bool flushQueue)
        {
            Queue("ApplicationStop", null, keys);
            if (!flushQueue || _queue.Count == 0)
                return;
            var body = new JavaScriptSerializer().Serialize(_queue);
            _queue.Clear();
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (var response = http.PostAsync(new Uri((_config.UseSSL ? "https://" : "http://") + _config.Endpoint.TrimEnd('/') + "/"),
                    new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                        _logger?.LogError($"Sending to {_config.Endpoint} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError($"Sending to {_config.Endpoint} failed: {ex.GetBaseException().Message}");
            }
        }

        private void Queue(string type, string name, ExtendedKeys keys)
        {
            if (!_config.OptIn)
                return;
            _queue.Add(new Dictionary<string, object>
            {
                ["Type"] = type, ["Name"] = name, ["Time"] = DateTime.UtcNow.ToString("o"), ["Session"] = _sessionId,
                ["Application"] = _config.ApplicationID, ["ApplicationName"] = _config.ApplicationName,
                ["Version"] = _config.ApplicationVersion, ["Instance"] = _config.InstanceID, ["Keys"] = keys,
            });
            _logger?.LogInfo(type + (name == null ? "" : " " + name) +
                (keys == null ? "" : ": " + string.Join("; ", keys.Select(k => k.Key + "=" + k.Value))));
        }
    }
}
