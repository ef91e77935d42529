using System;
using System.Collections.Generic;
using Melretro.Dorvetro.Shared.ContentDB;
namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    /// <summary>
    /// Backing object wrapper class used for a SharePoint content tree node.
    /// </summary>
    
    [Serializable()]    
    class TreeNodeBackingObject
    {
        /// <summary>
        /// Constructor for a root node.
        /// </summary>
        /// <param name="itemId">itemId of the node</param>
        /// <param name="containerGuid">Container GUID</param>
        /// <param name="backupSetGuid">Backupset GUID</param>
        /// <param name="itemPath">Item path</param>
        public TreeNodeBackingObject(int itemId, Guid containerGuid, Guid backupSetGuid, List<string> itemPath)
        {
            this.BackupSetGuid = backupSetGuid;
            this.ContainerGuid = containerGuid;
            this.ItemId = itemId;
            this.ItemPath = itemPath;
        }


        /// <summary>
        /// Constructor for a node.
        /// </summary>
        /// <param name="itemId">itemId of the node</param>
        /// <param name="spContentNode">SPContentNode object</param>
        /// <param name="spContentMetadata">SPContentMetadata object</param>
        /// <param name="itemPath">Item path</param>
        public TreeNodeBackingObject(int itemId, SpContentNode spContentNode, SpContentMetadata spContentMetadata, List<string> itemPath)
        {
            this.spContentNode = spContentNode;
            this.spContentMetadata = spContentMetadata;
            this.ItemId = itemId;
            this.ItemPath = itemPath;
        }

        public Guid BackupSetGuid { get; set; }
        public Guid ContainerGuid { get; set; }
        public int ItemId { get; set; }
        public List<string> ItemPath { get; set; }
        public SpContentNode spContentNode { get; set; }
        public SpContentMetadata spContentMetadata { get; set; }
    }
}
