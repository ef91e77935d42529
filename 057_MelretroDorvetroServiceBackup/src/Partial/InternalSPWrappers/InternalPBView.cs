/*
 * Captures a list view's definition as a serializable snapshot for backup. One constructor maps an
 * upgrade-format view and the other a live SPView. Both fill the same readonly fields and link the
 * view to its content type by looking up the content type id string in the
 * InternalPBContentTypeList they are given. The live constructor also sets a further group of
 * auto-properties, which the upgrade path leaves at their defaults, and builds its own
 * StringCollection of view fields. A content type is linked only when the list contains the id;
 * otherwise ContentType stays null.
 */
using System;
using System.Collections.Specialized;
using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
using Melretro.Dorvetro.Shared;
using Microsoft.SharePoint;
using UpgradeObjects.Internal;

namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
    /// <summary>
    /// Every field, including the auto-property backing fields, is serialized with the view, so
    /// each must have a serializable type; StringCollection and the linked content type object
    /// become part of that graph.
    /// </summary>
    [Serializable]
    internal sealed class InternalPBView : InternalPBSerializedObject
    {
        #region Members

        private readonly string aggregations;
        private readonly string aggregationStatus;
        private readonly string baseViewId;
        /// <summary>
        /// Points at the entry taken from the content type list given to the constructor, not a
        /// copy, and is null when no matching id was found.
        /// </summary>
        private readonly InternalPBContentType contentType;
        private readonly bool defaultView;
        private readonly bool defaultViewForContentType;
        private readonly bool editorModified;
        private readonly string formats;
        private readonly string groupByFooter;
        private readonly string groupByHeader;
        private readonly bool hidden;
        private readonly bool includeRootFolder;
        private readonly bool mobileDefaultView;
        private readonly bool mobileView;
        private readonly string openApplicationExtension;
        private readonly bool orderedView;
        private readonly bool paged;
        private readonly Guid parentList;
        private readonly bool personalView;
        private readonly string query;
        private readonly bool readOnlyView;
        private readonly bool recurrenceRowset;
        /// <summary>
        /// The row limit is held as a uint, the type both sources supply, and is copied without
        /// bounds checks.
        /// </summary>
        private readonly uint rowLimit;
        private readonly string rowLimitExceeded;
        /// <summary>
        /// Scope uses the SharePoint enum, and only the upgrade path needs a cast to reach it.
        /// </summary>
        private readonly SPViewScope scope;
        private readonly string serverRelativeUrl;
        private readonly string toolbar;
        private readonly string toolbarTemplateName;
        private readonly string toolbarType;
        /// <summary>
        /// On the live path this value comes from SPView.Url; no relative url is computed here.
        /// </summary>
        private readonly string webRelativeUrl;
        private readonly string viewBody;
        private readonly string viewData;
        private readonly string viewEmpty;
        private readonly string viewFooter;
        private readonly string viewHeader;
        /// <summary>
        /// The view's column list; the two constructors obtain it in different ways.
        /// </summary>
        private readonly StringCollection viewFields;
        private readonly string viewType;
        private readonly string styleId;

        /// <summary>
        /// Title has no field of its own. It returns the Name given to the base constructor, which
        /// the live path takes from spView.Title.
        /// </summary>
        internal string Title { get { return Name; } }

        internal string Aggregations
        {
            get { return aggregations; }
        }

        internal string AggregationStatus
        {
            get { return aggregationStatus; }
        }

        internal string BaseViewId
        {
            get { return baseViewId; }
        }

        internal InternalPBContentType ContentType
        {
            get { return contentType; }
        }

        internal bool DefaultView
        {
            get { return defaultView; }
        }

        internal bool DefaultViewForContentType
        {
            get { return defaultViewForContentType; }
        }

        internal bool EditorModified
        {
            get { return editorModified; }
        }

        internal string Formats
        {
            get { return formats; }
        }

        internal string GroupByFooter
        {
            get { return groupByFooter; }
        }

        internal string GroupByHeader
        {
            get { return groupByHeader; }
        }

        internal bool Hidden
        {
            get { return hidden; }
        }

        internal bool IncludeRootFolder
        {
            get { return includeRootFolder; }
        }

        internal bool MobileDefaultView
        {
            get { return mobileDefaultView; }
        }

        internal bool MobileView
        {
            get { return mobileView; }
        }

        internal string OpenApplicationExtension
        {
            get { return openApplicationExtension; }
        }

        internal bool OrderedView
        {
            get { return orderedView; }
        }

        internal bool Paged
        {
            get { return paged; }
        }

        internal Guid ParentList
        {
            get { return parentList; }
        }

        internal bool PersonalView
        {
            get { return personalView; }
        }

        internal string Query
        {
            get { return query; }
        }

        internal bool ReadOnlyView
        {
            get { return readOnlyView; }
        }

        internal bool RecurrenceRowset
        {
            get { return recurrenceRowset; }
        }

        internal uint RowLimit
        {
            get { return rowLimit; }
        }

        internal string RowLimitExceeded
        {
            get { return rowLimitExceeded; }
        }

        internal SPViewScope Scope
        {
            get { return scope; }
        }

        internal string ServerRelativeUrl
        {
            get { return serverRelativeUrl; }
        }

        internal string Toolbar
        {
            get { return toolbar; }
        }

        internal string ToolbarTemplateName
        {
            get { return toolbarTemplateName; }
        }

        internal string WebRelativeUrl
        {
            get { return webRelativeUrl; }
        }

        internal string ToolbarType
        {
            get { return toolbarType; }
        }

        internal string ViewBody
        {
            get { return viewBody; }
        }

        internal string ViewData
        {
            get { return viewData; }
        }

        internal string ViewEmpty
        {
            get { return viewEmpty; }
        }

        internal string ViewFooter
        {
            get { return viewFooter; }
        }

        internal string ViewHeader
        {
            get { return viewHeader; }
        }

        internal StringCollection ViewFields
        {
            get { return viewFields; }
        }

        internal string ViewType
        {
            get { return viewType; }
        }

        internal string StyleId
        {
            get { return styleId; }
        }

        #endregion Members

        #region Constructors

        /// <summary>
        ///     Parameterized constructor that creates a new instance
        ///     of the <see cref="InternalPBView" /> class using the specified arguments
        /// </summary>
        /// <param name="spView">View backuped object</param>
        public InternalPBView(UpgradeInternalPBView spView, InternalPBContentTypeList internalPBContentTypeList)
            : base(spView.Id, spView.Name)
        {
            // Fields are copied one-to-one from the upgrade view with no validation. The base
            // constructor has already taken its Id and Name unchanged, so an empty Id is kept as
            // it is.
            aggregations = spView.Aggregations;
            aggregationStatus = spView.AggregationStatus;
            baseViewId = spView.BaseViewId;
            defaultView = spView.DefaultView;
            defaultViewForContentType = spView.DefaultViewForContentType;
            editorModified = spView.EditorModified;
            formats = spView.Formats;
            groupByFooter = spView.GroupByFooter;
            groupByHeader = spView.GroupByHeader;
            hidden = spView.Hidden;
            includeRootFolder = spView.IncludeRootFolder;
            mobileDefaultView = spView.MobileDefaultView;
            mobileView = spView.MobileView;
            openApplicationExtension = spView.OpenApplicationExtension;
            orderedView = spView.OrderedView;
            paged = spView.Paged;
            parentList = spView.ParentList;
            personalView = spView.PersonalView;
            query = spView.Query;
            readOnlyView = spView.ReadOnlyView;
            recurrenceRowset = spView.RecurrenceRowset;
            rowLimit = spView.RowLimit;
            rowLimitExceeded = spView.RowLimitExceeded;
            // The enum cast keeps the numeric value, so the upgrade object's scope numbering must
            // match SPViewScope. An unknown number is stored as an undefined enum value.
            scope = (SPViewScope) spView.Scope;
            serverRelativeUrl = spView.ServerRelativeUrl;
            toolbar = spView.Toolbar;
            toolbarTemplateName = spView.ToolbarTemplateName;
            toolbarType = spView.ToolbarType;
            webRelativeUrl = spView.WebRelativeUrl;
            viewBody = spView.ViewBody;
            viewData = spView.ViewData;
            viewEmpty = spView.ViewEmpty;
            viewFooter = spView.ViewFooter;
            viewHeader = spView.ViewHeader;
            viewType = spView.ViewType;
            styleId = spView.StyleId;
            // The upgrade object's collection is used as returned, unlike the live path, which
            // fills a new StringCollection.
            viewFields = spView.ViewFields;

            // The null check must come first, because the lookup reads
            // spView.ContentType.ContentTypeId. A view with no content type, or whose id string is
            // not a key in the list, leaves contentType null.
            if ((spView.ContentType != null) && internalPBContentTypeList.ContainsKey(spView.ContentType.ContentTypeId.ToString()))
            {
                contentType = internalPBContentTypeList[spView.ContentType.ContentTypeId.ToString()];
            }
        }

        /// <summary>
        ///     Parameterized constructor that creates a new instance
        ///     of the <see cref="InternalPBView" /> class using the specified arguments
        /// </summary>
        /// <param name="spView">View being backed up</param>
        internal string CalendarSettings { get; private set; }
        /// <summary>
        /// These properties, along with CalendarSettings above, are assigned only by the live
        /// constructor; a view built from the upgrade object keeps null, false or 0 in them.
        /// </summary>
        internal string InlineEdit { get; private set; }
        internal string Joins { get; private set; }
        internal string Method { get; private set; }
        internal int MobileItemLimit { get; private set; }
        internal string MobileSimpleViewField { get; private set; }
        internal string ParameterBindings { get; private set; }
        internal string ProjectedFields { get; private set; }
        internal bool TabularView { get; private set; }
        internal string Xsl { get; private set; }
        internal string XslLink { get; private set; }
        internal string Js { get; private set; }
        internal string JsLink { get; private set; }

        internal InternalPBView(SPView spView, InternalPBContentTypeList internalPBContentTypeList)
            : base(spView.ID, spView.Title)
        {
            CalendarSettings = spView.CalendarSettings;
            InlineEdit = spView.InlineEdit;
            Joins = spView.Joins;
            Method = spView.Method;
            MobileItemLimit = spView.MobileItemLimit;
            MobileSimpleViewField = spView.MobileSimpleViewField;
            ParameterBindings = spView.ParameterBindings;
            ProjectedFields = spView.ProjectedFields;
            TabularView = spView.TabularView;
            Xsl = spView.Xsl;
            XslLink = spView.XslLink;
            Js = spView.JS;
            JsLink = spView.JSLink;
            // The log line runs after the base constructor, so Name already holds the view title.
            // It also reads spView.ParentList, which must be non-null here, as it must be again
            // for parentList below.
            Logger.Instance.Debug(string.Format("Backup: View {0} of list {1}", Name, spView.ParentList.Title));

            aggregations = spView.Aggregations;
            // The live property is spelled AggregationsStatus, but its value goes into the same
            // aggregationStatus field as on the upgrade path.
            aggregationStatus = spView.AggregationsStatus;
            baseViewId = spView.BaseViewID;
            defaultView = spView.DefaultView;
            defaultViewForContentType = spView.DefaultViewForContentType;
            editorModified = spView.EditorModified;
            formats = spView.Formats;
            groupByFooter = spView.GroupByFooter;
            groupByHeader = spView.GroupByHeader;
            hidden = spView.Hidden;
            includeRootFolder = spView.IncludeRootFolder;
            mobileDefaultView = spView.MobileDefaultView;
            mobileView = spView.MobileView;
            openApplicationExtension = spView.OpenApplicationExtension;
            orderedView = spView.OrderedView;
            paged = spView.Paged;
            // Only the parent list's ID is kept, matching the Guid that the upgrade path stores.
            parentList = spView.ParentList.ID;
            personalView = spView.PersonalView;
            query = spView.Query;
            readOnlyView = spView.ReadOnlyView;
            recurrenceRowset = spView.RecurrenceRowset;
            rowLimit = spView.RowLimit;
            rowLimitExceeded = spView.RowLimitExceeded;
            scope = spView.Scope;
            serverRelativeUrl = spView.ServerRelativeUrl;
            toolbar = spView.Toolbar;
            toolbarTemplateName = spView.ToolbarTemplateName;
            toolbarType = spView.ToolbarType;
            // The live view's Url supplies webRelativeUrl, while the upgrade path reads a
            // WebRelativeUrl property.
            webRelativeUrl = spView.Url;
            viewBody = spView.ViewBody;
            viewData = spView.ViewData;
            viewEmpty = spView.ViewEmpty;
            viewFooter = spView.ViewFooter;
            viewHeader = spView.ViewHeader;
            // On the live path the view type string comes from SPView.Type.
            viewType = spView.Type;
            styleId = spView.StyleID;

            // view fields are a string collection
            SPViewFieldCollection temp = spView.ViewFields;
            // A fresh StringCollection is filled by enumerating SPViewFieldCollection as strings,
            // so the snapshot does not hold the live SharePoint collection itself.
            viewFields = new StringCollection();
            foreach (string column in temp)
            {
                viewFields.Add(column);
            }

            // SPView.ContentTypeId is used directly, with no null check, and keyed by its ToString
            // form as on the upgrade path. A miss leaves contentType null.
            if (internalPBContentTypeList.ContainsKey(spView.ContentTypeId.ToString()))
            {
                contentType = internalPBContentTypeList[spView.ContentTypeId.ToString()];
            }
        }

        #endregion Constructors
    }
}
