/*
 * Carries name, description, last warning and error text with their counts, and a milestone with
 * an integer progress value.
 */
namespace Brabefen.Cloud.Client.Models
{
    public class JobUpdateDTO
    {
        public string name { get; set; }

        public string description { get; set; }

        public string lastWarning { get; set; }

        public string lastError { get; set; }

        public int warningCount { get; set; }

        public int errorCount { get; set; }

        public string milestone { get; set; }

        public int milestoneProgress { get; set; }
    }
}
