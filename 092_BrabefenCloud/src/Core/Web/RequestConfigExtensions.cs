using System;
using System.Collections.Generic;
using Brabefen.Cloud.Core.Server.Interfaces;

namespace Brabefen.Cloud.Core.Web
{
    public static class RequestConfigExtensions
    {
        public static void AddApiUris(this IRequestConfig config, IDictionary<string, string> apiUris)
        {
            foreach (var pair in apiUris)
                config.ApiUris[pair.Key] = pair.Value;
        }

        public static void AddApiUri(this IRequestConfig config, string key, string path)
        {
            config.ApiUris[key] = path;
        }

        /// <summary>The address of a named API path, its {0}.. placeholders filled from args when given.</summary>
        public static Uri GetUri(this IRequestConfig config, string key, params object[] args)
        {
            if (!config.ApiUris.TryGetValue(key, out var path))
                throw new KeyNotFoundException($"No API uri is registered under '{key}'.");
            if (args != null && args.Length > 0)
                path = string.Format(path, args);
            var baseText = config.BaseUri.ToString().TrimEnd('/');
            return new Uri(baseText + "/" + path.TrimStart('/'));
        }
    }
}
