using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Brabefen.Actions;
using Brabefen.ECM.Actions;
using Brabefen.ECM.Interfaces;
using Brabefen.Explorer;
using Brabefen.Permissions;
using Brabefen.Reporting.Actions;
using Brabefen.SharePoint;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.OM;
using Microsoft.SharePoint;
using Xunit;

namespace Desktop.Tests
{
    public class DesktopTests
    {
        static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        static void Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);

        // A SharePoint connection made by the connect dialog; Run Adapter Test invokes the chosen reader method on it and shows its XML.
        [Fact]
        public void AdapterTesterRunsReaderMethod()
        {
            var web = Farm.Site("http://127.0.0.1:1/sites/tester");
            Farm.List(web, "Tasks", SPBaseType.GenericList, "Title");
            using (var form = new AdapterTester.Form1())
            {
                var dialog = new Brabefen.SharePoint.UI.WinForms.Administration.ConnectToSharePointDialog { SiteUrl = "http://127.0.0.1:1/sites/tester" };
                Call(dialog, "Connect"); // what OK does
                form.Connection = dialog.ConnectionNode;
                Assert.Equal("127.0.0.1/sites/tester", ((TextBox)Field(form, "w_tbConnection")).Text);
                var tests = (ComboBox)Field(form, "w_cbTests");
                Assert.Contains("GetLists", tests.Items.Cast<string>());
                tests.SelectedItem = "GetLists";
                Call(form, "w_btnRun_Click", null, EventArgs.Empty);
                Assert.Contains("Title=\"Tasks\"", ((RichTextBox)Field(form, "w_rtbOutput")).Text);
            }
        }

        // The field tester connects both sites, copies the item field by field and lists the field the target lacks.
        [Fact]
        public void FieldTesterReportsFailingField()
        {
            var web = Farm.Site("http://127.0.0.1:1/sites/fields");
            var source = Farm.List(web, "Source", SPBaseType.GenericList, "Title", "Color", "Size");
            Farm.List(web, "Target", SPBaseType.GenericList, "Title", "Size");
            var item = source.Items.Add();
            item["Title"] = "Pen"; item["Color"] = "Red"; item["Size"] = "S";
            item.Update();
            using (var form = new FieldTester.MainForm())
            {
                ((TextBox)Field(form, "tbSourceSite")).Text = "http://127.0.0.1:1/sites/fields";
                ((TextBox)Field(form, "tbTargetSite")).Text = "http://127.0.0.1:1/sites/fields";
                Call(form, "ConnectToSourceWeb");
                Call(form, "ConnectToTargetWeb");
                ((ComboBox)Field(form, "cbTargetList")).SelectedItem = "Target";
                Assert.Equal("Pen", ((ComboBox)Field(form, "cbSourceItem")).Text);
                form.RunTest();
                string results = ((RichTextBox)Field(form, "rtbResults")).Text;
                                Assert.Contains("Base copy passed.", results);
                Assert.Contains("Field copy failed for field: Color", results);
                Assert.Contains("Field copy passed for field: Size", results);
                Assert.Equal(4, web.Lists["Target"].Items.Count); // the base copy, then ID, Title and Size
            }
        }

        class Document : IDocumentDefinition
        {
            public Node Source { get; set; }
            public string Xml { get; set; }
            public byte[] Content { get; set; }
        }

        class PasteOne : PasteDocumentAction<ActionOptions>
        {
            public Document Doc;
            protected override void RunAction(IXMLAbleList source, IXMLAbleList target) =>
                PasteFile(Doc, (Brabefen.SharePoint.SPFolder)target[0], false, false, false, false, this, AddDocumentMode.Comprehensive);
        }

