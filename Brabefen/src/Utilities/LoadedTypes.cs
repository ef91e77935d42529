using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brabefen.Utilities
{
    public static class LoadedTypes
    {
        /// <summary>The types of the assemblies loaded in this domain, in load order; types that fail to load are skipped, as are
        /// types whose fields need a framework this runtime lacks (loaded in full only when a type test first touches them).</summary>
        public static IEnumerable<Type> All() => AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly =>
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }).Where(Loads);

        private static bool Loads(Type type)
        {
            try { typeof(object).IsAssignableFrom(type); return true; }
            catch (TypeLoadException) { return false; }
        }
    }
}
