using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using ScmPortal.Tests;
using Xunit;

namespace ContentAnalysisWeb.Tests
{
    /// <summary>096's file-submit controllers as the results service's start serves them (the same self-hosted Startup); files go
    /// to the on-prem file storage (App.config's FileSystemStorageRoot), the analysis jobs to the recording provider.</summary>
    [Collection("ResultsService")]
    public class FileSubmitTests
    {
        private const string Root = "/tmp/ca-file-submit-tests";
        private readonly ResultsServiceHost _host;

        public FileSubmitTests(ResultsServiceHost host)
        {
            _host = host;
            RecordingFactory.Procedures["proc_WS_InsertJob"] = new[] { "@TenantID", "@JobType", "@TenantJobID" };
            RecordingFactory.Procedures["proc_WS_InsertFile"] = new[] { "@FileName", "@FileExtension", "@TenantFileID", "@JobID", "@UserName", "@ParentFileID", "@ControllingJobID", "@ConnectionID", "@ImpersonateUserID", "@TenantID" };
            RecordingFactory.Procedures["proc_SS_SubmitJob"] = new[] { "@JobCode", "@CustomFields", "@ScheduleDate", "@LeaseExpiryDate", "@ControllingJobID", "@TenantJob", "@Tenant", "@CoreJobID" };
        }

        private static RecordingCommand Call(string procedure) => (RecordingCommand)RecordingFactory.Executed.Single(c => c.CommandText == procedure);

        private static object[] Inserted(int fileId) => new object[] { Guid.NewGuid(), Tables.Of("JobID,FileID", new object[] { Guid.NewGuid(), fileId }) };

        private HttpResponseMessage Post(string path, HttpContent content) => _host.Client.PostAsync(path, content).Result;

        private static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void FileSubmit_AnswersItsHealthCheck_AndSubmitsAStoredFileForAnalysis_ButNotAMissingOne()
        {
            Directory.CreateDirectory(Path.Combine(Root, "Brabefen", "in"));
            File.WriteAllText(Path.Combine(Root, "Brabefen", "in", "a.txt"), "Salary of ann is 1000.");
            var message = "{\"CorrelationId\":\"" + Guid.NewGuid() + "@1\",\"ExtendedProperties\":{\"FileName\":\"a.txt\",\"JobID\":\"J1\",\"Profile\":\"2\",\"FileID\":\"F1\",\"FileLocation\":\"in/a.txt\"}}";
            var health = Post("api/v1.0/filesubmit", Json("{\"ExtendedProperties\":{\"HealthCheck\":\"true\"}}"));
            RecordingFactory.Reset(Inserted(12));
            var submitted = Post("api/v1.0/filesubmit", Json(message));
            var file = Call("proc_WS_InsertFile");
            var job = Call("proc_SS_SubmitJob");
            RecordingFactory.Reset();
            var missing = Post("api/v1.0/filesubmit", Json(message.Replace("in/a.txt", "in/b.txt")));

            Assert.Equal("\"Success\"", Body(health));
            Assert.Equal("\"Success\"", Body(submitted));
            Assert.Equal(new object[] { "a.txt", "txt", "F1", "Brabefen" }, new[] { "@FileName", "@FileExtension", "@TenantFileID", "@TenantID" }.Select(file.Value));
            Assert.Equal(8, job.Value("@JobCode"));
            Assert.Contains("12", (string)job.Value("@CustomFields"));
            Assert.Contains("File doesn't exists on storage location", Body(missing));
            Assert.Empty(RecordingFactory.Executed);

            // The stored file again, with the database failing: it cannot be queued for analysis.
            RecordingFactory.Reset(new Exception("the database is unavailable"));
            Assert.Equal(HttpStatusCode.InternalServerError, Post("api/v1.0/filesubmit", Json(message)).StatusCode);
        }

