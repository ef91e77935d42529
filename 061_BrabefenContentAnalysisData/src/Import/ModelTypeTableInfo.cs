/*
 * Row layout for [CA-ModelTypes_Staging], whose fields follow the CSV column order by position.
 */
using Brabefen.ContentAnalysis.Common.Entities;
using System;

namespace Brabefen.ContentAnalysis.Data.Import
{
    [ClassAttribute("[CA-ModelTypes_Staging]")]
    public class ModelTypeTableInfo
    {
        public int ModelTypeID;
        public String Name;
        public DateTime? LastTrainingDate;
    }
}
