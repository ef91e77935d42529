/*
 * Model kinds, with None as 0, so an unset value means no model.
 */
namespace Brabefen.ContentAnalysis.Common.Enumerations
{
    public enum ModelTypes
    {
        None = 0,
        FA = 1,
        HMM = 2,
        NN = 3,
        Regex = 4,
        NameDictionary = 5
    }
}
