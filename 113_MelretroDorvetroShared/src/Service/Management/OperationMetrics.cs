namespace Melretro.Dorvetro.Shared.Service.Management
{
    /// <summary>
    /// Contains basic metrics of current operation
    /// </summary>
    [System.Serializable]
    public class OperationMetrics
    {
        public long UncompressedBytes { get; set; }
        public long CompressedBytes { get; set; }
        public long TotalUncompressedBytes { get; set; }
        public decimal PercentComplete { get; set; }
        public decimal AverageThroughput { get; set; }
        public decimal TotalWebs { get; set; }
        public decimal ProcessedWebs { get; set; }

        private OperationMetrics()
        {
        }

        public OperationMetrics(OperationStatusCode statusCode, System.DateTime? startDate, System.DateTime? endDate, long uncompressedBytes, long compressedBytes, long totalWebs, long processedWebs)
        {
            UncompressedBytes = uncompressedBytes;
            CompressedBytes = compressedBytes;

            TotalWebs = System.Convert.ToDecimal(totalWebs);
            ProcessedWebs = System.Convert.ToDecimal(processedWebs);

            PercentComplete = totalWebs == 0 ? 0 : System.Convert.ToDecimal(processedWebs) / System.Convert.ToDecimal(totalWebs);

            // If the percent computes as 1 but the end date is empty, then just round it to one less than 100% until it is complete
            if ((!endDate.HasValue) && (PercentComplete == 1))
            {
                PercentComplete = 0.999m;
            }

            // Set percent complete to 1 if the operation has been successful
            if (statusCode == OperationStatusCode.Success ||
                statusCode == OperationStatusCode.SuccessWithWarning)
            {
                PercentComplete = 1;
            }

            AverageThroughput = 0;

            // If the start date exists, then calculate the average throughput
            if (startDate.HasValue)
            {
                // If the end date exists, use it, otherwise use UTC time
                decimal hours = System.Convert.ToDecimal((endDate ?? System.DateTime.UtcNow).Subtract(startDate.Value).TotalHours);
                if (hours != 0)
                {
                    decimal megabytes = System.Convert.ToDecimal(uncompressedBytes) / 1024 / 1024 / 1024;
                    AverageThroughput = megabytes / hours;
                }
            }
        }

        public OperationMetrics(System.DateTime? startDate, System.DateTime? endDate, long uncompressedBytes, long compressedBytes, long totalUncompressedBytes)
        {
            UncompressedBytes = uncompressedBytes;
            CompressedBytes = compressedBytes;
            TotalUncompressedBytes = totalUncompressedBytes;

            PercentComplete = totalUncompressedBytes == 0 ? 0 : System.Convert.ToDecimal(uncompressedBytes) / System.Convert.ToDecimal(totalUncompressedBytes);

            // If the percent computes as 1 but the end date is empty, then just round it to one less than 100% until it is complete
            if ((!endDate.HasValue) && (PercentComplete == 1))
            {
                PercentComplete = 0.999m;
            }

            AverageThroughput = 0;

            // If the start date exists, then calculate the average throughput
            if (startDate.HasValue)
            {
                // If the end date exists, use it, otherwise use UTC time
                decimal hours = System.Convert.ToDecimal((endDate ?? System.DateTime.UtcNow).Subtract(startDate.Value).TotalHours);
                if (hours != 0)
                {
                    decimal megabytes = System.Convert.ToDecimal(uncompressedBytes) / 1024 / 1024 / 1024;
                    AverageThroughput = megabytes / hours;
                }
            }
        }

        public OperationMetrics(System.DateTime? startDate, System.DateTime? endDate, decimal percentComplete)
        {
            PercentComplete = percentComplete;
        }
    }
}
