/*
 * Shows an XmlNode tree in a TreeView and the attributes of the selected node in a PropertyGrid.
 * Each TreeNode keeps its XmlNode in Tag, which the naming, merging and selection code all read
 * back. Setting XML rebuilds the tree or merges into it, while the three naming properties only
 * relabel existing nodes through GetNodeName. Selecting a node wraps its XmlNode in
 * XMLNodeWrapper, whose descriptors expose each attribute as a read-only string property.
 */
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Windows.Forms.Design;
using System.ComponentModel;

namespace TestSystem.Widgets
{
    public partial class GenericXMLVisualizer : UserControl
    {
        #region Members
        private XmlNode m_xml;
        private bool m_bUseAttributeAsNodeName;
        private string m_sAttributeToUseAsNodeName;
        private bool m_bShowNodeType;
        #endregion

        #region Constructors
        public GenericXMLVisualizer()
        {
            InitializeComponent();
        }
        #endregion

        #region Properties
        public XmlNode XML
        {
            get
            {
                return m_xml;
            }
            set
            {
                // The field is set before the update because UpdateXmlTreeView reads it back
                // through XML.
                m_xml = value;
                UpdateXmlTreeView();
            }
        }

        public bool UseAttributeAsNodeName
        {
            get
            {
                return m_bUseAttributeAsNodeName;
            }
            set
            {
                m_bUseAttributeAsNodeName = value;
                UpdateXmlTreeViewNodeNames();
            }
        }

        public string AttributeToUseAsNodeName
        {
            get
            {
                return m_sAttributeToUseAsNodeName;
            }
            set
            {
                m_sAttributeToUseAsNodeName = value;
                UpdateXmlTreeViewNodeNames();
            }
        }

        public bool ShowNodeType
        {
            get
            {
                return m_bShowNodeType;
            }
            set
            {
                m_bShowNodeType = value;
                UpdateXmlTreeViewNodeNames();
            }
        }
        #endregion

        #region Helper Methods
        private void UpdateXmlTreeView()
        {
            // BeginUpdate stops repainting during the bulk change; EndUpdate sits in finally so
            // painting resumes even if building throws.
            w_tvXmlTree.BeginUpdate();
            
            try
            {
                if( XML == null )
                {
                    w_tvXmlTree.Nodes.Clear();
                }
                else if( w_tvXmlTree.Nodes.Count > 0 && XmlNodesAreEqual( XML, (XmlNode) w_tvXmlTree.Nodes[0].Tag ) )
                {
                    // The new root matches the shown root by name, type and attributes, so the
                    // existing nodes are merged in place, and TreeNode objects that stay keep
                    // their expanded state.
                    UpdateXmlTreeViewNode( XML, w_tvXmlTree.Nodes[0] );
                }
                else
                {
                    // A different root, or an empty tree, gets a fresh build of the whole subtree.
                    w_tvXmlTree.Nodes.Clear();
                    w_tvXmlTree.Nodes.Add( CreateTreeNode(XML) );
                }
            }
            finally
            {
                w_tvXmlTree.EndUpdate();
            }
        }

        /// <summary>
        /// Recursively merges an XML subtree into an existing TreeNode: each XML child is paired
        /// with the first not yet paired existing tree child whose Tag compares equal and is
        /// updated in place; otherwise a new subtree is appended. Unpaired tree children are removed.
        /// </summary>
        private void UpdateXmlTreeViewNode( XmlNode node, TreeNode treeNode )
        {
            treeNode.Text = GetNodeName( node );
            // Tag is replaced with the new XmlNode so that selection and relabeling read the
            // current document rather than the one first shown.
            treeNode.Tag = node;

            // Existing children are copied first, so nodes appended below are never candidates for
            // matching and the collection isn't enumerated while it grows.
            List<TreeNode> childTreeNodes = new List<TreeNode>();
            foreach( TreeNode childTreeNode in treeNode.Nodes )
                childTreeNodes.Add( childTreeNode );

            TreeNode matchingChildTreeNode;
            foreach( XmlNode childXmlNode in node.ChildNodes )
            {
                matchingChildTreeNode = null;

                foreach( TreeNode childTreeNode in childTreeNodes )
                {
                    // Pairing goes by XmlNodesAreEqual, not by position: if siblings <a/><b/>
                    // become <b/><a/>, each still finds its old tree node.
                    if( XmlNodesAreEqual( childXmlNode, (XmlNode) childTreeNode.Tag ) )
                    {
                        matchingChildTreeNode = childTreeNode;
                        break;
                    }
                }

                if( matchingChildTreeNode == null )
                    treeNode.Nodes.Add( CreateTreeNode( childXmlNode ) );
                else
                {
                    childTreeNodes.Remove( matchingChildTreeNode );
                    UpdateXmlTreeViewNode( childXmlNode, matchingChildTreeNode );
                }
            }

            // Tree children left unpaired have no XML counterpart any more.
            foreach( TreeNode staleTreeNode in childTreeNodes )
                staleTreeNode.Remove();
        }

