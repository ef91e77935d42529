/*
 * Both enums number their members from 1, so a default zero value matches no named member of
 * either.
 */
namespace Brabefen.Cloud.Client.JobService.Models
{
    public enum ScheduleType
    {
        OneTime = 1,
        Daily = 2,
        Weekly = 3,
        Monthly = 4,
        Minutes = 5,
        Hours = 6
    }
    public enum ScheduleState
    {
        Enabled = 1,
        Disabled = 2,
        Historical = 3
    }
}
