/*
 * Implements the web client in managed code. Load fetches a URL through Download.Load and LoadHtml
 * parses a given string; each keeps the resulting Download plus an HTMLDocWrapperClass around its
 * page. The read-only properties report from that last Download, giving an empty string or 0
 * before any load.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MLHtml.Server;


#pragma warning disable 1591

namespace MLHtml
{
    // The native COM server is Windows-only: this coclass hands its calls to the stand-in in stubs/MLHtml.Server.
    [Guid("109DE081-4CBB-42B0-86C2-C9FBF9B0C932")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IWebClientEvent))]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    public class WebClientClass : IWebClient, WebClient, IWebClientEvent_Event
    {
        private Download m_download;
        private HTMLDocWrapperClass m_document;

        public event IWebClientEvent_StartLoadingEventHandler StartLoading;
        public event IWebClientEvent_ProgressEventHandler Progress;
        public event IWebClientEvent_StopLoadingEventHandler StopLoading;

        public virtual WebClientOptions Flags { get; set; } = WebClientOptions.WebClient_DEFAULT_OPTIONS;
        public virtual bool DownloadNonHtml { get; set; }
        public virtual string UserName { get; set; }
        public virtual string Password { get; set; }
        public virtual string Error => m_download?.Error ?? "";
        public virtual string ContentType => m_download?.ContentType ?? "";
        public virtual int ContentLength => m_download?.Content.Length ?? 0;
        public virtual int HTTPStatusCode => m_download?.StatusCode ?? 0;
        public virtual string ResolvedURL => m_download?.ResolvedUrl ?? "";
        public virtual HTMLDocWrapper HTMLDocument => m_document;

        public virtual void Load(string bsURL)
        {
            // Events run synchronously: StartLoading, one Progress, then StopLoading. Progress
            // reports the content length as both current and maximum, for example (5120, 5120,
            // 200, error). If Download.Load throws, StopLoading is not raised and the previous
            // download stays.
            StartLoading?.Invoke();
            m_download = Download.Load(bsURL, UserName, Password, true, DownloadNonHtml);
            // HTMLDocument is null whenever the download has no Page.
            m_document = m_download.Page == null ? null : new HTMLDocWrapperClass(m_download.Page);
            Progress?.Invoke(m_download.Content.Length, m_download.Content.Length, m_download.StatusCode, m_download.Error);
            StopLoading?.Invoke();
        }

        public virtual void Save(string bsFileName)
        {
            // Before any load this writes an empty file.
            File.WriteAllBytes(bsFileName, m_download?.Content ?? new byte[0]);
        }

        /// <summary>
        /// Load returns only after the download finishes, so there is no transfer left for Abort to
        /// stop.
        /// </summary>
        public virtual void Abort()
        {
        }

        public virtual void LoadHtml(string bsHtml)
        {
            // Builds a successful response in memory: content type text/html, status 200, an empty
            // source URL. No load events are raised.
            m_download = new Download { ContentType = "text/html", StatusCode = 200, Page = Page.FromHtml(bsHtml, "") };
            m_document = new HTMLDocWrapperClass(m_download.Page);
        }
    }
}