        /// <summary>
        /// Builds a fresh TreeNode subtree depth-first, one per entry in ChildNodes, so text and
        /// comment nodes appear too, each tagged with its XmlNode.
        /// </summary>
        private TreeNode CreateTreeNode( XmlNode node )
        {
            TreeNode treeNode = new TreeNode();
            treeNode.Text = GetNodeName( node );
            treeNode.Tag = node;

            foreach( XmlNode childNode in node.ChildNodes )
                treeNode.Nodes.Add( CreateTreeNode( childNode ) );

            return treeNode;
        }

        /// <summary>
        /// Reruns GetNodeName over every node after a naming setting changes; the tree's structure
        /// and Tags are left as they are.
        /// </summary>
        private void UpdateXmlTreeViewNodeNames()
        {
            foreach( TreeNode node in w_tvXmlTree.Nodes )
                UpdateTreeNodeName( node );
        }

        private void UpdateTreeNodeName( TreeNode node )
        {
            node.Text = GetNodeName( (XmlNode) node.Tag );

            foreach( TreeNode childNode in node.Nodes )
                UpdateTreeNodeName( childNode );
        }

        /// <summary>
        /// Picks the label: the named attribute's value when that mode is on and the node has the
        /// attribute, otherwise node.Name, followed by the node type when ShowNodeType is set. With
        /// AttributeToUseAsNodeName "id", &lt;step id="login"&gt; reads "login", and with
        /// ShowNodeType it reads "login (Element)".
        /// </summary>
        private string GetNodeName( XmlNode node )
        {
            string sName = null;

            // Non-element nodes such as text have null Attributes, so they fall through to
            // node.Name, for example "#text".
            if( UseAttributeAsNodeName && !string.IsNullOrEmpty( AttributeToUseAsNodeName ) && node.Attributes != null )
            {
                XmlAttribute attribute = node.Attributes[AttributeToUseAsNodeName];
                if( attribute != null )
                    sName = attribute.Value;
            }

            if( sName == null )
                sName = node.Name;

            if( ShowNodeType )
                sName += " (" + node.NodeType.ToString() + ")";

            return sName;
        }

        /// <summary>
        /// Decides whether a tree node can be reused by comparing only name, node type and the
        /// attribute set; children and text content take no part.
        /// </summary>
        private bool XmlNodesAreEqual( XmlNode node1, XmlNode node2 )
        {
            if( ( node1 == null && node2 != null ) || ( node1 != null && node2 == null ) )
                return false;

            if( node1 == null )
                return true;

            if(    node1.Name != node2.Name 
                || node1.NodeType != node2.NodeType )
                return false;

            // Attributes is null for non-element nodes, so two such nodes with the same name and
            // type count as equal whatever their text.
            if( node1.Attributes == null || node2.Attributes == null )
                return node1.Attributes == node2.Attributes;

            // Equal counts, plus every attribute of node1 found in node2 with the same value, mean
            // the sets match in any order: id="1" x="2" equals x="2" id="1".
            if( node1.Attributes.Count != node2.Attributes.Count )
                return false;

            foreach( XmlAttribute attr in node1.Attributes )
            {
                XmlAttribute matchingAttr = node2.Attributes[attr.Name];
                if( matchingAttr == null )
                    return false;

                if( attr.Value != matchingAttr.Value )
                    return false;
            }

            return true;
        }

        private void UpdatePropertyDisplay()
        {
            XmlNode selectedNode = null;
            if( w_tvXmlTree.SelectedNode != null )
                selectedNode = (XmlNode) w_tvXmlTree.SelectedNode.Tag;
                
            if( selectedNode == null )
            {
                try
                {
                    w_pgXmlAttributes.SelectedObject = null;
                }
                catch( Exception ) { }
                
                // With nothing selected, or a selected node without a Tag, the grid is cleared and
                // disabled.
                w_pgXmlAttributes.Enabled = false;
                return;
            }

            w_pgXmlAttributes.Enabled = true;
            // A new wrapper is made for each selection; the grid reads its properties through
            // ICustomTypeDescriptor instead of XmlNode's own members.
            w_pgXmlAttributes.SelectedObject = new XMLNodeWrapper( selectedNode );
        }
        #endregion

