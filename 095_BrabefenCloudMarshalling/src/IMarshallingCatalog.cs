/*
 * Declares registering marshallers and looking one up by descriptor string.
 */
namespace Brabefen.Cloud.Marshalling {
    public interface IMarshallingCatalog {
        IMarshaller GetMarshaller(string descriptor);
        void AddMarshaller(IMarshaller marshaller);
    }
}
