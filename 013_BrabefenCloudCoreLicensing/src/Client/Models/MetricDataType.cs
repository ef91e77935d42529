using System;

namespace Brabefen.Cloud.Core.Licensing.Client.Models
{
    /// <summary>
    /// Provides the definition for the different data types a metric can hold.
    /// </summary>
    public enum MetricDataType
    {
        Double,   // The metric will hold only numerical values.
        Date      // The metric will hold date time values.
    }
}
