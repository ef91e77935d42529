// Stands in for Microsoft.ServiceBus.TokenProvider and SharedAccessSignatureToken of the Azure Service Bus
// client: a provider hands out SAS tokens ("SharedAccessSignature sr=..&sig=..&se=<unix seconds>&skn=..").
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.ServiceBus
{
    public abstract class TokenProvider
    {
        protected TokenProvider(bool cacheTokens, bool supportHttpAuthToken)
        {
        }

        protected abstract IAsyncResult OnBeginGetToken(string appliesTo, string action, TimeSpan timeout, AsyncCallback callback, object state);
        protected abstract SecurityToken OnEndGetToken(IAsyncResult result, out DateTime cacheUntil);
        protected abstract IAsyncResult OnBeginGetWebToken(string appliesTo, string action, TimeSpan timeout, AsyncCallback callback, object state);
        protected abstract string OnEndGetWebToken(IAsyncResult result, out DateTime cacheUntil);

        /// <summary>The token for an address; the bus asks for one before each operation.</summary>
        public Task<SecurityToken> GetTokenAsync(string appliesTo, string action, bool bypassCache, TimeSpan timeout)
        {
            return Task.Factory.FromAsync(
                (cb, st) => OnBeginGetToken(appliesTo, action, timeout, cb, st),
                r => OnEndGetToken(r, out _), null);
        }
    }

    public class SharedAccessSignatureToken : SecurityToken
    {
        private readonly DateTime _expiresOn;

        public SharedAccessSignatureToken(string tokenString)
        {
            if (string.IsNullOrEmpty(tokenString) || !tokenString.StartsWith("SharedAccessSignature ", StringComparison.Ordinal))
                throw new ArgumentException("Not a shared access signature.", nameof(tokenString));
            Token = tokenString;
            var fields = tokenString.Substring("SharedAccessSignature ".Length).Split('&')
                .Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            if (!fields.TryGetValue("se", out var se) || !long.TryParse(se, out var seconds))
                throw new ArgumentException("The signature has no expiry (se).", nameof(tokenString));
            _expiresOn = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            fields.TryGetValue("sr", out var audience);
            Audience = audience;
        }

        public string Token { get; }
        public string Audience { get; }
        public DateTime ExpiresOn => _expiresOn;
        public override string Id => Token;
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new SecurityKey[0]);
        public override DateTime ValidFrom => DateTime.MinValue;
        public override DateTime ValidTo => _expiresOn;
    }
}
