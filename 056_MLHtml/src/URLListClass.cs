/*
 * Binds the URL list to its native COM class. ComImport with this Guid makes new URLListClass()
 * ask COM to create the object registered under it, and the runtime routes each extern
 * InternalCall method to that object instead of running managed code. The DispIds match IURLList.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
    [Guid("1C63917D-BE6B-4700-9BFE-F38498C3CC06")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class URLListClass : IURLList, URLList, IEnumerable
    {
        //
        // Instance methods for URLListClass
        //
        [DispId(-4)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern IEnumerator GetEnumerator();

        [DispId(1610743811)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Clear();

        [DispId(1610743812)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Append([In, MarshalAs(UnmanagedType.Interface)] URL inItem);

        /// <summary>
        /// The index is a plain int, and the COM object alone decides what happens when it is out
        /// of range.
        /// </summary>
        [DispId(1610743813)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Remove([In] int iIndex);
    }
}
