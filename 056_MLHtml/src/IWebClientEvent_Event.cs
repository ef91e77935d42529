/*
 * Maps the three IWebClientEvent callbacks onto .NET delegates and events, so managed code can
 * subscribe with += instead of implementing the COM interface. ComEventInterface names
 * IWebClientEvent as the source interface and IWebClientEvent_SinkHelper as the type paired with
 * it. WebClientClass implements these events as ordinary .NET events and raises them itself.
 */
#pragma warning disable 1591

namespace MLHtml
{
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void IWebClientEvent_StartLoadingEventHandler();

    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void IWebClientEvent_ProgressEventHandler([global::System.Runtime.InteropServices.In] int iProgress, [global::System.Runtime.InteropServices.In] int iProgressMax, [global::System.Runtime.InteropServices.In] int iStatusCode, [global::System.Runtime.InteropServices.In, global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.BStr)] string bsMessage);

    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void IWebClientEvent_StopLoadingEventHandler();

    [global::System.Runtime.InteropServices.ComEventInterface(typeof(IWebClientEvent), typeof(IWebClientEvent_SinkHelper))]
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public interface IWebClientEvent_Event
    {
        event IWebClientEvent_StartLoadingEventHandler StartLoading;
        event IWebClientEvent_ProgressEventHandler Progress;
        event IWebClientEvent_StopLoadingEventHandler StopLoading;
    }
}
