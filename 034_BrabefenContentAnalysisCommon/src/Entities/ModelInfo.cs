/*
 * Configuration of one model for a sub-question and a profile: model type, minimum and maximum
 * thresholds, expected accuracy, an active flag and a match-collection flag.
 */
using Brabefen.ContentAnalysis.Common.Enumerations;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ModelInfo
    {
        public int ModelID { get; set; }
        public int SubQuestionID { get; set; }
        public ModelTypes ModelTypeID { get; set; }
        /// <summary>
        /// Nothing here checks that MinThreshold does not exceed MaxThreshold.
        /// </summary>
        public double MinThreshold { get; set; }
        public double MaxThreshold { get; set; }
        public int ProfileID { get; set; }
        public double ExpectedAccuracy { get; set; }
        public bool Active { get; set; }
        public bool UseMatchCollection { get; set; }
    }
}
