/*
 * One vector value as a double, with its integer VectorID.
 */
namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class VectorInfo
    {
        public int VectorID { get; set; }
        public double Vector { get; set; }
    }
}
