// Plain stand-in for SharePoint's server object model (BCS part): an in-memory catalog set up by the calling code or a test.
using System.Collections.Generic;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    internal class NamespacedEntityDictionaryDictionary : Dictionary<string, INamedEntityDictionary>, INamespacedEntityDictionaryDictionary { }
    internal class NamedEntityDictionary : Dictionary<string, IEntity>, INamedEntityDictionary { }
    internal class NamedMethodInstanceDictionary : Dictionary<string, IMethodInstance>, INamedMethodInstanceDictionary { }
    internal class NamedLobSystemInstanceDictionary : List<KeyValuePair<string, ILobSystemInstance>>, INamedLobSystemInstanceDictionary { }
}
