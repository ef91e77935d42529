/*
 * Says which matching weekday in a month a schedule uses, from First to Last.
 */
namespace Melretro.Dorvetro.Shared.Service.Management.Schedule
{
    public enum MonthlyFrequency
    {
        First = 0,
        Second = 1,
        Third = 2,
        Forth = 3,
        Last = 4
    }
}
