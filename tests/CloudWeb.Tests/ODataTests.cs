using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using Microsoft.AspNet.OData;
using Microsoft.AspNet.OData.Builder;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.AspNet.OData.Query;
using Microsoft.AspNet.OData.Routing.Conventions;
using Brabefen.Cloud.Core.OData.Extensions;
using Brabefen.Cloud.Core.OData.Formatters;
using Brabefen.Cloud.Core.OData.Utilities;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Storage;
using Owin;
using Xunit;

namespace CloudWeb.Tests
{
    public class NoteDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Size { get; set; }
        [StorageIgnore] public string Preview { get; set; }
    }

    public class QueryTestController : ApiController
    {
        public static IQueryOptions Last;

        [HttpGet, Route("query/notes")]
        public string Get(ODataQueryOptions<NoteDto> options)
        {
            Last = ODataHelper.GetQueryOptions(options);
            return "ok";
        }
    }

    public class NotesController : ODataController
    {
        public IHttpActionResult Get([FromODataUri] string key) => Ok(new NoteDto { Id = key });
    }

    public class ODataTests
    {
        private static TestHost Host(Action<HttpConfiguration> configure)
        {
            return new TestHost(app =>
            {
                var config = new HttpConfiguration();
                config.Services.Replace(typeof(IAssembliesResolver), new TestAssemblies());
                configure(config);
                app.UseWebApi(config);
            });
        }

        [Fact]
        public async Task GetQueryOptionsTranslatesTheQueryIntoStorageOptions()
        {
            using (var host = Host(c => { c.MapHttpAttributeRoutes(); c.EnableDependencyInjection(); c.Select().Filter().OrderBy().MaxTop(null); }))
            {
                var query = "query/notes?$filter=" + Uri.EscapeDataString("Name eq 'a' and (Size gt 3 or contains(Name,'x'))")
                    + "&$orderby=Size desc,Name&$top=5&$skip=2&$select=Name,Preview";
                var response = await host.Client.GetAsync(query);
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            }
            var options = QueryTestController.Last;
            var and = Assert.IsType<AndFilterExpression>(options.Where);
            var name = Assert.IsType<CompositeFilterExpression>(and.Items[0]);
            Assert.Equal(("Name", FilterOperand.Equals, (object)"a"), (name.PropertyName, name.Operand, name.Value));
            var or = Assert.IsType<OrFilterExpression>(and.Items[1]);
            var size = Assert.IsType<CompositeFilterExpression>(or.Items[0]);
            Assert.Equal(("Size", FilterOperand.GreaterThan, (object)3), (size.PropertyName, size.Operand, size.Value));
            var contains = Assert.IsType<CompositeFilterExpression>(or.Items[1]);
            Assert.Equal(("Name", FilterOperand.StringContains, (object)"%x%"), (contains.PropertyName, contains.Operand, contains.Value));
            var orders = Assert.IsType<OrderByExpression>(options.OrderBy).Items.Cast<OrderExpression>().ToList();
            Assert.Equal(new[] { "Size", "Name" }, orders.Select(o => o.PropertyName));
            Assert.Equal(OrderByDirection.Desc, ((DirectionNode)orders[0].Right).Direction);
            Assert.Equal(new[] { "Name" }, Assert.IsType<SelectExpression>(options.Select).Items.Cast<PropertyNameNode>().Select(p => p.PropertyName));
            Assert.Equal((5, 2), (options.Top, options.Skip));
        }

        [Fact]
        public async Task EscapeODataPathHandlerKeepsSlashesInsideQuotedKeys()
        {
            var builder = new ODataConventionModelBuilder();
            builder.EntitySet<NoteDto>("Notes");
            var model = builder.GetEdmModel();
            using (var host = Host(c => c.MapODataServiceRoute("odata", "odata", model, new EscapeODataPathHandler(), ODataRoutingConventions.CreateDefault())))
            {
                var response = await host.Client.GetAsync("odata/Notes(%27docs/2024/a.txt%27)");
                var body = await response.Content.ReadAsStringAsync();
                Assert.True(response.IsSuccessStatusCode, body);
                Assert.Equal("docs/2024/a.txt", (string)Newtonsoft.Json.Linq.JObject.Parse(body)["Id"]);
            }
        }

        [Fact]
        public async Task MultipartFormDataFormatterBindsFieldsAndFiles()
        {
            var formatter = new MultipartFormDataFormatter();
            Func<HttpContent> content = () => new MultipartFormDataContent
            {
                { new StringContent("report"), "Name" },
                { new StringContent("42"), "Size" },
                { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "a.bin" },
            };
            var first = content();
            var dto = (NoteDto)await formatter.ReadFromStreamAsync(typeof(NoteDto), await first.ReadAsStreamAsync(), first, null);
            Assert.Equal(("report", 42), (dto.Name, dto.Size));

            var second = content();
            var args = (ODataActionParameters)await formatter.ReadFromStreamAsync(typeof(ODataActionParameters), await second.ReadAsStreamAsync(), second, null);
            Assert.Equal("report", args["Name"]);
            var file = Assert.Single((IEnumerable<HttpContent>)args["Files"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, await file.ReadAsByteArrayAsync());
        }
    }
}
