using System.Collections.Generic;
using System.Linq;
using Melretro.Dorvetro.Shared.Helpers;
using System;
using System.Security;

namespace Melretro.Dorvetro.Shared.ContentDB
{
    /// <summary>
    /// Collection of nodes retrieved from Sharepoint Content database.
    /// </summary>
    [Serializable]
    public sealed class SpContentNode
    {
        // Create private variables that should not have public modifier.
        private readonly String _id;
        private readonly String _displayName;
        private readonly SpContentType _spType;
        private readonly bool _contentFromDb;
        private readonly List<SpContentNode> _subNodes;
        private string _hostNamedSiteUrl;
        private readonly string _createdBy;
        private readonly DateTime _createdDate;
        private readonly string _modifiedBy;
        private readonly DateTime _modifiedDate;
        private string _urlLink;

        private bool _WasCopied;
        private ImageType _icon;
        private ImageType _parentIcon;
        private readonly List<ImageType> _parentTypeList;
        private bool _loadEnabled;

        // Create public variables and create getters and setters when needed
        /// <summary>
        /// Tells if this node does have SSL as its url type
        /// </summary>
        public bool HasSSLEnabled { get; set; }
        /// <summary>
        /// Represents hostnamed URL 
        /// </summary>
        public string HostNamedSiteUrl
        {
            get { return _hostNamedSiteUrl; }
            set { _hostNamedSiteUrl = value; }
        }

        /// <summary>
        /// Tells if this node was copied from the source
        /// </summary>
        public bool WasCopied
        {
            get 
            { 
                return _WasCopied; 
            }
            set 
            { 
                _WasCopied = value; 
            }
        }

       /// <summary>
       /// Icon to be displayed on the ui
       /// </summary>
        public ImageType Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }
       
        /// <summary>
        /// Icon to be displayed on the ui
        /// </summary>
        public ImageType ParentListIcon
        {
            get { return _parentIcon; }
            set { _parentIcon = value; }
        }

        /// <summary>
        /// List of Icons that are allowed when trying to select a file an create a copy/move
        /// </summary>
        public List<ImageType> ParentTypeList
        {
            get { return _parentTypeList; }
        }

        /// <summary>
        /// If node is disabled for loading, this node is not going to be shown
        /// </summary>
        public bool LoadEnabled
        {
            get { return _loadEnabled; }
            set { _loadEnabled = value; }
        }

        /// <summary>
        /// Stores the URL of the site/whatever was instantiated this node
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Stores the URL for the parent web, only if this node is in need to know it 
        /// </summary>
        public string ParentWebUrl { get; set; }

        /// <summary>
        /// this flag is important to know if this node contains a sharepoint icon that is used as prefix on his display value
        /// </summary>
        public bool HasListPrefix { get; set; }
        
        /// <summary>
        /// This variable stores the ID of the parent if needed
        /// </summary>
        public string ParentID { get; set; }

        /// <summary>
        /// Returns the entire list of paths of this tree and all its childs
        /// </summary>
        public List<string> NodesPath { get; set; }

        /// <summary>
        /// In SharePoint Server, could this node be sub node of a Web Application.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// Instantiate a new node for <see cref="SpContentTree"/> 
        /// </summary>
        /// <param name="id">identifier of the shareponit element</param>
        /// <param name="displayName">display name of this element. Typically is the URL resource</param>
        /// <param name="contentFromDb">Tells if the content node came from SP Repository</param>
        /// <param name="spType">What type of node this is</param>
        /// <param name="icon">Icon to be display on the UI</param>
        /// <param name="createDate">Create date of the content object</param>
        /// <param name="modifiedDate">Modified date of the content object</param>
        /// <param name="urlLink">Sometimes the display name is not html parseable, in order to create a good URL link use this param to create html link</param>
        public SpContentNode(String id, String displayName, bool contentFromDb, SpContentType spType, ImageType icon = ImageType.None, string createdBy = "",
                            string modifiedBy = "", DateTime createDate = new DateTime(), DateTime modifiedDate = new DateTime(), string urlLink = "")
        {
            _id = id;
            _displayName = displayName;
            _contentFromDb = contentFromDb;
            _spType = spType;
            Selected = false;
            _subNodes = new List<SpContentNode>();
            _WasCopied = false;
            _icon = icon;
            _parentTypeList = new List<ImageType>();
            _loadEnabled = true;
            HostNamedSiteUrl = string.Empty;
            _createdBy = createdBy;
            _modifiedBy = modifiedBy;
            _createdDate = createDate;
            _modifiedDate = modifiedDate;
            _urlLink = urlLink;
        }

