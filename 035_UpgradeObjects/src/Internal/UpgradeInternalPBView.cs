/*
 * Serializable description of one list view held in auto-properties. Most of them are strings,
 * such as Query and the View* fragments, carried as text rather than as parsed structures. The
 * view points back to its list only through the ParentList Guid, while its content type is
 * embedded as an object.
 */
using System;
using System.Collections.Specialized;

namespace UpgradeObjects.Internal;

[Serializable]
public sealed class UpgradeInternalPBView : UpgradeInternalPBSerializedObject
{
    public string Title { get; set; }
    public string Aggregations { get; set; }
    public string AggregationStatus { get; set; }
    public string BaseViewId { get; set; }
    public UpgradeInternalPBContentType ContentType { get; set; }
    public bool DefaultView { get; set; }
    public bool DefaultViewForContentType { get; set; }
    public bool EditorModified { get; set; }
    public string Formats { get; set; }
    public string GroupByFooter { get; set; }
    public string GroupByHeader { get; set; }
    public bool Hidden { get; set; }
    public bool IncludeRootFolder { get; set; }
    public bool MobileDefaultView { get; set; }
    public bool MobileView { get; set; }
    public string OpenApplicationExtension { get; set; }
    public bool OrderedView { get; set; }
    public bool Paged { get; set; }
    /// <summary>
    /// Only a Guid, so the owning list has to be found separately; an unassigned value is
    /// Guid.Empty.
    /// </summary>
    public Guid ParentList { get; set; }
    public bool PersonalView { get; set; }
    public string Query { get; set; }
    public bool ReadOnlyView { get; set; }
    public bool RecurrenceRowset { get; set; }
    /// <summary>
    /// RowLimit is unsigned, so negative limits cannot be stored, and an unassigned limit reads as
    /// zero.
    /// </summary>
    public uint RowLimit { get; set; }
    public string RowLimitExceeded { get; set; }
    public int Scope { get; set; }
    public string ServerRelativeUrl { get; set; }
    public string Toolbar { get; set; }
    public string ToolbarTemplateName { get; set; }
    public string WebRelativeUrl { get; set; }
    public string ToolbarType { get; set; }
    public string ViewBody { get; set; }
    public string ViewData { get; set; }
    public string ViewEmpty { get; set; }
    public string ViewFooter { get; set; }
    public string ViewHeader { get; set; }
    /// <summary>
    /// StringCollection is a non-generic list of strings; left unset it stays null, not empty.
    /// </summary>
    public StringCollection ViewFields { get; set; }
    public string ViewType { get; set; }
    public string StyleId { get; set; }
}
