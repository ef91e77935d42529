/*
 * Drives a Windows Forms diagnostic window for the BDC metadata of the local farm. The window
 * lists the site collections of every web application and fills a second list with the external
 * content types in the selected site's metadata catalog. On Test it starts a worker thread that
 * enumerates every instance of the chosen type and can also look up one item by a serialized
 * identity. The worker reports through OutputWriter, and a one-second timer on the UI thread
 * copies that content into the read-only text box. SPSecurity.RunWithElevatedPrivileges takes a
 * parameterless delegate, so the BDC inputs and results pass through static fields that are set
 * just before each elevated call and read just after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Runtime;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace BCSSetupTester
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Subscribes to output changes and starts the polling timer. Only when the environment
        /// check passes does it fill the site list; UpdateEnabling then sets the controls from
        /// whatever selection resulted.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            OutputWriter.Instance.ContentChanged += Instance_ContentChanged;
            timerOutput.Start();
            
            // Filling the list sets SelectedIndex, which raises
            // comboBoxSiteCollection_SelectedIndexChanged and loads the external content types
            // before UpdateEnabling runs.
            if (EnvironmentCheck.SharePoint2010Available())
            {
                LoadSiteCollectionList();
            }

            UpdateEnabling();
        }

        private void Instance_ContentChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Replaces the whole text box content with the writer's current content on each call, so
        /// the pane shows a snapshot rather than appended lines. Empty or null content clears the
        /// pane.
        /// </summary>
        private void UpdateOutputWindow()
        {
            string newContent = OutputWriter.Instance.Content;

            if(string.IsNullOrEmpty(newContent))
            {
                textBoxOutput.Text=string.Empty;
                return;
            }
            else
            {
                textBoxOutput.Text = OutputWriter.Instance.Content;                
            }
        }

        private void LoadSiteCollectionList()
        {
            OutputWriter.ClearOutput();
            comboBoxSiteCollection.Items.Clear();
            foreach (var webApplication in SPWebService.ContentService.WebApplications)
            {
                foreach (SPSite site in webApplication.Sites)
                {
                    // A failure reading one site is written to the output, and the loop continues
                    // with the next site.
                    try
                    {
                        var url = site.Url;
                        var iIndex= comboBoxSiteCollection.Items.Add(url);
                        if (comboBoxSiteCollection.Text == string.Empty || url.Length < comboBoxSiteCollection.Text.Length)
                        {
                            comboBoxSiteCollection.SelectedIndex = iIndex;
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteExceptionToOutput(ex);                        
                    }
                    finally
                    {
                        site.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message, full type name and stack trace of the exception, then repeats the
        /// same block for each inner exception down the chain, so the innermost cause appears last.
        /// It is static so the worker thread can call it as well as the UI handlers.
        /// </summary>
        private static void WriteExceptionToOutput(Exception ex)
        {
            var sMessage = string.Format("ERROR: Exception Encountered. " +
                                            Environment.NewLine + "Message: {0}" +
                                            Environment.NewLine + "Type: {1}" +
                                            Environment.NewLine + "Stacktrace: " +
                                            Environment.NewLine + "{2}",
                                            ex.Message, ex.GetType().FullName, ex.StackTrace);
            OutputWriter.WriteOutput(sMessage);

            ex = ex.InnerException;
            while (ex != null)
            {
                sMessage = string.Format("Inner Exception. " +
                                            Environment.NewLine + "Message: {0}" +
                                            Environment.NewLine + "Type: {1}" +
                                            Environment.NewLine + "Stacktrace: " +
                                            Environment.NewLine + "{2}",
                                            ex.Message, ex.GetType().FullName, ex.StackTrace);
                OutputWriter.WriteOutput(sMessage);

                ex = ex.InnerException;
            }
        }

        /// <summary>
        /// Copies only what the pane currently shows. The timer refreshes the pane once per second,
        /// so output written since the last tick is not included.
        /// </summary>
        private void buttonCopy_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(textBoxOutput.Text);
            MessageBox.Show("Output has been copied to the Clipboard.", "Output Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateEnabling();
        }

        /// <summary>
        /// A new site means a new metadata catalog, so the content type list is rebuilt and the
        /// buttons are re-evaluated.
        /// </summary>
        private void comboBoxSiteCollection_SelectedIndexChanged(object sender, EventArgs e)
        {
            LoadExternalContentTypes();
            UpdateEnabling();
        }

        /// <summary>
        /// Opens a new SPSite from the selected URL text. An empty selection makes GetSiteObject
        /// throw ArgumentException rather than return null.
        /// </summary>
        private SPSite GetSelectedSite()
        {
            string sSiteUrl = comboBoxSiteCollection.Text;
            return GetSiteObject(sSiteUrl);
        }

        /// <summary>
        /// Rejects a null or empty URL up front, so the SPSite constructor is only reached with
        /// some text.
        /// </summary>
        private static SPSite GetSiteObject(string sSiteUrl)
        {
            if (string.IsNullOrEmpty(sSiteUrl))
            {
                throw new ArgumentException("Argument cannot be empty", "sSiteUrl");
            }

            return new SPSite(sSiteUrl);
        }

        /// <summary>
        /// The list is cleared first, so a failed load never leaves the previous site's types
        /// behind. GetExternalContentTypes is an iterator, so catalog errors surface inside the
        /// foreach and are caught here. Any types added before the failure stay in the list.
        /// </summary>
        private void LoadExternalContentTypes()
        {
            try
            {
                comboBoxExternalContentType.Items.Clear();

                using (var site = GetSelectedSite())
                {
                    var externalContentTypes = GetExternalContentTypes(site);
                    foreach (var externalContentType in externalContentTypes)
                    {
                        comboBoxExternalContentType.Items.Add(externalContentType);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteExceptionToOutput(ex);
            }
        }

        /// <summary>
        /// Lazily yields one ExternalContentType per entity, built from the entity's namespace and
        /// name. GetEntities takes a wildcarded name, and its result is a dictionary of
        /// per-namespace entity dictionaries, hence the two nested loops. Nothing runs until the
        /// caller starts enumerating.
        /// </summary>
        private static IEnumerable<ExternalContentType> GetExternalContentTypes(SPSite site)
        {
            IMetadataCatalog metaDataCatalog = null;
            INamespacedEntityDictionaryDictionary namespacedEntityDictionaryDictionary = null;
            
            metaDataCatalog = GetMetadataCatalog(site);
            namespacedEntityDictionaryDictionary = metaDataCatalog.GetEntities("*");
            foreach (var namedEntityDictionary in namespacedEntityDictionaryDictionary.Values)
            {
                foreach (var entity in namedEntityDictionary.Values)
                {
                    var ns = entity.Namespace;
                    var name = entity.Name;

                    var externalContentType = new ExternalContentType(ns, name);
                    yield return externalContentType;
                }
            }
        }

        private static SPServiceContext GetServiceContext(SPSite site)
        {
            return SPServiceContext.GetContext(site);
        }

        /// <summary>
        /// Fetches the BdcService from the local farm's services and asks it for the
        /// database-backed metadata catalog within the site's service context. Both the content
        /// type list and GetBcsExternalDataEntity resolve entities through this catalog.
        /// </summary>
        private static IMetadataCatalog GetMetadataCatalog(SPSite site)
        {
            var serviceContext = GetServiceContext(site);
            var service = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
            return service.GetDatabaseBackedMetadataCatalog(serviceContext);
        }

        /// <summary>
        /// When the environment check fails, the whole form is disabled. Otherwise the content type
        /// list needs a site selection and Test needs a content type selection, with -1 meaning
        /// nothing is selected.
        /// </summary>
        private void UpdateEnabling()
        {
            if(!EnvironmentCheck.SharePoint2010Available())
            {
                Enabled = false;
                return;
            }

            comboBoxExternalContentType.Enabled = comboBoxSiteCollection.SelectedIndex >= 0;
            buttonTest.Enabled = comboBoxExternalContentType.SelectedIndex >= 0;            
        }

        /// <summary>
        /// Clears the output, then packs site, content type and optional identity into an object
        /// array for the ParameterizedThreadStart. A new worker starts only when there is no
        /// previous thread or it is no longer alive; otherwise the click just clears the
        /// output. Exceptions raised while preparing the run, such as an empty site selection, go
        /// to the output.
        /// </summary>
        private void buttonTest_Click(object sender, EventArgs e)
        {
            SPSite site = null;
            try
            {
                OutputWriter.ClearOutput();

                site = GetSelectedSite();
                if(site == null)
                {
                    OutputWriter.WriteOutput("ERROR: No Site Collection selected");                    
                }

                var externalContentType = comboBoxExternalContentType.SelectedItem as ExternalContentType;
                if (externalContentType == null)
                {
                    OutputWriter.WriteOutput("ERROR: No External Content Type selected.");
                    return;
                }

                // Empty text becomes null, so the worker skips both the direct lookup and the
                // per-item match.
                var sValueID = string.IsNullOrEmpty(textBoxValueID.Text) ? null : textBoxValueID.Text;
                var args = new object[] {site, externalContentType, sValueID};
                var paramThreadStart = new ParameterizedThreadStart(TestExternalContentType_Harness);
                if (_thread == null || !_thread.IsAlive)
                {
                    _thread = new Thread(paramThreadStart);
                    _thread.Start(args);
                    site = null;
                }
            }
            catch(Exception ex)
            {
                WriteExceptionToOutput(ex);
                
            }
            finally
            {
                if (site != null)
                {
                    site.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread and unpacks the array in the order buttonTest_Click built it:
        /// site, content type, identity. Every failure, including its own checks, is turned into
        /// output, because an unhandled exception on a worker thread would end the process.
        /// </summary>
        private static void TestExternalContentType_Harness(object args)
        {
            try
            {
                var arg_array = args as object[];
                if(arg_array == null)
                {
                    throw new Exception("arg_array is null");
                }

                var site = arg_array[0] as SPSite;
                var ect = arg_array[1] as ExternalContentType;
                // The third element may be null; the as-cast then yields null, which
                // TestExternalContentType treats as no identity given.
                var sValueID = arg_array[2] as string;

                if (site == null)
                {
                    throw new Exception("site is null");
                }
                using (site)
                {
                    if (ect == null)
                    {
                        throw new Exception("ect is null");
                    }

                    TestExternalContentType(site, ect, sValueID);
                }
            }
            catch(Exception ex)
            {
                WriteExceptionToOutput(ex);
            }
        }

        /// <summary>
        /// When not null, LoadBcsEntityFindFilteredEnumerator takes the Finder method instance with
        /// exactly this name and skips the filter-based choice. While it is null, the choice is
        /// made by inspecting filters.
        /// </summary>
        private static string m_sBcsFinderMethodName = null;

        /// <summary>
        /// Works in three stages on the worker thread. First it resolves the entity and its first
        /// LOB system instance. If an identity was typed, it then looks up that one item directly.
        /// Finally it enumerates all instances, printing identity details for every 1000th item and
        /// a full dump of any item whose BdcIdentity column equals the typed ID.
        /// </summary>
        private static void TestExternalContentType(SPSite site, ExternalContentType externalContentType, string sValueID)
        {            
            OutputWriter.WriteOutput("Testing: {0} on {1}", externalContentType, site.Url);
            IEntity entity = null;
            ILobSystemInstance lobSystemInstance = null;
            // GetBcsExternalDataEntity swallows its own errors and reports them as null outputs,
            // so these two checks are where such a failure becomes an exception for the harness.
            GetBcsExternalDataEntity(externalContentType.Namespace, externalContentType.Name, site, out entity, out lobSystemInstance);            
            if (entity == null)
            {
                throw new Exception("Failed to load entity");
            }

            if (lobSystemInstance == null)
            {
                throw new Exception("Failed to load lobSystemInstance");
            }

            // SPServiceContextScope makes this site's context current for the BDC calls inside the
            // block. Disposing it at the end of the block restores the previous context.
            using (var serviceContextScope = new SPServiceContextScope(GetServiceContext(site)))
            {
                if (!string.IsNullOrEmpty(sValueID))
                {
                    OutputWriter.WriteSeperater();
                    OutputWriter.WriteOutput("Searching for BdcIdentity");


                    //Load BCSExternalValue from bdcIdentity
                    m_bcsEntity = entity;
                    m_bcsLobSystemInstance = lobSystemInstance;
                    m_sSerializedIdentity = sValueID;
                    m_bcsSpecificEntityInstance = null;
                    // The elevated delegate takes no arguments, so entity, instance and identity
                    // string go in through the static fields set just above. The result comes back
                    // in m_bcsSpecificEntityInstance, which is reset to null first so a result
                    // from an earlier run cannot pass the check below.
                    SPSecurity.RunWithElevatedPrivileges(LoadBcsEntitySpecificInstanceFromSerializedIdentity);
                    if (m_bcsSpecificEntityInstance == null)
                    {
                        throw new Exception("Instance NOT FOUND.");
                    }

                    OutputWriter.WriteOutput("Instance FOUND!");
                    // Only the first row of the formatted table is printed. Strings, ints,
                    // decimals and Guids print by value, null prints as [NULL], and any other type
                    // prints by type name; for example, a DateTime cell prints as System.DateTime
                    // here, unlike the later dumps that include DateTime.
                    var dataRow = m_bcsSpecificEntityInstance.EntityAsFormattedDataTable.Rows[0];
                    OutputWriter.WriteOutput("Printing ItemArray:");

                    for (var i = 0; i < dataRow.ItemArray.Length; i++)
                    {
                        var value = dataRow.ItemArray[i];
                        var sColumnName = dataRow.Table.Columns[i].Caption;

                        if (value is string || value is int || value is decimal || value is Guid)
                        {
                            OutputWriter.WriteOutput("{0}: {1}", sColumnName, value);
                        }
                        else if (value == null)
                        {
                            OutputWriter.WriteOutput("{0}: {1}", sColumnName, "[NULL]");
                        }
                        else
                        {
                            OutputWriter.WriteOutput("{0}: {1}", sColumnName, value.GetType());
                        }
                    }
                    OutputWriter.WriteSeperater();
                }




                // iCount is tested before it is incremented, so identity details print for the
                // items at positions 0, 1000, 2000 and so on, and only when their BdcIdentity
                // value is a string.
                var iCount = 0;
                foreach (var curInstance in GetAllBcsEntityInstances(entity, lobSystemInstance))
                {
                    try
                    {
                        // The as-cast leaves sRaw null when the BdcIdentity value is not a string,
                        // which skips both the sample print and the match below. A missing column
                        // throws from the indexer, is reported by the catch below, and the scan
                        // moves on to the next item.
                        var specificDataRow = curInstance.EntityAsFormattedDataTable.Rows[0];
                        var oRaw = specificDataRow["BdcIdentity"];
                        var sRaw = oRaw as string;
                        if (iCount % 1000 == 0 && sRaw != null)
                        {
                            OutputWriter.WriteOutput("Available Item Value ID: {0}", sRaw);

                            var oIdentity = curInstance.GetIdentity();

                            var aIdentityValues = oIdentity.GetIdentifierValues();
                            for (var i = 0; i < aIdentityValues.Length; i++)
                            {
                                OutputWriter.WriteOutput("Original [{0}]: {1}", i, aIdentityValues[i]);
                            }

                            OutputWriter.WriteOutput("Temporary ID: {0}", oIdentity.TemporaryId);

                            // Serializing the identity and deserializing it again prints the
                            // identifier values on both sides as Original and Deserialized, so a
                            // maintainer can see whether they survive the round trip.
                            var sValue = oIdentity.Serialize();
                            OutputWriter.WriteOutput("Identity.Serialize: {0}", sValue);

                            var deserializedIdentity = Identity.Deserialize(sValue);
                            aIdentityValues = deserializedIdentity.GetIdentifierValues();
                            for (var i = 0; i < aIdentityValues.Length; i++)
                            {
                                OutputWriter.WriteOutput("Deserialized [{0}]: {1}", i, aIdentityValues[i]);
                            }
                        }

                        // The typed ID must equal the BdcIdentity string exactly, using ordinal,
                        // case-sensitive comparison. On a match the item is dumped three ways:
                        // every row of its formatted table with a >> prefix, then its first row,
                        // then the item fetched again by identity.
                        if (sValueID != null && sRaw != null && sRaw == sValueID)
                        {
                            OutputWriter.WriteSeperater();
                            OutputWriter.WriteOutput("Processing Item");
                            OutputWriter.WriteOutput("curInstance.EntityAsFormattedDataTable.Rows.Count: {0}",
                                                        curInstance.EntityAsFormattedDataTable.Rows.Count);

                            var iCurrentRow = 0;
                            foreach (DataRow sourceDataRow in curInstance.EntityAsFormattedDataTable.Rows)
                            {
                                OutputWriter.WriteOutput("Row: {0}", iCurrentRow);
                                const string sSubsequentColumnSpec = ">> {0}: {1}";
                                for (var i = 0; i < sourceDataRow.ItemArray.Length; i++)
                                {
                                    var value = sourceDataRow.ItemArray[i];
                                    var sColumnName = sourceDataRow.Table.Columns[i].Caption;
                                    if (value is string || value is int || value is decimal || value is Guid ||
                                        value is DateTime)
                                    {
                                        OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value);
                                    }
                                    else if (value == null)
                                    {
                                        OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, "[NULL]");
                                    }
                                    else
                                    {
                                        OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value.GetType());
                                    }
                                }
                                ++iCurrentRow;
                            }

                            for (var i = 0; i < specificDataRow.ItemArray.Length; i++)
                            {
                                var value = specificDataRow.ItemArray[i];
                                var sColumnName = specificDataRow.Table.Columns[i].Caption;
                                const string sSubsequentColumnSpec = "{0}: {1}";
                                if (value is string || value is int || value is decimal || value is Guid ||
                                    value is DateTime)
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value);
                                }
                                else if (value == null)
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, "[NULL]");
                                }
                                else
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value.GetType());
                                }
                            }

                            OutputWriter.WriteSeperater();

                            // Fetches the matched item again through FindSpecific, using its own
                            // identity under elevation. This uses the same static-field handoff as
                            // the serialized lookup, so the result field is cleared before the
                            // call.
                            m_bcsEntity = entity;
                            m_bcsInstanceIdentity = curInstance.GetIdentity();
                            m_bcsLobSystemInstance = lobSystemInstance;
                            m_bcsSpecificEntityInstance = null;
                            SPSecurity.RunWithElevatedPrivileges(LoadBcsEntitySpecificInstance);
                            if (m_bcsSpecificEntityInstance == null)
                            {
                                throw new Exception("Failed to load bcsSpecificEntityInstance");
                            }

                            var specificDataRow2 = m_bcsSpecificEntityInstance.EntityAsFormattedDataTable.Rows[0];
                            OutputWriter.WriteOutput("Loaded Item");
                            OutputWriter.WriteOutput("specificDataRow.Table.Columns.Count: {0}",
                                                        specificDataRow2.Table.Columns.Count);
                            OutputWriter.WriteOutput("specificDataRow.ItemArray.Length: {0}",
                                                        specificDataRow2.ItemArray.Length);

                            OutputWriter.WriteOutput("Printing Return Values:");
                            // {0,-20} left-aligns the column name in a 20-character field so the
                            // captions line up; for example, Id is followed by 18 spaces.
                            const string sColumnSpec = "{0,-20}{1}";
                            OutputWriter.WriteOutput(sColumnSpec, "ColumnName", "Caption");
                            foreach (DataColumn column in specificDataRow2.Table.Columns)
                            {
                                OutputWriter.WriteOutput(sColumnSpec, column.ColumnName, column.Caption);
                            }

                            OutputWriter.WriteOutput("Printing ItemArray:");
                            for (var i = 0; i < specificDataRow2.ItemArray.Length; i++)
                            {
                                var value = specificDataRow2.ItemArray[i];
                                var sColumnName = specificDataRow2.Table.Columns[i].Caption;
                                const string sSubsequentColumnSpec = "{0}: {1}";
                                if (value is string || value is int || value is decimal || value is Guid)
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value);
                                }
                                else if (value == null)
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, "[NULL]");
                                }
                                else
                                {
                                    OutputWriter.WriteOutput(sSubsequentColumnSpec, sColumnName, value.GetType());
                                }
                            }

                            OutputWriter.WriteSeperater();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one item is written out and counting continues, so one bad
                        // record does not end the scan.
                        WriteExceptionToOutput(ex);                        
                    }

                    // Every 1000 items a progress line is written and the worker sleeps 500 ms.
                    // For example, 2500 items produce Searched: 1000 and Searched: 2000 and pause
                    // twice.
                    ++iCount;
                    if (iCount % 1000 == 0)
                    {
                        OutputWriter.WriteOutput("Searched: {0}", iCount);
                        Thread.Sleep(500);
                    }
                }
                // The total counts every item the enumeration yielded, including items whose
                // processing failed in the catch above.
                OutputWriter.WriteOutput("Total Instances Found: {0}", iCount);                
            }

            OutputWriter.WriteOutput("DONE!");
            MessageBox.Show("Done!");
        }

        /// <summary>
        /// Resolves the entity by namespace and name from the catalog, then takes the first LOB
        /// system instance of its LOB system. Any exception, including from an empty instance
        /// collection or an unknown entity, is written to the output and swallowed. C# requires out
        /// parameters to be assigned on every path, hence the null assignments in both the early
        /// return and the catch.
        /// </summary>
        private static void GetBcsExternalDataEntity(string sEntityNamespace, string sEntityName, SPSite site, out IEntity entity, out ILobSystemInstance lobSystemInstance)
        {
            OutputWriter.WriteOutput("Enter method: GetBcsExternalDataEntity");

            try
            {
                var metaDataCatalog = GetMetadataCatalog(site);
                if (metaDataCatalog == null)
                {
                    entity = null;
                    lobSystemInstance = null;
                    return;
                }

                entity = metaDataCatalog.GetEntity(sEntityNamespace, sEntityName);
                var lobSystem = entity.GetLobSystem();
                var lobSystemIntancePairsList = lobSystem.GetLobSystemInstances();
                var kvp = lobSystemIntancePairsList[0];
                lobSystemInstance = kvp.Value;
            }
            catch (Exception ex)
            {
                WriteExceptionToOutput(ex);
                entity = null;
                lobSystemInstance = null;
            }
        }

        /// <summary>
        /// Iterator: nothing runs, not even the Enter method line, until the caller's foreach
        /// begins. It then loads every instance under elevation through the static fields and
        /// yields them one at a time. When no usable Finder method exists, it yields nothing and
        /// the caller's total is 0.
        /// </summary>
        private static IEnumerable<IEntityInstance> GetAllBcsEntityInstances(IEntity entity, ILobSystemInstance lobSystemInstance)
        {
            OutputWriter.WriteOutput("Enter method: GetAllBcsEntityInstances");

            m_bcsEntity = entity;
            m_bcsLobSystemInstance = lobSystemInstance;
            m_bcsEntityInstanceEnumerator = null;
            SPSecurity.RunWithElevatedPrivileges(LoadBcsEntityFindFilteredEnumerator);
            if(m_bcsEntityInstanceEnumerator == null)
            {
                yield break;
            }

            var enumerator = m_bcsEntityInstanceEnumerator;
            while(enumerator.MoveNext())
            {
                var instance = enumerator.Current;
                IEntityInstance entityInstance = instance;
                yield return entityInstance;
            }
        }

        /// <summary>
        /// Supplies an IFilterCollection backed by List&lt;IFilter&gt;, so the chosen filters can
        /// be handed to FindFiltered.
        /// </summary>
        private class FilterCollectionHelper : List<IFilter>, IFilterCollection
        {}

        /// <summary>
        /// Result slot for LoadBcsEntityFindFilteredEnumerator, read by GetAllBcsEntityInstances
        /// right after the elevated call.
        /// </summary>
        private static IEnumerator<IEntityInstance> m_bcsEntityInstanceEnumerator = null;
        /// <summary>
        /// Chooses a Finder method instance. A method is usable only if its filters are Equals
        /// wildcard filters or limit filters; any other filter, including a wildcard with another
        /// operator, rules it out. The first usable method with a wildcard wins at once. Otherwise
        /// the first usable method is kept, but a later one with a limit replaces one without.
        /// Example: A has no filters, B has a limit, and C has a wildcard plus a comparison filter;
        /// A is taken, B replaces it, C is ruled out, and B is the result.
        /// </summary>
        private static void LoadBcsEntityFindFilteredEnumerator()
        {
            OutputWriter.WriteOutput("Enter method: LoadBcsEntityFindFilteredEnumerator");

            var methodInstances = m_bcsEntity.GetMethodInstances(MethodInstanceType.Finder);
            IMethodInstance methodFinder = null;
            var bWildcardFilterFound = false;
            var bLimitFilterFound = false;
            foreach (var methodInstance in methodInstances.Values)
            {
                // With a name set, the first method instance of that name is taken whatever its
                // filters are.
                if (m_sBcsFinderMethodName != null)
                {
                    if (!m_sBcsFinderMethodName.Equals(methodInstance.Name))
                    {
                        continue;
                    }                    

                    methodFinder = methodInstance;
                    break;
                }
                
                var bWildcardFilterExists = false;
                var bUnsupportedFilterTypeExists = false;
                var bLimitFilterExists = false;
                foreach (var filter in methodInstance.GetFilters())
                {
                    if(filter is WildcardFilter && (filter as WildcardFilter).Operator == ComparisonFilter.Comparator.Equals)
                    {
                        bWildcardFilterExists = true;
                    }
                    else if(filter is LimitFilter)
                    {
                        bLimitFilterExists = true;
                    }
                    else
                    {
                        bUnsupportedFilterTypeExists = true;
                        break;
                    }
                }

                if (bWildcardFilterExists && !bUnsupportedFilterTypeExists)
                {
                    methodFinder = methodInstance;
                    bWildcardFilterFound = true;
                    bLimitFilterFound = bLimitFilterExists;
                    break;
                }

                if(!bUnsupportedFilterTypeExists)
                {
                    if(methodFinder == null
                       || (bLimitFilterExists && !bLimitFilterFound))
                    {
                        methodFinder = methodInstance;
                        bLimitFilterFound = bLimitFilterExists;
                    }
                }
            }

            if (methodFinder == null)
            {
                m_bcsEntityInstanceEnumerator = null;
                return;
            }

            // Builds the collection from the chosen method's own filter objects. Equals wildcards
            // get the value %, and limit filters keep their default value, which is remembered in
            // uLimitValue. Filters of any other type are left out.
            var filterCollection = new FilterCollectionHelper();
            uint? uLimitValue = null;
            foreach (var filter in methodFinder.GetFilters())
            {
                if (filter is WildcardFilter && (filter as WildcardFilter).Operator == ComparisonFilter.Comparator.Equals)
                {
                    bWildcardFilterFound = true;
                    var wildCardFilter = filter as WildcardFilter;
                    wildCardFilter.Value = "%";
                    filterCollection.Add(wildCardFilter);
                }
                else if(filter is LimitFilter)
                {
                    bLimitFilterFound = true;
                    uLimitValue = (filter as LimitFilter).Value;
                    filterCollection.Add(filter);                    
                }
            }

            var resultsetList = new List<IEntityInstance>();
            // FindFiltered returns an enumerator. EntityInstanceEnumarable wraps it so that
            // AddRange drains it into the list in one pass.
            var findFilteredResult = m_bcsEntity.FindFiltered(filterCollection, methodFinder.Name, m_bcsLobSystemInstance);
            var enumerable = new EntityInstanceEnumarable(findFilteredResult);
            resultsetList.AddRange(enumerable);            

            //OK, this did not produce the full results unfortunately, even with the limit pushed to Integer Max Size
            //Let's try this, enumerate each individual value(By letter) and each time and add to overall results
            if(bWildcardFilterFound
                && uLimitValue.HasValue
                && resultsetList.Count >= uLimitValue.Value)
            {
                //Clear the existing results
                resultsetList.Clear();
                // Retries only when a wildcard was used and the first call returned at least as
                // many items as the limit. It then queries once per printable ASCII character from
                // space (32) to tilde (126), skipping A to Z, % and _, and appends every result
                // set. That is 95 − 26 − 2 = 67 queries; for the character b, the wildcard value
                // is %b.
                for (char i = ' '; i <= '~'; i++)
                {
                    if ((i >= 'A' && i <= 'Z') || i == '%' || i == '_')
                    {
                        continue;
                    }

                    foreach (var filter in filterCollection)
                    {
                        if (filter is WildcardFilter)
                        {
                            (filter as WildcardFilter).Value = string.Format("%{0}", i);
                        }
                    }
                    
                    findFilteredResult = m_bcsEntity.FindFiltered(filterCollection, methodFinder.Name, m_bcsLobSystemInstance);
                    enumerable = new EntityInstanceEnumarable(findFilteredResult);
                    resultsetList.AddRange(enumerable);
                }
            }

            // The whole result set is held in memory before enumeration begins. The list's
            // enumerator reaches GetAllBcsEntityInstances through the static field.
            m_bcsEntityInstanceEnumerator = resultsetList.GetEnumerator();
        }


        private static string m_sSerializedIdentity = null; 
        /// <summary>
        /// Deserializes the typed string into an Identity and fetches that one item with
        /// FindSpecific. Any exception from either call propagates out of the elevated call and
        /// ends the whole test, enumeration included, in the harness's catch.
        /// </summary>
        private static void LoadBcsEntitySpecificInstanceFromSerializedIdentity()
        {
            OutputWriter.WriteOutput("Enter method: LoadBcsEntitySpecificInstanceFromBdcIdentity");
            var bdcIdentity = Identity.Deserialize(m_sSerializedIdentity);
            m_bcsSpecificEntityInstance = m_bcsEntity.FindSpecific(bdcIdentity, m_bcsLobSystemInstance);
        }

        /// <summary>
        /// Static handoff fields shared by the elevated loaders. Every run overwrites them, and
        /// each caller sets the inputs right before its RunWithElevatedPrivileges call and reads
        /// the result right after it.
        /// </summary>
        private static IEntity m_bcsEntity = null;
        private static ILobSystemInstance m_bcsLobSystemInstance = null;
        private static Identity m_bcsInstanceIdentity = null;
        private static IEntityInstance m_bcsSpecificEntityInstance = null;
        /// <summary>
        /// Fetches the single item for m_bcsInstanceIdentity and leaves it in
        /// m_bcsSpecificEntityInstance for the caller to check.
        /// </summary>
        private static void LoadBcsEntitySpecificInstance()
        {
            OutputWriter.WriteOutput("Enter method: LoadBcsEntitySpecificInstance");
            m_bcsSpecificEntityInstance = m_bcsEntity.FindSpecific(m_bcsInstanceIdentity, m_bcsLobSystemInstance);
        }

        private void comboBoxExternalContentType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateEnabling();
        }

        /// <summary>
        /// Toggles the worker between suspended and running, according to its current ThreadState.
        /// The designer creates this button hidden.
        /// </summary>
        private void buttonPause_Click(object sender, EventArgs e)
        {
            if(_thread.ThreadState == ThreadState.Running)
            {
                _thread.Suspend();
            }
            else if(_thread.ThreadState == ThreadState.Suspended)
            {
                _thread.Resume();
            }
        }

        /// <summary>
        /// Reentrancy guard: a tick that arrives while the previous one is still updating returns
        /// at once.
        /// </summary>
        private bool _bUpdating;
        /// <summary>
        /// The _thread
        /// </summary>
        private Thread _thread;

        /// <summary>
        /// Runs on the UI thread at the designer's 1000 ms interval. It copies the output into the
        /// pane and shows the marquee progress bar only while the worker's state is Running.
        /// </summary>
        private void timerOutput_Tick(object sender, EventArgs e)
        {
            if (_bUpdating)
            {
                return;
            }
            _bUpdating = true;
            UpdateOutputWindow();
            progressBar1.Visible = _thread != null && _thread.ThreadState == ThreadState.Running;
            _bUpdating = false;
        }

        /// <summary>
        /// The check runs again once the form is shown, so the warning appears over a visible
        /// window before it closes.
        /// </summary>
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (!EnvironmentCheck.SharePoint2010Available())
            {
                MessageBox.Show("This application must be run on a SharePoint 2010 server.",
                                "SharePoint 2010 Not Found.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        }

        /// <summary>
        /// Adapts a single enumerator to IEnumerable so it can be passed to AddRange. Both
        /// GetEnumerator overloads return the same instance, so each wrapper can be enumerated only
        /// once.
        /// </summary>
        private class EntityInstanceEnumarable : IEnumerable<IEntityInstance>
        {
            private readonly IEnumerator<IEntityInstance> m_enumerator;

            public EntityInstanceEnumarable(IEnumerator<IEntityInstance> enumerator)
            {
                m_enumerator = enumerator;
            }

            #region Implementation of IEnumerable

            public IEnumerator<IEntityInstance> GetEnumerator()
            {
                return m_enumerator;
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return m_enumerator;
            }

            #endregion
        }
    }
}
