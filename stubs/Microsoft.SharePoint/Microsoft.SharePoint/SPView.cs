// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
using System;

namespace Microsoft.SharePoint
{
    /// <summary>A view of a list, made by <see cref="SPViewCollection"/>.Add: its settings as stored values.</summary>
    public class SPView
    {
        internal SPView(SPViewCollection views, string title)
        {
            Views = views;
            Title = title;
            m_fileName = title.Replace(" ", string.Empty) + ".aspx";
            ID = Guid.NewGuid();
            ViewFields = new SPViewFieldCollection(this);
            Type = "HTML";
            BaseViewID = "1";
        }

        internal SPViewCollection Views { get; private set; }

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public SPList ParentList { get { return Views.List; } }
        public SPViewFieldCollection ViewFields { get; private set; }
        public SPContentTypeId ContentTypeId { get; set; }

        /// <summary>The view page (named after the view's first title) in the list's folder, or its Forms folder
        /// for a document library: web-relative, and server-relative.</summary>
        public string Url { get { return PageUrl(ParentList.RootFolder.Url); } }
        public string ServerRelativeUrl { get { return PageUrl(ParentList.RootFolder.ServerRelativeUrl); } }
        private readonly string m_fileName;
        private string PageUrl(string folderUrl)
        {
            return folderUrl.TrimEnd('/') + (ParentList.BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/") + m_fileName;
        }

        public string Type { get; internal set; }
        public string BaseViewID { get; internal set; }
        public bool PersonalView { get; internal set; }
        public bool ReadOnlyView { get; set; }
        public bool OrderedView { get; set; }
        public bool RecurrenceRowset { get; set; }
        public string ToolbarTemplateName { get; set; }
        public string ToolbarType { get; set; }
        public string StyleID { get; private set; }

        public string Aggregations { get; set; }
        public string AggregationsStatus { get; set; }
        public bool DefaultView { get; set; }
        public bool DefaultViewForContentType { get; set; }
        public bool EditorModified { get; set; }
        public string Formats { get; set; }
        public string GroupByFooter { get; set; }
        public string GroupByHeader { get; set; }
        public bool Hidden { get; set; }
        public bool IncludeRootFolder { get; set; }
        public bool MobileView { get; set; }
        public bool MobileDefaultView { get; set; }
        public string OpenApplicationExtension { get; set; }
        public bool Paged { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public string RowLimitExceeded { get; set; }
        public SPViewScope Scope { get; set; }
        public string Toolbar { get; set; }
        public string ViewBody { get; set; }
        public string ViewData { get; set; }
        public string ViewEmpty { get; set; }
        public string ViewFooter { get; set; }
        public string ViewHeader { get; set; }
        public string CalendarSettings { get; set; }
        public string InlineEdit { get; set; }
        public string Joins { get; set; }
        public string Method { get; set; }
        public int MobileItemLimit { get; set; }
        public string MobileSimpleViewField { get; set; }
        public string ParameterBindings { get; set; }
        public string ProjectedFields { get; set; }
        public bool TabularView { get; set; }
        public string Xsl { get; set; }
        public string XslLink { get; set; }
        public string JS { get; set; }
        public string JSLink { get; set; }

        public void ApplyStyle(SPViewStyle viewStyle)
        {
            if (viewStyle == null) throw new ArgumentNullException("viewStyle");
            StyleID = viewStyle.ID.ToString();
        }

        /// <summary>Commits the view's changes; this in-memory view holds them at once. A default view is the list's only one.</summary>
        public void Update()
        {
            if (DefaultView)
                foreach (SPView view in Views.FindAll(v => v != this)) view.DefaultView = false;
        }
    }
}
