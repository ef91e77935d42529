using System.Linq;

namespace Brabefen.ECM.Interfaces
{
    public interface INodeDefinition
    {
        /// <summary>
        /// Gets the Node that this definition was generated from
        /// </summary>
		Brabefen.Explorer.Node Source { get; }


        string Xml { get; set; }
    }


}
