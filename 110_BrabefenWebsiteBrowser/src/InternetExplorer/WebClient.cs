/*
 * Downloads web content either through an MLHtml COM client or through a CookieAwareWebClient, and
 * returns it as text, as bytes or as a parsed XHTML document. Each instance owns one COM client at
 * a time. Load releases any previous client and creates a fresh one, the properties forward to it,
 * and UnLoad releases it. The properties that forward without a null check must therefore be read
 * only between Load and UnLoad. The static helpers create their own clients; the COM paths save to
 * a temporary file, read it back and release the COM object. ReadAutoEncodingText picks the text
 * encoding from a charset or encoding declaration in the file before it reads the file.
 */
namespace Brabefen.Website.Browser.InternetExplorer
{
    using System;
    using System.IO;
    using System.Text;
    using System.Net;
    using System.Xml;
    using System.Xml.XPath;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Security.Cryptography.X509Certificates;
    using MLHtml;

    /// <summary>
    /// Downloads web pages using IE.
	/// Web client allows the developer to control what to download.
    /// </summary>
    public class WebClient
    {
        /// <summary>
        /// Null before the first Load and after UnLoad. In that state ResolvedURL, ContentType,
        /// ContentLength, Error, HTTPStatusCode and XHTML dereference it and throw
        /// NullReferenceException; UserName and Password check for null.
        /// </summary>
        private MLHtml.WebClient m_webClient;

        public string ResolvedURL
        {
            get
            {
                return m_webClient.ResolvedURL;
            }
        }

        public string ContentType
        {
            get
            {
                return m_webClient.ContentType;
            }
        }

        public int ContentLength
        {
            get
            {
                return m_webClient.ContentLength;
            }
        }

        public string Error
        {
            get
            {
                return m_webClient.Error;
            }
        }

        public int HTTPStatusCode
        {
            get
            {
                return m_webClient.HTTPStatusCode;
            }
        }

        public System.Xml.XmlDocument XHTML
        {
            get
            {
                // Only an exact content type of text/html is accepted. Any other value, including
                // text/html followed by a charset parameter, yields null.
                if ( m_webClient.ContentType != "text/html" )
                {
                    return null;
                }

                MLHtml.HTMLDocWrapper pDocWrapper = m_webClient.HTMLDocument;
                if ( pDocWrapper == null )
                {
                    return null;
                }

                string content = pDocWrapper.XHTML;
                // The wrapper is released as soon as its XHTML string has been read, before the
                // parse, so it is not held while the XML loads.
                XHtml.XHtmlUtilities.ReleaseComObject( pDocWrapper );

                XmlDocument oXMLDoc = new XmlDocument();
                try
                {
                    // Content that is not well-formed XML makes LoadXml throw, and that becomes a
                    // null result instead of an exception.
                    oXMLDoc.LoadXml( content );
                }
                catch
                {
                    return null;
                }

                return oXMLDoc;
            }
        }

        /// <summary>
        /// The getter always returns an empty string, whatever was set. The setter does nothing
        /// until Load has created a client, and a later Load replaces that client.
        /// </summary>
        public string Password
        {
            get
            {
                return string.Empty;
            }
            set
            {
                if ( m_webClient != null )
                {
                    m_webClient.Password = value;
                }
            }
        }

        /// <summary>
        /// As with Password, a value set before Load, or before a later Load, is not carried over
        /// to the new client that Load creates.
        /// </summary>
        public string UserName
        {
            get
            {
                if ( m_webClient != null )
                {
                    return m_webClient.UserName;
                }
                return null;
            }
            set
            {
                if ( m_webClient != null )
                {
                    m_webClient.UserName = value;
                }
            }
        }

        /// <summary>
        /// The specified URL may be of any protocol.
        /// Note that protocols other than http will not be binded to the document.
        /// i.e. the XHTML document will be deserialized from the stream of the specified URL.
        /// </summary>
        public void Load( string sURL )
        {
            // Releasing first keeps a single COM client per instance; a second Load discards the
            // previous page, user name and password.
            UnLoad();

            m_webClient = new MLHtml.WebClientClass();
            m_webClient.Load( sURL );
        }

        public void Save( string sFile )
        {
            if ( m_webClient == null )
            {
                return;
            }
            m_webClient.Save( sFile );
        }

        public void UnLoad()
        {
            if ( m_webClient == null )
            {
                return;
            }

            // The field is cleared after the release, so a repeated UnLoad, or a Save after it,
            // returns without touching the released object.
            XHtml.XHtmlUtilities.ReleaseComObject( m_webClient );
            m_webClient = null;
        }


