using System.Linq;
using System.Threading.Tasks;
using Brabefen.Cloud.Core.Interfaces;
using Brabefen.Cloud.Core.Interfaces.Constants;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Models;
using Brabefen.Cloud.Core.Server.Platform.Yammer;
using Xunit;

namespace Platforms.Tests
{
    [Collection("platforms")]
    public class YammerTests
    {
        private readonly PlatformFixture _fx;
        public YammerTests(PlatformFixture fx) { _fx = fx; }

        [Fact]
        public async Task Yammer_ClaimsToken_PostsRepliesListsReadsAndDeletesMessages()
        {
            var platform = (YammerPlatform)_fx.GetPlatform(PlatformType.Yammer);
            var issuer = _fx.AddIssuer(PlatformType.Yammer, "yammer/oauth2/access_token");
            var cn = await platform.ClaimAccessToken(issuer, "code1");
            Assert.False(string.IsNullOrEmpty(cn.AccessToken));
            var session = await platform.CreateSessionAsync(cn);

            var post = await session.CreateResourceAsync(new CloudComment { Message = "hello", Platform = PlatformType.Yammer }, new CloudFile { DownloadUrl = "http://files/a.txt" });
            Assert.Equal("http://files/a.txt hello", ((CloudComment)post).Message);
            var reply = (CloudComment)await session.CreateResourceAsync(new CloudComment { Message = "hi back", Platform = PlatformType.Yammer }, post);
            Assert.True(reply.IsReply);
            Assert.Equal(post.Id, reply.ParentId);

            var all = (await session.EnumerateResourceAsync()).Cast<CloudComment>().ToList();
            Assert.Equal(new[] { "hi back", "http://files/a.txt hello" }, all.Select(c => c.Message));
            var read = (CloudComment)await session.RequestResourceAsync(reply.Id, PlatformResourceType.ListItem);
            Assert.Equal(post.Id, read.ThreadId);

            Assert.True(await session.DeleteResourceAsync(reply));
            Assert.Single(await session.EnumerateResourceAsync());
            await Assert.ThrowsAsync<ResourceNotFoundException>(() => session.RequestResourceAsync(reply.Id, PlatformResourceType.ListItem));
        }

        [Fact]
        public async Task Yammer_RefusesAnUnknownTokenAndAnswersCapabilitiesFromItsTable()
        {
            var platform = _fx.GetPlatform(PlatformType.Yammer);
            Assert.True(platform.HasCapability(PlatformCapabilities.Sites));
            Assert.False(platform.HasCapability(PlatformCapabilities.Email));
            _fx.AddIssuer(PlatformType.Yammer, "yammer/oauth2/access_token");
            var session = await platform.CreateSessionAsync(new Brabefen.Cloud.Core.Server.CloudConnection { AccessToken = "forged" });
            Assert.Equal(PlatformCapabilityStatus.Supported, await session.HasCapabilityAsync(null, PlatformCapabilities.CanCrawl));
            Assert.Equal(PlatformCapabilityStatus.NotSupported, await session.HasCapabilityAsync(null, PlatformCapabilities.Email));
            var refused = await Assert.ThrowsAnyAsync<ResponseException>(() => session.EnumerateResourceAsync());
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.Response.StatusCode);
        }
    }
}
