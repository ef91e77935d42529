/*
 * Holds a neuron's forward and backward output values as doubles.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class NeuronOutputInfo
    {
        public double ForwardOutput { get; set; }
        public double BackwardOutput { get; set; }
    }
}
