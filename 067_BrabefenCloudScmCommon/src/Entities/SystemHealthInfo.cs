namespace Brabefen.Cloud.Scm.Common.Entities
{
    /// <summary>
    /// Entity class for SystemHealth Information.
    /// </summary>
    public class SystemHealthInfo
    {
        /// <summary>
        /// Overall Health of System.
        /// </summary>
        public string Health { get; set; }
        /// <summary>
        /// Details of system health.
        /// </summary>
        public string Message { get; set; }
    }
}
