/*
 * Holds a serializable snapshot of a web for the backup set: its admin logins, the ids of its
 * subwebs, lists and deleted lists, a settable subweb count and its root folder. Only the admin
 * logins come from the constructor; the id lists start empty and callers fill them through the
 * getters. AddIndexDocuments indexes the web itself and then the root folder tree below it.
 */
using System;
using System.Collections.Generic;
using Lucene.Net.Index;


namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBWeb data model object class used to serialize and store the PBWeb object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBWeb : PBWeb
    {
        /// <summary>
        /// Child webs and lists are held as Guids, not objects, so indexing this web doesn't
        /// descend into them.
        /// </summary>
        private readonly List<Guid> webs = new List<Guid>();
        private readonly List<Guid> lists = new List<Guid>();
        private readonly List<Guid> deletedLists = new List<Guid>();
        private readonly List<String> siteAdmins = new List<String>();
        private readonly List<String> webAdmins = new List<String>();
        private Int32 allSubwebsCount;
        

        /// <summary>
        /// Both admin sequences are copied item by item into lists owned by this object; a null
        /// sequence throws when enumerated.
        /// </summary>
        public BackupSetPBWeb(Guid id, Guid? parentWeb, Guid siteId, String name, String title, String absoluteUrl, 
            String serverRelativeUrl, Boolean isRootWeb, 
            IEnumerable<String> siteAdmins, IEnumerable<String> webAdmins, Boolean hasUniqueRoleDefinitions, Boolean hasUniqueRoleAssignments) 
            : base(id, parentWeb, siteId, name, title, absoluteUrl, serverRelativeUrl, isRootWeb, hasUniqueRoleDefinitions, hasUniqueRoleAssignments)
        {
            foreach (String admin in siteAdmins)
            {
                this.siteAdmins.Add(admin);
            }
            foreach (String admin in webAdmins)
            {
                this.webAdmins.Add(admin);
            }            
        }

        public BackupSetPBFolder RootFolder { get; set; }

        public List<Guid> Webs
        {
            get { return webs; }
        }

        public List<Guid> Lists
        {
            get { return lists; }
        }

        public List<String> SiteAdmins
        {
            get { return siteAdmins; }
        }

        public List<String> WebAdmins
        {
            get { return webAdmins; }
        }

        public List<Guid> DeletedLists
        {
            get { return deletedLists; }
        }

        public Int32 AllSubwebsCount
        {
            get { return allSubwebsCount; }
            set { allSubwebsCount = value; }
        }


        /// <summary>
        /// RootFolder must be set before this call, or the root folder step throws a
        /// NullReferenceException. The web is indexed with the caller's parent data. The root
        /// folder then gets ids extended with this web and a path extended with its Name. It goes
        /// through the five-argument overload, so isListRootFolder is false and the folder adds its
        /// own name to the path its files and subfolders receive, unlike a list's root folder.
        /// </summary>
        public override void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, String parentIds, String allParentIds, String parentPath)
        {
            base.AddIndexDocuments(indexWriter, backupSetGuid, parentIds, allParentIds, parentPath);

            RootFolder.AddIndexDocuments(indexWriter, backupSetGuid, AddParentId(parentIds), AddParentId(allParentIds), AddParentPath(parentPath, Name));                
        }


    }
}
