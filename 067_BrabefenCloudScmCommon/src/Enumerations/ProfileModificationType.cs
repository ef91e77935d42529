/*
 * Kinds of profile change valued 1 to 3; ProfileInfo stores this as nullable.
 */
namespace Brabefen.Cloud.Scm.Common.Enumerations
{
    public enum ProfileModificationType
    {
        Creation  = 1,

        Change = 2,

        Revert = 3
    }
}
