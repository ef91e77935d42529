/*
 * Row layout for [NN-WordToVector]; fields map to table columns by name and to CSV columns by
 * position.
 */
using Brabefen.ContentAnalysis.Common.Entities;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[NN-WordToVector]")]
    public class NNWordToVectorTableInfo
    {
        public int WordVectorID;
        public string Word;
        public double Vector;
        public short Sequence;
    }
}
