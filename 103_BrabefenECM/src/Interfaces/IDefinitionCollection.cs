using System.Collections.Generic;
using System.Collections;
using Brabefen.DataStructures.Generic;
using Brabefen.Explorer;

namespace Brabefen.ECM.Interfaces
{
    public interface IDefinitionCollection<T> : IEnumerable<T> where T : INodeDefinition
    {
        /// <summary>
        /// Gets the parent node for the definitions
        /// </summary>
  		Brabefen.Explorer.Node Parent { get; }
    }

}
