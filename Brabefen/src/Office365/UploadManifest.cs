using System;
using System.Collections.Generic;

namespace Brabefen.Office365
{
    /// <summary>Collects documents, users and field values into a migration-pipeline package for SharePoint Online.</summary>
    public interface IUploadManager
    {
        /// <summary>Stores the content in the package folder and returns its local file name.</summary>
        string SaveDocument(byte[] contents);

        int GetNextItemId();

        /// <summary>Adds the user to the package's user map and returns its id there.</summary>
        int AddUser(ManifestUser user);

        /// <summary>The target list's fields that the manifest carries.</summary>
        IEnumerable<Field> FieldNames { get; }
    }

    public class ManifestUser
    {
        public string Login { get; set; }
        public bool IsSiteAdmin { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Guid FieldId { get; set; }
        public string Access { get; set; }
        public string Type { get; set; }
    }

    /// <summary>One file entry of the migration manifest.</summary>
    public class ManifestFileItem
    {
        public ManifestFileItem()
        {
            FieldValues = new List<Field>();
        }

        public string Filename { get; set; }
        public string LocalFilename { get; set; }
        public long FileSize { get; set; }
        public string TargetParentPath { get; set; }
        public int ListItemIntegerId { get; set; }
        public Guid ItemGuid { get; set; }
        public string Version { get; set; }
        public string ModerationStatus { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeLastModified { get; set; }
        public string ContentTypeId { get; set; }
        public string CheckinComment { get; set; }
        public int Author { get; set; }
        public int ModifiedBy { get; set; }
        public List<Field> FieldValues { get; private set; }
    }
}
