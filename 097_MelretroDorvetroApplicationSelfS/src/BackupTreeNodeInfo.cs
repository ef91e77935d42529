/*
 * Describes one node of a backup tree by numeric ID, name, and either a container type or a
 * content-database type, and gives it an ordering, an identity comparer and a compact text form.
 * CompareTo sorts nodes by container type first and then by name. BackupTreeNodeInfoComparer
 * treats two nodes as the same when their name and container type match, ignoring the ID.
 * GenerateCompactSerialString turns a node list into an underscore-joined, URL-encoded string of
 * IDs, and ParseCompactSerialString turns that string back into a list of integers, so only the
 * IDs survive a round trip.
 */
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using Melretro.Dorvetro.Shared;
using Melretro.Dorvetro.Shared.ContentDB;

namespace Melretro.Dorvetro.Application.SelfServiceCommon
{
    [Serializable]
    public class BackupTreeNodeInfo : IComparable
    {
        #region Constructors
        public BackupTreeNodeInfo()
        {
        }

        /// <summary>
        /// Sets the container type and leaves CdbType at its default; the next constructor does the
        /// reverse, so each node carries one of the two kinds unless a property is set later.
        /// </summary>
        public BackupTreeNodeInfo(int nodeId, String nodeName, BackupNodeContainerTypes nodeType)
        {
            NodeId = nodeId;
            NodeName = nodeName;
            NodeType = nodeType;
        }

        public BackupTreeNodeInfo(int nodeId, String nodeName, SpContentType cdbType)
        {
            NodeId = nodeId;
            NodeName = nodeName;
            CdbType = cdbType;
        }
        #endregion //Constructors

        #region Properties
        public int NodeId { get; set; }

        public String NodeName { get; set; }

        public BackupNodeContainerTypes NodeType { get; set; }

        public SpContentType CdbType { get; set; }
        #endregion //Properties

        #region Public Methods
        /// <summary>
        /// Orders by the integer value of NodeType and falls back to NodeName only within the same
        /// type, so all nodes of one container type sort together. Anything that is null or not a
        /// BackupTreeNodeInfo throws ArgumentException, and CdbType and NodeId play no part in the
        /// order.
        /// </summary>
        public int CompareTo(Object obj)
        {
            var result = 0;

            if (obj != null && obj is BackupTreeNodeInfo)
            {
                var nodeInfo = (BackupTreeNodeInfo)obj;
                
                if (NodeType == nodeInfo.NodeType)
                {
                    result = NodeName.CompareTo(nodeInfo.NodeName);
                }
                else
                {
                    result = ((int)NodeType).CompareTo((int)nodeInfo.NodeType);
                }
            }
            else
            {
                throw new ArgumentException();
            }

            return result;
        }

        public static String GenerateCompactSerialString(List<BackupTreeNodeInfo> nodeList)
        {
            String encodedList;

            if (nodeList == null)
            {
                encodedList = null;
            }
            else if (nodeList.Count == 0)
            {
                encodedList = String.Empty;
            }
            else
            {
                // For IDs 3, 17 and 42 the joined string is "3_17_42", which is then URL key-value
                // encoded. A null list passes null to the encoder, and an empty list passes an
                // empty string.
                var nodeIdList = nodeList.Select(node => node.NodeId.ToString()).ToArray();
                encodedList = String.Join(Globals.SERIAL_DELIMITER_1, nodeIdList);
            }

            return SPHttpUtility.UrlKeyValueEncode(encodedList);
        }

        public static List<int> ParseCompactSerialString(String serialNodes)
        {
            List<int> nodeIdList;

            if (serialNodes == null)
            {
                nodeIdList = null;
            }
            else if (serialNodes.Trim().Length == 0)
            {
                nodeIdList = new List<int>();
            }
            else
            {
                var normNodes = SPHttpUtility.UrlKeyValueDecode(serialNodes);
                var nodeIdStrings = normNodes.Split(Globals.SERIAL_DELIMITER_1.ToCharArray());
                // Each piece must be a whole Int32; a non-numeric or empty piece, as in "3__4",
                // makes Int32.Parse throw FormatException.
                nodeIdList = new List<int>(nodeIdStrings.Select(id => Int32.Parse(id)));
            }

            return nodeIdList;
        }
        #endregion //Public Methods
    }

    //IdentityComparer class for easier uniqueness evaluation between BackupTreeNodeInfo objects.
    public class BackupTreeNodeInfoComparer : IEqualityComparer<BackupTreeNodeInfo>
    {
        public bool Equals(BackupTreeNodeInfo x, BackupTreeNodeInfo y)
        {
            bool result;

            if (Object.ReferenceEquals(x, y))
            {
                result = true;
            }
            else if (x == null || y == null)
            {
                result = false;
            }
            else
            {
                // NodeId and CdbType are ignored, so nodes with the same name and type but
                // different IDs count as duplicates, for example under Distinct.
                result = (x.NodeName == y.NodeName && x.NodeType == y.NodeType);
            }

            return result;
        }

        public int GetHashCode(BackupTreeNodeInfo obj)
        {
            int result;

            if (obj == null)
            {
                result = 0;
            }
            else
            {
                var hashName = obj.NodeName.GetHashCode();
                var hashType = obj.NodeType.GetHashCode();

                // The XOR combines the same two fields that Equals compares, so equal nodes always
                // produce equal hashes.
                result = hashName ^ hashType;
            }

            return result;
        }
    }
}
