namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    #region Usings...
    using Microsoft.SharePoint;
    #endregion

    [System.Serializable]
    internal sealed class InternalPBFieldLink : InternalPBSerializedObject
    {
        #region Properties...
        /// <summary>
        /// Gets the aggregation function of the field used in views.
        /// </summary>
        internal string AggregationFunction { get; private set; }        
        
        /// <summary>
        /// Gets a string that continues to be used for fields flagged with the CUSTOMIZATIONCOMREQUIRED attribute.
        /// </summary>
        internal string Customization { get; private set; }        
        
        /// <summary>
        /// Gets a Boolean value that specifies whether a field is hidden.
        /// </summary>
        internal bool Hidden { get; private set; }        
        
        /// <summary>
        /// Gets a string value that specifies the document attribute to which the field is mapped.
        /// </summary>
        internal string PIAttribute { get; private set; }
        
        /// <summary>
        /// Gets a string value that specifies the source document property to which the current field is mapped.
        /// </summary>
        internal string PITarget { get; private set; }
        
        /// <summary>
        /// Gets a string value that specifies the primary document attribute to which the field is mapped.
        /// </summary>
        internal string PrimaryPIAttribute { get; private set; }
        
        /// <summary>
        /// Gets a string value that specifies the primary source document property to which the field is mapped.
        /// </summary>
        internal string PrimaryPITarget { get; private set; }
        
        /// <summary>
        /// Gets a Boolean value that specifies whether field is read-only.
        /// </summary>
        internal bool ReadOnly { get; private set; }        
        
        /// <summary>
        /// Gets a Boolean value that specifies whether this field is required to have a value.
        /// </summary>
        internal bool Required { get; private set; }        

        /// <summary>
        /// Gets a string value that specifies the XPath expression for the current field in the schema.xml file for
        /// its content type.
        /// </summary>
        internal string XPath { get; private set; }

        /// <summary>
        /// Gets a Boolean value that specifies whether to show this field to users in the display form for the content type.
        /// </summary>
        internal bool ShowInDisplayForm { get; private set; }
        #endregion

        #region c'tor(s)...
        /// <summary>
        /// Initializes an instance of our Published Profile (all info needed for a backup) fieldLink representation
        /// based on the specified SPFieldLink.
        /// </summary>
        /// <param name="spFieldLink"></param>
        /// <summary>Constructor for upgrading 1.2 and 1.5 format to 2.0</summary>
        internal InternalPBFieldLink(UpgradeObjects.Internal.UpgradeInternalPBFieldLink fieldLink) : base(fieldLink.Id, fieldLink.Name, fieldLink.DisplayName)
        {
            AggregationFunction = fieldLink.AggregationFunction;
            Customization = fieldLink.Customization;
            Hidden = fieldLink.Hidden;
            PIAttribute = fieldLink.PIAttribute;
            PITarget = fieldLink.PITarget;
            PrimaryPIAttribute = fieldLink.PrimaryPIAttribute;
            PrimaryPITarget = fieldLink.PrimaryPITarget;
            ReadOnly = fieldLink.ReadOnly;
            Required = fieldLink.Required;
            XPath = fieldLink.XPath;
        }

        internal InternalPBFieldLink(SPFieldLink spFieldLink) : base(spFieldLink.Id, spFieldLink.Name, spFieldLink.DisplayName)
        {
            AggregationFunction = spFieldLink.AggregationFunction;
            Customization = spFieldLink.Customization;
            Hidden = spFieldLink.Hidden;
            PIAttribute = spFieldLink.PIAttribute;
            PITarget = spFieldLink.PITarget;
            PrimaryPIAttribute = spFieldLink.PrimaryPIAttribute;
            PrimaryPITarget = spFieldLink.PrimaryPITarget;
            ReadOnly = spFieldLink.ReadOnly;
            Required = spFieldLink.Required;
            XPath = spFieldLink.XPath;
            ShowInDisplayForm = spFieldLink.ShowInDisplayForm;
        }
        #endregion
    }
}
