/*
 * Weight of a neuron connection along with its velocity term.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class NeuronConnectionInfo
    {
        public double Weight { get; set; }
        public double Velocity { get; set; }
    }
}
