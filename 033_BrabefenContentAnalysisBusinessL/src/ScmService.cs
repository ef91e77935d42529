/*
 * Fetches the build version from the service named by the ScmService setting and stores it in the
 * in-memory settings under ScmVersion. The request carries a bearer token from CloudCoreHelper and
 * is waited on synchronously. Any failure is logged and replaced by the version 1.0.0.0.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Brabefen.ContentAnalysis.CloudHelper;
using Brabefen.ContentAnalysis.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brabefen.ContentAnalysis.BusinessLogic
{
    public class ScmService
    {
        public void LoadScmVersionInMemory()
        {
            try
            {
                var cloudCoreHelper = new CloudCoreHelper();
                var cloudCoreAccessToken = cloudCoreHelper.GetAccessToken();

                using (var handler = new System.Net.Http.WebRequestHandler())
                {
                    handler.UseDefaultCredentials = true;
                    using (var client = new System.Net.Http.HttpClient(handler))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", cloudCoreAccessToken);

                        // The setting supplies the base address, and "/AppInfo/BuildVersion" is
                        // appended to it as is.
                        var scmServiceUrl=SettingHelper.GetSettingValue("ScmService") + "/AppInfo/BuildVersion";
                        var result = client.GetStringAsync(scmServiceUrl);
                        // This blocks the calling thread, and a failed request surfaces here as an
                        // AggregateException handled by the catch block.
                        result.Wait();

                        Dictionary<string, string> obj = JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Result);
                        if (obj != null)
                        {
                            // A body without a buildVersion key makes this indexer throw, which
                            // also ends in the fallback version. A JSON null body yields a null
                            // dictionary and stores nothing.
                            var buildVersion = obj["buildVersion"];
                            if (buildVersion != null)
                            {
                                UpdateScmVersionInMemory(buildVersion);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // This fallback gives ScmVersion a value even when the version cannot be fetched
                // or parsed.
                UpdateScmVersionInMemory("1.0.0.0");
            }
        }

        private void UpdateScmVersionInMemory(string scmVersion)
        {
            var settings = new Dictionary<string, string>();
            settings["ScmVersion"] = scmVersion;
            SettingHelper.ModifySettingCollection(settings);
        }
    }
}
