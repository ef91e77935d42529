using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Web;
using Brabefen.Cloud.FileStorage.Azure;
using Brabefen.Cloud.FileStorage.Azure.Interfaces;
using Brabefen.Cloud.Valet.Contracts;
using Castle.DynamicProxy;
using Xunit;

namespace Cloud.Tests
{
    /// <summary>Azurite on 127.0.0.1:48731, the endpoint App.config's AzureBlobEndpointFormat names.</summary>
    public sealed class Azurite : AzuriteFixture { public Azurite() : base(48731) { } }

    public class AzureStorageTests : IClassFixture<Azurite>
    {
        const string Account = "devstoreaccount1";
        // Azurite's well-known development account key
        const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        // The valet: an account SAS for the blob service, in the connection-string form the valet hands out.
        class Valet : IInterceptor
        {
            public void Intercept(IInvocation invocation)
            {
                var expiry = DateTime.UtcNow.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ssZ");
                var toSign = string.Join("\n", Account, "rwdlac", "b", "sco", "", expiry, "", "https,http", "2016-05-31", "");
                var sig = Convert.ToBase64String(new HMACSHA256(Convert.FromBase64String(Key)).ComputeHash(Encoding.UTF8.GetBytes(toSign)));
                var sas = $"sv=2016-05-31&ss=b&srt=sco&sp=rwdlac&se={Uri.EscapeDataString(expiry)}&spr=https,http&sig={Uri.EscapeDataString(sig)}";
                invocation.ReturnValue = Task.FromResult(new SasDTO { Signature = "BlobEndpoint=http://127.0.0.1/;SharedAccessSignature=" + sas, Expiration = DateTimeOffset.UtcNow.AddHours(2) });
            }
        }

        class Answer : IInterceptor
        {
            readonly object _value;
            public Answer(object value) { _value = value; }
            public void Intercept(IInvocation invocation) => invocation.ReturnValue = _value;
        }

        static T Fake<T>(IInterceptor answer) where T : class => new ProxyGenerator().CreateInterfaceProxyWithoutTarget<T>(answer);

        static string Read(Stream s) { using (s) return new StreamReader(s).ReadToEnd(); }

        [Fact]
        public void AzureFileStorageProvider_creates_lists_writes_renames_and_deletes_files_and_folders()
        {
            var ct = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
            var factory = new AzureFileStorageFactory(new AzureStorageTokenProvider(Fake<IValetClient>(new Valet())),
                Fake<ITenancyStorageResolver>(new Answer(Task.FromResult(Account))), Fake<IRetryFactory>(new Answer(new NoRetryPolicy())));
            var storage = factory.GetFileStorageProvider("tenant1");

            Assert.True(storage.TryCreateFolderAsync("docs", ct).Result);
            Assert.True(storage.FolderExistsAsync("docs", ct).Result);
            Assert.False(storage.FolderExistsAsync("nope", ct).Result);

            storage.SaveStreamAsync("docs/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")), ct).Wait();
            var file = storage.GetFileAsync("docs/a.txt", ct).Result;
            Assert.Equal(5, file.GetSize());
            Assert.Equal("a.txt", file.GetName());
            Assert.Equal("hello", Read(file.OpenReadAsync(ct).Result));
            Assert.Null(storage.GetFileAsync("docs/none.txt", ct).Result);
            Assert.Contains("a.txt", storage.ListFilesAsync(ct, "docs").Result.Select(f => f.GetName()));
            Assert.Contains("docs", storage.ListFoldersAsync(ct).Result.Select(f => f.GetName()));

            using (var write = storage.CreateFileAsync("docs/c.txt", ct).Result.OpenWrite())
                write.Write(Encoding.UTF8.GetBytes("written in blocks"), 0, 17);
            Assert.Equal("written in blocks", Read(storage.GetFileAsync("docs/c.txt", ct).Result.OpenRead()));

            storage.RenameFileAsync("docs/a.txt", "docs/b.txt", ct).Wait();
            Assert.False(storage.FileExistsAsync("docs/a.txt", ct).Result);
            Assert.Equal("hello", Read(storage.GetFileAsync("docs/b.txt", ct).Result.OpenRead()));

            storage.RenameFolderAsync("docs", "archive", ct).Wait();
            Assert.False(storage.FolderExistsAsync("docs", ct).Result);
            Assert.True(storage.FileExistsAsync("archive/c.txt", ct).Result);

            storage.DeleteFileAsync("archive/b.txt", ct).Wait();
            Assert.False(storage.FileExistsAsync("archive/b.txt", ct).Result);
            storage.DeleteFolderAsync("archive", ct).Wait();
            Assert.False(storage.FolderExistsAsync("archive", ct).Result);
        }
    }
}
