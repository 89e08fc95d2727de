using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Simple.ControlLibrary.OAuth
{
    /// <summary>Posts a grant to an OAuth 2.0 token endpoint, with the client's ID and secret as Basic authentication.</summary>
    internal static class TokenEndpointClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public static async Task<JObject> PostAsync(string tokenEndpoint, string clientId, string clientSecret,
            IDictionary<string, string> grant, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint) { Content = new FormUrlEncodedContent(grant) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException("The sign-in server refused the request (HTTP " + (int)response.StatusCode + "): " + body);
                return JObject.Parse(body);
            }
        }
    }

    /// <summary>
    /// Trades a refresh token for an access token. Where the server rotates refresh tokens,
    /// the new one is in <see cref="UpdatedTokenBlob"/> and must be kept for next time.
    /// </summary>
    public sealed class GenericRefreshTokenProvider
    {
        private readonly string _tokenEndpoint;
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly string _refreshToken;

        public GenericRefreshTokenProvider(string tokenEndpoint, string clientId, string clientSecret, string refreshToken)
        {
            _tokenEndpoint = tokenEndpoint;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _refreshToken = refreshToken;
        }

        /// <summary>The refresh token the server issued in place of the one given, or null when it kept the old one.</summary>
        public string UpdatedTokenBlob { get; private set; }

        /// <summary>Asks the token endpoint for a new access token.</summary>
        public async Task<string> GetAccessTokenAsync()
        {
            JObject answer = await TokenEndpointClient.PostAsync(_tokenEndpoint, _clientId, _clientSecret,
                new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = _refreshToken },
                CancellationToken.None).ConfigureAwait(false);

            string rotated = (string)answer["refresh_token"];
            UpdatedTokenBlob = string.IsNullOrEmpty(rotated) || rotated == _refreshToken ? null : rotated;
            return (string)answer["access_token"]
                ?? throw new InvalidOperationException("The sign-in server answered without an access token.");
        }
    }
}
