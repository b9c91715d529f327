using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace AlveZa
{
    /// <summary>
    /// Azure AD tokens for the Business Central API, one per tenant, by the client credentials
    /// grant.
    /// </summary>
    public class TokenHelper
    {
        readonly Dictionary<string, OAuth2Token> _Tokens = new Dictionary<string, OAuth2Token>(StringComparer.OrdinalIgnoreCase);

        public OAuth2Token CreateToken(string clientId, string clientSecret, string tenant)
        {
            var token = new OAuth2Token(clientId, clientSecret, tenant);
            _Tokens[tenant] = token;
            return token;
        }

        public OAuth2Token GetToken(string tenant)
        {
            OAuth2Token token;
            if (!_Tokens.TryGetValue(tenant, out token))
                throw new Exception("No access token was created for the tenant '" + tenant + "'.");
            return token;
        }
    }

    public class OAuth2Token
    {
        const string Authority = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
        const string Scope = "https://api.businesscentral.dynamics.com/.default";

        readonly string _ClientId;
        readonly string _ClientSecret;
        readonly string _Tenant;
        TokenResponse _Response;
        DateTime _Expires;

        public class TokenResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }
        }

        public OAuth2Token(string clientId, string clientSecret, string tenant)
        {
            _ClientId = clientId;
            _ClientSecret = clientSecret;
            _Tenant = tenant;
        }

        /// <summary>
        /// The cached token, fetched again a minute before it expires.
        /// </summary>
        public TokenResponse GetAccessToken()
        {
            if (_Response == null || DateTime.UtcNow > _Expires)
            {
                using (var client = new HttpClient())
                {
                    var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        { "grant_type", "client_credentials" },
                        { "client_id", _ClientId },
                        { "client_secret", _ClientSecret },
                        { "scope", Scope }
                    });
                    using (var response = client.PostAsync(string.Format(Authority, Uri.EscapeDataString(_Tenant)), content).Result)
                    {
                        var body = response.Content.ReadAsStringAsync().Result;
                        if (!response.IsSuccessStatusCode)
                            throw new Exception(string.Format("Unable to get an access token for the tenant '{0}': {1} {2}", _Tenant, (int)response.StatusCode, body));
                        _Response = JsonConvert.DeserializeObject<TokenResponse>(body);
                        _Expires = DateTime.UtcNow.AddSeconds(_Response.ExpiresIn - 60);
                    }
                }
            }
            return _Response;
        }
    }
}
