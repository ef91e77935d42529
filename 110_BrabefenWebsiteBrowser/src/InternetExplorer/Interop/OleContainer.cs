using System;
using System.Runtime.InteropServices;

namespace Brabefen.Website.Browser.InternetExplorer.Interop
{
    /// <summary>OLE container of a document's embedded objects (the frames of an MSHTML page).</summary>
    [ComImport, Guid("0000011B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleContainer
    {
        void ParseDisplayName([In, MarshalAs(UnmanagedType.Interface)] object pbc, [In, MarshalAs(UnmanagedType.BStr)] string pszDisplayName, out int pchEaten, out IntPtr ppmkOut);

        void EnumObjects([In, MarshalAs(UnmanagedType.U4)] int grfFlags, ref IEnumUnknown ppenum);

        void LockContainer(bool fLock);
    }

    [ComImport, Guid("00000100-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumUnknown
    {
        [PreserveSig]
        int Next([In, MarshalAs(UnmanagedType.U4)] int celt, [In, Out, MarshalAs(UnmanagedType.Interface)] ref SHDocVw.IWebBrowser2 rgelt, IntPtr pceltFetched);

        [PreserveSig]
        int Skip([In, MarshalAs(UnmanagedType.U4)] int celt);

        void Reset();

        void Clone(out IEnumUnknown ppenum);
    }
}
