/*
 * Loads an Aspose license at most once per license type for the whole process. The parser
 * constructors call SetLicense with their Aspose License class, and the results are shared across
 * threads in a static dictionary.
 */
using System;
using System.Collections.Concurrent;

namespace Brabefen.ContentAnalysis.FileParserCommands
{
    internal static class AsposeLicenseCache
    {
        private static ConcurrentDictionary<string, bool> _licenses = new ConcurrentDictionary<string, bool>();
        private static object _syncLicense = new object();

        internal static void SetLicense<T>() where T : new()
        {
            var typeName = typeof(T).ConvertToString();
            if (!_licenses.TryGetValue(typeName, out bool b))
            {
                lock (_syncLicense)
                {
                    // Second check under the lock, so two threads that both missed the first
                    // lookup create only one instance. The type is recorded only after Invoke
                    // returns, so a failed call is tried again next time.
                    if (!_licenses.TryGetValue(typeName, out bool ub))
                    {
                        var instance = Activator.CreateInstance<T>();
                        typeof(T).GetMethod("SetLicense", new Type[] { typeof(string) })
                            .Invoke(instance, new object[] { "Aspose.Total.lic" });

                        _licenses.TryAdd(typeName, true);
                    }
                }
            }
        }
    }
}
