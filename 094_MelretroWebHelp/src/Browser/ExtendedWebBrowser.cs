using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace Melretro.WebHelp.Browser
{
    /// <summary>
    /// The help window's browser: a WebBrowser that can be put offline and that raises NavigateError
    /// when the page to show cannot be had (a missing local file, an HTTP error or no connection,
    /// or any web address while offline). The check is made before the page is handed to the browser.
    /// </summary>
    public class ExtendedWebBrowser : WebBrowser
    {
        public delegate void NavigateErrorHandler(object sender, object pDisp, ref object URL, ref object frame, NavigateErrorArgs e, ref bool cancel);

        public event NavigateErrorHandler NavigateError;

        private bool offline;

        public void SetOffline(bool offline)
        {
            this.offline = offline;
        }

        public new void Navigate(string urlString)
        {
            int status = Check(urlString);
            if (status != 0)
            {
                object url = urlString;
                object frame = null;
                bool cancel = false;
                if (NavigateError != null)
                    NavigateError(this, this, ref url, ref frame, new NavigateErrorArgs(status), ref cancel);
                if (cancel)
                    return;
            }
            base.Navigate(urlString);
        }

        /// <summary>0 when the page can be shown; otherwise the HTTP status, or -1 without an answer.</summary>
        private int Check(string urlString)
        {
            Uri uri;
            if (!Uri.TryCreate(urlString, UriKind.Absolute, out uri))
                return -1;
            if (uri.IsFile)
                return File.Exists(uri.LocalPath) ? 0 : 404;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                return 0;
            if (offline)
                return -1;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 5000;
                using (request.GetResponse())
                    return 0;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                return response == null ? -1 : (int)response.StatusCode;
            }
        }
    }

    public class NavigateErrorArgs : EventArgs
    {
        public NavigateErrorArgs(int statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>The HTTP status of the failed navigation; -1 when no server answered.</summary>
        public int StatusCode { get; private set; }
    }
}
