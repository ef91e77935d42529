using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
    [Guid("D4D1A40E-CC8F-4FF9-80A5-BD9A0B22F23D")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class HTMLDocWrapperClass : IHTMLDocWrapper, HTMLDocWrapper
    {
        //
        // Instance methods for HTMLDocWrapperClass
        //
        [DispId(1610743821)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Initialize([In, MarshalAs(UnmanagedType.IUnknown)] object pHTMLDocument, [In, MarshalAs(UnmanagedType.BStr)] string bsSourceURL);

        [DispId(1610743822)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object SelectSingleNode([In, MarshalAs(UnmanagedType.BStr)] string bsXPath);

        [DispId(1610743823)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void HighlightNode([In, MarshalAs(UnmanagedType.IDispatch)] object pNode);

        [DispId(1610743824)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ClearHighlightedNodes();

        [DispId(1610743825)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void HighlightPath([In, MarshalAs(UnmanagedType.BStr)] string bsPath);

        [DispId(0x00000001)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string GetNodePath([In, MarshalAs(UnmanagedType.IUnknown)] object pHTMLDOMNode);
    }
}
