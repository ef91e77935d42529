/*
 * Captures a SharePoint content type as a serializable snapshot for partial backup. One
 * constructor reads a live SPContentType, another converts an older-format upgrade object, and a
 * third builds a placeholder that carries only a content type ID. Scalar settings are copied as
 * they stand. Event receivers, fields, field links and workflow associations are wrapped into
 * keyed lists, and repeated keys are skipped where the code checks for them. A field the parent
 * web has already wrapped is reused by reference instead of being rebuilt, so the web and its
 * content types point to the same field object.
 */
namespace Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers
{
  using System;
  using System.Collections.Generic;
  using Melretro.Dorvetro.Service.Backup.Partial.InternalSPWrappers.IndexedCollections;
  using Melretro.Dorvetro.Shared;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Workflow;

  /// <summary>
  /// Marked serializable so the snapshot can be written into the backup. The base object gets a
  /// fresh Guid for every instance, so that identity is separate from ContentTypeId.
  /// </summary>
  [Serializable]
  internal sealed class InternalPBContentType : InternalPBSerializedObject
  {
    /// <summary>
    /// The content type ID as a string, produced by ToString on the SharePoint or upgrade ID; the
    /// placeholder constructor stores the given string unchanged.
    /// </summary>
    internal string ContentTypeId { get; private set; }

    internal string Description { get; private set; }

    internal string DisplayFormTemplateName { get; private set; }

    internal string DisplayFormUrl { get; private set; }

    internal string DocumentTemplate { get; private set; }

    internal string DocumentTemplateUrl { get; private set; }

    internal string EditFormTemplateName { get; private set; }

    internal string EditFormUrl { get; private set; }

    internal InternalPBEventReceiverDefinitionList EventReceivers { get; private set; }

    internal InternalPBFieldLinkList FieldLinks { get; private set; }

    internal InternalPBFieldList Fields { get; private set; }

    internal string Group { get; private set; }

    internal bool Hidden { get; private set; }

    internal string NewDocumentControl { get; private set; }

    internal string NewFormTemplateName { get; private set; }

    internal string NewFormUrl { get; private set; }

    internal string ParentContentTypeId { get; private set; }

    internal string ParentContentTypeName { get; private set; }

    /// <summary>
    /// Set only when the content type belongs to a list; for a content type on a web it stays
    /// Guid.Empty.
    /// </summary>
    internal Guid ParentListGuid { get; private set; }

    internal bool ReadOnly { get; private set; }

    internal bool RequireClientRenderingOnNew { get; private set; }

    internal bool Sealed { get; private set; }

    internal InternalPBWorkflowAssociationList WorkflowAssociations { get; private set; }

    /// <summary>
    /// Raw XML document strings copied one by one from the content type.
    /// </summary>
    internal List<string> XmlDocuments { get; private set; }

    /// <summary>
    /// MobileDisplayFormUrl, MobileEditFormUrl, MobileNewFormUrl and JSLink are filled only from a
    /// live SPContentType; the upgrade and placeholder constructors leave them null.
    /// </summary>
    internal string MobileDisplayFormUrl
    {
      get; private set;
    }

    internal string MobileEditFormUrl
    {
      get; private set;
    }

    internal string MobileNewFormUrl
    {
      get; private set;
    }

    internal string JSLink
    {
      get; private set;
    }

