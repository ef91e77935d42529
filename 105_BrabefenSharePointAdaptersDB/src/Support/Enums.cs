using System;

namespace Brabefen.SharePoint.Adapters.DB
{
    /// <summary>A document's publishing level in the Docs table.</summary>
    public enum FileLevel : short
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    /// <summary>Bits of the tp_Flags column of the Lists table.</summary>
    [Flags]
    public enum ListFlags : long
    {
        None = 0
    }

    /// <summary>Bits of a workflow association's Configuration column.</summary>
    [Flags]
    public enum WorkflowAssociationConfiguration
    {
        None = 0,
        AutoStartAdd = 1,
        AutoStartChange = 2,
        AllowManual = 4,
        RunAtItem = 8,
        DisallowStart = 16,
        UseImpersonation = 32
    }

    public enum XmlElementNames
    {
        rsdata,
        ListSettings,
        ListIdentifier
    }

    public enum XmlAttributeNames
    {
        noOfLatestVersionsToGet,
        IsXslView,
        IsClientRendered
    }

    public enum SharePointAdapterCommands
    {
        Unknown,
        GetListByTitle
    }

    /// <summary>Configuration of the GetListByTitle command.</summary>
    public class GetListByNameConfiguration
    {
        public string ListTitle { get; set; }
    }

    /// <summary>Where list, web-part and content-type templates are read from.</summary>
    public enum TemplateResourceLocation
    {
        Bin,
        My,
        Other
    }

    public enum WebPartTemplateResourceLocation
    {
        Bin,
        My,
        Other
    }
}
