/*
 * Groups the settings and progress of a neural network training run: learning rate and decay,
 * layer and neuron counts, gradient clipping, spectral radius options and the current
 * ModelTrainingStage.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Common.ViewModels
{
    public class NnTrainingBookmarkDto
    {
        /// <summary>
        /// The progress counters and item ids are nullable, so an unset position can be told apart
        /// from zero; the other numbers default to 0 and the flags default to false.
        /// </summary>
        public int? EpochIterationCount { get; set; }
        public int? TrainingItemId { get; set; }
        public double TrainingRate { get; set; }
        public double TrainingRateDecay { get; set; }
        public int NumberOfInputNeurons { get; set; }
        public int NumberOfOutputNeurons { get; set; }
        public int NumberOfNeuronsInHiddenLayer { get; set; }
        public int NumberOfHiddenLayers { get; set; }
        public bool IsAllHiddenLayersConnectedToOutputNeurons { get; set; }
        public int HiddenNeuronTurnOffPercentage { get; set; }
        public int NoOfWordToVect { get; set; }
        public double GradientClippingThreshold { get; set; }
        public int SpectralRadiusIterationCount { get; set; }
        public bool NNInitializeNewModel { get; set; }
        public bool IsSpectralRadiusEnable { get; set; }
        public int? TrainingBatchCount { get; set; }
        public int? TestedItemId { get; set; }
        public int? TestingBatchCount { get; set; }
        public ModelTrainingStage TrainingStage { get; set; }
    }
}