        [Fact]
        public void DiscoverManifest_CreatesTheTenantJob_AndSubmitsTheManifestDiscoveryJob()
        {
            var caJob = Guid.NewGuid();
            RecordingFactory.Reset(caJob);

            var response = Post("api/v1.0/discovermanifest", Json("{\"CorrelationId\":\"" + Guid.NewGuid() + "@1\",\"ReplyQueue\":\"replies\",\"ExtendedProperties\":{\"JobID\":\"J1\",\"Profile\":\"2\",\"ManifestFileLocation\":\"in/manifest.xml\"}}"));

            Assert.Equal("\"Success\"", Body(response));
            Assert.Equal(new object[] { "Brabefen", 2, "J1" }, new[] { "@TenantID", "@JobType", "@TenantJobID" }.Select(Call("proc_WS_InsertJob").Value));
            var job = Call("proc_SS_SubmitJob");
            Assert.Equal(15, job.Value("@JobCode"));
            Assert.Contains(caJob.ToString(), (string)job.Value("@CustomFields"));
            Assert.Contains("in/manifest.xml", (string)job.Value("@CustomFields"));
        }

        [Fact]
        public void FileUpload_StoresTheFileAndSubmitsItWithItsManifest()
        {
            RecordingFactory.Reset(Inserted(13));
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.UTF8.GetBytes("Salary of ann is 1000.")), "file", "up.txt" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes("parameters=FileName:up.txt,JobID:J2,Profile:2,FileID:F2")), "manifest", "manifest.txt" }
            };

            var response = Post("api/v1.1/fileupload", form);

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.Equal("\"File is submitted to Workflow Queue\"", Body(response));
            Assert.Equal("F2", Call("proc_WS_InsertFile").Value("@TenantFileID"));
            Assert.Equal("Salary of ann is 1000.", File.ReadAllText(Path.Combine(Root, "Brabefen", "FileUpload", "up.txt")));
        }

        [Fact]
        public void FileUpload_DeletesItsManifestOnceTheFileIsSubmitted()
        {
            RecordingFactory.Reset(Inserted(18));
            var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.UTF8.GetBytes("Salary of cy is 3000.")), "file", "kept.txt" },
                { new ByteArrayContent(Encoding.UTF8.GetBytes("parameters=FileName:kept.txt,JobID:J5,Profile:2,FileID:F5")), "manifest", "kept-manifest.txt" }
            };

            var response = Post("api/v1.1/fileupload", form);

            Assert.True(response.IsSuccessStatusCode, Body(response));
            Assert.True(File.Exists(Path.Combine(Root, "Brabefen", "FileUpload", "kept.txt")));
            Assert.False(File.Exists(Path.Combine(Root, "Brabefen", "FileUpload", "kept-manifest.txt")));
        }

        [Fact]
        public void BatchFileUpload_ExtractsTheZipAndSubmitsEveryFile_AndV12AnswersEachFilesStatus()
        {
            byte[] Batch()
            {
                using (var zip = new ZipFile())
                using (var stream = new MemoryStream())
                {
                    zip.AddEntry("one.txt", "Salary of ann is 1000.");
                    zip.AddEntry("two.txt", "Salary of bob is 2000.");
                    zip.AddEntry("Manifest.txt", "parameters=FileName:one.txt,BatchFileName:one.txt,JobID:J3,Profile:2,FileID:F3\n"
                        + "parameters=FileName:two.txt,BatchFileName:two.txt,JobID:J3,Profile:2,FileID:F4\n");
                    zip.Save(stream);
                    return stream.ToArray();
                }
            }
            HttpContent Form() => new MultipartFormDataContent { { new ByteArrayContent(Batch()), "file", "batch.zip" } };

            RecordingFactory.Reset(Inserted(14).Concat(Inserted(15)).ToArray());
            var v11 = Post("api/v1.1/batchfileupload", Form());
            var v11Files = RecordingFactory.Executed.Where(c => c.CommandText == "proc_WS_InsertFile").Select(c => ((RecordingCommand)c).Value("@TenantFileID")).ToList();
            RecordingFactory.Reset(Inserted(16).Concat(Inserted(17)).ToArray());
            var v12 = Post("api/v1.2/batchfileupload", Form());

            Assert.True(Body(v11) == "\"All files are submitted to Workflow Queue\"", Body(v11));
            Assert.Equal(new object[] { "F3", "F4" }, v11Files);
            Assert.True(v12.IsSuccessStatusCode, Body(v12));
            var statuses = JArray.Parse(Body(v12));
            Assert.Equal(new[] { "one.txt", "two.txt" }, statuses.Select(s => (string)s["FileName"]));
            Assert.All(statuses, s => Assert.Equal("Success", (string)s["Status"]));
        }
    }
}
