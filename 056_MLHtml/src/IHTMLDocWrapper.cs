/*
 * Declares the dual COM interface of the page wrapper: load a document, find and highlight nodes
 * by XPath, get a node's path, and read the page as XHTML. HTMLDocWrapper carries the same Guid
 * plus a CoClass attribute, so C# code can write new HTMLDocWrapper() and get an
 * HTMLDocWrapperClass.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
	[Guid("5503D47E-DFFE-4A92-BEFB-28FE6423C228")]
	[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
	[ComImport]
	public interface IHTMLDocWrapper
	{
		/// <summary>
		/// The document arrives as a plain IUnknown and the source URL separately.
		/// HTMLDocWrapperClass hands both to Page.FromDocument and replaces any page it held
		/// before.
		/// </summary>
		[DispId(1610743821)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Initialize([In, MarshalAs(UnmanagedType.IUnknown)] object pHTMLDocument, [In, MarshalAs(UnmanagedType.BStr)] string bsSourceURL);
		
		[DispId(1610743822)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		object SelectSingleNode([In, MarshalAs(UnmanagedType.BStr)] string bsXPath);
		
		[DispId(1610743823)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void HighlightNode([In, MarshalAs(UnmanagedType.IDispatch)] object pNode);
		
		[DispId(1610743824)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void ClearHighlightedNodes();
		
		[DispId(1610743825)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void HighlightPath([In, MarshalAs(UnmanagedType.BStr)] string bsPath);
		
		[DispId(0x00000001)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetNodePath([In, MarshalAs(UnmanagedType.IUnknown)] object pHTMLDOMNode);

		string XHTML { get; }
		XHTMLOptions XHTMLOptions { get; set; }
	}

	[Guid("5503D47E-DFFE-4A92-BEFB-28FE6423C228")]
	[CoClass(typeof(HTMLDocWrapperClass))]
	[ComImport]
	public interface HTMLDocWrapper : IHTMLDocWrapper
	{
	}
}
