using System;
using System.Collections;
using System.ComponentModel;
namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// A Comparer for PropertyDescriptors.
	/// </summary>
	public class QuickPropertyComparer : IComparer
	{
		/// <summary>
		/// Compares two properties.
		/// </summary>
		/// <param name="o1">A property.</param>
		/// <param name="o2">A property.</param>
		/// <returns>A negative value if o1 sorts first, 0 if the properties are equal or either is not a property, a positive value if o2 sorts first.</returns>
		public int Compare(object o1, object o2)
		{
			PropertyDescriptor p1 = o1 as PropertyDescriptor;
			PropertyDescriptor p2 = o2 as PropertyDescriptor;

			if ((p1 == null) || (p2 == null))
				return 0;

			return p1.DisplayName.CompareTo(p2.DisplayName);
		}
	}
}
