/*
 * A base for a named set of typed supplemental values that can be written to text and rebuilt,
 * possibly as a subclass found by reflection. Subclasses declare their keys in _initializeKeys,
 * and both constructors create one value per key through SupplementalValueFactory. The string
 * constructor also loads "key=value;" pairs. ToString writes the assembly name, the type name and
 * those pairs on separate lines. LoadFromString reverses this by loading the named assembly
 * without its version and calling the type's one-string constructor. Values are read by key
 * through the indexer and changed only through AtomicSetValue and AtomicAddValue.
 */
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Compute;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public abstract class SupplementalsBase : IDisposable, ISupplementalsBase
    {
        /// <summary>
        /// Returns the declared key names, in declaration order, as a new list.
        /// </summary>
        public IEnumerable Keys()
        {
            return _keys.ConvertAll<string>(sk => sk.Key);
        }

        /// <summary>
        /// Runs from the base constructors before any derived constructor body, so an override can
        /// rely only on state set by field initializers.
        /// </summary>
        protected virtual void _initializeKeys()
        {
        }

        /// <summary>
        /// Declared keys with their value type and read-only flag. Only these keys pass KeyIsValid,
        /// and each gets an entry in _storage.
        /// </summary>
        protected List<SupplementalKey> _keys;

        protected Dictionary<string, ISupplementalValue> _storage = new Dictionary<string, ISupplementalValue>();
        
        public SupplementalsBase()
        {
            _keys = new List<SupplementalKey>();
            _initializeKeys();
            _initializeValues();
        }

        private void _initializeValues()
        {
            foreach (SupplementalKey k in _keys)
            {
                // The key's string conversion becomes the storage name; a repeated name replaces
                // the earlier value.
                _storage[(string)k] = SupplementalValueFactory.Create(k.SupplementalType);
            }
        }

        public SupplementalsBase(string from)
        {
            _keys = new List<SupplementalKey>();
            _initializeKeys();
            _initializeValues();
            if (string.IsNullOrEmpty(from))
            {
                return;
            }
            // For "Count=5;Label=;Bad;", Count is set from "5" if it is declared and writable, and
            // Label is skipped for its empty value. "Bad" and the trailing empty piece are ignored
            // because they do not split into exactly two parts; a value containing '=' fails the
            // same test. Undeclared keys are skipped, and read-only keys keep their factory
            // default.
            foreach (string vpair in from.Split(';'))
            {
                string[] nv = vpair.Split('=');

                if (nv.Length == 2 && KeyIsValid(nv[0]))
                {
                    if ((!string.IsNullOrEmpty(nv[1])) && (!_keys.Find(sk => sk.Key == nv[0]).ReadOnly))
                    {
                        _storage[nv[0]].InitializeFromDurableString(nv[1]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads return null for undeclared keys. The setter is private, so outside code writes
        /// through AtomicSetValue: an undeclared key is silently ignored there, and a read-only key
        /// throws InvalidOperationException.
        /// </summary>
        public virtual object this[string key]
        {
            get
            {
                if ((KeyIsValid(key)) && (_storage.ContainsKey(key)))
                {
                    return _storage[key].GetValue();
                }
                return null;
            }
            private set
            {
                if (KeyIsValid(key))
                {
                    SupplementalKey sk = _keys.Find(k => k.Key == key);

                    if (!sk.ReadOnly)
                    {
                        _storage[key].SetValue(value);
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format("Supplemental Value Assignment prohibited for read-only value ({0})", key));
                    }
                }
            }
        }

        //used for durable supplementals that are update potentially by multiple nodes atomically.
        public virtual void AtomicAddValue(string key, object toAdd)
        {
            Guard.ArgumentNotNull(toAdd, "toAdd");
            Guard.ArgumentNotNull(key, "key");

            // IsNumber accepts only boxed primitive numeric types and decimal, so a numeric string
            // such as "5" is rejected here before any value is touched.
            if (!IsNumber(toAdd))
            {
                throw new ArgumentException("The provided 'toAdd' value is not numeric.");
            }

            if (KeyIsValid(key))
            {
                SupplementalKey sk = _keys.Find(k => k.Key == key);
                // The sum is made by the value's own AddValue; for SupplementalValue<T> entries
                // that happens under the value's lock.
                _storage[key].AddValue(toAdd);
            }
            else
            {
                throw new Exception("Invalid Key specified for SupplementalsBase.AtomicIncrement - no values changed.");
            }
        }

        public virtual void AtomicSetValue(string key, object toAdd)
        {
            this[key] = toAdd;//just defer to the implementation of the per instance setValue.
        }

        public bool KeyIsValid(string key)
        {
            return _keys.Exists(delegate(SupplementalKey k) { return k.Key == key; });
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public static ISupplementalsBase LoadFromString(string from)
        {
            // Null or empty input yields an empty SupplementalsDefault rather than an error.
            if (string.IsNullOrEmpty(from))
            {
                return new SupplementalsDefault();
            }


            StringReader reader = new StringReader(from);
            string asmbNameLine = reader.ReadLine();

            // Dropping the version lets a saved string load whatever version of the named assembly
            // is present.
            asmbNameLine = SupplementalsBase.RemoveVersion(asmbNameLine);

            string typeNameLine = reader.ReadLine();

            // Strings naming SupplementalsMigrate under this server assembly are redirected to the
            // migration activities assembly and its type.
            if (asmbNameLine.Contains("Brabefen.Cloud.Core.Server") && typeNameLine.Contains("SupplementalsMigrate"))
            {
                asmbNameLine = "Brabefen.Cloud.Migration.Activities, Culture=neutral, PublicKeyToken=null";
                typeNameLine = "Brabefen.Cloud.Migration.Activities.Tracking.SupplementalsMigrate";
            }
           
            string rawPairs = reader.ReadToEnd();
            string asmbName = asmbNameLine;
            string typeName = typeNameLine;
            Assembly asmb = null;
            try
            {
                asmb = Assembly.Load(asmbName);
            }
            catch (Exception e)
            {
                throw new SystemException(String.Format("Could not find the workflow extension\\activity library '{0}' hosting the type of supplementals requested: {1}. Error was: {2}", asmbName, typeName, e.Message)); ;
            }

            SupplementalsBase suppInstance = null;
            try
            {
                // rawPairs, everything after the two header lines, goes to the type's constructor
                // taking one string; a type without one ends in InvalidDataException.
                suppInstance = (SupplementalsBase)Activator.CreateInstance(asmb.GetType(typeName), new object[1] { rawPairs });
            }
            catch (MissingMethodException m)
            {
                throw new System.IO.InvalidDataException("Could not load supplemental values for type:{0}. This type may be missing a required constructor with one string argument.", m);
            }
            catch (OutOfMemoryException o)
            {
                throw new SystemException("Could not load supplemental values for type:{0}. Out of memory - this may indicate a memory leak type of programming problem.", o);
            }
            catch (Exception e)
            {
                throw new SystemException("Could not load supplemental values for type:{0}. Unexpected condition - message: " + e.Message, e);
            }

            return suppInstance;
        }

        /// <summary>
        /// For a subclass holding Count 5 and a null Label, this gives the assembly full name line,
        /// the type full name line, then "Count=5;". Keys whose value is null are omitted.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            Type t = this.GetType();

            builder.AppendLine(t.Assembly.FullName);
            builder.AppendLine(t.FullName);

            foreach (string key in this.Keys())
            {
                if (this[key] != null)
                {
                    builder.AppendFormat("{0}={1};", key, _storage[key].ToDurableString());
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses ToString only to learn which keys have non-null values. Each result is then taken
        /// from storage and converted to its declared value type, so an int entry of 5 appears as a
        /// boxed int 5, not the text "5".
        /// </summary>
        public IDictionary<string, object> ToIDictionary()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            StringReader reader = new StringReader(this.ToString());

            string asmbName = reader.ReadLine();
            string typeName = reader.ReadLine();

            string rawPairs = reader.ReadToEnd();

            foreach (string nvpair in rawPairs.Split(';'))
            {
                if (!string.IsNullOrEmpty(nvpair))
                {
                    string[] terms = nvpair.Split('=');
                    SupplementalKey key = _keys.Find(delegate(SupplementalKey k) { return k.Key == terms[0]; });
                    ISupplementalValue sv = _storage[key.Key];

                    result.Add(terms[0], Convert.ChangeType(sv.GetValue(), sv.SupplementalValueType));
                }
            }
            return result;
        }

        /// <summary>
        /// "Lib, Version=x, Culture=neutral, PublicKeyToken=null" becomes "Lib, Culture=neutral,
        /// PublicKeyToken=null": startIdx finds ", Version" and endIdx the comma after it. A name
        /// with no ", Version" part is returned unchanged.
        /// </summary>
        private static string RemoveVersion(string sAssembly)
        {

            if (string.IsNullOrEmpty(sAssembly))
            {
                return sAssembly;
            }

            //first find the version subcomponent
            int startIdx = sAssembly.IndexOf(", Version");

            //skip past the comma
            int endIdx = sAssembly.IndexOf(',', startIdx + 1);

            if (startIdx > 0)
            {
                sAssembly = sAssembly.Substring(0, startIdx + 1) + sAssembly.Substring(endIdx + 1);
            }

            return sAssembly;
        }

        private System.Boolean IsNumber(Object value)
        {
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// Every value is disposed before the Close hook runs, so a subclass's Close sees disposed
        /// values.
        /// </summary>
        public void Dispose()
        {
            foreach (ISupplementalValue sv in _storage.Values)
            {
                sv.Dispose();
            }
            Close();
        }

        /// <summary>
        /// Milestone notifications fan out to every stored value in dictionary order; the completed
        /// notification below does the same.
        /// </summary>
        public virtual void OnMilestoneStarted(string milestone)
        {
            foreach (ISupplementalValue s in _storage.Values)
            {
                s.OnMilestoneStarted(milestone);
            }
        }

        public virtual void OnMilestoneCompleted(string milestone)
        {
            foreach (ISupplementalValue s in _storage.Values)
            {
                s.OnMilestoneCompleted(milestone);
            }
        }
    }
}
