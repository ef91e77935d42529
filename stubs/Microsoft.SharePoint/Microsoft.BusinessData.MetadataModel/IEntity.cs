// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;

namespace Microsoft.BusinessData.MetadataModel
{
    public interface IEntity
    {
        string Namespace { get; }
        string Name { get; }
        ILobSystem GetLobSystem();
        INamedMethodInstanceDictionary GetMethodInstances(MethodInstanceType methodInstanceType);
        IEntityInstanceEnumerator FindFiltered(IFilterCollection filterList, string finderName, ILobSystemInstance lobSystemInstance);
        IEntityInstance FindSpecific(Identity id, ILobSystemInstance lobSystemInstance);
    }
}
