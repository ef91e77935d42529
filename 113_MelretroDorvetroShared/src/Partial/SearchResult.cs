/*
 * Carries one search hit from a partial backup set: the backup set id, the top-level tree the hit
 * was found in, the hit's resource id and a string of parent ids. These four values are fixed at
 * construction. AllParentIds and ParentPath are settable working values, filled while a results
 * list is built and meant to be set to null before the object is serialized.
 */
using System;
using Melretro.Dorvetro.Shared.SPWrappers;
using Melretro.Dorvetro.Shared.Partial;
using Melretro.Dorvetro.Shared.SPWrappers.Live;

namespace Melretro.Dorvetro.Shared.Partial
{
    /// <summary>
    /// Represents one item in a list search results from a partial backup set
    /// </summary>
    [Serializable]
    public sealed class SearchResult
    {
        #region Properties
        private readonly Guid backupSetGuid;
        /// <summary>
        /// Gets the backup set guid that contains this search result
        /// </summary>
        public Guid BackupSetGuid
        {
            get
            {
                return backupSetGuid;
            }
        }

        /// <summary>
        /// Holds a reference to the whole top-level tree, not just the hit itself.
        /// </summary>
        private readonly PBSerializedObject topLevelObject;
        /// <summary>
        /// Gets the top level object that contains this search result
        /// </summary>
        public PBSerializedObject TopLevelObject
        {
            get
            {
                return topLevelObject;
            }
        }

        private readonly Guid searchResultObjectId;
        /// <summary>
        /// Gets the resource ID of the search result object
        /// </summary>
        public Guid SearchResultObjectId
        {
            get
            {
                return searchResultObjectId;
            }
        }

        /// <summary>
        /// Nothing here parses this string; its layout is decided by whoever constructs the result.
        /// </summary>
        private readonly string parentIds;
        /// <summary>
        /// Gets the parent IDs list of the search result in order to perform row by row pruning
        /// </summary>
        public string ParentIds
        {
            get
            {
                return parentIds;
            }
        }

        /// <summary>
        /// Unlike the fields above, this one is not readonly and stays null until a caller sets it.
        /// </summary>
        private string allParentIds;
        /// <summary>
        /// Gets or sets a string that represent all parent objects of the search result
        /// </summary>
        /// <remarks>
        /// Used only for building the results list, should be set to null prior to serialization
        /// </remarks>
        public string AllParentIds
        {
            get
            {
                return allParentIds;
            }
            set
            {
                allParentIds = value;
            }
        }

        /// <summary>
        /// Also writable and null until set; it holds display text rather than ids.
        /// </summary>
        private string parentPath;
        /// <summary>
        /// Gets or sets a string that represent the parent path of the search result (name of parent objects, separated by slashes "/")
        /// </summary>
        /// <remarks>
        /// Used only for building the results list, should be set to null prior to serialization
        /// </remarks>
        public string ParentPath
        {
            get
            {
                return parentPath;
            }
            set
            {
                parentPath = value;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="SearchResult"/> class
        /// </summary>
        /// <param name="backupSetGuid">A GUID that uniquely identifies the backup set on disk</param>
        /// <param name="topLevelObject">The top level object that contains this search result</param>
        /// <param name="searchResultObjectId">The resource ID of the search result object</param>
        /// <param name="parentIds">A string that represents a list of the parent object IDs of this search result</param>
        public SearchResult(Guid backupSetGuid, PBSerializedObject topLevelObject, Guid searchResultObjectId, string parentIds)
        {
            this.backupSetGuid = backupSetGuid;
            // The tree is stored by reference, so later changes to that object show through
            // TopLevelObject.
            this.topLevelObject = topLevelObject;
            this.searchResultObjectId = searchResultObjectId;
            // Readonly fields like this one can be assigned only here, which keeps the hit's
            // identity fixed.
            this.parentIds = parentIds;
        }
        #endregion
    }
}
