/*
 * Time windows for filtering recovery results, running from today to no limit.
 */
namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    public enum RecoveryDateRangeSelections
    {
        Today,
        Last7Days,
        Last14Days,
        Last30Days,
        AllResults
    }
}