        // A paste waits while the target server's health score is high, then writes the document.
        [Fact]
        public void PasteDocumentWaitsForHealthScore()
        {
            int port = SoapProxyTests.FreePort();
            string url = "http://127.0.0.1:" + port + "/sites/docs";
            var web = Farm.Site(url);
            Farm.List(web, "Documents", SPBaseType.DocumentLibrary, "Title");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            int requests = 0;
            var server = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        ctx.Response.Headers["X-SharePointHealthScore"] = Interlocked.Increment(ref requests) <= 3 ? "10" : "0";
                        ctx.Response.Close();
                    }
                    catch (HttpListenerException) { return; }
                }
            });
            try
            {
                var target = new Brabefen.SharePoint.SPWeb(new OMAdapter(url, new Credentials())).Lists["Documents"];
                var action = new PasteOne { Doc = new Document { Source = target, Xml = "<ListItem FileLeafRef='a.txt' Title='A' />", Content = new byte[] { 1, 2, 3 } } };
                action.BlockerPollInterval = TimeSpan.FromMilliseconds(20);
                LogItem finished = null;
                action.OperationFinished += log => finished = log;
                action.Run(new NodeCollection(), new NodeCollection { target });
                Assert.True(requests >= 4, "the paste went on while the server reported score 10");
                Assert.Equal(ActionOperationStatus.Completed, finished.Status);
                Assert.Equal(3, finished.LicenseDataUsed);
                var file = web.Lists["Documents"].RootFolder.Files.Single();
                Assert.Equal(new byte[] { 1, 2, 3 }, file.OpenBinary());
                Assert.Equal("A", file.Item["Title"]);
            }
            finally { listener.Close(); }
        }

        class Leaf : Brabefen.Explorer.ListItem
        {
            [ReportProperty] public string Owner { get; set; }
        }

        class Root : Folder, Brabefen.Reporting.IReportableNode
        {
            [ReportProperty] public string Kind => "library";
            public Leaf[] Items;
            public override System.Collections.Generic.IEnumerable<Brabefen.Explorer.ListItem> GetItems() => Items;
        }

        [Name("Owners")]
        class OwnerReport : ReportAction<ReportOptions>
        {
            public string Path;
            public int Rows;
            protected override string RunGenerate(IXMLAbleList source, Brabefen.Reporting.Data.DatabaseCeTable target, Brabefen.Reporting.Office.OfficeDocPackage report)
            {
                var section = new Brabefen.Reporting.Office.Section();
                foreach (Brabefen.Reporting.Data.DatabaseCeRow row in target.Rows)
                {
                    Rows++;
                    section.Add(new Brabefen.Reporting.Office.TextRun(row.RowName, true, false, false, true));
                }
                report.Document.AddDocComponent(section);
                report.Save(Path);
                return Path;
            }
        }

        // A report over a node tree extracts each node into the report database and writes a .docx.
        [Fact]
        public void ReportActionWritesDocx()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "report" + Guid.NewGuid().ToString("N"));
            Brabefen.Reporting.Settings.ReportDatabase = System.IO.Path.Combine(dir, "Reports.sdf");
            var root = new Root { Name = "Library", Items = new[] { new Leaf { Name = "one.txt", Owner = "ann" }, new Leaf { Name = "two.txt", Owner = "bob" } } };
            foreach (var leaf in root.Items) leaf.Parent = root;
            var action = new OwnerReport { Path = System.IO.Path.Combine(dir, "owners.docx") };
            action.Run(null, new NodeCollection { root });
            Assert.Equal(3, action.Rows);
            using (var zip = ZipFile.OpenRead(action.Path))
            {
                var doc = new XmlDocument();
                using (var s = zip.GetEntry("word/document.xml").Open()) doc.Load(s);
                Assert.Contains("two.txt", doc.InnerText);
                foreach (var part in new[] { "[Content_Types].xml", "_rels/.rels", "word/_rels/document.xml.rels", "word/fontTable.xml" })
                    using (var s = zip.GetEntry(part).Open()) new XmlDocument().Load(s);
            }
            Directory.Delete(dir, true);
        }

        // A bold run that starts on a new line writes its break in the run, before its text, and only formatting in its properties.
        [Fact]
        public void ReportTextRunOnANewLineWritesItsBreakInTheRun()
        {
            var xml = new System.Text.StringBuilder();
            using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                new Brabefen.Reporting.Office.TextRun("ann", true, false, false, true).ToXML(null, writer);
            var run = System.Xml.Linq.XElement.Parse(xml.ToString());
            Assert.Equal(new[] { "rPr", "br", "t" }, run.Elements().Select(e => e.Name.LocalName));
            Assert.Equal(new[] { "b" }, run.Elements().First().Elements().Select(e => e.Name.LocalName));
        }

        class PlainFolder : Folder
        {
            [ReportProperty] public string Kind => "folder";
            public Leaf[] Items;
            public override System.Collections.Generic.IEnumerable<Brabefen.Explorer.ListItem> GetItems() => Items;
        }

        // The default scope (lists and folders on) extracts a folder that is not a list, with its items.
        [Fact]
        public void ReportActionExtractsAFolderAndItsItemsUnderTheDefaultScope()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "report" + Guid.NewGuid().ToString("N"));
            Brabefen.Reporting.Settings.ReportDatabase = System.IO.Path.Combine(dir, "Reports.sdf");
            var folder = new PlainFolder { Name = "Folder", Items = new[] { new Leaf { Name = "one.txt", Owner = "ann" } } };
            folder.Items[0].Parent = folder;
            var action = new OwnerReport { Path = System.IO.Path.Combine(dir, "owners.docx") };
            action.Run(null, new NodeCollection { folder });
            Assert.Equal(2, action.Rows);
            Directory.Delete(dir, true);
        }

        // A report's bar chart over a table that holds a column the chart doesn't show, with a category holding an ampersand.
        [Fact]
        public void ReportBarChartWritesItsCategoriesAndTheChosenSeries()
        {
            var data = new System.Data.DataTable();
            data.Columns.Add("Owner");
            data.Columns.Add("Note");
            data.Columns.Add("Files", typeof(int));
            data.Rows.Add("R&D", "shared", 2);
            data.Rows.Add("Sales", "own", 1);
            var chart = new Brabefen.Reporting.Office.MultiBarChart(null, "chart1", "Files per owner", data, data.Columns["Owner"], data.Columns["Files"]);
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "chart" + Guid.NewGuid().ToString("N") + ".docx");
            var report = new Brabefen.Reporting.Office.OfficeDocPackage(null);
            report.Document.AddDocComponent(chart);
            report.Save(path);
            using (var zip = ZipFile.OpenRead(path))
            {
                var doc = new XmlDocument();
                using (var s = zip.GetEntry("word/charts/chart1.xml").Open()) doc.Load(s);
                var ns = new XmlNamespaceManager(doc.NameTable);
                ns.AddNamespace("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
                Assert.Equal(new[] { "Files" }, doc.SelectNodes("//c:ser/c:tx//c:v", ns).Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal(new[] { "R&D", "Sales" }, doc.SelectNodes("//c:ser/c:cat//c:v", ns).Cast<XmlNode>().Select(n => n.InnerText));
                Assert.Equal(new[] { "2", "1" }, doc.SelectNodes("//c:ser/c:val//c:v", ns).Cast<XmlNode>().Select(n => n.InnerText));
            }
            File.Delete(path);
        }

        // A bar chart of sizes keeps the rows whose values are not whole numbers or exceed an int.
        [Fact]
        public void ReportBarChartKeepsDecimalAndLargeValues()
        {
            var data = new System.Data.DataTable();
            data.Columns.Add("Owner");
            data.Columns.Add("Size", typeof(double));
            data.Rows.Add("ann", 1.5);
            data.Rows.Add("bob", 3e9);
            var doc = new XmlDocument();
            doc.LoadXml(new Brabefen.Reporting.Office.MultiBarChart(null, "chart1", "Size per owner", data, data.Columns["Owner"], data.Columns["Size"]).ToXML());
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            Assert.Equal(new[] { "ann", "bob" }, doc.SelectNodes("//c:ser/c:cat//c:v", ns).Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal(new[] { "1.5", "3000000000" }, doc.SelectNodes("//c:ser/c:val//c:v", ns).Cast<XmlNode>().Select(n => n.InnerText));
        }

        // Deleting a report table deletes its rows, their cells and its properties with it.
        [Fact]
        public void DeletingAReportTableDeletesItsRowsCellsAndProperties()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "report" + Guid.NewGuid().ToString("N"));
            using (var database = new Brabefen.Reporting.Data.DatabaseCe(System.IO.Path.Combine(dir, "Reports.sdf"), null, false))
            {
                var table = database.NewTable();
                table.TableName = "Owners";
                table.Commit();
                var row = table.NewRowWithProperties(new { Owner = "ann" });
                row.RowName = "one.txt";
                row.Commit();
                var property = table.NewProperty();
                property.PropertyName = "Scope";
                property.PropertyValue = "library";
                property.Insert();
                property.Commit();
                Assert.NotEqual("0", database.PassthroughQuery("SELECT COUNT(*) FROM [Cells]", null).Rows[0][0].ToString());

                table.Delete();
                table.Commit();
                foreach (string name in new[] { "Tables", "Rows", "Cells", "Properties" })
                    Assert.Equal(name + " 0", name + " " + database.PassthroughQuery("SELECT COUNT(*) FROM [" + name + "]", null).Rows[0][0]);
            }
            Directory.Delete(dir, true);
        }
    }
}
