/*
 * Row layouts for the neural network staging tables: BulkImport maps each public field by name to
 * a column of the table in the ClassAttribute, and PrepareGenericList fills fields by position, so
 * field order must match the CSV columns.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[NN-Neurons_Staging]")]
    public class NNNeuronsTableInfo
    {
        public int NeuronID;
        public int ModelID;
        public int NeuronLayer;
        public Double? Bias;
        public Double? NeuronXPos;
        public Double? NeuronYPos;
        public Double? NeuronZPos;
    }

    [ClassAttribute("[NN-Neuron_Connections_Staging]")]
    public class NNNeuronConnectionsTableInfo
    {
        public int NeuronConnectionID;
        public int FromNeuronID;
        public int ToNeuronID;
        public Double? Weight;
    }
}
