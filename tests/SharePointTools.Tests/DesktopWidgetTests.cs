using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TestSystem.Credentials;
using TestSystem.Widgets;
using Xunit;

namespace SharePointTools.Tests
{
    /// <summary>TestSystem's widgets (116) and the web-part fetcher (118) that uses them.</summary>
    public class DesktopWidgetTests
    {
        private static T Find<T>(Control root, string name) where T : Control
        {
            return ObjectModelToolTests.Find<T>(root, name);
        }

        [Fact]
        public void CredentialsDialogReturnsDefaultOrTypedCredentials()
        {
            using (var dialog = new CredentialsDialog())
            {
                dialog.SetCustomCredentails(new NetworkCredential("alice", "secret", "CORP"));
                var typed = (NetworkCredential)dialog.Credentials;
                Assert.Equal(new[] { "CORP", "alice", "secret" }, new[] { typed.Domain, typed.UserName, typed.Password });
                Find<TextBox>(dialog, "w_tbUserName").Text = @"\alice";
                Assert.Equal(new[] { "", @"\alice" }, new[] { ((NetworkCredential)dialog.Credentials).Domain, ((NetworkCredential)dialog.Credentials).UserName });
                dialog.SetDefaultCredentials();
                Assert.Same(CredentialCache.DefaultCredentials, dialog.Credentials);
            }
        }

        private static XmlNode Xml(string text)
        {
            var doc = new XmlDocument();
            doc.LoadXml(text);
            return doc.DocumentElement;
        }

        [Fact]
        public void XmlVisualizerShowsTheTreeAndTheSelectedNodesAttributes()
        {
            using (var form = new Form())
            {
                var visualizer = new GenericXMLVisualizer();
                form.Controls.Add(visualizer);
                form.Show();
                visualizer.XML = Xml("<steps><step id=\"login\" user=\"ann\" /><step id=\"logout\" /></steps>");
                TreeView tree = visualizer.Controls.Find("w_tvXmlTree", true).OfType<TreeView>().Single();
                Assert.Equal(new[] { "step", "step" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                PropertyGrid grid = visualizer.Controls.Find("w_pgXmlAttributes", true).OfType<PropertyGrid>().Single();
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                Assert.Equal(new[] { "id=login", "user=ann" },
                    root.GridItems.Cast<GridItem>().SelectMany(c => c.GridItems.Cast<GridItem>()).Select(i => i.Label + "=" + i.Value));
            }
        }

        [Fact]
        public void XmlVisualizerMergesEqualNodesAndNamesNodesByAttribute()
        {
            using (var visualizer = new GenericXMLVisualizer())
            {
                visualizer.XML = Xml("<steps><step id=\"a\" /><step id=\"b\" /></steps>");
                TreeView tree = visualizer.Controls.Find("w_tvXmlTree", true).OfType<TreeView>().Single();
                TreeNode kept = tree.Nodes[0].Nodes[1];
                visualizer.XML = Xml("<steps><step id=\"b\" /><step id=\"c\" /></steps>");
                Assert.Same(kept, tree.Nodes[0].Nodes[0]);
                visualizer.AttributeToUseAsNodeName = "id";
                visualizer.UseAttributeAsNodeName = true;
                visualizer.ShowNodeType = true;
                Assert.Equal(new[] { "b (Element)", "c (Element)" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            }
        }

        /// <summary>Presses a file dialog's button with the given file name, from another thread, once the dialog shows.</summary>
        private static void AnswerFileDialog(string fileName)
        {
            // Mono's file dialog opens in the folder it last closed in (kept in ~/.mono/mwf_config); one that an earlier run
            // removed stops it at a message box: it starts where a new machine's dialog does
            typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("RemoveClassValue").Invoke(null, new object[] { "FileDialog", "LastFolder" });
            new Thread(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    Thread.Sleep(100);
                    Form dialog;
                    try { dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Controls.OfType<Label>().Any(l => l.Text == "File name:")); }
                    catch (InvalidOperationException) { continue; }
                    if (dialog == null) continue;
                    dialog.Invoke((MethodInvoker)(() =>
                    {
                        dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = fileName;
                        dialog.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
                    }));
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void WebPartFetcherFetchesSeparatesSavesAndLoads()
        {
            using (var server = new StandInServer())
            using (var form = new TestWebParts.Form1())
            {
                form.Show();
                Find<TextBox>(form, "tb_address").Text = server.Url + "/";
                Find<Button>(form, "b_getXml").PerformClick();
                Label status = Find<Label>(form, "status");
                var deadline = DateTime.Now.AddSeconds(30);
                while (status.Text != "Xml Fetched Successfully" && DateTime.Now < deadline) Application.DoEvents();
                TextBox output = Find<TextBox>(form, "output");
                Assert.Equal(server.Url + "/default.aspx", Find<TextBox>(form, "tb_address").Text);
                Assert.StartsWith("Service Url: " + server.Url + "/_vti_bin/WebPartPages.asmx\r\nPageUrl: " + server.Url + "/default.aspx", output.Text);
                Assert.Contains("<property name=\"Title\" type=\"string\">Calendar</property>", output.Text);
                string fetched = output.Text;
                Assert.Null(output.ContextMenu); // a right click opens the options menu, not Mono's own edit menu

                string file = Path.Combine(Path.GetTempPath(), "webparts-" + Guid.NewGuid().ToString("N") + ".txt");
                AnswerFileDialog(file);
                output.ContextMenuStrip.Items["w_tsSave"].PerformClick();
                Assert.Equal(fetched, File.ReadAllText(file));

                output.ContextMenuStrip.Items["w_csSeparate"].PerformClick();
                string[] blocks = output.Text.Split(new[] { "\r\n\r\n\r\n\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, blocks.Length);
                Assert.StartsWith("<WebPart xmlns=\"http://schemas.microsoft.com/WebPart/v2\"><Title>Announcements</Title>", blocks[0]);

                AnswerFileDialog(file);
                output.ContextMenuStrip.Items["w_csLoad"].PerformClick();
                Assert.Equal(fetched, output.Text);
                File.Delete(file);
            }
        }
    }
}
