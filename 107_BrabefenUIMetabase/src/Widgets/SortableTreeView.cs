/*
 * Sorts a WinForms tree view's child nodes using the native tree-view control's callback sort
 * message. Sort builds a comparer for the requested sort type and stores it in a field. It then
 * sends the message with a marshalled delegate. The control calls CompareNodes for pairs of
 * children, and CompareNodes maps them back to nodes, compares them and negates the result for
 * descending order. Deeper levels are sorted by recursion.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
    public class SortableTreeView : TreeView
    {
        #region Methods

        /// <summary>
        /// Each Sort call sets this before the native sort message is sent, and CompareNodes reads
        /// it during that call, so it holds the most recent sort's comparer.
        /// </summary>
        private TreeNodeComparer m_comparer;

        public int CompareNodes(IntPtr ptrHandle1, IntPtr ptrHandle2, IntPtr lParamSort)
        {
            try
            {
                SortableTreeNode oNode1 = (SortableTreeNode)TreeNode.FromHandle(this, ptrHandle1);
                SortableTreeNode oNode2 = (SortableTreeNode)TreeNode.FromHandle(this, ptrHandle2);
                int iResult = this.m_comparer.Compare(oNode1, oNode2);
                // A nonzero lParamSort flips the sign, so a comparer result of 3 becomes -3 for
                // descending order.
                return lParamSort == IntPtr.Zero ? iResult : -iResult;
            }
            catch (Exception ex)
            {
                // Any failure, such as a child that is not a SortableTreeNode and so fails the
                // cast, makes the pair count as equal instead of stopping the sort.
                return 0;
            }
        }

        #endregion

        #region PublicMethods

        public void Sort(TreeNode node,  bool bRecursive, SortType sortType, SortDirection iDir)
        {
            this.m_comparer = new TreeNodeComparer(sortType);
            //The callback is given each item's lParam: a node whose sort values were set before it joined the tree has none yet.
            foreach (TreeNode oChild in node.Nodes)
                if (oChild is SortableTreeNode) ((SortableTreeNode)oChild).SetHandle();
            Interop.TVSORTCB oTVSort = new Interop.TVSORTCB();
            oTVSort.hParent = node.Handle;
            oTVSort.lpfnCompare = new Interop.CompareNodesDelegate(this.CompareNodes);
            // This matches the sign check in CompareNodes: 1 means descending and zero means
            // ascending.
            oTVSort.lParam = iDir == SortDirection.Descending ? new IntPtr(1) : IntPtr.Zero;
            // The message sorts only the direct children of hParent.
            Interop.SendMessage(this.Handle, Interop.TVM_SORTCHILDRENCB, IntPtr.Zero, ref oTVSort);
            // Recursion sorts every deeper level, sorting each parent's children before their own
            // children.
            if(bRecursive)
            {
                foreach (TreeNode oNode in node.Nodes)
                {
                    this.Sort(oNode, bRecursive, sortType, iDir);
                }
            }
        }

        #endregion

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
        }

        public SortableTreeView()
        {
        }

        private class Interop
        {
            public const int TV_FIRST = 0x1100;
            public const int TVM_SORTCHILDREN = TV_FIRST + 19;
            public const int TVM_SORTCHILDRENCB = TV_FIRST + 21;

            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, ref TVSORTCB lParam);

            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

            public delegate int CompareNodesDelegate(IntPtr ptrHanlde1, IntPtr ptrHandle2, IntPtr lParamSort);

            /// <summary>
            /// The fields follow the native sort-callback struct's order, because the struct is
            /// passed by reference to the control.
            /// </summary>
            public struct TVSORTCB
            {
                public IntPtr hParent;
                [MarshalAs(UnmanagedType.FunctionPtr)]
                public CompareNodesDelegate lpfnCompare;
                public IntPtr lParam;
            }
        }
        public enum SortType
        {
            Alphabetic = 0,
            ByValue1 = 1,
            ByValue2 = 2
        }

        public enum SortDirection
        {
            Ascending = 0,
            Descending = 1
        }
    }
}
