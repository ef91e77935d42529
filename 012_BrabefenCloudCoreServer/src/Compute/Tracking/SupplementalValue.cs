/*
 * A lock-guarded holder for one typed value, used as an entry in a supplementals collection.
 * Writes go through Convert.ChangeType into T under a private lock, reads convert the current
 * value to any requested type, and AddValue or Add sum numerically for int, long, double and
 * float. ToDurableString and InitializeFromDurableString give the text form used when a collection
 * is saved and reloaded. The milestone methods are empty virtual hooks that subclasses can
 * override.
 */
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;
using System;

namespace Brabefen.Cloud.Core.Server.Compute.Tracking
{
    public class SupplementalValue<T> : IDisposable, ISupplementalValue
    {
        private T suppValue;

        private object valueLock = new object();

        public System.Type SupplementalValueType {
            get
            {
                return typeof(T);
            }
        }

        public virtual object GetValue()
        {
            return GetValue<T>();
        }

        public V GetValue<V>()
        {
            // With T as int and a stored 5, GetValue<string>() returns "5" and GetValue<double>()
            // returns 5.0; an impossible conversion throws from Convert.ChangeType.
            return (V)Convert.ChangeType(suppValue, typeof(V));
        }

        public virtual void SetValue(object value)
        {
            lock (valueLock)
            {
                // Accepts anything Convert.ChangeType can turn into T, e.g. the string "12"
                // becomes 12 for an int. Other input throws and leaves the stored value unchanged.
                suppValue = (T)Convert.ChangeType(value, typeof(T));
            }
        }

        public virtual void Add(ISupplementalValue toAdd)
        {
            // The type check happens before the lock is taken, so failing input leaves the value
            // as it was.
            Guard.TypeIsAssignableFromType(typeof(T), toAdd.GetValue().GetType(), "toAdd");

            lock (valueLock)
            {
                // The branch follows the stored value's runtime type: for T as int with 3 stored,
                // adding a value of 4 gives 7. For any type outside these four, including a null
                // reference, nothing changes.
                if (suppValue is Int32)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToInt32(suppValue) + Convert.ToInt32(toAdd.GetValue()), typeof(T));
                }
                else if (suppValue is Int64)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToInt64(suppValue) + Convert.ToInt64(toAdd.GetValue()), typeof(T));
                }
                else if (suppValue is double)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToDouble(suppValue) + Convert.ToDouble(toAdd.GetValue()), typeof(T));
                }
                else if (suppValue is float)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToSingle(suppValue) + Convert.ToSingle(toAdd.GetValue()), typeof(T));
                }
            }
        }

        public virtual void AddValue(object toAdd)
        {
            Guard.TypeIsAssignableFromType(typeof(T), toAdd.GetType(), "toAdd");

            lock (valueLock)
            {
                if (suppValue is Int32)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToInt32(suppValue) + Convert.ToInt32(toAdd), typeof(T));
                }
                else if(suppValue is Int64)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToInt64(suppValue) + Convert.ToInt64(toAdd), typeof(T));
                }
                else if (suppValue is double)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToDouble(suppValue) + Convert.ToDouble(toAdd), typeof(T));
                }
                else if (suppValue is float)
                {
                    suppValue = (T)Convert.ChangeType(Convert.ToSingle(suppValue) + Convert.ToSingle(toAdd), typeof(T));
                }
            }
        }

        /// <summary>
        /// Null becomes an empty string, which the string-parsing collection constructor skips on
        /// reload.
        /// </summary>
        public virtual string ToDurableString()
        {
            if (GetValue() == null)
            {
                return string.Empty;
            }
            return GetValue().ToString();
        }

        public virtual void InitializeFromDurableString(string value)
        {
            lock (valueLock)
            {
                suppValue = (T)Convert.ChangeType(value, typeof(T));

            }
        }

        public virtual void Initialize()
        {
            lock (valueLock)
            {
                // default(T) is zero for numeric T and null for reference types.
                suppValue = default(T);
            }
        }

        public virtual void OnMilestoneStarted(string milestone)
        {
            
        }

        public virtual void OnMilestoneCompleted(string milestone)
        {
            
        }

        public virtual void Dispose()
        {
            if(suppValue is IDisposable)
            {
                ((IDisposable)suppValue).Dispose();
            }
        }
    }
}
