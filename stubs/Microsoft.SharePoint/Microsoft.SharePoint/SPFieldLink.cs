// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    public class SPFieldLink
    {
        /// <summary>A reference to the field, with the field's name and display settings.</summary>
        public SPFieldLink(SPField field)
        {
            Field = field;
            Id = field.Id;
            Name = field.InternalName;
            DisplayName = field.Title;
            AggregationFunction = field.AggregationFunction;
            Hidden = field.Hidden;
            PIAttribute = field.PIAttribute;
            PITarget = field.PITarget;
            PrimaryPIAttribute = field.PrimaryPIAttribute;
            PrimaryPITarget = field.PrimaryPITarget;
            ReadOnly = field.ReadOnlyField;
            Required = field.Required;
            ShowInDisplayForm = field.ShowInDisplayForm;
            XPath = field.XPath;
        }

        /// <summary>The field this link was made from.</summary>
        internal SPField Field { get; private set; }

        internal SPFieldLink Clone() { return (SPFieldLink)MemberwiseClone(); }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string AggregationFunction { get; set; }
        public string Customization { get; set; }
        public bool Hidden { get; set; }
        public string PIAttribute { get; set; }
        public string PITarget { get; set; }
        public string PrimaryPIAttribute { get; set; }
        public string PrimaryPITarget { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public bool ShowInDisplayForm { get; set; }
        public string XPath { get; set; }
    }
}
