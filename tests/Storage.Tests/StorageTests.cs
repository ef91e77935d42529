using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Brabefen.StorageCommon;
using Brabefen.StorageCommon.Exceptions;
using Xunit;

namespace Storage.Tests
{
    public class ConnectionDataTests
    {
        // The factory is internal: a host finds it by name, as here.
        internal static IStorageFactory Factory =>
            (IStorageFactory)Type.GetType("Brabefen.Storage.StorageFactory, Brabefen", true).GetProperty("Instance").GetValue(null);

        [Fact]
        public void ParseConnectionData_splits_trimmed_pairs_and_the_getters_convert_them()
        {
            var d = Helpers.ParseConnectionData(" Host = a.b ; Port=80;UseSsl=true;Ratio=0.5;Proxy=");
            Assert.Equal(new[] { "Host", "Port", "UseSsl", "Ratio", "Proxy" }, d.Keys);
            Assert.Equal("a.b", Helpers.GetNoEmptyValue(d, "Host"));
            Assert.Equal(80, Helpers.GetIntValue(d, "Port"));
            Assert.Equal(0.5, Helpers.GetDoubleValue(d, "Ratio"));
            Assert.True(Helpers.GetBoolValue(d, "UseSsl"));
            Assert.Equal(0, Helpers.GetIntValue(d, "Proxy"));          // empty value: default
            Assert.False(Helpers.GetBoolValue(d, "Missing"));         // absent optional value: default
        }

        [Fact]
        public void GetDoubleValue_reads_a_dotted_decimal_under_a_comma_culture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(0.5, Helpers.GetDoubleValue(Helpers.ParseConnectionData("Ratio=0.5"), "Ratio"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Bad_or_missing_values_raise_the_three_errors()
        {
            var d = Helpers.ParseConnectionData("Port=eighty;UseSsl=yes;Host=");
            Assert.Throws<NumericParameterValueError>(() => Helpers.GetIntValue(d, "Port"));
            Assert.Throws<NumericParameterValueError>(() => Helpers.GetDoubleValue(d, "Port"));
            Assert.Throws<BooleanParameterValueError>(() => Helpers.GetBoolValue(d, "UseSsl"));
            Assert.Throws<MissingConnectionParameterError>(() => Helpers.GetNoEmptyValue(d, "Bucket"));
            Assert.Throws<MissingConnectionParameterError>(() => Helpers.GetNoEmptyValue(d, "Host"));
            var e = Assert.Throws<MissingConnectionParameterError>(() => ConnectionDataTests.Factory.CreateConnectionData("Host=h;Port=1;AccessKey=k;SecretKey=s;UseSsl=false;Proxy="));
            Assert.Contains("'Bucket'", e.Message);
        }
    }

    public class AmazonStorageTests : IClassFixture<S3rverFixture>
    {
        readonly S3rverFixture _s3;
        public AmazonStorageTests(S3rverFixture s3) { _s3 = s3; }

        IStorage Connect(string bucket)
        {
            var factory = ConnectionDataTests.Factory;
            var cs = string.Format(factory.ConnectionStringTemplate, "http://127.0.0.1", _s3.Port, "S3RVER", bucket, "S3RVER", false, "");
            var storage = factory.CreateInstance();
            storage.Connect(factory.CreateConnectionData(cs));
            return storage;
        }

        [Fact]
        public void Factory_storage_saves_lists_reads_and_deletes_files_on_S3()
        {
            var storage = Connect("files");
            Assert.True(storage.IsConnected);
            storage.Save("docs", "a.txt", Encoding.UTF8.GetBytes("alpha"));
            storage.Save("docs/sub", "b.txt", new MemoryStream(Encoding.UTF8.GetBytes("beta")));
            using (var w = storage.OpenForWrite("docs", "c.txt")) w.Write(new byte[] { 1, 2, 3 }, 0, 3);

            Assert.Equal("alpha", Encoding.UTF8.GetString(storage.Get("docs", "a.txt")));
            Assert.Equal("beta", new StreamReader(storage.GetStream("docs/sub", "b.txt")).ReadToEnd());
            using (var r = storage.OpenForRead("docs", "c.txt")) Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryReader(r).ReadBytes(10));
            Assert.True(storage.Exists("docs", "a.txt"));
            Assert.True(storage.DirectoryExists("docs"));
            Assert.Equal(new[] { "a.txt", "c.txt" }, storage.GetFilesInDirectory("docs"));
            Assert.Contains("sub", storage.GetSubdirectories("docs"));

            storage.Delete("docs", "a.txt");
            Assert.False(storage.Exists("docs", "a.txt"));
            storage.DeleteDirectory("docs");
            Assert.False(storage.DirectoryExists("docs"));
            storage.Close();
            Assert.False(storage.IsConnected);
            Assert.True(Connect("files").IsConnected);
        }

        [Fact]
        public void A_name_that_begins_another_objects_name_is_not_that_file_or_folder()
        {
            var storage = Connect("prefixes");
            storage.Save("docs", "a.txt.bak", Encoding.UTF8.GetBytes("old alpha"));
            storage.Save("docs", "c.txt", Encoding.UTF8.GetBytes("gamma"));
            storage.Save("docs/sub", "d.txt", Encoding.UTF8.GetBytes("delta"));
            storage.Save("docs2", "b.txt", Encoding.UTF8.GetBytes("beta"));

            Assert.False(storage.Exists("docs", "a.txt"));
            Assert.True(storage.Exists("docs", "a.txt.bak"));
            Assert.False(storage.DirectoryExists("doc"));
            Assert.True(storage.DirectoryExists("docs/"));
            Assert.Equal(new[] { "a.txt.bak", "c.txt" }, storage.GetFilesInDirectory("docs"));
            Assert.Equal(new[] { "sub" }, storage.GetSubdirectories("docs"));

            storage.DeleteDirectory("docs");
            Assert.False(storage.DirectoryExists("docs"));
            Assert.Equal("beta", Encoding.UTF8.GetString(storage.Get("docs2", "b.txt")));
            storage.Close();
        }

        [Fact]
        public void A_nested_folder_lists_its_own_files_and_subfolders()
        {
            var storage = Connect("nested");
            storage.Save("docs/sub", "d.txt", Encoding.UTF8.GetBytes("delta"));
            storage.Save("docs/sub/deeper", "e.txt", Encoding.UTF8.GetBytes("epsilon"));

            Assert.Equal(new[] { "d.txt" }, storage.GetFilesInDirectory("docs/sub"));
            Assert.Equal(new[] { "deeper" }, storage.GetSubdirectories("docs/sub"));
            storage.Close();
        }

        [Fact]
        public void DeleteDirectory_deletes_past_the_first_listing_page()
        {
            var storage = Connect("pages");
            for (int i = 0; i < 1001; i++)
                storage.Save("docs", i.ToString("D4") + ".txt", new byte[] { 1 });

            Assert.Equal(1001, storage.GetFilesInDirectory("docs").Count);
            storage.DeleteDirectory("docs");
            Assert.False(storage.DirectoryExists("docs"));
            storage.Close();
        }

        [Fact]
        public void Storage_refuses_file_calls_until_connected()
        {
            var storage = ConnectionDataTests.Factory.CreateInstance();
            var e = Assert.Throws<InvalidOperationException>(() => storage.Get("docs", "a.txt"));
            Assert.Contains("ERR_NOT_CONNECTED", e.Message);
        }
    }
}
