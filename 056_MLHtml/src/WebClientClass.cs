using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;


#pragma warning disable 1591

namespace MLHtml
{
    [Guid("109DE081-4CBB-42B0-86C2-C9FBF9B0C932")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IWebClientEvent))]
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class WebClientClass : IWebClient, WebClient, IWebClientEvent_Event
    {
        //
        // Instance methods for WebClientClass
        //
        [DispId(1610743826)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Load([In, MarshalAs(UnmanagedType.BStr)] string bsURL);

        [DispId(1610743827)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Save([In, MarshalAs(UnmanagedType.BStr)] string bsFileName);

        [DispId(1610743828)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Abort();

        [DispId(0x00000001)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void LoadHtml([In, MarshalAs(UnmanagedType.BStr)] string bsHtml);
    }
}
