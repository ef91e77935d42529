using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Converter;
using Box.V2.Services;
using Brabefen.Cloud.Core.Server.Interfaces;
using Brabefen.Cloud.Core.Server.Interfaces.Utilities;

namespace Brabefen.Cloud.Core.Server.Platform.Box
{
    /// <summary>The Box SDK's token store over a stored cloud connection: the session is the connection's tokens, and a
    /// refresh claims new ones at Box's token endpoint and saves them with the connection.</summary>
    internal class DbAuthRepository : IAuthRepository
    {
        private readonly BoxConfig _config;
        private readonly BoxService _service;
        private readonly BoxJsonConverter _converter;
        private readonly ICloudConnectionRepository _repository;
        private readonly ICloudConnection _cn;

        public DbAuthRepository(BoxConfig config, BoxService service, BoxJsonConverter converter, ICloudConnectionRepository repository, ICloudConnection cn, IRetryFactory retryFactory)
        {
            _config = config;
            _service = service;
            _converter = converter;
            _repository = repository;
            _cn = cn;
        }

        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;

        public OAuthSession Session => new OAuthSession(_cn.AccessToken, _cn.RefreshToken, (int)Math.Max(0, (_cn.ExpiryDate - DateTime.UtcNow).TotalSeconds), "bearer");

        public async Task<OAuthSession> RefreshAccessTokenAsync(string accessToken)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "refresh_token" }, { "refresh_token", _cn.RefreshToken }, { "client_id", _config.ClientId }, { "client_secret", _config.ClientSecret },
            });
            Dictionary<string, object> token;
            using (var response = await _service.SendAsync(new HttpRequestMessage(HttpMethod.Post, _config.BoxAuthTokenUri) { Content = form }).ConfigureAwait(false))
                token = _converter.Parse<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var session = new OAuthSession((string)token["access_token"], (string)token["refresh_token"], Convert.ToInt32(token["expires_in"]), Convert.ToString(token["token_type"]));
            _cn.AccessToken = session.AccessToken;
            _cn.RefreshToken = session.RefreshToken;
            _cn.ExpiryDate = DateTime.UtcNow.AddSeconds(session.ExpiresIn);
            _repository.UpdateConnection(_cn);
            SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(session));
            return session;
        }
    }
}
