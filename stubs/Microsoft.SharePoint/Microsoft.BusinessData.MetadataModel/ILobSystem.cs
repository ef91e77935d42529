// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using Microsoft.BusinessData.MetadataModel.Collections;

namespace Microsoft.BusinessData.MetadataModel
{
    public interface ILobSystem
    {
        string Name { get; }
        INamedLobSystemInstanceDictionary GetLobSystemInstances();
    }
}
