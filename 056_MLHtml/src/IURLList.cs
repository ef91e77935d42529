/*
 * Declares a COM collection of URL objects that can be enumerated, cleared, appended to and
 * shortened by index. URLList is the creatable name that maps to URLListClass, and URL itself
 * exposes only a read-write Href.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
	[Guid("CA22A686-03CF-42AA-9A25-7E29D4849CA3")]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComImport]
	public interface IURLList : IEnumerable
	{
		/// <summary>
		/// DispId -4 is the automation id for enumeration, and the custom marshaler turns the .NET
		/// IEnumerator into a COM IEnumVARIANT. The new modifier hides IEnumerable.GetEnumerator,
		/// so this marshalled version is the one declared here.
		/// </summary>
		[DispId(-4)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
		
		[DispId(1610743811)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Clear();
		
		[DispId(1610743812)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Append([In, MarshalAs(UnmanagedType.Interface)] URL inItem);
		
		[DispId(1610743813)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Remove([In] int iIndex);
	}

	[Guid("CA22A686-03CF-42AA-9A25-7E29D4849CA3")]
	[CoClass(typeof(URLListClass))]
	[ComImport]
	public interface URLList : IURLList
	{
	}

	[Guid("6C1B2D1E-5E0B-4B8C-9E63-0F1D8C7A3B21")]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComImport]
	public interface URL
	{
		string Href { get; set; }
	}
}