    /// <summary>Constructor for upgrading 1.2 and 1.5 format to 2.0</summary>
    internal InternalPBContentType( UpgradeObjects.Internal.UpgradeInternalPBContentType contentType, InternalPBWeb pbParentWeb ) :
      base( Guid.NewGuid(), contentType.Name )
    {
      this.ContentTypeId = contentType.Id.ToString();
      this.Description = contentType.Description;
      this.DisplayFormTemplateName = contentType.DisplayFormTemplateName;
      this.DisplayFormUrl = contentType.DisplayFormUrl;
      this.DocumentTemplate = contentType.DocumentTemplate;
      this.DocumentTemplateUrl = contentType.DocumentTemplateUrl;
      this.EditFormTemplateName = contentType.EditFormTemplateName;
      this.EditFormUrl = contentType.EditFormUrl;
      this.Group = contentType.Group;
      this.Hidden = contentType.Hidden;
      this.NewDocumentControl = contentType.NewDocumentControl;
      this.NewFormTemplateName = contentType.NewFormTemplateName;
      this.NewFormUrl = contentType.NewFormUrl;
      this.ParentContentTypeId = contentType.ParentContentTypeId;
      this.ParentContentTypeName = contentType.ParentContentTypeName;
      this.ParentListGuid = contentType.ParentListGuid;
      this.ReadOnly = contentType.ReadOnly;
      this.RequireClientRenderingOnNew = contentType.RequireClientRenderingOnNew;
      this.Sealed = contentType.Sealed;

      this.EventReceivers = new InternalPBEventReceiverDefinitionList();
      if ( contentType.EventReceivers != null )
      {
        foreach ( UpgradeObjects.Internal.UpgradeInternalPBEventReceiverDefinition eventReceiver in contentType.EventReceivers )
        {
          this.EventReceivers.Add( new InternalPBEventReceiverDefinition( eventReceiver ) );
        }
      }

      // A field the parent web already holds under the same ID is reused instead of being rebuilt
      // from the upgrade data, and a repeated field ID in the source is ignored.
      this.Fields = new InternalPBFieldList( contentType.Fields.Count );
      foreach ( UpgradeObjects.Internal.UpgradeInternalPBField field in contentType.Fields )
      {
        if ( !this.Fields.ContainsKey( field.Id ) )
        {
          this.Fields.Add( pbParentWeb.Fields.ContainsKey( field.Id ) ? pbParentWeb.Fields[ field.Id ] : new InternalPBField( field ) );
        }
      }

      this.FieldLinks = new InternalPBFieldLinkList( contentType.FieldLinks.Count );
      foreach ( UpgradeObjects.Internal.UpgradeInternalPBFieldLink fieldLink in contentType.FieldLinks )
      {
        if ( !this.FieldLinks.ContainsKey( fieldLink.Id ) )
        {
          this.FieldLinks.Add( new InternalPBFieldLink( fieldLink ) );
        }
      }

      this.WorkflowAssociations = new InternalPBWorkflowAssociationList( contentType.WorkflowAssociations.Count );
      foreach ( UpgradeObjects.Internal.UpgradeInternalPBWorkflowAssociation workflowAssociation in contentType.WorkflowAssociations )
      {
        this.WorkflowAssociations.Add( new InternalPBWorkflowAssociation( workflowAssociation ) );
      }

      // Copies the sequence into a new list, so later changes to the source list do not reach the
      // snapshot.
      this.XmlDocuments = new List<string>( contentType.XmlDocuments );
    }

