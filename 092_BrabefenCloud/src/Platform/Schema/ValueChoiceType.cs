/*
 * How a property's allowed values are chosen, as read through IPropertyDefinition.ChoiceType.
 */
namespace Brabefen.Cloud.Platform.Schema
{
    public enum ValueChoiceType
    {
        None,
        FixedChoice,
        Lookup,
        Taxonomy
    }
}
