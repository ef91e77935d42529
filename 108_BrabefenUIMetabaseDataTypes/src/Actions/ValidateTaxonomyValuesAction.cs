/*
 * Checks the SharePoint taxonomy values on each selected node against the terms their term sets
 * now hold, and can remove term IDs that no longer exist. Configure shows the options dialog and
 * keeps its options unless the user aborts. For each target node, RunAction first fills a term-set
 * cache through LoadTerms; that cache is shared by all nodes in the run. It then calls
 * ValidateTerms, which checks the values and writes them back. Each node's outcome is appended to
 * one LogItem and counted, and the final status comes from those counts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Brabefen.Actions;
using Brabefen.Explorer;
using Brabefen.Licensing;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Taxonomy;

namespace Brabefen.UI.Metabase.DataTypes.Actions
{
    [LicensedProductsAttribute(ProductFlags.All)]
    [RunAsyncAttribute(true)]
    [TargetTypeAttribute(typeof(Node))]
    [NameAttribute("Validate Taxonomy Values")]
    [MenuTextAttribute("Managed Metadata {3 - Metadata} > 2:Validate Taxonomy Values")]
    [ImageAttribute("Brabefen.UI.Metabase.DataTypes.Icons.DataValidation_32.ico")]
    [ShowStatusDialogAttribute(true)]
    [TargetCardinalityAttribute(Cardinality.ZeroOrMore)]
    [UsesStickySettingsAttribute(true)]
    [LaunchAsJobAttribute(true)]
    [SupportsThreeStateConfigurationAttribute(true)]
    public class ValidateTaxonomyValuesAction : Brabefen.Actions.Action<ValidateTaxonomyValuesOptions>
    {
        /// <summary>
        /// Returns whether or not to show the action for the given parameters.
        /// </summary>
        /// <param name="sourceSelections">The source selections.</param>
        /// <param name="targetSelections">The target selections.</param>
        /// <returns></returns>
        public override bool AppliesTo(IXMLAbleList sourceSelections, IXMLAbleList targetSelections)
        {
            // Whether the action is shown depends only on the base-class connection check; the
            // selections are not inspected here.
            return CheckNodeMetabaseConnectionExist(sourceSelections, targetSelections);
        }

        /// <summary>
        /// Seeds the dialog with the current context and options, shows it modally, and keeps the
        /// edited options only when the user did not abort.
        /// </summary>
        public override ConfigurationResult Configure(ref IXMLAbleList source, ref IXMLAbleList target)
        {
            using (ValidateTaxonomyValuesDialog dialog = new ValidateTaxonomyValuesDialog())
            {
                dialog.Context = new ActionContext(source, target);
                dialog.Options = this.ActionOptions;
                dialog.ShowDialog();
                // Returning here, before the options are copied back, leaves ActionOptions
                // unchanged after an abort.
                if (dialog.ConfigurationResult == ConfigurationResult.Abort)
                {
                    return ConfigurationResult.Abort;
                }
                this.ActionOptions = dialog.Options;

                // Any result other than Abort is passed back unchanged, and the options have
                // already been stored by then.
                return dialog.ConfigurationResult;
            }
        }

        /// <summary>
        /// The RunAction function is what does all the work. 
        /// </summary>
        /// <param name="source">The selected source objects (determined by the selected of the source treeview when the action launched).</param>
        /// <param name="target">The selected target objects (determined by the selected of the target treeview when the action launched).</param>
        protected override void RunAction(IXMLAbleList source, IXMLAbleList target)
        {
            // Keyed by term set ID and kept for the whole run, so a term set used by many nodes is
            // fetched only once. For example, 50 nodes that share one term set cause one fetch.
            Dictionary<Guid, SPTermCollection> termCache = new Dictionary<Guid, SPTermCollection>();

            //LogOperation logging: Start
            LogItem item = new LogItem("Validate Taxonomy Values", "Validation", String.Empty, target.ToString(), ActionOperationStatus.Started);
            // The same LogItem is reused for every node update and for the finish, so its Details
            // grow into the full run report.
            this.FireOperationStarted(item);

            // One node increments exactly one of these counters, or none if its result has no bits
            // the default branch tests.
            int successRecords = 0;
            int correctedRecords = 0;
            int warningRecords = 0;
            int failedRecords = 0;

            //This is the part that does the analysis
            for (int idx = 0; idx < target.Count; idx++)
            {
                // Abort is checked before each node, before each property and before validation,
                // and each check leaves the method at once.
                if (this.CheckForAbort())
                    return;

                Node curNode = target[idx] as Node;
                try
                {
                    item.Information = "Downloading Taxonomy from SharePoint";
                    this.FireOperationUpdated(item);

                    // Get all available properties and sort out the SharePoint taxonomy
                    // value fields.
                    PropertyDescriptorCollection propDescCol = curNode.GetProperties();
                    // This first pass only loads term sets, so every term set the node uses is in
                    // the cache before ValidateTerms indexes into it.
                    foreach (PropertyDescriptor propDesc in propDescCol)
                    {
                        if (CheckForAbort())
                            return;

                        if (propDesc.PropertyType == typeof(SharePointTaxonomyValue))
                        {
                            // Get the value for each field and update the term cache.
                            SharePointTaxonomyValue tv = propDesc.GetValue(curNode) as SharePointTaxonomyValue;
                            if (tv != null)
                            {
                                LoadTerms(tv, ref termCache);
                            }
                        }
                    }

                    if (CheckForAbort())
                        return;

                    item.Information = "Validating terms";
                    this.FireOperationUpdated(item);

                    string sMessage;
                    // sMessage collects one line per missing term across all of the node's
                    // taxonomy fields.
                    ValidationResult validationResult = ValidateTerms(curNode, termCache, this.ActionOptions, out sMessage);

                    switch (validationResult)
                    {
                        case ValidationResult.NoIssues:
                            // The inner assignment sets Information to the line, and the same line
                            // is then appended to Details.
                            item.Details += (item.Information = String.Format("SUCCESS: {0}: All terms verified." + Environment.NewLine,
                                                                               curNode.DisplayUrl));
                            successRecords++;
                            break;

                        // Example: with RemoveMissingTerms on, a missing term ORs in TermNotFound
                        // (2) and then TermRemoved (3), giving 3. That value has the
                        // CorrectionMade bit (1) set, so the node is reported as CORRECTED. With
                        // the option off, the result stays 2 and the node is reported as WARNING.
                        default:
                            // It's a bitmask. Do the bitwise comparison. If the term-not-found bit is set
                            // then see if the correction bit is set as well and report accordingly.
                            if ((validationResult & ValidationResult.TermNotFound) > 0)
                            {
                                if ((validationResult & ValidationResult.CorrectionMade) > 0)
                                {
                                    //Term was Term Not Found and Term Removed
                                    item.Details += (item.Information = String.Format("CORRECTED: {0}: {1}" + Environment.NewLine,
                                                                                       curNode.DisplayUrl,
                                                                                       Environment.NewLine + sMessage));
                                    correctedRecords++;
                                }
                                else
                                {
                                    //Term was Term Not Found
                                    item.Details += (item.Information = String.Format("WARNING: {0}: {1}" + Environment.NewLine,
                                                                                       curNode.DisplayUrl,
                                                                                       Environment.NewLine + sMessage));
                                    warningRecords++;
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one node is logged with its stack trace and counted, and the
                    // loop moves on to the next node.
                    item.Details += (item.Information = "ERROR: Exception Encountered: " + ex.Message + Environment.NewLine);
                    item.Details += "********** EXCEPTION DETAILS **********" + Environment.NewLine;
                    item.Details += ex.StackTrace + Environment.NewLine;
                    item.Details += "***************************************" + Environment.NewLine;
                    failedRecords++;
                }

                // Publishes the node's outcome, or the exception text, once per node.
                this.FireOperationUpdated(item);
            }

            //Log Operation: Finish and give the result
            item.Details += (item.Information =
                                String.Format("Finished with {0} validations, {1} corrections, {2} warnings and {3} errors." + Environment.NewLine,
                                              successRecords,
                                              correctedRecords,
                                              warningRecords,
                                              failedRecords));

            // Any error outranks warnings. A run that only made corrections ends as Completed.
            if (failedRecords > 0)
                item.Status = ActionOperationStatus.Failed;
            else if (warningRecords > 0)
                item.Status = ActionOperationStatus.Warning;
            else
                item.Status = ActionOperationStatus.Completed;

            this.FireOperationFinished(item);
        }

        // fill the term cache with the SharePoint terms as necessary
        private static void LoadTerms(SharePointTaxonomyValue tv,
                                      ref Dictionary<Guid, SPTermCollection> termCache)
        {
            // Validates its arguments before touching the term set.
            if (tv == null)
                throw new ArgumentNullException("tv");

            if (termCache == null)
                throw new ArgumentNullException("termCache");

            SPTermSet curTermSet = tv.TermSet;

            // if this term set is in the cache, we don't need to go get it
            if (termCache.ContainsKey(curTermSet.Id))
                return;

            // Fetches the term set's data from SharePoint and then takes all of its terms, which
            // ValidateTerms later looks up by term ID.
            curTermSet.FetchData(false);
            SPTermCollection terms = curTermSet.GetAllTerms();
            // The ContainsKey check above keeps Add from hitting a duplicate key when two fields
            // share a term set.
            termCache.Add(curTermSet.Id, terms);
        }

        /// <summary>
        /// The values are used as bit flags. TermRemoved is 3, so OR-ing it in sets both
        /// CorrectionMade and TermNotFound.
        /// </summary>
        private enum ValidationResult
        {
            NoIssues = 0,
            CorrectionMade = 1,
            TermNotFound = 2,
            TermRemoved = 3
        }

        //examine all the term values for the given node and
        //confirm that each one is in its corresponding term set
        private static ValidationResult ValidateTerms(Node curNode,
                                                      Dictionary<Guid, SPTermCollection> termCache,
                                                      ValidateTaxonomyValuesOptions options,
                                                      out string sResultMessage)
        {
            // Rejects null arguments before any properties are read.
            if (curNode == null)
                throw new ArgumentNullException("curNode");

            if (termCache == null)
                throw new ArgumentNullException("termCache");

            sResultMessage = String.Empty;

            // The properties are read again from the node, matching the pass that filled the
            // cache.
            PropertyDescriptorCollection recordProperties = curNode.GetProperties();

            ValidationResult result = ValidationResult.NoIssues;

            foreach (PropertyDescriptor propDesc in recordProperties)
            {
                if (propDesc.PropertyType == typeof(SharePointTaxonomyValue))
                {
                    SharePointTaxonomyValue tv = propDesc.GetValue(curNode) as SharePointTaxonomyValue;
                    if (tv != null)
                    {
                        Guid guidTermSet = tv.TermSet.Id;
                        // The dictionary indexer throws if this term set was not loaded. It relies
                        // on RunAction having called LoadTerms for this node's fields first.
                        SPTermCollection termSetTerms = termCache[guidTermSet];

                        Guid[] arrValues = tv.ValueIDs;
                        // A mutable copy, so IDs can be removed while the original array is still
                        // being iterated.
                        List<Guid> lValues = new List<Guid>(arrValues);

                        // Watch out! SP does not prevent duplicate data here!
                        for (int i = 0; i < arrValues.Length; i++)
                        {
                            Guid guid = arrValues[i];
                            // Looks the value's ID up in the cached terms of its own term set.
                            SPTerm term = termSetTerms[guid];
                            if (term == null)    //the term was not in the term set
                            {
                                result |= ValidationResult.TermNotFound;
                                if (options.RemoveMissingTerms)
                                {
                                    // List.Remove drops only the first match. An ID stored twice
                                    // is visited twice, though, so both copies are removed and two
                                    // message lines are written.
                                    lValues.Remove(guid);
                                    result |= ValidationResult.TermRemoved;
                                    sResultMessage += String.Format("The term {0} no longer exists in the term set and has been removed." + Environment.NewLine,
                                                                     guid);
                                }
                                else
                                {
                                    sResultMessage += String.Format("The term {0} no longer exists in the term set and should be removed." + Environment.NewLine,
                                                                     guid);
                                }
                            }
                        }

                        // Set the new validated value(s) onto the node
                        tv.ValueIDs = lValues.ToArray();
                        // Always written back, even when nothing was removed. With the option off,
                        // the array holds the same IDs as before.
                        propDesc.SetValue(curNode, tv);
                    }
                }
            }

            // Flags from all taxonomy fields are combined, so one missing term in any field marks
            // the whole node.
            return result;
        }
    }
}