    internal InternalPBContentType( SPContentType spContentType, InternalPBWeb pbParentWeb ) :
      base( Guid.NewGuid(), spContentType.Name )
    {
      this.EventReceivers = new InternalPBEventReceiverDefinitionList();
      this.FieldLinks = new InternalPBFieldLinkList();
      this.Fields = new InternalPBFieldList();
      this.WorkflowAssociations = new InternalPBWorkflowAssociationList();
      this.XmlDocuments = new List<string>();

      // The log names the parent list when there is one and otherwise the parent web; with
      // neither, nothing is logged.
      if ( spContentType.ParentList != null )
      {
        Logger.Instance.Verbose( string.Format( @"Backup: Content type {0} for list {1}", base.Name, spContentType.ParentList.Title ) );
      }
      else if ( spContentType.ParentWeb != null )
      {
        Logger.Instance.Verbose( string.Format( @"Backup: Content type {0} for web site {1}", base.Name, spContentType.ParentWeb.Name ) );
      }

      this.ContentTypeId = spContentType.Id.ToString();
      this.Description = spContentType.Description;
      this.DisplayFormTemplateName = spContentType.DisplayFormTemplateName;
      this.DisplayFormUrl = spContentType.DisplayFormUrl;
      this.DocumentTemplate = spContentType.DocumentTemplate;
      this.DocumentTemplateUrl = spContentType.DocumentTemplateUrl;
      this.EditFormTemplateName = spContentType.EditFormTemplateName;
      this.EditFormUrl = spContentType.EditFormUrl;
      this.Group = spContentType.Group;
      this.Hidden = spContentType.Hidden;
      this.NewDocumentControl = spContentType.NewDocumentControl;
      this.NewFormTemplateName = spContentType.NewFormTemplateName;
      this.NewFormUrl = spContentType.NewFormUrl;
      this.ParentContentTypeId = spContentType.Parent.Id.ToString();
      this.ParentContentTypeName = spContentType.Parent.Name;

      if ( spContentType.ParentList != null )
      {
        this.ParentListGuid = spContentType.ParentList.ID;
      }

      this.ReadOnly = spContentType.ReadOnly;
      this.RequireClientRenderingOnNew = spContentType.RequireClientRenderingOnNew;
      this.Sealed = spContentType.Sealed;

      // Event receivers whose ID is already in the list are skipped.
      if ( spContentType.EventReceivers != null )
      {
        foreach ( SPEventReceiverDefinition eventDefinition in spContentType.EventReceivers )
        {
          if ( !this.EventReceivers.ContainsKey( eventDefinition.Id ) )
          {
            this.EventReceivers.Add( new InternalPBEventReceiverDefinition( eventDefinition ) );
          }
        }
      }

      foreach ( SPField spField in spContentType.Fields )
      {
        // WorkflowStatus fields are left out. Other fields come from the parent web's list when it
        // already holds that ID, so both lists share one object; only otherwise is the field
        // wrapped anew.
        if ( spField.Type != SPFieldType.WorkflowStatus && !this.Fields.ContainsKey( spField.Id ) )
        {
          if ( pbParentWeb.Fields.ContainsKey( spField.Id ) )
          {
            this.Fields.Add( pbParentWeb.Fields[ spField.Id ] );
          }
          else
          {
            this.Fields.Add( new InternalPBField( spField ) );
          }
        }
      }

      foreach ( SPFieldLink fieldLink in spContentType.FieldLinks )
      {
        // A link is skipped if either its ID or its name is already a key, so two links with
        // different IDs but the same name keep only the first.
        if ( !this.FieldLinks.ContainsKey( fieldLink.Id ) && !this.FieldLinks.ContainsKey( fieldLink.Name ) )
        {
          this.FieldLinks.Add( new InternalPBFieldLink( fieldLink ) );
        }
      }

      // Associations whose ID is already present are skipped.
      foreach ( SPWorkflowAssociation spWorkflowAssociation in spContentType.WorkflowAssociations )
      {
        if ( !this.WorkflowAssociations.ContainsKey( spWorkflowAssociation.Id ) )
        {
          this.WorkflowAssociations.Add( new InternalPBWorkflowAssociation( spWorkflowAssociation ) );
        }
      }

      foreach ( string xmlDocument in spContentType.XmlDocuments )
      {
        this.XmlDocuments.Add( xmlDocument );
      }
      this.MobileDisplayFormUrl = spContentType.MobileDisplayFormUrl;
      this.MobileEditFormUrl = spContentType.MobileEditFormUrl;
      this.MobileNewFormUrl = spContentType.MobileNewFormUrl;
      this.JSLink = spContentType.JSLink;
    }

    /// <summary>
    /// Builds a placeholder that holds only the content type ID. The name is null and no collection
    /// is created, so every list property stays null.
    /// </summary>
    internal InternalPBContentType( string contentTypeId ) :
      base( Guid.NewGuid(), null )
    {
      this.ContentTypeId = contentTypeId;
    }
  }
}
