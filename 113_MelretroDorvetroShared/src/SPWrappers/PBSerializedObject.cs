/*
 * Common base for the wrapped objects: it holds id, name, display name, a selection flag and a
 * change type, and writes one Lucene document per object into a search index. AddIndexDocuments
 * extends the parent id chains with AddParentId and trims the path with AddParentPath, then adds
 * the document under a lock on the writer; derived types may override it. Two objects are equal
 * when their ids match.
 */
using System;
using System.Text;
using System.Runtime.Serialization;
using Lucene.Net.Index;
using Lucene.Net.Documents;
using System.Collections.Generic;

namespace Melretro.Dorvetro.Shared.SPWrappers
{
   [Serializable]
   [KnownType("GetServiceModelKnownTypes")]
   public abstract class PBSerializedObject : IEquatable<PBSerializedObject>
   {
      private Guid id;
      private string displayName;
      private string name;
      private bool? selected;
      private DifferentialChangeType changeType;

      public bool? Selected
      {
         get { return selected; }
         // Writes are dropped, not rejected, while SelectedAllowed is false, so the earlier value
         // stays in place.
         set
         {
            if (SelectedAllowed)
            {
               selected = value;
            }
         } 
      }
      public bool SelectedAllowed { get; set; } = true;
      public Guid Id
      {
         get { return id; }
         set { id = value; }
      }
      public string Name
      {
         get { return name; }
         set { name = value; }
      }
      public string DisplayName
      {
         get { return displayName; }
         set { displayName = value; }
      }

      public DifferentialChangeType ChangeType
      {
         get { return changeType; }
         set { changeType = value; }
      }

      /// <summary>
      /// The shorter constructors pass null for what they omit; a null name or display name later
      /// keeps that field out of the index document.
      /// </summary>
      protected PBSerializedObject(Guid id) : this(id, null, null) { }

      protected PBSerializedObject(Guid id, string name) : this(id, name, null) { }

      protected PBSerializedObject(Guid id, string name, string displayName)
      {
         this.id = id;
         this.name = name;
         this.displayName = displayName;
      }

      private Document ConstructIndexDocument(Guid backupSetGuid, string parentIds, string allParentIds, string parentPath)
      {
         Document document = new Document();
         document.Add(new Field("objectId", Id.ToString(), Field.Store.YES, Field.Index.NO));
         document.Add(new Field("backupSetGuid", backupSetGuid.ToString(), Field.Store.YES, Field.Index.NO));

         document.Add(new Field("parentIds", parentIds, Field.Store.YES, Field.Index.NO));
         document.Add(new Field("allParentIds", allParentIds, Field.Store.YES, Field.Index.NO));  // This is complete list of parent ids.

         // AddIndexDocuments passes null here when the incoming path is empty, so such objects get
         // no parentPath field.
         if (parentPath != null)
         {
            document.Add(new Field("parentPath", parentPath, Field.Store.YES, Field.Index.NO));
         }

         if (Name != null)
         {
            document.Add(new Field("name", Name, Field.Store.YES, Field.Index.ANALYZED));
         }

         if (DisplayName != null)
         {
            document.Add(new Field("displayName", DisplayName, Field.Store.NO, Field.Index.ANALYZED));  // To save space this is NO store because DisplayName is same as Name.
         }

         return document;
      }

      public virtual void AddIndexDocuments(IndexWriter indexWriter, Guid backupSetGuid, string parentIds, string allParentIds, string parentPath)
      {
         // This type is serialized to a single doc
         lock (indexWriter)
         {
            // The lock makes threads that share the writer add documents one at a time; any
            // failure is logged as a warning and swallowed, so the caller carries on with the next
            // object.
            try
            {
               // Both id chains get this object's own entry appended before use; the path only has
               // a trailing slash trimmed, as no name is joined to it.
               indexWriter.AddDocument(ConstructIndexDocument(backupSetGuid, AddParentId(parentIds), AddParentId(allParentIds), AddParentPath(parentPath, null)));
            }
            catch (Exception e)
            {
               Logger.Instance.Warn(String.Format("Could not add index document for object {0} with ID {1} because of: {2}", name, id, e.Message), e);
            }
         }
      }

      /// <summary>
      /// Example: for a LivePBWeb with id g, an empty input gives "LivePBWeb:g" and "LivePBList:a"
      /// gives "LivePBList:a,LivePBWeb:g"; the runtime type name is used, so each derived type
      /// writes its own name.
      /// </summary>
      public string AddParentId(string parentIds)
      {
         // Type names are not localized
         return String.IsNullOrEmpty(parentIds) ? String.Format("{0}:{1}", GetType().Name, Id) : String.Format("{0},{1}:{2}", parentIds, GetType().Name, Id);
      }

      /// <summary>
      /// One trailing slash is removed before joining. Examples: ("sites/a/", "b") gives
      /// "sites/a/b"; ("sites/a/", null) gives "sites/a"; ("", "b") gives "b"; an empty path
      /// returns parentName as passed.
      /// </summary>
      protected string AddParentPath(string parentPath, string parentName)
      {
         if (!String.IsNullOrEmpty(parentPath) && parentPath.EndsWith("/"))
         {
            parentPath = parentPath.Remove(parentPath.Length - 1);
         }

         return String.IsNullOrEmpty(parentPath) ? parentName : String.IsNullOrEmpty(parentName) ? parentPath : String.Format("{0}/{1}", parentPath, parentName);
      }

      /// <summary>
      /// Called by name through the KnownType attribute; a derived type must appear here for the
      /// data contract serializer to accept it where this base type is declared.
      /// </summary>
      private static IEnumerable<Type> GetServiceModelKnownTypes()
      {
         return new[]
                   {
                      typeof(BackupSet.BackupSetPBFile),
                      typeof(BackupSet.BackupSetPBFolder),
                      typeof(BackupSet.BackupSetPBList),
                      typeof(BackupSet.BackupSetPBListItem),
                      typeof(BackupSet.BackupSetPBSite),
                      typeof(BackupSet.BackupSetPBWeb),
                      typeof(Live.LivePBFolder),
                      typeof(Live.LivePBList),
                      typeof(Live.LivePBListItem),
                      typeof(Live.LivePBServer),
                      typeof(Live.LivePBServiceInstance),
                      typeof(Live.LivePBSite),
                      typeof(Live.LivePBWeb),
                      typeof(Live.LivePBWebApplication)
                   };
      }

      public override string ToString()
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendFormat("Name: {0}", name);
         return sb.ToString();
      }
      /// <summary>
      /// Runs before the stream's values are applied, so an object whose stream lacks a change type
      /// ends with None.
      /// </summary>
      [OnDeserializing]
      void SetOptionalFields(System.Runtime.Serialization.StreamingContext sc)
      {
         changeType = DifferentialChangeType.None;
      }

      #region IEquatable
      /// <summary>
      /// Equality rests on the id only, so two objects of different derived types with the same id
      /// are equal.
      /// </summary>
      public bool Equals(PBSerializedObject other)
      {
         if (other == null)
            return false;
         if (this.id.Equals(other.id))
            return true;
         else
            return false;
      }
      #endregion
   }
}
