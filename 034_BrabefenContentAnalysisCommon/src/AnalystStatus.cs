/*
 * Three ranking outcomes; TieRank, Leading and Trailing are aliases that share the values of Tie
 * (0), First (1) and Behind (2).
 */
namespace Brabefen.ContentAnalysis.Common
{
    public enum AnalystStatus
    {
        Tie,
        First,
        Behind,
        TieRank = Tie,
        Leading = First,
        Trailing = Behind
    }
}
