/*
 * Health text with a message and a separate service incidence message.
 */
#region NameSpaces


#endregion NameSpaces

namespace Brabefen.ContentAnalysis.Common.Entities
{
    public class SystemHealthInfo  
    {
        public string Health { get; set; }
        public string Message { get; set; }
        public string ServiceIncidenceMessage { get; set; }
    }
}
