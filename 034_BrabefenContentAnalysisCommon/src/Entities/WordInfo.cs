/*
 * A word with a Found flag and its list of VectorInfo values.
 */
using System.Collections.Generic;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class WordInfo
    {
        public string Word { get; set; }
        public bool Found { get; set; }
        public List<VectorInfo> Vectors { get; set; }
    }
}
