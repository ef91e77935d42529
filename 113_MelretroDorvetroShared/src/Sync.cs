/*
 * Wraps one value of type T so that reads and writes through SyncValue run under a lock, and
 * implicit conversions let the wrapper stand in for a plain T.
 */
namespace Melretro.Dorvetro.Shared
{
    using System;

    [Serializable]
    public sealed class Sync<T>
    {
        private readonly object syncRoot;
        /// <summary>
        /// Reading or writing this field directly skips the lock; only SyncValue and the conversion
        /// to T take it.
        /// </summary>
        public T Value;

        #region Properties

        public T SyncValue
        {
            get
            {
                lock (SyncRoot)
                {
                    return Value;
                }
            }

            set
            {
                lock (SyncRoot)
                {
                    Value = value;
                }
            }
        }

        public object SyncRoot
        {
            get { return syncRoot; }
        }

        #endregion Properties

        #region Operators

        public static implicit operator T(Sync<T> value)
        {
            return value.SyncValue;
        }

        /// <summary>
        /// This builds a new wrapper with its own lock, so assigning a T to a Sync&lt;T&gt;
        /// variable replaces the instance rather than updating the one others hold.
        /// </summary>
        public static implicit operator Sync<T>(T value)
        {
            return new Sync<T>(value);
        }

        #endregion Operators

        #region Constructors

        public Sync()
        {
            // Per MSDN re: C# Properties. Use an exclusive local object for locking.
            syncRoot = new object();
            Value = default(T);
        }

        public Sync(T value)
        {
            // Per MSDN re: C# Properties. Use an exclusive local object for locking.
            syncRoot = new object();
            Value = value;
        }

        /// <summary>
        /// This lets several wrappers share one caller-supplied lock so they can be guarded
        /// together.
        /// </summary>
        public Sync(T value, object syncRoot)
        {
            this.syncRoot = syncRoot;
            Value = value;
        }

        #endregion Constructors
    }
}
