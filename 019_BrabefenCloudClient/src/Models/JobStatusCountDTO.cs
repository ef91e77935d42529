/*
 * Pairs a status string with an integer count, one row of a tally.
 */
namespace Brabefen.Cloud.Client.Models
{
    public class JobStatusCountDTO
    {
        public string Status { get; set; }

        public int Count { get; set; }
    }
}
