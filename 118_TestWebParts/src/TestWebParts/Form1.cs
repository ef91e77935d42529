/*
 * Fetches the component XML for a page address on a worker thread and shows it in a read-only text
 * box, with context-menu actions to save, reload and split that text. The fetch button starts
 * FetchXml, which finds the service through WebServiceManager with the credentials in
 * m_credentials, resolves a page URL when needed, then writes a header plus the XML. Updates from
 * the worker go through the Set helpers, which move the work onto the UI thread. Splitting finds
 * the XML by the asterisk line that GetOutputHeader writes, so the two must stay in step.
 */
using System;
using System.Windows.Forms;
using WebServiceRequestManager;
using System.Net;
using System.Threading;
using System.Xml;
using System.IO;
using TestSystem.Credentials;

namespace TestWebParts
{
    public partial class Form1 : Form
    {
        //updates the status for the current request on the ui thread
        private delegate void SetStatusDelegate(string text);
        /// <summary>
        /// Off the UI thread this calls itself again through Invoke, which blocks until the UI
        /// thread runs it; that inner call sees InvokeRequired as false and sets the label.
        /// </summary>
        private void SetStatus(string text)
        {
            if (this.InvokeRequired)
            {
                SetStatusDelegate ssd = new SetStatusDelegate(SetStatus);

                this.Invoke(ssd, new object[] { text });

                return;
            }

            status.Text = text;
        }

        private delegate void SetOutputDelegate(string text);
        private void SetOutput(string text)
        {
            if (this.InvokeRequired)
            {
                SetOutputDelegate ssd = new SetOutputDelegate(SetOutput);

                this.Invoke(ssd, new object[] { text });
                
                return;
            }

            output.Text = text;
        }

        private delegate void SetAddressDelegate(string text);
        /// <summary>
        /// FetchXml uses this to replace the typed address with the resolved page URL, so the box
        /// shows the page that was actually queried.
        /// </summary>
        private void SetAddress(string text)
        {
            if (this.InvokeRequired)
            {
                SetAddressDelegate ssd = new SetAddressDelegate(SetAddress);

                this.Invoke(ssd, new object[] { text });

                return;
            }

            tb_address.Text = text;
        }



        /// <summary>
        /// Starts as CredentialCache.DefaultCredentials, and the credentials dialog may replace it;
        /// w_bEditCredentials_Click tells the two cases apart by reference equality with that
        /// default.
        /// </summary>
        private ICredentials m_credentials;




        public Form1()
        {
            InitializeComponent();
            // Mono's text box brings its own edit menu, which would open instead of the options menu set above
            output.ContextMenu = null;
            m_credentials = CredentialCache.DefaultCredentials;
            
        }

        private void b_getXml_Click(object sender, EventArgs e)
        {
            // The fetch runs on its own thread so the form keeps responding during the network
            // calls.
            string url = tb_address.Text;
            Thread t = new Thread(() => FetchXml(url));

            t.Start();
        }