        /// <summary>
        /// Display name of this element. Typically is the URL resource
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
        }

        /// <summary>
        /// What type of node this is
        /// </summary>
        public SpContentType SpType
        {
            get { return _spType; }
        }

        /// <summary>
        ///  if this element is a site collection
        /// </summary>
        public bool IsSiteCollection
        {
            get { return _spType == SpContentType.SiteCollection; }
        }

        /// <summary>
        /// if this element is a farm
        /// </summary>
        public bool IsFarm
        {
            get { return _spType == SpContentType.Farm; }
        }

        /// <summary>
        ///  if this element is a Content database
        /// </summary>
        public bool IsContentDB
        {
            get { return _spType == SpContentType.ContentDb; }
        }

        /// <summary>
        /// if this element is a list
        /// </summary>
        public bool IsList
        {
            get { return _spType == SpContentType.List; }
        }
        
        /// <summary>
        /// if this element is a web application
        /// </summary>
        public bool IsWebApplication
        {
            get { return _spType == SpContentType.WebApplication; }
        }

        /// <summary>
        /// if this node is a web
        /// </summary>
        public bool IsWeb
        {
            get { return _spType == SpContentType.Web; }
        }

        public bool IsListItem
        {
            get { return _spType == SpContentType.ListItem; }
        }

        /// <summary>
        /// If this node has child nodes
        /// </summary>
        public bool HasChildren
        {
            get { return _subNodes.Any(); }
        }

        /// <summary>
        /// Adds a node as children of this node
        /// </summary>
        /// <param name="childNode">node to be added</param>
        public void AddNode(SpContentNode childNode)
        {
            if (!_subNodes.Contains(childNode))
            {
                _subNodes.Add(childNode);
            }
        }

        /// <summary>
        /// Removes a node from the children collection
        /// </summary>
        public void RemoveNode(SpContentNode childNode)
        {
            _subNodes.Remove(childNode);
        }

        /// <summary>
        /// Tells if this node was selected by the user
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Children collection
        /// </summary>
        public List<SpContentNode> SubNodes
        {
            get { return _subNodes; }
        }
        
        /// <summary>
        /// GUID of this element
        /// </summary>
        public string Id
        {
            get { return _id; }
        }
 
        /// <summary>
        /// Tells if the content node came from SP Repository
        /// </summary>
        public bool ContentFromDb
        {
            get { return _contentFromDb; }
        }

        /// <summary>
        /// Cloned a node without values relevant to the tree structure (SubNodes collection and Selected property)
        /// this is useful in order to create selected nodes collection for future pruning.
        /// </summary>
        /// <returns>a clone of this node</returns>
        public SpContentNode Clone()
        {
            return new SpContentNode(_id, _displayName, _contentFromDb, _spType, createdBy: "", modifiedBy: "", createDate: new DateTime(),
                                     modifiedDate: new DateTime(), urlLink: "");
        }

        /// <summary>
        /// if this node is a parent of another element
        /// </summary>
        public bool IsParentNode
        {
            get
            {
                switch (_spType)
                {
                    case SpContentType.ContentDb:
                    case SpContentType.SiteCollection:
                    case SpContentType.WebApplication:
                    case SpContentType.Web:
                    case SpContentType.List:
                    case SpContentType.Folder:
                        return true;
                }
                return false;
            }
        }

        private SpContentNode Prune() 
        {
            SpContentNode prunedNode = Clone();
            
            foreach (var node in this.SubNodes) 
            {
                if (node.Selected) 
                {
                    prunedNode.AddNode(node);
                }
            }

            return prunedNode;
        }

        /// <summary>
        /// Collects selecteds node and the branches from root to them.
        /// </summary>
        /// <param name="selectedNodes">prunedTree</param>
        /// <returns>if one or more sub nodes are selected</returns>
        public bool CollectSelectedNodes(List<SpContentNode> selectedNodes)
        {
            if (this.Selected)
            {
                selectedNodes.Add(this);
                return true;
            }

            List<SpContentNode> subNodesList = new List<SpContentNode>();

            foreach (var node in this.SubNodes)
            {
                if(!node.CollectSelectedNodes(subNodesList))
                {
                    selectedNodes.Add(this.Prune());
                    subNodesList.Clear();
                    break;
                }
            }

            selectedNodes.AddRange(subNodesList);

            return true;
        }

        /// <summary>
        /// Collects the top node selected  and the branches from root to them.
        /// </summary>
        public bool CollectTopLevelNodes(List<SpContentNode> selectedNodes)
        {
            if (this.Selected)
            {
                if (IsParentNode)
                {
                    selectedNodes.Add(this);

                    return true;
                }
                return false;
            }

            List<SpContentNode> subNodesList = new List<SpContentNode>();

            foreach (var node in this.SubNodes)
            {
                if (!node.CollectTopLevelNodes(subNodesList))
                {
                    selectedNodes.Add(this.Prune());
                    subNodesList.Clear();
                    break;
                }
            }

            selectedNodes.AddRange(subNodesList);

            return true;
        }

        /// <summary>
        /// Collects all the nodes of the same type
        /// </summary>
        /// <param name="type">node type to search for</param>
        /// <param name="nodes">collection that's going to store all the nodes</param>
        public void GetSelectedNodes(SpContentType type, List<SpContentNode> nodes)
        {
            if (Selected == false)
            {
                foreach (var node in this._subNodes)
                {
                    node.GetSelectedNodes(type, nodes);
                }
            }
            else
            {
                if (this._spType == type)
                {
                    nodes.Add(this);
                }
            }
        }

        public string GetSelectableParentType()
        {
            if (Selected)
            {
                switch (_spType)
                {
                    case SpContentType.File:
                        return "Folder";
                    case SpContentType.ListItem:
                        return "List";
                    case SpContentType.Folder:
                        return "List, Folder, Site Collection or Web Site";
                    case SpContentType.List:
                        return "Site Collection or Web Site";
                    case SpContentType.SiteCollection:
                        return "Web Application";
                    case SpContentType.Web:
                        return "Site Collection";
                }
            }
            else
            {
                foreach (var node in _subNodes)
                {
                    var aux = node.GetSelectableParentType();

                    if (!string.IsNullOrEmpty(aux))
                        return aux;
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes any node that's not type of search
        /// </summary>
        public void PruneDifferentTypeNodes(SpContentType type)
        {
            List<SpContentNode> tempCollection = new List<SpContentNode>();

            foreach (var node in _subNodes)
            {
                if (node.SpType == type)
                {
                    tempCollection.Add(node);
                }
                if (node.IsWeb)
                {
                    node.PruneDifferentTypeNodes(type);
                    if (node.SpType != type && node.SubNodes.Any())
                    {
                        tempCollection.Add(node);
                    }
                }
            }
            _subNodes.Clear();
            _subNodes.AddRange(tempCollection);
        }

        /// <summary>
        /// Validate if this node can be a valid target
        /// </summary>
        /// <param name="node">node to be validated</param>
        public bool ValidateNodeTarget(SpContentNode node)
        {
            if (Selected)
            {
                switch (_spType)
                {
                    case SpContentType.File:
                        return node._spType.Equals(SpContentType.FormFolder);
                    case SpContentType.ListItem:
                        return (node._spType.Equals(SpContentType.Folder) || node._spType.Equals(SpContentType.List));
                    case SpContentType.Folder:
                        return node._spType.Equals(SpContentType.List) || node._spType.Equals(SpContentType.Folder) ||
                               node._spType.Equals(SpContentType.SiteCollection) ||
                               node._spType.Equals(SpContentType.Web);
                    case SpContentType.List:
                        return node._spType.Equals(SpContentType.SiteCollection) ||
                               node._spType.Equals(SpContentType.Web);
                    case SpContentType.SiteCollection:
                        return node._spType.Equals(SpContentType.WebApplication);
                    case SpContentType.Web:
                        return node._spType.Equals(SpContentType.SiteCollection) ||
                               node._spType.Equals(SpContentType.Web);
                }
            }
            else
            {
                foreach (var aux in _subNodes)
                {
                    if (aux.ValidateNodeTarget(node))
                        return true;
                }
            }

            return false;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is SpContentNode))
                return false;

            return Id.Equals((obj as SpContentNode).Id);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public string CreatedBy
        {
            get { return _createdBy; }
        }

        public DateTime CreatedDate
        {
            get { return _createdDate; }
        }

        public string ModifiedBy
        {
            get { return _modifiedBy; }
        }

        public DateTime ModifiedDate
        {
            get { return _modifiedDate; }
        }

        public string UrlLink
        {
            get { return _urlLink; }
            set { _urlLink = value; }
        }
    }

    /// <summary>
    /// DTO to pass parameters to define the behaviour of the load child nodes method inside the sharepoint service.
    /// </summary>
    [Serializable]
    public class LoadSpNodeOptions
    {
        private readonly SpContentMetadata _metadata;
        private readonly SpContentNode _node;
        private readonly List<ImageType> _parentTypeList; // <-- controls the posibe valid targets of a content tree node. 
        private SpContentType _selectedType; // <-- this item controls not only the type of the selected node, also pass validation mandatory stuff

        public SpContentMetadata Metadata
        {
            get { return _metadata; }
        }

        public SpContentNode Node
        {
            get { return _node; }
        }

        public List<ImageType> ParentTypeList
        {
            get { return _parentTypeList; }
        }

        public SpContentType SelectedType
        {
            get { return _selectedType; }
            set { _selectedType = value; }
        }

        /// <summary>
        /// Instantiate a new LoadSpNodeOptions. 
        /// </summary>
        /// <param name="node">Node to be need to be expanded</param>
        /// <param name="metadata">Metadata of the repository if this node comes from a content tree </param>
        public LoadSpNodeOptions(SpContentNode node, SpContentMetadata metadata = null)
        {
            _metadata = metadata;
            _node = node;
            _parentTypeList = new List<ImageType>();
            _selectedType = SpContentType.None;
        }

        public SpContentNode CreateSpContentNode(string id, string displayName, SpContentType spType, ImageType icon = ImageType.None, string createdBy = "", string modifiedBy = "",
                                                 DateTime createDate = new DateTime(), DateTime modifyDate = new DateTime(), string url = "")
        {
            var spNode = new SpContentNode(id, displayName, FromContentDb, spType, createdBy: createdBy, modifiedBy: modifiedBy, createDate: createDate,
                                           modifiedDate: modifyDate, urlLink: url) { Icon = icon };

            if (spNode.IsParentNode)
            {
                switch (_selectedType)
                {
                    case SpContentType.Folder:
                        spNode.LoadEnabled = ((spType != SpContentType.List) && (spType != SpContentType.Folder));
                        spNode.HostNamedSiteUrl = HostNamedUrl;
                        break;
                    case SpContentType.File:
                    case SpContentType.ListItem:
                        spNode.LoadEnabled = ((spType != SpContentType.List) && (spType != SpContentType.Folder));
                        spNode.HostNamedSiteUrl = HostNamedUrl;
                        break;

                    case SpContentType.List:
                        spNode.LoadEnabled = ((spType != SpContentType.SiteCollection) && (spType != SpContentType.Web));
                        spNode.HostNamedSiteUrl = HostNamedUrl;
                        break;
                    case SpContentType.Web:
                        spNode.LoadEnabled = ((spType != SpContentType.SiteCollection) && (spType != SpContentType.Web));
                        spNode.HostNamedSiteUrl = HostNamedUrl;
                        break;
                    case SpContentType.SiteCollection:
                        spNode.LoadEnabled = (spType != SpContentType.WebApplication);
                        break;
                }

            }

            if (spType == SpContentType.ListItem || spType == SpContentType.Folder)
            {
                spNode.ParentTypeList.Add(_node.Icon);
            }

            spNode.HasSSLEnabled = this.Node.HasSSLEnabled;

            return spNode;
        }

        public string HostNamedUrl
        {
            get
            {
                if (Node.IsSiteCollection)
                {
                    if (SharedHelper.IsHostNamedUrl(Node.Id))
                        return Node.Id;
                }

                return Node.HostNamedSiteUrl;
            }
        }

        /// <summary>
        /// tells if this node is going to be created from the content Db or Live from SP
        /// </summary>
        public bool FromContentDb
        {
            get { return _metadata != null; }
        }
    }

    /// <summary>
    /// Tree structure representation of SPContent data.
    /// </summary>
    [Serializable]
    public sealed class SpContentTree
    {
        private readonly Guid _contentMetadataId;
        private readonly SpContentNode _root;
        private readonly int _spMajorVersion;

        public SpContentTree(SpContentNode root, int spMajorVersion, Guid contentMetadataId)
        {
            if (root == null)
                throw new ArgumentException("Invalid Node root value.");

            _root = root;
            _spMajorVersion = spMajorVersion;
            _contentMetadataId = contentMetadataId;
        }

        public SpContentNode Root
        {
            get { return _root; }
        }

        public int SharepointVersion
        {
            get { return _spMajorVersion; }
        }

        public Guid ContentMetadataId
        {
            get { return _contentMetadataId; }
        }

        public List<SpContentTree> PruneTree()
        {
            List<SpContentTree> selectedContentTrees = new List<SpContentTree>();

            var selectedNodes = new List<SpContentNode>();

            Root.CollectSelectedNodes(selectedNodes);

            foreach (var node in selectedNodes) 
            {
                selectedContentTrees.Add(new SpContentTree(node, _spMajorVersion, _contentMetadataId));
            }

            return selectedContentTrees;
        }

        public List<SpContentTree> PruneTree(SpContentType type)
        {
            List<SpContentTree> selectedContentTrees = new List<SpContentTree>();

            var selectedNodes = new List<SpContentNode>();

            Root.GetSelectedNodes(type, selectedNodes);

            foreach (var node in selectedNodes)
            {
                selectedContentTrees.Add(new SpContentTree(node, _spMajorVersion, _contentMetadataId));
            }

            return selectedContentTrees;
        }

        /// <summary>
        /// Get all the nodes that are selected
        /// </summary>
        /// <param name="type">type of node to be searched for</param>
        public List<SpContentNode> GetSelectedNodes(SpContentType type)
        {
            List<SpContentNode> nodes = new List<SpContentNode>();

            _root.GetSelectedNodes(type, nodes);

            return nodes;
        }

        public bool ValidateNodeTarget(SpContentNode node)
        {
            return _root.ValidateNodeTarget(node);
        }

        public string GetSelectableParenteType()
        {
            return _root.GetSelectableParentType();
        }
    }
}