        public static string DownloadURLAsText( string sURL )
        {            
            // The four download flags together form the default option set.
            return DownloadURLAsText( sURL, MLHtml.WebClientOptions.DownloadImages | MLHtml.WebClientOptions.DownloadObjects | MLHtml.WebClientOptions.DownloadEmbeds | MLHtml.WebClientOptions.DownloadCSS );
        }


        public static string DownloadURLAsText( string sURL, MLHtml.WebClientOptions options )
        {
            if ( sURL == null )
            {
                return null;
            }

            string content = null;
            // The case-insensitive http prefix also covers https. Anything else is read as a local
            // file path, so a missing file returns ReadAutoEncodingText's message string instead
            // of null.
            if ( sURL.ToLower().StartsWith("http") )
            {
                string sTempFile = null;
                MLHtml.WebClientClass oWebClient = null;
                try
                {
                    oWebClient = new MLHtml.WebClientClass();

                    oWebClient.Flags = options;
                    oWebClient.DownloadNonHtml = true;
                    oWebClient.Load( sURL );

                    // Both checks throw after the COM load, and the finally block still deletes
                    // the temporary file and releases the client. A content type of image/png, for
                    // example, throws with that type in the message, while text/css passes.
                    string sError = oWebClient.Error;
                    if ( !string.IsNullOrEmpty(sError) )
                    {
                        throw new Exception( sError );
                    }

                    string sContentType = oWebClient.ContentType;
                    if ( !sContentType.StartsWith( "text" ) )
                    {
                        throw new Exception( "Non text content type: " + sContentType );
                    }

                    // GetTempFileName creates an empty file that Save fills; ReadAutoEncodingText
                    // then decodes the saved file with the charset it finds.
                    sTempFile = Path.GetTempFileName();
                    oWebClient.Save( sTempFile );
                    content = ReadAutoEncodingText( sTempFile );
                }
                finally 
                {
                    // File.Exists returns false for a null path, so no deletion is attempted when
                    // the failure came before the temporary file was created.
                    if ( File.Exists(sTempFile) )
                    {
                        File.Delete( sTempFile );
                    }

                    if ( oWebClient != null )
                    {
                        XHtml.XHtmlUtilities.ReleaseComObject( oWebClient );
                        oWebClient = null;
                    }
                }
            }
            else
            {
                return ReadAutoEncodingText( sURL );                            
            }
            return content;
        }

        /// <summary>
        /// .NET does not automatically handle the encoding/reading of an XML/XSL stylesheet.
        /// This method will automatically handle determing the file's encoding from the XML document.
        /// If the encoding format is not found, then .NET framework forces UTF8.
        /// </summary>
        public static string ReadAutoEncodingText( string sFileName )
        {
            // A missing file returns this message as the text itself instead of throwing, so
            // callers get it back as an ordinary string.
            if ( !File.Exists( sFileName ) )
            {
                return "Failed to read Text (File does not exist).";
            }

            Encoding oEncoding = null;
            try
            {
                string sFile = File.ReadAllText(sFileName);
                // The first branch matches a META tag's CHARSET value and captures it in group 2;
                // the second matches an XML ENCODING value and captures it in group 6. Only the
                // first match in the file is used.
                string pattern = @"<META(.*)CHARSET=\s*(.*)(?=(\s|""))|<?XML(.*)ENCODING=(\s*|"")(.*)(?=(\s|""))";
                Regex pRegex = new Regex( pattern, RegexOptions.IgnoreCase );
                MatchCollection oRegexMatches = pRegex.Matches( sFile );
                if ( oRegexMatches.Count > 0 )
                {
                    Match oMatch = oRegexMatches[0];
                    GroupCollection oGroup = oMatch.Groups;

                    Group charSetGroup = ( oGroup[2].Success ) ? oGroup[2] : ( oGroup[6].Success ) ? oGroup[6] : null;

                    if ( charSetGroup != null )
                    {
                        char[] trimChars = new char[] { '\'', '"', ' ' };
                        // The greedy capture can run past the value. For a line ending
                        // charset=utf-8"> it captures utf-8">. Trim leaves that as it is because >
                        // is not a trim character, and the loop then cuts at the quote, giving
                        // utf-8. An index of 0 is skipped because Trim has already removed leading
                        // quotes and spaces.
                        string sValue = charSetGroup.ToString().Trim( trimChars );
                        foreach ( char trimChar in trimChars )
                        {
                            int index = sValue.IndexOf( trimChar );
                            if ( index > 0 )
                            {
                                sValue = sValue.Remove(index);
                            }
                        }
                        // An unknown encoding name makes GetEncoding throw. The empty catch then
                        // leaves oEncoding null, as it does for any failure while reading or
                        // matching.
                        oEncoding = Encoding.GetEncoding( sValue );
                    }

                }
            }
            catch ( Exception )
            {
            }

            StreamReader pSR = null;
            try
            {
                // With no declared encoding the reader detects a byte order mark and otherwise
                // uses StreamReader's UTF-8 default. With a declared encoding, byte-order-mark
                // detection is still on, so a mark in the file overrides the declaration.
                pSR = ( oEncoding == null ) ? new StreamReader( sFileName, true ) : new StreamReader( sFileName,  oEncoding, true );
                return pSR.ReadToEnd();
            }
            finally
            {
                if ( pSR != null )
                {
                    pSR.Close();
                }            
            }
        
        }

