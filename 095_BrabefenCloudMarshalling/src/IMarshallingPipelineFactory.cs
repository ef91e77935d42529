/*
 * Declares turning a descriptor string into one marshaller for callers.
 */
namespace Brabefen.Cloud.Marshalling {
    public interface IMarshallingPipelineFactory {
        IMarshaller GetPipeline(string marshallingDescriptor);
    }
}
