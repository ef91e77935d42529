/*
 * Builds a composite marshaller from a ';'-separated descriptor string by looking up each part in
 * the catalog, in the order written. This matches the format that CompositeMarshaller.Descriptor
 * produces.
 */
using System;
using System.Collections.Generic;

namespace Brabefen.Cloud.Marshalling
{
    public class MarshallingPipelineFactory : IMarshallingPipelineFactory
    {
        #region Constructor

        public MarshallingPipelineFactory(IMarshallingCatalog catalog)
        {
            if (catalog == null)
            {
                throw new ArgumentNullException("catalog");
            }
            _catalog = catalog;
        }

        #endregion

        #region IMarshallingPipelineFactory

        public IMarshaller GetPipeline(string marshallingDescriptor)
        {
            if (marshallingDescriptor == null)
            {
                throw new ArgumentException("marshallingDescriptor");
            }

            // For example, "a;b" yields lookups of "a" then "b", giving a pipeline that writes
            // through a then b and reads through b then a.
            var descriptors = marshallingDescriptor.Split(';');
            return ComposeMarshaller(descriptors);
        }

        #endregion

        #region Private

        private IMarshaller ComposeMarshaller(string[] descriptors)
        {
            var toComposite = new List<IMarshaller>();
            foreach (var str in descriptors)
            {
                var marshaller = _catalog.GetMarshaller(str);
                // Any descriptor missing from the catalog aborts the whole build, so no partial
                // pipeline is ever returned.
                if (marshaller == null)
                {
                    throw new MarshallerNotFoundException(String.Format("Marshaller with descriptor '{0}' could not be found.", str));
                }
                toComposite.Add(marshaller);
            }
            return new CompositeMarshaller(toComposite.ToArray());
        }

        private readonly IMarshallingCatalog _catalog;

        #endregion
    }
}
