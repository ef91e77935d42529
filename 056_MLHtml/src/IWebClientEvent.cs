/*
 * Declares the callback interface a listener implements to follow a load: StartLoading, then
 * Progress with counts, a status code and a message, then StopLoading. It is IUnknown-based, so
 * calls go through the vtable rather than IDispatch.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
    [Guid("C0B410DB-29A1-44E0-A734-694904EB28D8")]
    [TypeLibType(TypeLibTypeFlags.FOleAutomation)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IWebClientEvent
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void StartLoading();
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Progress([In] int iProgress, [In] int iProgressMax, [In] int iStatusCode, [In, MarshalAs(UnmanagedType.BStr)] string bsMessage);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        void StopLoading();
    }
}