        private void FetchXml(string url)
        {
            try
            {
                SetStatus("Finding Web Part Service");


                WebPartPagesService.WebPartPagesWebService service;
                string serviceURL;

                // Any failure in discovery ends the fetch with a status message only, and the
                // output is left as it was.
                try
                {
                    WebServiceManager manager = new WebServiceManager();
                    manager.Credentials = m_credentials;

                    manager.FindWebServices(url);

                    service = manager.WebPartPagesWebService;
                    serviceURL = manager.Url;
                }
                catch
                {
                    SetStatus("Failed to find Web Part Service");
                    return;
                }



                // Only addresses ending in .aspx are queried as given; all others get a page URL
                // derived from the discovered service URL. The check is case-sensitive, so an
                // address ending in .ASPX is looked up too.
                if (!url.EndsWith(".aspx"))
                {
                    SetStatus("Finding Page URL");
                    try
                    {
                        url = Utils.GetWebPartPageUrl(serviceURL, service.Credentials);

                        SetAddress(url);
                    }
                    catch (Exception ex)
                    {
                        SetStatus("Failed to find page URL");

                        SetOutput("ERROR: " + ex.Message);

                        return;
                    }
                }

                SetStatus("Fetching Xml");

                XmlNode webParts = null;
                try
                {
                    webParts = service.GetWebPartProperties(url, WebPartPagesService.Storage.Shared);

                    // If the first result ends with an XML comment node, the request is repeated
                    // through GetWebPartProperties2 with Version3 behaviour, and that result is
                    // shown instead.
                    if (webParts.LastChild is XmlComment)
                    {
                        webParts = service.GetWebPartProperties2(url, WebPartPagesService.Storage.Shared, WebPartPagesService.SPWebServiceBehavior.Version3);
                    }
                }
                catch (Exception ex)
                {
                    SetStatus("Failed to fetch xml");
                    // The exception is thrown again with the header in front, so the outer catch
                    // writes "FetchXml Failed: Service Url: ..." and the URLs stay next to the
                    // error.
                    throw new Exception(GetOutputHeader(service.Url, url) + ex.Message);
                }

                SetOutput(GetOutputHeader(service.Url, url) + webParts.OuterXml);

                SetStatus("Xml Fetched Successfully");

            }
            catch (Exception ex)
            {
                SetOutput("FetchXml Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// GetXmlStart searches for the asterisk line to find where the XML starts, so changing
        /// it stops both new and saved output from being split or checked for Web Parts.
        /// </summary>
        private string GetOutputHeader(string serviceURL, string pageURL)
        {
            return "Service Url: " + serviceURL + "\r\n" +
                "PageUrl: " + pageURL + "\r\n" +
                "************************************************Web Part Xml************************************************\r\n";
        }

        /// <summary>
        /// Index just past GetOutputHeader's asterisk line in text, or -1 when it is absent.
        /// </summary>
        private int GetXmlStart(string text)
        {
            string header = GetOutputHeader("", "");

            // Example: GetOutputHeader("", "") gives "Service Url: \r\nPageUrl: \r\n" followed
            // by the asterisk line. Cutting at the first asterisk leaves only that line and
            // its line break, which is the same whatever the URLs are.
            header = header.Substring(header.IndexOf("*"));

            int start = text.IndexOf(header);
            return start < 0 ? -1 : start + header.Length;
        }

        private void b_detectWebParts_Click(object sender, EventArgs e)
        {
            XmlDocument doc = new XmlDocument();

            string text = output.Text;
            int start = GetXmlStart(text);
            if (start >= 0)
            {
                text = text.Substring(start);
            }

            try
            {
                doc.LoadXml(text);
            }
            catch (XmlException ex)
            {
                SetStatus("Failed to read xml: " + ex.Message);
                return;
            }


            XmlNode node = doc.DocumentElement;

            // The path counts the root element when it is named WebPart (in any namespace), and
            // the root's children named WebPart.
            XmlNodeList webParts = node.SelectNodes("/*[local-name() = 'WebPart'] | /*/*[local-name() = 'WebPart']");


            SetStatus(webParts.Count + " WebParts detected");
        }

        private void w_tsSave_Click(object sender, EventArgs e)
        {
            try
            {
                SaveFileDialog f = new SaveFileDialog();

                f.AddExtension = true;
                f.DefaultExt = ".txt";
                f.Filter = "Text Files (*.txt)|*.txt";

                DialogResult res = f.ShowDialog();

                if (res != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // The saved text still holds the header, so the file can be loaded and split
                // later.
                StreamWriter w = new StreamWriter(f.FileName);

                if (w != null)
                {
                    try
                    {

                        w.Write(output.Text);
                        w.Flush();
                    }
                    finally
                    {
                        w.Close();
                    }
                }
            }
            catch
            {
                MessageBox.Show("Failed to save file", "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void w_csLoad_Click(object sender, EventArgs e)
        {
            try
            {
                OpenFileDialog f = new OpenFileDialog();
                f.CheckFileExists = true;
                f.Multiselect = false;
                f.AddExtension = true;
                f.DefaultExt = ".txt";
                f.Filter = "Text Files (*.txt)|*.txt";


                DialogResult res = f.ShowDialog();

                if (res != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // The file replaces the output exactly as read, with no parsing; only splitting
                // checks its shape.
                StreamReader r = new StreamReader(f.FileName);

                if (r != null)
                {
                    try
                    {
                        string text = r.ReadToEnd();

                        output.Text = text;
                    }
                    finally
                    {
                        r.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load file: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void w_csSeparate_Click(object sender, EventArgs e)
        {
            try
            {
                string text = output.Text;

                int start = GetXmlStart(text);

                // Text without the marker, such as output that has already been split, is left
                // unchanged and no message is shown.
                if (start < 0)
                {
                    return;
                }

                text = text.Substring(start);


                XmlDocument doc = new XmlDocument();

                doc.LoadXml(text);

                output.Text = "";

                // Each child of the root, including text or comment nodes, becomes its own block,
                // separated by five line breaks; the marker is gone afterwards.
                foreach (XmlNode child in doc.DocumentElement.ChildNodes)
                {
                    output.Text += child.OuterXml + "\r\n\r\n\r\n\r\n\r\n";
                }
            }
            catch (Exception ex)
            {
                
                MessageBox.Show("Error: " + ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void w_bEditCredentials_Click(object sender, EventArgs e)
        {

            CredentialsDialog d = new CredentialsDialog();


            // A reference comparison, true only while the field still holds the default set in the
            // constructor.
            if (m_credentials == CredentialCache.DefaultCredentials)
            {
                d.SetDefaultCredentials();
            }
            else
            {
                // Any value that is not the default is cast, so m_credentials must only ever hold
                // the default or a NetworkCredential.
                d.SetCustomCredentails((NetworkCredential)m_credentials);
            }


            if(d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Cancel keeps the old credentials; new ones apply from the next fetch, which
                // reads the field when it starts.
                m_credentials = d.Credentials;
            }
        }
    }
}
