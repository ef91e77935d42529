/*
 * Declares a dispatch-only COM interface with members for adding favorites, channels and desktop
 * components, checking subscriptions, navigating, importing or exporting favorites, and showing
 * browser UI. Because it is marked InterfaceIsIDispatch, each call goes through IDispatch using
 * its DispId rather than its position in the declaration, so the DispIds must match those of the
 * target object.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brabefen.Website.Browser.InternetExplorer
{
    [ComVisible (true)] [Guid ("729FE2F8-1EA8-11d1-8F85-00C04FC2FBE1")] [InterfaceType (ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellUIHelper
    {
        [DispId (4)]
        void AddFavorite([In] [MarshalAs (UnmanagedType.BStr)] string url, string title);

        [DispId (5)]
        void AddChannel([In] [MarshalAs (UnmanagedType.BStr)] string url);

        [DispId (6)]
        void AddDesktopComponent([In] [MarshalAs (UnmanagedType.BStr)] string url,
                                 [In] [MarshalAs (UnmanagedType.BStr)] string type, int left, int top, int width,
                                 int height);

        /// <summary>
        /// The result comes back as a VARIANT_BOOL, where true is -1 and false is 0, and is
        /// marshalled to a .NET bool.
        /// </summary>
        [MethodImpl (MethodImplOptions.PreserveSig)]
        [DispId (7)]
        [return : MarshalAs (UnmanagedType.VariantBool)]
        bool IsSubscribed([In] [MarshalAs (UnmanagedType.BStr)] string url);

        [DispId (8)]
        void NavigateAndFind([In] [MarshalAs (UnmanagedType.BStr)] string url,
                             [In] [MarshalAs (UnmanagedType.BStr)] string strQuery, string varTargetFrame);


        [DispId (9)]
        void ImportExportFavorites([In] [MarshalAs (UnmanagedType.VariantBool)] bool fImport,
                                   [In] [MarshalAs (UnmanagedType.BStr)] string strImpExpPath);

        [DispId (10)]
        void AutoCompleteSaveForm([In] [MarshalAs (UnmanagedType.IDispatch)] object form);

        [DispId (11)]
        void AutoScan([In] [MarshalAs (UnmanagedType.BStr)] string strSearch,
                      [In] [MarshalAs (UnmanagedType.BStr)] string strFailureUrl, string pvarTargetFrame);

        /// <summary>
        /// Both the returned object and pvarIn are marshalled as IUnknown interface pointers rather
        /// than as IDispatch.
        /// </summary>
        [MethodImpl (MethodImplOptions.PreserveSig)]
        [DispId (13)]
        [return : MarshalAs (UnmanagedType.IUnknown)]
        object ShowBrowserUI([In] [MarshalAs (UnmanagedType.BStr)] string bstrName,
                             [In] [MarshalAs (UnmanagedType.IUnknown)] object pvarIn);
    }
}
