using System;

namespace Brabefen.Cloud.Kernel
{
    /// <summary>
    /// Lazy object that will not cache exceptions.
    /// </summary>
    public class LazyWithoutExceptionCaching<T> : ILazyWithoutExceptionCaching<T>
    {
        private readonly Func<T> _valueFactory;
        private Lazy<T> _lazy;

        /// <summary>
        /// Instantiate a new lazy without an exception cache with the specified value factory
        /// </summary>
        public LazyWithoutExceptionCaching(Func<T> valueFactory)
        {
            _valueFactory = valueFactory;
            _lazy = new Lazy<T>(valueFactory);
        }

        /// <summary>
        /// The lazily invoked value
        /// </summary>
        public T Value
        {
            get
            {
                try
                {
                    return _lazy.Value;
                }
                catch (Exception)
                {
                    _lazy = new Lazy<T>(_valueFactory);
                    throw;
                }
            }
        }
    }
}
