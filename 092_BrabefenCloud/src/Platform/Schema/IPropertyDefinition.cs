namespace Brabefen.Cloud.Platform.Schema
{
    public interface IPropertyDefinition
    {
        /// <summary>
        /// Gets a unique identifier for the property.
        /// </summary>
        /// <value>The unique identifier for the property.</value>
        string Id { get; }

        /// <summary>
        /// Gets the discription of the property.
        /// </summary>
        /// <value>The description of the property.</value>
        string Description { get; }

        /// <summary>
        /// Gets the display name for the property.
        /// </summary>
        /// <value>The display name of the property.</value>
        string DisplayName { get; }

        /// <summary>
        /// Gets a value indicating if the property in hidden.
        /// </summary>
        /// <value><c>true</c> if the property is hidden, otherwise <c>false</c>.</value>
        bool IsHidden { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IPropertyDefinition"/> is open choice.
        /// </summary>
        /// <value>
        /// <c>true</c> if open choice, <c>false</c> if not, null if not specified. 
        /// </value>
        bool? IsOpenChoice { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IPropertyDefinition"/> is orderable.
        /// </summary>
        /// <value>
        /// <c>true</c> if orderable, <c>false</c> if not, null if not specified. 
        /// </value>
        bool? IsOrderable { get; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="IPropertyDefinition"/> is queryable.
        /// </summary>
        /// <value>
        /// <c>true</c> if querable, <c>false</c> if not, null if not specified. 
        /// </value>
        bool? IsQueryable { get; }

        /// <summary>
        /// Gets a value indicating whether this property is required.
        /// </summary>
        /// <value>
        /// <c>true</c> if required, <c>false</c> if not, null if not specified. 
        /// </value>
        bool? IsRequired { get; }

        /// <summary>
        /// Gets the minor NCName of the property in the corresponding connector schema.
        /// The corresponding schema must change this name to the name that is expected
        /// by the target platform.
        /// </summary>
        /// <value>The NCName of the property within the connector namespace</value>
        string LocalName { get; }

        /// <summary>
        /// Gets the type name of the property in the corresponding connector schema.
        /// The corresponding schema must change this name to the name that is expected
        /// by the target platform.
        /// </summary>
        /// <value>The type name of the property.</value>
        string LocalTypeName { get; }

        /// <summary>
        /// Gets the type of the property.
        /// </summary>
        /// <value>
        /// The type of the property.
        /// </value>
        PropertyType PropertyType { get; }

        /// <summary>
        /// Gets the query name of the property.
        /// </summary>
        /// <value>
        /// The query name of the property or <c>null</c> if not specified.
        /// </value>
        string QueryName { get; }

        /// <summary>
        /// Gets the updatability of the property.
        /// </summary>
        /// <value>
        /// The updatability of the property.
        /// </value>
        Updatability Updatability { get; }

        /// <summary>
        /// Gets the value cardinality of the property.
        /// </summary>
        /// <value>
        /// The value cardinality of the property.
        /// </value>
        Cardinality Cardinality { get; }

        /// <summary>
        /// Gets the value choice type of the property.
        /// </summary>
        ValueChoiceType ChoiceType { get; }
    }

    public interface IPropertyDefinition<T> :
        IPropertyDefinition
    {
        /// <summary>
        /// Gets the default value.
        /// </summary>
        /// <value>The default value.</value>
        T DefaultValue { get; }
    }
}
