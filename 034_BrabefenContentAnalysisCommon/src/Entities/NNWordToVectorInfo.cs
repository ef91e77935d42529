/*
 * One vector component for a word, ordered by a 16-bit Sequence.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class NNWordToVectorInfo
    {
        public string Word { get; set; }
        public double Vector { get; set; }
        public Int16 Sequence { get; set; }
    }

}
