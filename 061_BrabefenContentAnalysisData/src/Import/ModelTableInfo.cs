/*
 * Row layout for [CA-Models_Staging]: each public field names a table column, and its position
 * must match the column order in the models CSV.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[CA-Models_Staging]")]
    public class ModelTableInfo
    {
        public int ModelID;
        public int SubQuestionID;
        public int ModelTypeID;
        public Double? MinThreshold;
        public Double? MaxThreshold;
        public int Weight;
        public Double? ExpectedAccuracy;
        public Double? FalsePositiveRate;
        public Double? FalseNegativeRate;
    }
}
