/*
 * A model type with its name and an optional last training date, which is null when none is
 * recorded.
 */
using System;

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class ModelTypeInfo
    {
        public int ModelTypeID { get; set; }
        public string Name { get; set; }
        public DateTime? LastTrainingDate { get; set; }
    }

}
