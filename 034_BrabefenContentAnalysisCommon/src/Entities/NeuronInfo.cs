/*
 * Neuron state: bias, output and velocity, plus an Input that may be null.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class NeuronInfo
    {
        public double Bias { get; set; }
        public double? Input { get; set; }
        public double Output { get; set; }
        public double Velocity { get; set; }
    }
}
