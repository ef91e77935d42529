using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

// these are all serializable objects interchangeable between modules of this assembly

namespace UpgradeObjects.Internal
{
    /// <summary>
    /// serializable representation of SPAlert for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBAlert : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the alert frequency.
        /// </summary>
        /// <value>The alert frequency.</value>
        public int AlertFrequency { get; set; }
        /// <summary>
        /// Gets or sets the alert time.
        /// </summary>
        /// <value>The alert time.</value>
        public DateTime AlertTime { get; set; }
        /// <summary>
        /// Gets or sets the type of the alert.
        /// </summary>
        /// <value>The type of the alert.</value>
        public int AlertType { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [always notify].
        /// </summary>
        /// <value><c>true</c> if [always notify]; otherwise, <c>false</c>.</value>
        public bool AlwaysNotify { get; set; }
        /// <summary>
        /// Gets or sets the dynamic recipient.
        /// </summary>
        /// <value>The dynamic recipient.</value>
        public string DynamicRecipient { get; set; }
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public int EventType { get; set; }
        /// <summary>
        /// Gets or sets the event type bitmask.
        /// </summary>
        /// <value>The event type bitmask.</value>
        public int EventTypeBitmask { get; set; }
        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        public string Filter { get; set; }
        /// <summary>
        /// Gets or sets the item id.
        /// </summary>
        /// <value>The item id.</value>
        public int ItemId { get; set; }
        /// <summary>
        /// Gets or sets the list id.
        /// </summary>
        /// <value>The list id.</value>
        public Guid ListId { get; set; }
        /// <summary>
        /// Gets or sets the match id.
        /// </summary>
        /// <value>The match id.</value>
        public Guid MatchId { get; set; }
        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public int Status { get; set; }
        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        /// <value>The user id.</value>
        public int UserId { get; set; }
        /// <summary>
        /// Gets or sets the name of the alert template.
        /// </summary>
        /// <value>The name of the alert template.</value>
        public string AlertTemplateName { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>The properties.</value>
        public StringDictionary Properties { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeInternalPBAlert"/> class.
        /// </summary>
        public UpgradeInternalPBAlert()
        {
        }

    }

    /// <summary>
    /// serializable representation of SPContentType for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBContentType : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Gets or sets the content type id.
        /// </summary>
        /// <value>The content type id.</value>
        public string ContentTypeId { get; set; }
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the name of the display form template.
        /// </summary>
        /// <value>The name of the display form template.</value>
        public string DisplayFormTemplateName { get; set; }
        /// <summary>
        /// Gets or sets the display form URL.
        /// </summary>
        /// <value>The display form URL.</value>
        public string DisplayFormUrl { get; set; }
        /// <summary>
        /// Gets or sets the document template.
        /// </summary>
        /// <value>The document template.</value>
        public string DocumentTemplate { get; set; }
        /// <summary>
        /// Gets or sets the document template URL.
        /// </summary>
        /// <value>The document template URL.</value>
        public string DocumentTemplateUrl { get; set; }
        /// <summary>
        /// Gets or sets the name of the edit form template.
        /// </summary>
        /// <value>The name of the edit form template.</value>
        public string EditFormTemplateName { get; set; }
        /// <summary>
        /// Gets or sets the edit form URL.
        /// </summary>
        /// <value>The edit form URL.</value>
        public string EditFormUrl { get; set; }
        /// <summary>
        /// Gets or sets the event receivers.
        /// </summary>
        /// <value>The event receivers.</value>
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        /// <summary>
        /// Gets or sets the field links.
        /// </summary>
        /// <value>The field links.</value>
        public List<UpgradeInternalPBFieldLink> FieldLinks { get; set; }
        /// <summary>
        /// Gets or sets the fields.
        /// </summary>
        /// <value>The fields.</value>
        public List<UpgradeInternalPBField> Fields { get; set; }
        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        /// <value>The group.</value>
        public string Group { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBContentType"/> is hidden.
        /// </summary>
        /// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
        public bool Hidden { get; set; }
        /// <summary>
        /// Gets or sets the new document control.
        /// </summary>
        /// <value>The new document control.</value>
        public string NewDocumentControl { get; set; }
        /// <summary>
        /// Gets or sets the name of the new form template.
        /// </summary>
        /// <value>The name of the new form template.</value>
        public string NewFormTemplateName { get; set; }
        /// <summary>
        /// Gets or sets the new form URL.
        /// </summary>
        /// <value>The new form URL.</value>
        public string NewFormUrl { get; set; }
        /// <summary>
        /// Gets or sets the parent content type id.
        /// </summary>
        /// <value>The parent content type id.</value>
        public string ParentContentTypeId { get; set; }
        /// <summary>
        /// Gets or sets the name of the parent content type.
        /// </summary>
        /// <value>The name of the parent content type.</value>
        public string ParentContentTypeName { get; set; }
        /// <summary>
        /// Gets or sets the parent list GUID.
        /// </summary>
        /// <value>The parent list GUID.</value>
        public Guid ParentListGuid { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBContentType"/> is read only.
        /// </summary>
        /// <value><c>true</c> if read only; otherwise, <c>false</c>.</value>
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [require client rendering on new].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [require client rendering on new]; otherwise, <c>false</c>.
        /// </value>
        public bool RequireClientRenderingOnNew { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBContentType"/> is sealed.
        /// </summary>
        /// <value><c>true</c> if sealed; otherwise, <c>false</c>.</value>
        public bool Sealed { get; set; }
        /// <summary>
        /// Gets or sets the workflow associations.
        /// </summary>
        /// <value>The workflow associations.</value>
        public List<UpgradeInternalPBWorkflowAssociation> WorkflowAssociations { get; set; }
        /// <summary>
        /// Gets or sets the XML documents.
        /// </summary>
        /// <value>The XML documents.</value>
        public List<string> XmlDocuments { get; set; }
    }

    /// <summary>
    /// serializable representation of SPEventReceiverDefinition for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBEventReceiverDefinition : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Gets or sets the assembly.
        /// </summary>
        /// <value>The assembly.</value>
        public string Assembly { get; set; }
        /// <summary>
        /// Gets or sets the event class.
        /// </summary>
        /// <value>The event class.</value>
        public string EventClass { get; set; }

        /// <summary>
        /// Gets or sets the context collection id.
        /// </summary>
        /// <value>The context collection id.</value>
        public Guid ContextCollectionId { get; set; }
        /// <summary>
        /// Gets or sets the context event type.
        /// </summary>
        /// <value>The context event type.</value>
        public Guid ContextEventType { get; set; }
        /// <summary>
        /// Gets or sets the context id.
        /// </summary>
        /// <value>The context id.</value>
        public Guid ContextId { get; set; }
        /// <summary>
        /// Gets or sets the context item id.
        /// </summary>
        /// <value>The context item id.</value>
        public int ContextItemId { get; set; }
        /// <summary>
        /// Gets or sets the context item URL.
        /// </summary>
        /// <value>The context item URL.</value>
        public string ContextItemUrl { get; set; }
        /// <summary>
        /// Gets or sets the context object id.
        /// </summary>
        /// <value>The context object id.</value>
        public Guid ContextObjectId { get; set; }
        /// <summary>
        /// Gets or sets the type of the context.
        /// </summary>
        /// <value>The type of the context.</value>
        public Guid ContextType { get; set; }
        /// <summary>
        /// Gets or sets the credential.
        /// </summary>
        /// <value>The credential.</value>
        public int Credential { get; set; }
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public string Data { get; set; }
        /// <summary>
        /// Gets or sets the filter.
        /// </summary>
        /// <value>The filter.</value>
        public string Filter { get; set; }
        /// <summary>
        /// Gets or sets the host id.
        /// </summary>
        /// <value>The host id.</value>
        public Guid HostId { get; set; }
        /// <summary>
        /// Gets or sets the type of the host.
        /// </summary>
        /// <value>The type of the host.</value>
        public int HostType { get; set; }
        /// <summary>
        /// Gets or sets the parent host id.
        /// </summary>
        /// <value>The parent host id.</value>
        public Guid ParentHostId { get; set; }
        /// <summary>
        /// Gets or sets the type of the parent host.
        /// </summary>
        /// <value>The type of the parent host.</value>
        public int ParentHostType { get; set; }
        /// <summary>
        /// Gets or sets the sequence number.
        /// </summary>
        /// <value>The sequence number.</value>
        public int SequenceNumber { get; set; }
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public int EventType { get; set; }
    }

    /// <summary>
    /// serializable representation of SPFeature for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBFeature : UpgradeInternalPBSerializedObject
    {
    }

    /// <summary>
    /// serializable representation of SPField for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBField : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Gets or sets the name of the internal.
        /// </summary>
        /// <value>The name of the internal.</value>
        public string InternalName { get; set; }

        /// <summary>
        /// Gets or sets the aggregation function.
        /// </summary>
        /// <value>The aggregation function.</value>
        public string AggregationFunction { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [allow deletion].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [allow deletion]; otherwise, <c>false</c>.
        /// </value>
        public bool? AllowDeletion { get; set; }
        /// <summary>
        /// Gets or sets the default formula.
        /// </summary>
        /// <value>The default formula.</value>
        public string DefaultFormula { get; set; }
        /// <summary>
        /// Gets or sets the default value.
        /// </summary>
        /// <value>The default value.</value>
        public string DefaultValue { get; set; }
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>The direction.</value>
        public string Direction { get; set; }
        /// <summary>
        /// Gets or sets the size of the display.
        /// </summary>
        /// <value>The size of the display.</value>
        public string DisplaySize { get; set; }
        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        /// <value>The group.</value>
        public string Group { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBField"/> is hidden.
        /// </summary>
        /// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
        public bool Hidden { get; set; }
        /// <summary>
        /// Gets or sets the ime mode.
        /// </summary>
        /// <value>The ime mode.</value>
        public string ImeMode { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBField"/> is indexed.
        /// </summary>
        /// <value><c>true</c> if indexed; otherwise, <c>false</c>.</value>
        public bool Indexed { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [no crawl].
        /// </summary>
        /// <value><c>true</c> if [no crawl]; otherwise, <c>false</c>.</value>
        public bool NoCrawl { get; set; }
        /// <summary>
        /// Gets or sets the pi attribute.
        /// </summary>
        /// <value>The pi attribute.</value>
        public string PiAttribute { get; set; }
        /// <summary>
        /// Gets or sets the pi target.
        /// </summary>
        /// <value>The pi target.</value>
        public string PiTarget { get; set; }
        /// <summary>
        /// Gets or sets the primary pi attribute.
        /// </summary>
        /// <value>The primary pi attribute.</value>
        public string PrimaryPiAttribute { get; set; }
        /// <summary>
        /// Gets or sets the primary pi target.
        /// </summary>
        /// <value>The primary pi target.</value>
        public string PrimaryPiTarget { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [push changes to lists].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [push changes to lists]; otherwise, <c>false</c>.
        /// </value>
        public bool PushChangesToLists { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [read only field].
        /// </summary>
        /// <value><c>true</c> if [read only field]; otherwise, <c>false</c>.</value>
        public bool ReadOnlyField { get; set; }
        /// <summary>
        /// Gets or sets the related field.
        /// </summary>
        /// <value>The related field.</value>
        public string RelatedField { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBField"/> is required.
        /// </summary>
        /// <value><c>true</c> if required; otherwise, <c>false</c>.</value>
        public bool Required { get; set; }
        /// <summary>
        /// Gets or sets the schema XML.
        /// </summary>
        /// <value>The schema XML.</value>
        public string SchemaXml { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBField"/> is sealed.
        /// </summary>
        /// <value><c>true</c> if sealed; otherwise, <c>false</c>.</value>
        public bool Sealed { get; set; }
        /// <summary>
        /// Gets or sets the show in display form.
        /// </summary>
        /// <value>The show in display form.</value>
        public bool? ShowInDisplayForm { get; set; }
        /// <summary>
        /// Gets or sets the show in edit form.
        /// </summary>
        /// <value>The show in edit form.</value>
        public bool? ShowInEditForm { get; set; }
        /// <summary>
        /// Gets or sets the show in list settings.
        /// </summary>
        /// <value>The show in list settings.</value>
        public bool? ShowInListSettings { get; set; }
        /// <summary>
        /// Gets or sets the show in new form.
        /// </summary>
        /// <value>The show in new form.</value>
        public bool? ShowInNewForm { get; set; }
        /// <summary>
        /// Gets or sets the show in version history.
        /// </summary>
        /// <value>The show in version history.</value>
        public bool? ShowInVersionHistory { get; set; }
        /// <summary>
        /// Gets or sets the show in view forms.
        /// </summary>
        /// <value>The show in view forms.</value>
        public bool? ShowInViewForms { get; set; }
        /// <summary>
        /// Gets or sets the name of the static.
        /// </summary>
        /// <value>The name of the static.</value>
        public string StaticName { get; set; }
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the translation XML.
        /// </summary>
        /// <value>The translation XML.</value>
        public string TranslationXml { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public int Type { get; set; }
        /// <summary>
        /// Gets or sets the xpath.
        /// </summary>
        /// <value>The xpath.</value>
        public string Xpath { get; set; }
    }

    /// <summary>
    /// serializable representation of SPFieldLink for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBFieldLink : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Gets or sets the aggregation function.
        /// </summary>
        /// <value>The aggregation function.</value>
        public string AggregationFunction { get; set; }
        /// <summary>
        /// Gets or sets the customization.
        /// </summary>
        /// <value>The customization.</value>
        public string Customization { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBFieldLink"/> is hidden.
        /// </summary>
        /// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
        public bool Hidden { get; set; }
        /// <summary>
        /// Gets or sets the PI attribute.
        /// </summary>
        /// <value>The PI attribute.</value>
        public string PIAttribute { get; set; }
        /// <summary>
        /// Gets or sets the PI target.
        /// </summary>
        /// <value>The PI target.</value>
        public string PITarget { get; set; }
        /// <summary>
        /// Gets or sets the primary PI attribute.
        /// </summary>
        /// <value>The primary PI attribute.</value>
        public string PrimaryPIAttribute { get; set; }
        /// <summary>
        /// Gets or sets the primary PI target.
        /// </summary>
        /// <value>The primary PI target.</value>
        public string PrimaryPITarget { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [read only].
        /// </summary>
        /// <value><c>true</c> if [read only]; otherwise, <c>false</c>.</value>
        public bool ReadOnly { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="UpgradeInternalPBFieldLink"/> is required.
        /// </summary>
        /// <value><c>true</c> if required; otherwise, <c>false</c>.</value>
        public bool Required { get; set; }
        /// <summary>
        /// Gets or sets the X path.
        /// </summary>
        /// <value>The X path.</value>
        public string XPath { get; set; }
    }

    /// <summary>
    /// serializable representation of SPFile for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBFile : UpgradeInternalPBSerializedObject, UpgradeIArchivableObject
    {
        /// <summary>
        /// the write block index used in disk storage
        /// </summary>
        public long WriteBlock { get; set; }
        /// <summary>
        /// the position used in the disk storage write block
        /// </summary>
        public int WriteBlockPosition { get; set; }
        /// <summary>
        /// the size of the file from disk storage
        /// </summary>
        public long Length { get; set; }
        /// <summary>
        /// SPFile.ParentFolder.UniqueId
        /// </summary>
        public Guid ParentFolder { get; set; }
        /// <summary>
        /// SPFile.Url
        /// </summary>
        public string WebRelativeUrl { get; set; }

        #region Versions

        /// <summary>
        /// SPFile.Properties
        /// </summary>
        public Hashtable Properties { get; set; }
        /// <summary>
        /// Previous versions of this file
        /// </summary>
        public List<UpgradeInternalPBFileVersion> Versions { get; set; }
        /// <summary>
        /// List of Event Receivers
        /// </summary>
        public List<UpgradeInternalPBEventReceiverDefinition> EventReceivers { get; set; }
        /// <summary>
        /// label of this version
        /// </summary>
        public string VersionLabel { get; set; }
        /// <summary>
        /// Check in comment for this version of the file
        /// </summary>
        public string CheckInComment { get; set; }
        /// <summary>
        /// id of this file *only valid within a list*
        /// </summary>
        public Guid ListItemUniqueId { get; set; }

        #endregion
    }

    /// <summary>
    /// SPFileVersion for use in network communications with UpgradePBFile
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBFileVersion : UpgradeIArchivableObject
    {
        #region IArchivableObject members
        /// <summary>
        /// the write block index used in disk storage
        /// </summary>
        public long WriteBlock { get; set; }
        /// <summary>
        /// the position used in the disk storage write block
        /// </summary>
        public int WriteBlockPosition { get; set; }
        /// <summary>
        /// the size of the file from disk storage
        /// </summary>
        public long Length { get; set; }
        /// <summary>
        /// the filename
        /// </summary>
        public string Name { get; set; }
        #endregion

        /// <summary>
        /// SPFileVersion.Url
        /// </summary>
        public string WebRelativeUrl { get; set; }

        /// <summary>
        /// SPFile.Properties
        /// </summary>
        public Hashtable Properties { get; set; }
        /// <summary>
        /// label of this version
        /// </summary>
        public string VersionLabel { get; set; }
        /// <summary>
        /// Check in comment for this version of the file
        /// </summary>
        public string CheckInComment { get; set; }
    }

    /// <summary>
    /// serializable representation of SPFolder for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBFolder : UpgradeInternalPBSerializedObject
    {

        /// <summary>
        /// Gets or sets the files.
        /// </summary>
        /// <value>The files.</value>
        public List<UpgradeInternalPBFile> Files { get; set; }
        /// <summary>
        /// Gets or sets the sub folders.
        /// </summary>
        /// <value>The sub folders.</value>
        public List<UpgradeInternalPBFolder> SubFolders { get; set; }
        /// <summary>
        /// Gets or sets the welcome page.
        /// </summary>
        /// <value>The welcome page.</value>
        public string WelcomePage { get; set; }

        /// <summary>
        /// GUID of the containing document library
        /// </summary>
        public Guid ContainingDocumentLibrary { get; set; }
        /// <summary>
        /// Id of the parent folder
        /// </summary>
        public Guid? ParentFolder { get; set; }
        /// <summary>
        /// GUID of the containing list
        /// </summary>
        public Guid ParentListId { get; set; }
        /// <summary>
        /// GUID of the containing web
        /// </summary>
        public Guid ParentWeb { get; set; }
        /// <summary>
        /// SPFolder.Url
        /// </summary>
        public string WebRelativeUrl { get; set; }
        /// <summary>
        /// SPFolder.IsListsFolder
        /// </summary>
        public Boolean IsListsFolder { get; set; }
        /// <summary>
        /// All unique content types this folder can contain
        /// </summary>
        public List<string> UniqueContentTypeOrder { get; set; }
    }

    /// <summary>
    /// serializable representation of SPGroup for serialization over network
    /// </summary>
    [Serializable]
    public sealed class UpgradeInternalPBGroup : UpgradeInternalPBMember
    {
        /// <summary>
        /// The name of the group.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// SPGroup.AllowMembersEditMembership
        /// </summary>
        public bool? AllowMembersEditMembership { get; set; }
        /// <summary>
        /// SPGroup.AllowRequestToJoinLeave
        /// </summary>
        public bool? AllowRequestToJoinLeave { get; set; }
        /// <summary>
        /// SPGroup.AutoAcceptRequestToJoinLeave
        /// </summary>
        public bool? AutoAcceptRequestToJoinLeave { get; set; }
        /// <summary>
        /// SPGroup.Description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// SPGroup.OnlyAllowMembersViewMembership
        /// </summary>
        public bool? OnlyAllowMembersViewMembership { get; set; }
        /// <summary>
        /// SPGroup.Owner
        /// </summary>
        public UpgradeInternalPBMember Owner { get; set; }
        /// <summary>
        /// SPGroup.RequestToJoinLeaveEmailSetting
        /// </summary>
        public string RequestToJoinLeaveEmailSetting { get; set; }

        /// <summary>
        /// SPGroup.Users
        /// </summary>
        public List<UpgradeInternalPBUser> Users { get; set; }
    }

    /// <summary>
    /// Base object to UpgradeInternalPBListItem and UpgradeInternalPBListFolder
    /// </summary>
    [Serializable]
    public abstract class UpgradeInternalPBItem : UpgradeInternalPBSerializedObject
    {
        /// <summary>
        /// Position of this item in relation to other items.
        /// </summary>
        public int OrdinalId { get; set; }
        /// <summary>
        /// SPListItem.Fields.ShowInListSettings
        /// </summary>
        public List<UpgradeInternalPBField> Fields { get; set; }
    }
}
