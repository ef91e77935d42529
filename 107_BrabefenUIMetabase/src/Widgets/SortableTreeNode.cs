using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// A tree node that carries values used for sorting.
	/// </summary>
	public class SortableTreeNode : TreeNode
	{
		#region Interop
		/// <summary>
		/// Interop wrapper
		/// </summary>
		private class Interop
		{
			public const Int32 TVM_SETITEM = 0x1100 + 63;
			public const Int32 TVIF_PARAM = 0x0004;
 
			[StructLayout (LayoutKind.Sequential, CharSet=CharSet.Auto)]
			public struct TVITEM
			{
				public uint		mask;
				public IntPtr	hItem;
				public uint		state;
				public uint		stateMask;
				public IntPtr	pszText;
				public int		cchTextMax;
				public int		iImage;
				public int		iSelectedImage;
				public int		cChildren;
				public IntPtr	lParam;
			}

			[DllImport("User32", CharSet=CharSet.Auto)]
			public static extern IntPtr SendMessage (IntPtr hWnd, int msg, IntPtr wParam, ref TVITEM lParam);		
		}
		#endregion

		#region Fields		
		private object m_sortValue1;
		private object m_sortValue2;
		private bool m_bHandleSet = false;
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets/sets a value that can be compared with other SortValues
		/// </summary>
		public object SortValue1
		{
			get{return m_sortValue1;}
			set{m_sortValue1 = value; SetHandle();}
		}

		/// <summary>
		/// Gets/sets a value that can be compared with other SortValues
		/// </summary>
		public object SortValue2
		{
			get{return m_sortValue2;}
			set{m_sortValue2 = value; SetHandle();}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Uses interop to store the node's handle in the native tree item's lParam.
		/// </summary>
		internal void SetHandle()
		{
			if(TreeView != null && m_bHandleSet == false)
			{
				Interop.TVITEM tvi;
				tvi = new Interop.TVITEM();
				tvi.mask = Interop.TVIF_PARAM;
				tvi.hItem = Handle;
				tvi.lParam = Handle;
				Interop.SendMessage(TreeView.Handle, Interop.TVM_SETITEM, IntPtr.Zero, ref tvi);
				m_bHandleSet = true;
			}
		}
		#endregion 
	}
}