        public static byte[] DownloadURLToByteArray( ICredentials srcCredential, string sUrl )
        {
            // An empty certificate array means no client certificates are attached.
            return DownloadURLToByteArray( srcCredential, sUrl, new X509Certificate[0] );
        }

        public static byte[] DownloadURLToByteArray( ICredentials srcCredential, string sUrl, X509Certificate[] certificates )
        {
            byte[] content;
            // The download goes through CookieAwareWebClient only when there are credentials and
            // the URL does not end in .xsn. Otherwise DownloadFile uses the COM client, and the
            // credentials are not passed on. The suffix test is case-sensitive, so .XSN takes the
            // first branch.
            if ( srcCredential != null && !sUrl.EndsWith( ".xsn" ) )
            {
                CookieAwareWebClient web = new CookieAwareWebClient();
                web.Credentials = srcCredential;
                if ( certificates != null && certificates.Length > 0 )
                {
                    web.ClientCertificates = new X509CertificateCollection();
                    web.ClientCertificates.AddRange( certificates );
                }
                content = web.DownloadData( sUrl );
            }
            else
            {
                content = DownloadFile( sUrl );
            }
            return content;
        }

        public static byte[] DownloadURLToByteArray( ICredentials srcCredential, string sUrl, Cookie cookie )
        {
            return DownloadURLToByteArray( srcCredential, sUrl, cookie, new X509Certificate[0] );
        }

        public static byte[] DownloadURLToByteArray( ICredentials srcCredential, string sUrl, Cookie cookie, X509Certificate[] certificates )
        {
            byte[] content;
            // Unlike the overload above, there is no .xsn test; the cookie is put into a new
            // CookieContainer only when one is given.
            if ( srcCredential != null )
            {
                CookieAwareWebClient web = new CookieAwareWebClient();
                web.Credentials = srcCredential;
                if ( cookie != null )
                {
                    CookieContainer container = new CookieContainer();
                    container.Add( cookie );
                    web.CookieContainer = container;
                }
                if ( certificates != null && certificates.Length > 0 )
                {
                    web.ClientCertificates = new X509CertificateCollection();
                    web.ClientCertificates.AddRange( certificates );
                }
                content = web.DownloadData( sUrl );
            }
            else
            {
                content = DownloadFile( sUrl );
            }
            return content;
        }

        public static string DownloadURLToString( ICredentials srcCredential, string sUrl, Cookie cookie, X509Certificate[] certificates )
        {
            // Null credentials are replaced with the default credentials here, so this method
            // always uses CookieAwareWebClient and never the COM client.
            if ( srcCredential == null )
            {
                srcCredential = CredentialCache.DefaultCredentials;
            }
            CookieAwareWebClient web = new CookieAwareWebClient();
            web.Credentials = srcCredential;
            if ( cookie != null )
            {
                CookieContainer container = new CookieContainer();
                container.Add( cookie );
                web.CookieContainer = container;
            }
            if ( certificates != null && certificates.Length > 0 )
            {
                web.ClientCertificates = new X509CertificateCollection();
                web.ClientCertificates.AddRange( certificates );
            }
            return web.DownloadString( sUrl );
        }

        private static byte[] DownloadFile( string sUrl )
        {
            // The temporary file is created before the load; an Error string from the COM client
            // is turned into an exception.
            string sTempFile = Path.GetTempFileName();
            MLHtml.WebClient webClient = new MLHtml.WebClientClass();
            webClient.DownloadNonHtml = true;
            webClient.Load( sUrl );
            string sError = webClient.Error;
            if ( !string.IsNullOrEmpty( sError ) )
            {
                throw new Exception( sError );
            }      
            webClient.Save( sTempFile );

            // The saved file is read into an array sized from its length; the stream is closed and
            // the file deleted before the COM client is released.
            FileStream fsSource = File.OpenRead( sTempFile );
            byte[] pBytes = new byte[fsSource.Length];
            fsSource.Read( pBytes, 0, (int)fsSource.Length );

            fsSource.Close();
            File.Delete( sTempFile );
            XHtml.XHtmlUtilities.ReleaseComObject( webClient );

            return pBytes;
        }    
    }
}
