// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105, Events = 106,
        Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109, MasterPageCatalog = 116, WebPageLibrary = 119, SolutionCatalog = 121,
        WorkflowHistory = 140, Meetings = 200, Agenda = 201, MeetingUser = 202, MeetingObjective = 207, IssueTracking = 1100
    }
}
