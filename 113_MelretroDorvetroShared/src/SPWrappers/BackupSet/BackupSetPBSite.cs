/*
 * Holds a serializable snapshot of a site collection for the backup set: its root web id, owner,
 * secondary contact, administrator logins and total subweb count, all fixed at construction.
 * AddIndexDocuments passes indexing to the base class with parent data that already includes this
 * site.
 */
using System;
using System.Collections.Generic;
using Lucene.Net.Index;

namespace Melretro.Dorvetro.Shared.SPWrappers.BackupSet
{
    /// <summary>
    /// This class is a copy of the PBSite data model object class used to serialize and store the PBSite object in the backup set.
    /// </summary>
    [Serializable]
    public sealed class BackupSetPBSite : PBSite
    {
        private readonly Guid rootWeb;
        private readonly String owner;
        private readonly String secondaryContact;
        private readonly List<String> siteAdmins = new List<String>();
        private readonly Int32 allSubwebsCount;
     

        /// <summary>
        /// Copies the admin logins into the site's own list, so later changes to the caller's list
        /// don't reach it; a null siteAdmins throws when the loop enumerates it.
        /// </summary>
        public BackupSetPBSite(Guid id, Guid webApplicationId, String webApplicationName, Guid rootWebId, String url, Int32 allSubwebsCount,
                               String owner, String secondaryContact, List<String> siteAdmins) : 
            base(id, webApplicationId, webApplicationName, url)
        {
            this.owner = owner;
            this.secondaryContact = secondaryContact;
            rootWeb = rootWebId;
            this.allSubwebsCount = allSubwebsCount;
            foreach (String siteAdmin in siteAdmins)
            {
                this.siteAdmins.Add(siteAdmin);   
            }
        }

        public Guid RootWeb
        {
            get { return rootWeb; }
        }

        public String Owner
        {
            get { return owner; }
        }

        public String SecondaryContact
        {
            get { return secondaryContact; }
        }

        /// <summary>
        /// Returns the live list: the readonly field fixes only the reference, so callers can still
        /// add or remove entries.
        /// </summary>
        public List<String> SiteAdmins
        {
            get { return siteAdmins; }
        }

        public Int32 AllSubwebsCount
        {
            get { return allSubwebsCount; }
        }


        public override void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, String parentIds, String allParentIds, String parentPath)
        {
            // The site's own document is indexed with ids and path already extended by AddParentId
            // and AddParentPath, unlike BackupSetPBWeb, which passes the caller's values to its
            // base; no child objects are indexed here.
            base.AddIndexDocuments(indexWriter, backupSetGuid, AddParentId(parentIds), AddParentId(allParentIds), AddParentPath(parentPath, Name));            
        }


    }
}
