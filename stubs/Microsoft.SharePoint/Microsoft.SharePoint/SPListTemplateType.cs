// Plain stand-in for SharePoint's server object model: an in-memory farm set up by the calling code or a test.
namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        Tasks = 107, DiscussionBoard = 108, MasterPageCatalog = 116, SolutionCatalog = 121, WorkflowHistory = 140, Meetings = 200, Agenda = 201, MeetingUser = 202, MeetingObjective = 207
    }
}
