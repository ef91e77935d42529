/*
 * Imports neural network models by walking every ModelID element and loading its Neurons file,
 * then its NeuronConnections file, into their staging tables.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using Brabefen.ContentAnalysis.Utility;
using System.Linq;
using System.Xml.Linq;

#pragma warning disable 1573
namespace Brabefen.ContentAnalysis.Data.Import
{
    /// <summary>
    /// NNImport
    /// </summary>
    public class NNImport : ImportBase
    {
        #region Public Methods

        /// <summary>
        /// Import
        /// </summary>
        /// <returns></returns>
        public override bool Import()
        {
            foreach (var modelID in this.DataElement.Descendants("ModelID").ToList())
            {
                // DataElement is overwritten for each part, so after Import it points at the last
                // model's NeuronConnections element rather than the original.
                this.DataElement = modelID.GetChildNode("Neurons");
                BulkImport<NNNeuronsTableInfo>(new NNNeuronsTableInfo());

                this.DataElement = modelID.GetChildNode("NeuronConnections");
                BulkImport<NNNeuronConnectionsTableInfo>(new NNNeuronConnectionsTableInfo());
            }

            return true;
        }
        #endregion
    }
}
