using System;
using System.Collections;
using System.ComponentModel;

namespace Brabefen.UI.Metabase.Widgets
{
	/// <summary>
	/// A PropertyDescriptorCollection with a configurable sort using IComparer.
	/// </summary>
	public class QuickPropertyDescriptorCollection : PropertyDescriptorCollection
	{
		/// <summary>
		/// Creates PropertyDescriptorCollection
		/// </summary>
		/// <param name="props">An array of PropertyDescriptors.</param>
		public QuickPropertyDescriptorCollection(PropertyDescriptor[] props) : base (props)
		{
		}

		#region sorting

		/// <summary>
		/// Sorts the members of this PropertyDescriptorCollection, using the specified IComparer.
		/// </summary>
		/// <param name="comparer">A comparer to use to sort the properties.</param>
		/// <returns>The sorted PropertyDescriptorCollection. If no names were provided,returns an empty PropertyDescriptorCollection.</returns>
		public override PropertyDescriptorCollection Sort(IComparer comparer)
		{
			return base.Sort(comparer);
		}

		/// <summary>
		/// Sorts the members of this PropertyDescriptorCollection.
		/// </summary>
		/// <returns>The sorted PropertyDescriptorCollection. If no names were provided,returns an empty PropertyDescriptorCollection.</returns>
		/// <remarks>
		/// Uses the inner custom comparer to sort.
		/// </remarks>
		public override PropertyDescriptorCollection Sort()
		{
			return this.Sort(new QuickPropertyComparer());
		}

		/// <summary>
		/// Sorts the members of this PropertyDescriptorCollection, using the specified IComparer.
		/// </summary>
		/// <param name="names">An array of strings describing the order in which to sort the properties.</param>
		/// <param name="comparer">A comparer to use to sort the properties.</param>
		/// <returns>The sorted PropertyDescriptorCollection. If no names were provided,returns an empty PropertyDescriptorCollection.</returns>
		public override PropertyDescriptorCollection Sort(string[] names, IComparer comparer)
		{
			return base.Sort(names, comparer);
		}

		/// <summary>
		/// Sorts the members of this PropertyDescriptorCollection, using the specified IComparer.
		/// </summary>
		/// <param name="names">An array of strings describing the order in which to sort the properties.</param>
		/// <returns>The sorted PropertyDescriptorCollection. If no names were provided,returns an empty PropertyDescriptorCollection.</returns>
		public override PropertyDescriptorCollection Sort(string[] names)
		{
			return base.Sort(names);
		}
		#endregion
	}
}
