/*
 * Orders SortableTreeNode objects by a primary and a secondary property, each with its own
 * direction. Both properties are read through TypeDescriptor property descriptors chosen from the
 * sort type in the constructor. Compare consults the secondary key only when the primary values
 * tie, and treats nulls and any failure as equal.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// Used to sort tree nodes.
	/// </summary>
	public class TreeNodeComparer :IComparer
	{
		private PropertyDescriptor	m_sortProp1;
		private PropertyDescriptor	m_sortProp2;
		private SortableTreeView.SortType m_sortType;
		private SortableTreeView.SortDirection m_sortDir1;
		private SortableTreeView.SortDirection m_sortDir2;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public TreeNodeComparer(SortableTreeView.SortType sortType)
		{
			m_sortType = sortType;
			// Alphabetic sorts by Text ascending and ByValue1 by SortValue1 ascending, and both
			// break ties on SortValue2 descending. Any other sort type puts SortValue2 descending
			// first and SortValue1 ascending second.
			if (sortType == SortableTreeView.SortType.Alphabetic)
			{
				m_sortProp1 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["Text"];
				m_sortDir1 = SortableTreeView.SortDirection.Ascending;
				m_sortProp2 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["SortValue2"];
				m_sortDir2 = SortableTreeView.SortDirection.Descending;
			}
			else if (sortType == SortableTreeView.SortType.ByValue1)
			{
				m_sortProp1 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["SortValue1"];
				m_sortDir1 = SortableTreeView.SortDirection.Ascending;
				m_sortProp2 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["SortValue2"];
				m_sortDir2 = SortableTreeView.SortDirection.Descending;
			}
			else
			{
				m_sortProp1 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["SortValue2"];
				m_sortDir1 = SortableTreeView.SortDirection.Descending;
				m_sortProp2 = TypeDescriptor.GetProperties(typeof(SortableTreeNode))["SortValue1"];
				m_sortDir2 = SortableTreeView.SortDirection.Ascending;
			}
		}

		/// <summary>
		/// Gets the sort type.
		/// </summary>
		public SortableTreeView.SortType SortType{
			get{return m_sortType;}
		}
		
		/// <summary>
		/// Compares two non-generic objects, determines which should be ordered ahead of the other.
		/// </summary>
		public int Compare(object x, object y)
		{
			try
			{
				object oProp1Value1 = m_sortProp1.GetValue(x);
				object oProp1Value2 = m_sortProp1.GetValue(y);
				// A null value on either side makes the pair equal and skips the secondary key
				// entirely.
				if (oProp1Value1 == null || oProp1Value2 == null)
					return 0;

				int iReturnValue = 0;
				// When both values implement IComparable they are compared with CompareTo;
				// otherwise their ToString text is compared. A descending direction multiplies the
				// result by -1, so a SortValue1 of 3 against 5 gives a negative result ascending
				// and a positive one descending.
				if (oProp1Value1 is IComparable && oProp1Value2 is IComparable)
					iReturnValue = ((IComparable)oProp1Value1).CompareTo(oProp1Value2) * ((m_sortDir1 == SortableTreeView.SortDirection.Ascending) ? 1 : -1);
				else
					iReturnValue = (oProp1Value1.ToString()).CompareTo(oProp1Value2.ToString()) * ((m_sortDir1 == SortableTreeView.SortDirection.Ascending) ? 1 : -1);

				if (iReturnValue == 0)
				{
					object oProp2Value1 = m_sortProp2.GetValue(x);
					object oProp2Value2 = m_sortProp2.GetValue(y);
					if (oProp2Value1 == null || oProp2Value2 == null)
						return 0;

					if (oProp2Value1 is IComparable && oProp2Value2 is IComparable)
						return ((IComparable)oProp2Value1).CompareTo(oProp2Value2) * ((m_sortDir2 == SortableTreeView.SortDirection.Ascending) ? 1 : -1);
					else
						return (oProp2Value1.ToString()).CompareTo(oProp2Value2.ToString()) * ((m_sortDir2 == SortableTreeView.SortDirection.Ascending) ? 1 : -1);
				}
				else
					return iReturnValue;
			}
			catch (Exception)
			{
				// Any exception thrown while reading or comparing the values makes the pair
				// compare equal.
				return 0;
			}
		}
	}
}
