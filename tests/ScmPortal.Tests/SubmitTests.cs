using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Brabefen.Cloud.Client;
using Brabefen.Cloud.Scm.Portal.App_Start;
using CloudWeb.Tests;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Practices.Unity;
using Newtonsoft.Json.Linq;
using Owin;
using Xunit;

namespace ScmPortal.Tests
{
    public class CustomExpressionRouteTests : RouteTest
    {
        public CustomExpressionRouteTests(ScmPortalHost host) : base(host) { }

        private static byte[] Workbook(params string[][] rows)
        {
            var stream = new MemoryStream();
            using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var book = doc.AddWorkbookPart();
                book.Workbook = new Workbook();
                var sheet = book.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new Worksheet(new SheetData(rows.Select((r, i) => new Row(r.Select((v, c) =>
                    new Cell { CellReference = (char)('A' + c) + (i + 1).ToString(), DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
                book.Workbook.AppendChild(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" }));
            }
            return stream.ToArray();
        }

        [Fact]
        public void ExcelUploadPassesTheSheetsExpressionsToTheDatabase()
        {
            RecordingFactory.Reset(Tables.Of("Id,ExpressionName,SearchTermName,Result", new object[] { 7, "Card", "Cards", "Added" }));
            var form = new MultipartFormDataContent { { new ByteArrayContent(Workbook(new[] { "Expression Name", "Regular Expression", "Search Term Name" }, new[] { "Card", "\\d{16}", "Cards" })), "file", "expressions.xlsx" } };
            var response = Host.Client.PostAsync("api/v1.0/CustomExpressions(0)", form).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            Assert.Equal(7, (int)JObject.Parse(body)["value"].Single()["ExpressionId"]);
            var table = (System.Data.DataTable)Tables.Only("proc_UploadCustomExpressions").Value("@CustomRegexType");
            Assert.Equal("\\d{16}", table.Rows[0]["Regular Expression"]);
        }
    }

    public class SubmitFilesRouteTests : RouteTest, IDisposable
    {
        private readonly List<string> _jobService = new List<string>();
        private readonly TestHost _jobs;
        private readonly Guid _definition = Guid.NewGuid();

        public SubmitFilesRouteTests(ScmPortalHost host) : base(host)
        {
            _jobs = new TestHost(app => app.Run(async ctx =>
            {
                var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                lock (_jobService) _jobService.Add(ctx.Request.Method + " " + ctx.Request.Path + " " + body);
                ctx.Response.ContentType = "application/json";
                if (ctx.Request.Method == "GET")
                    await ctx.Response.WriteAsync($"{{\"id\":\"{_definition}\",\"name\":\"Weekly\",\"flowname\":\"ScmContentScan\",\"status\":\"New\"}}");
                else
                {
                    ctx.Response.StatusCode = 201;
                    ctx.Response.Headers["Location"] = $"{_jobs.Uri}api/v1.0/Jobs({_definition})";
                }
            }));
            UnityConfig.GetConfiguredContainer().RegisterInstance<IJobServiceClient>(new JobServiceClient(new JobServiceClientOptions(_jobs.Uri)));
            RecordingFactory.Procedures["proc_GetProfileList"] = new[] { "@TenantID" };
        }

        public void Dispose() => _jobs.Dispose();

        private static System.Data.DataTable Profiles() => Tables.Of("ProfileID,Title,Visibility,CreatedBy", new object[] { 5, "Finance", 2, "bob" });

        [Fact]
        public void ScanJobDefinitionIsCreatedInTheJobService()
        {
            RecordingFactory.Reset(Profiles());
            Send(HttpMethod.Post, "api/v1.0/scanjobdefinitions", "{\"job\":{\"name\":\"Weekly\",\"profileId\":5},\"schedule\":{\"Schedule\":\"now\"},\"locations\":{\"queue\":[]}}");
            var post = _jobService.Single();
            Assert.StartsWith("POST /api/v1.0/JobDefinitions ", post);
            Assert.Contains("\"flowname\":\"ScmContentScan\"", post);

            RecordingFactory.Reset(Profiles());
            Assert.Contains("Invalid Profile", Send(HttpMethod.Post, "api/v1.0/scanjobdefinitions", "{\"job\":{\"name\":\"Weekly\",\"profileId\":6},\"schedule\":{\"Schedule\":\"now\"}}", HttpStatusCode.BadRequest));
        }

        [Fact]
        public void ScanJobSubmitsTheDefinitionToTheJobService()
        {
            Send(HttpMethod.Post, "api/v1.0/scanjobs", $"{{\"job\":{{\"name\":\"Weekly\",\"profileId\":5,\"definitionId\":\"{_definition}\"}},\"schedule\":{{\"Schedule\":\"now\"}}}}");
            Assert.Equal(new[] { $"GET /api/v1.0/JobDefinitions({_definition})", "POST /api/v1.0/Jobs/Verb.Submit" }, _jobService.Select(r => Uri.UnescapeDataString(r.Substring(0, r.IndexOf(' ', r.IndexOf(' ') + 1)))));
            Assert.Contains($"\"definitionId\":\"{_definition}\"", _jobService[1]);
        }

        [Fact]
        public void UploadsAreRefusedWithoutAFileOrAnAccessibleProfile()
        {
            Send(HttpMethod.Post, "api/v1.0/fileUpload", "{}", HttpStatusCode.UnsupportedMediaType);
            RecordingFactory.Reset(Profiles());
            var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2 }), "file", "a.txt" }, { new StringContent("FileName:a.txt,Profile:6,JobID:j,CAJobID:1"), "json", "file.json" } };
            var response = Host.Client.PostAsync("api/v1.0/fileUpload", form).Result;
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public void UncUploadAnswersOk()
        {
            Send(HttpMethod.Post, "api/v1.0/UncFileUpload", "{\"job\":{\"uncPath\":\"\\\\\\\\server\\\\share\"}}");
        }
    }
}