        #region User Interface Event Handlers
        /// <summary>
        /// Runs after every selection change, so the grid always follows the current node.
        /// </summary>
        private void w_tvXmlTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            UpdatePropertyDisplay();
        }
        #endregion

        /// <summary>
        /// Presents an XmlNode to the PropertyGrid as an object whose only properties are its
        /// attributes. Every other ICustomTypeDescriptor member falls back to default type
        /// information for the wrapper itself.
        /// </summary>
        private class XMLNodeWrapper : ICustomTypeDescriptor
        {
            private XmlNode m_node;

            public XMLNodeWrapper( XmlNode node )
            {
                m_node = node;
            }

            public XmlNode XMLNode
            {
                get
                {
                    return m_node;
                }
            }

            public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The attribute filter passed in is ignored, so every XML attribute is always
                // listed.
                return GetProperties();
            }

            public PropertyDescriptorCollection GetProperties()
            {
                List<PropertyDescriptor> properties = new List<PropertyDescriptor>();

                if( m_node.Attributes != null )
                {
                    foreach( XmlAttribute attr in m_node.Attributes )
                        properties.Add( new XMLAttributeProperty( attr ) );
                }

                return new PropertyDescriptorCollection( properties.ToArray() );
            }

            public AttributeCollection GetAttributes()
            {
                // The true argument makes TypeDescriptor skip custom descriptors, which keeps
                // these calls from coming back into this class.
                return TypeDescriptor.GetAttributes( this, true );
            }

            public string GetClassName()
            {
                return TypeDescriptor.GetClassName( this, true );
            }

            public string GetComponentName()
            {
                return TypeDescriptor.GetComponentName( this, true );
            }

            public TypeConverter GetConverter()
            {
                return TypeDescriptor.GetConverter( this, true );
            }

            public EventDescriptor GetDefaultEvent()
            {
                return TypeDescriptor.GetDefaultEvent( this, true );
            }

            public PropertyDescriptor GetDefaultProperty()
            {
                return TypeDescriptor.GetDefaultProperty( this, true );
            }

            public object GetEditor(Type editorBaseType)
            {
                return TypeDescriptor.GetEditor( this, editorBaseType, true );
            }

            public EventDescriptorCollection GetEvents(Attribute[] attributes)
            {
                return TypeDescriptor.GetEvents( this, attributes, true );
            }

            public EventDescriptorCollection GetEvents()
            {
                return TypeDescriptor.GetEvents( this, true );
            }

            public object GetPropertyOwner(PropertyDescriptor pd)
            {
                // Returning the XmlNode instead of the wrapper makes the grid pass the node as the
                // component to GetValue, which is why GetValue expects an XmlNode.
                return m_node;
            }

            /// <summary>
            /// Describes one XML attribute as a string property named after it. Writes and resets
            /// do nothing and IsReadOnly is true, so the grid offers no editing.
            /// </summary>
            private class XMLAttributeProperty : PropertyDescriptor
            {
                private XmlAttribute m_attr;

                public XMLAttributeProperty( XmlAttribute attr )
                    : base( attr.Name, null )
                {
                    m_attr = attr;
                }

                public override string Category
                {
                    get
                    {
                        // Grouping by the owner element's name puts every row of one node under a
                        // single heading, for example "step".
                        return m_attr.OwnerElement.Name;
                    }
                }

                public override object GetValue(object component)
                {
                    if( component == null )
                        return null;

                    if( !( component is XmlNode ) )
                        throw new Exception( "Invalid type supplied to GetValue" );

                    XmlNode node = (XmlNode) component;
                    // The value is looked up by Name on the component passed in, not read from the
                    // stored attribute, and a component without that attribute yields null.
                    if( node.Attributes[this.Name] == null )
                        return null;
                                                
                    return node.Attributes[this.Name].Value;
                }

                public override Type PropertyType
                {
                    get 
                    {
                        return typeof( string );
                    }
                }

                public override Type ComponentType
                {
                    get 
                    {
                        return typeof( XmlNode );
                    }
                }

                public override void SetValue(object component, object value)
                {
                    // do nothing
                }

                public override void ResetValue(object component)
                {
                    // do nothing
                }

                /// <summary>
                /// Returning false here and in CanResetValue means the grid never treats a value as
                /// changed from its default or offers to reset it.
                /// </summary>
                public override bool ShouldSerializeValue(object component)
                {
                    return false;
                }

                public override bool CanResetValue(object component)
                {
                    return false;
                }

                public override bool IsReadOnly
                {
                    get
                    {
                        return true;
                    }
                }
            }
        }
    }
}
