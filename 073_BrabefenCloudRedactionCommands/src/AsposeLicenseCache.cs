/*
 * Applies the license for a given library type once per process, using double-checked locking: a
 * lock-free dictionary lookup first, then a second lookup under a lock, so concurrent first
 * callers license it only once.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Brabefen.Cloud.Redaction.Commands
{
    internal static class AsposeLicenseCache
    {
        ///  Ensures Aspose License is applied once the Aspose Software concrete instance type is specified in <typeparam name="T"></typeparam>
        internal static void SetLicense<T>() 
            where T : new()
        {
            var licenseMarker = typeof(T).ToString();
            if (!_licenses.TryGetValue(licenseMarker, out _))
            {
                lock (_syncLicense)
                {
                    if (!_licenses.TryGetValue(licenseMarker, out _))
                    {
                        // T must have a public SetLicense(string) method; if the call throws, no
                        // key is added, so a later call tries again.
                        typeof(T).GetMethod("SetLicense", new[] {typeof(string)}).Invoke(new T(), new object[] {"Aspose.Total.lic"});
                        _licenses.TryAdd(licenseMarker, true);
                    }
                }
            }
        }

        private static readonly ConcurrentDictionary<string, bool> _licenses = new ConcurrentDictionary<string, bool>();

        private static readonly object _syncLicense = new object();
    }
}
