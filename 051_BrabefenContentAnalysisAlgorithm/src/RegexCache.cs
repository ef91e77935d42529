/*
 * Keeps one process-wide set of compiled Regex objects keyed by pattern text so patterns are
 * reused across calls. Instance creates the singleton lazily with double-checked locking, and
 * GetOrAdd builds a compiled regex on the first request for a pattern.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Brabefen.ContentAnalysis.Algorithms
{
    /// <summary>
    /// Cache the regex expression that has been loaded
    /// </summary>
    public class RegexCache
    {
        private readonly ConcurrentDictionary<string, Regex> _expressions;
        private static object _lock = new object();

        static RegexCache _instance;
        RegexCache()
        {
            _expressions = new ConcurrentDictionary<string, Regex>();
        }

        public static RegexCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new RegexCache();
                    }
                }
                return _instance;
            }
        }

        public Regex GetOrAdd(string regex)
        {
            return GetOrAdd(regex, null); 
        }

        public Regex GetOrAdd(string regex, TimeSpan? regexTimeout)
        {
            if (!_expressions.ContainsKey(regex))
            {
                Regex lambda = regexTimeout != null 
                    ? new Regex(regex, RegexOptions.Compiled, (TimeSpan)regexTimeout) 
                    : new Regex(regex, RegexOptions.Compiled);
                // If another thread stored the pattern first, its instance is kept and returned.
                // The key is the pattern alone, so a timeout applies only when a pattern is first
                // added; later calls get the cached regex whatever timeout they pass.
                return _expressions.GetOrAdd(regex, lambda);
            }
            return _expressions[regex];
        }
    }
}
