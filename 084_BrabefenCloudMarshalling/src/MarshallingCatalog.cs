/*
 * Maps descriptor strings to marshallers in a concurrent dictionary, so that a pipeline can look
 * up each stage by the name its Descriptor reports.
 */
using System;
using System.Collections.Concurrent;

namespace Brabefen.Cloud.Marshalling
{
    public class MarshallingCatalog : IMarshallingCatalog
    {
        #region Constructor

        public MarshallingCatalog()
        {
        }

        public MarshallingCatalog(params IMarshaller[] marshallers)
        {
            foreach (var marshaller in marshallers)
            {
                AddMarshaller(marshaller);
            }
        }

        #endregion

        #region Public Interface

        public void AddMarshaller(IMarshaller marshaller)
        {
            if (marshaller == null)
            {
                throw new ArgumentNullException("marshaller");
            }

            // TryAdd keeps the first marshaller registered under a descriptor, and a later one
            // with the same descriptor is silently ignored.
            _catalog.TryAdd(marshaller.Descriptor, marshaller);
        }

        public IMarshaller GetMarshaller(string descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("descriptor");
            }

            IMarshaller ret = null;
            // An unknown descriptor leaves ret null, so callers get null rather than an exception.
            _catalog.TryGetValue(descriptor, out ret);
            return ret;
        }

        #endregion

        #region Private

        private readonly ConcurrentDictionary<String, IMarshaller> _catalog = new ConcurrentDictionary<string, IMarshaller>();

        #endregion
    }
}
