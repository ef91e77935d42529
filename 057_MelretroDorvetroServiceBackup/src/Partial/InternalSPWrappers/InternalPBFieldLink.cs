/*
 * Snapshot of a content type's field link for serialization in a backup, built from a live
 * SPFieldLink or from an upgrade-format object. Both constructors copy the same ten settings one
 * to one into private-set properties, so a link rebuilt from either source carries identical
 * values.
 */
using System;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    [Serializable]
    public sealed class InternalPBFieldLink : InternalPBSerializedObject
    {
        #region Properties

        internal String AggregationFunction
        {
            get;
            private set;
        }
        internal String Customization
        {
            get;
            private set;
        }
        internal Boolean Hidden
        {
            get;
            private set;
        }
        internal String PIAttribute
        {
            get;
            private set;
        }
        internal String PITarget
        {
            get;
            private set;
        }
        internal String PrimaryPIAttribute
        {
            get;
            private set;
        }
        internal String PrimaryPITarget
        {
            get;
            private set;
        }
        internal Boolean ReadOnly
        {
            get;
            private set;
        }
        internal Boolean Required
        {
            get;
            private set;
        }
        internal String XPath
        {
            get;
            private set;
        }
    	#endregion

        /// <summary>
        /// Passes id, name and display name to the InternalPBSerializedObject base, unlike the
        /// alert and content type wrappers, which pass only id and name. The id is what
        /// InternalPBContentType checks to drop duplicate links.
        /// </summary>
        public InternalPBFieldLink(UpgradeInternalPBFieldLink fieldLink) : base(fieldLink.Id, fieldLink.Name, fieldLink.DisplayName)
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

        /// <summary>
        /// Mirrors the upgrade constructor property for property. Unlike the alert, content type
        /// and workflow association wrappers, no debug entry is logged here.
        /// </summary>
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
        }
    }
}
