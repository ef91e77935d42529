using System;
using System.Collections.Generic;
using Brabefen.Permissions;
using Brabefen.SharePoint.Adapters;
using Brabefen.SharePoint.Adapters.DB;
using Brabefen.Utilities;
using Xunit;

namespace Desktop.Tests
{
    // The content-database adapter builds its SQL from the given text and parameters. SQL Server itself is
    // not on this machine, so the tests stop where the SQL has been built.
    public class DBAdapterTests
    {
        const string Fields = "<Fields><Field Name='Title' ColName='nvarchar1' Type='Text' /><Field Name='Owner' ColName='int1' Type='User' /></Fields>";

        static DBAdapter Adapter(string version) =>
            new DBAdapter("127.0.0.1", "WSS_Content", new Credentials()) { SharePointVersion = new SharePointVersion(version) };

        [Fact]
        public void ListItemQueryUsesGivenListFolderAndFields()
        {
            Dictionary<string, string> columns; List<string> multi; Dictionary<string, string> taxonomy;
            string sql = Adapter("14.0.0.0").BuildListItemsQuery("6d1f0b1e-1111-2222-3333-444455556666", "1,2", Fields, "sites/a/Shared Documents/O'Brien",
                ListType.DocumentLibrary, false, ListItemQueryType.ItemsOnly, out columns, out multi, out taxonomy);
            Assert.Contains("6d1f0b1e-1111-2222-3333-444455556666", sql);
            Assert.Contains("N'sites/a/Shared Documents/O''Brien'", sql); // the folder's quote is escaped
            Assert.Contains("nvarchar1", sql);
            Assert.Contains("SELECT tp_Login FROM UserInfo WHERE tp_SiteID=@SiteID", sql); // user fields resolve to logins
            Assert.Contains("@BaseTemplate", sql);
        }

        // What Create Database Connection does with the database list: each Database becomes a server node whose
        // database adapter keeps server, database and user through a clone.
        [Fact]
        public void DatabaseListBecomesServerNodes()
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml("<ConnectionCollection><Connection NodeType='" + typeof(Brabefen.SharePoint.SPServer).AssemblyQualifiedName +
                "' AdapterType='DB' Server='127.0.0.1' Database='WSS_Content' Url='/' UserName='sa' Password='secret' /></ConnectionCollection>");
            var node = (Brabefen.SharePoint.SPServer)new Brabefen.Explorer.ConnectionCollection(doc.DocumentElement)[0];
            Assert.Contains("user id=sa;password=secret;server=127.0.0.1", ((DBAdapter)node.Adapter).ConnectionString);
            var clone = (Brabefen.SharePoint.SPConnection)node.Clone(); // an unsaved password stays behind, as Form1 expects
            var adapter = Assert.IsType<DBAdapter>(clone.Adapter);
            Assert.Equal("WSS_Content", adapter.Database);
            Assert.Contains("user id=sa;password=;server=127.0.0.1", adapter.ConnectionString);
        }

        [Fact]
        public void ConnectionStringFollowsTheLogin()
        {
            var integrated = Adapter("14.0.0.0");
            Assert.Contains("Integrated Security=true;server=127.0.0.1;database=WSS_Content", integrated.ConnectionString);
            var sqlLogin = new DBAdapter("127.0.0.1", "WSS_Content", new Credentials("sa", "pw".ToSecureString(), false) { IsDefault = false });
            Assert.Contains("user id=sa;password=pw;server=127.0.0.1;database=WSS_Content", sqlLogin.ConnectionString);
            var noPassword = new DBAdapter("127.0.0.1", "WSS_Content", new Credentials("sa", null, false) { IsDefault = false });
            Assert.Equal("A password is required", Assert.Throws<UnauthorizedAccessException>(() => noPassword.CheckConnection(false)).Message);
        }

        // An adapter made from a connection string hands that string, with its SQL login, on to its clone.
        [Fact]
        public void CloneKeepsTheGivenConnectionString()
        {
            const string connection = "Data Source=127.0.0.1;Initial Catalog=WSS_Content;User ID=sa;Password=pw";
            var adapter = new DBAdapter(connection, Guid.NewGuid(), Guid.NewGuid()) { SharePointVersion = new SharePointVersion("14.0.0.0") };
            Assert.Equal(connection, ((DBAdapter)adapter.Clone()).ConnectionString);
        }

        // A list's or web's ACL blob: a 12-byte head ending in the entry count, then 8 bytes a user (user id, role id).
        [Fact]
        public void AclWithOneEntryGivesItsUser()
        {
            byte[] acl = new byte[20];
            acl[8] = 1;  // one entry
            acl[12] = 5; // user 5
            acl[16] = 3; // role 3
            var parse = typeof(DBAdapter).GetMethod("ParseACLBytes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var users = (Dictionary<int, int>)parse.Invoke(Adapter("14.0.0.0"), new object[] { acl });
            Assert.Equal(3, Assert.Contains(5, users));
        }

        // A 2003 version's date comes from its metainfo in the site's time zone; the versions XML writes dates as UTC.
        [Fact]
        public void VersionDateFromMetaInfoIsTurnedToUtcOnce()
        {
            var adapter = Adapter("11.0.0.0");
            typeof(DBAdapter).GetField("m_timeZone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(adapter, TimeZoneInformation.GetTimeZone(13)); // Pacific, UTC-8 in January
            var table = new System.Data.DataTable();
            table.Columns.Add("_VersionNumber", typeof(int));
            table.Columns.Add("_VersionMetaInfo", typeof(byte[]));
            table.Columns.Add("Due", typeof(DateTime));
            foreach (string column in new[] { "_VersionModified", "_VersionModifiedBy", "Modified", "Created", "Modified_x0020_By", "Editor" })
                table.Columns.Add(column);
            var older = table.Rows.Add(1, System.Text.Encoding.ASCII.GetBytes("Due:SW|2005-01-10T10:00:00\r\n"));
            table.Rows.Add(2, DBNull.Value); // the current version
            typeof(DBAdapter).GetMethod("Process2003VersionMetaInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(adapter, new object[] { "<Fields><Field Name='Due' Type='DateTime' /></Fields>", new Dictionary<string, string>(), new SortedRowCollection(table.Rows, "_VersionNumber") });
            Assert.Equal(new DateTime(2005, 1, 10, 18, 0, 0), (DateTime)older["Due"]);
        }
    }
}
