using System;
using System.Collections.Generic;
using System.ComponentModel;

using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Licensing;
using Brabefen.Metabase;

namespace Brabefen.UI.Metabase.DataTypes.Actions
{
    // Image Attribute: the image that goes with the action menu
    [ImageAttribute("Brabefen.UI.Metabase.DataTypes.Icons.Refresh.ico")]
    // Target Cardinality Attribute: whether the action can accept one or more objects from a target treeview
    [TargetCardinalityAttribute(Cardinality.ZeroOrMore)]
    // ShowStatusDialog: Indicates whether or not there is a status dialog
    [ShowStatusDialogAttribute(false)]
    // UsesStickySettings: whether the configuration dialog remembers your last settings
    [UsesStickySettingsAttribute(true)]
    // LaunchAsJob: Indicates if the action has the ability to run in the job manager
    [LaunchAsJobAttribute(false)]
    // Licensed products: since this is a generic action we want it to be used by everyone
    [LicensedProductsAttribute(ProductFlags.All)]
    // Run Async: runs the action on another thread
    [RunAsyncAttribute(true)]
    [MenuTextAttribute("Managed Metadata {3 - Metadata} > 1:Refresh Term Caches")]
    // Name: the name of the action
    [NameAttribute("Refresh Taxonomy Data")]
    // TargetType: The target object type for the action (the action won't show on a target treeview if the target objects from the target treeview are not the type specified here)
    [TargetTypeAttribute(typeof(Node))]
    public class RefreshTaxonomyAction : Brabefen.Actions.Action
    {
        /// <summary>
        /// Returns whether or not to show the action for the given parameters.
        /// </summary>
        /// <param name="sourceSelections">The source selections.</param>
        /// <param name="targetSelections">The target selections.</param>
        /// <returns></returns>
        public override bool AppliesTo(IXMLAbleList sourceSelections, IXMLAbleList targetSelections)
        {
            return CheckNodeMetabaseConnectionExist(sourceSelections, targetSelections);
        }

        /// <summary>
        /// The RunAction function is what does all the work. 
        /// </summary>
        /// <param name="source">The selected source objects (determined by the selected of the source treeview when the action launched).</param>
        /// <param name="target">The selected target objects (determined by the selected of the target treeview when the action launched).</param>
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            // Clear the term set cache in the SharePointTaxonomyValueEditControl
            // so that the values will be refreshed
            Widgets.SharePointTaxonomyValueEditControl.ClearCache();
            
            // Reset fetch status for all SharePoint term collections in the fields.
            foreach (object item in target)
            {
                Node curNode = item as Node;
                if (curNode == null)
                {
                    continue;
                }
                Record curRecord = curNode.Record;

                // Get all available properties and sort out the SharePoint taxonomy
                // value fields.
                PropertyDescriptorCollection propDescCol = curRecord.GetProperties();
                List<PropertyDescriptor> tvPropDescCol = new List<PropertyDescriptor>();
                foreach(PropertyDescriptor propDesc in propDescCol)
                {
                    if (propDesc.PropertyType == typeof(SharePointTaxonomyValue))
                    {
                        if(!tvPropDescCol.Contains(propDesc))
                        {
                            tvPropDescCol.Add(propDesc);
                        }
                    }
                }
                // Get the value for each field and clear the cache for the term sets.
                foreach(PropertyDescriptor propDesc in tvPropDescCol)
                {
                    SharePointTaxonomyValue tv = propDesc.GetValue(curRecord) as SharePointTaxonomyValue;
                    if (tv != null)
                    {
                        tv.ClearCache();
                    }
                }
            }
        }
    }
}
