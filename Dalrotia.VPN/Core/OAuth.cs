/*
 * Holds an OAuth access token and keeps it renewed. Refresh trades a launcher code for a token.
 * Both the client's DataChanged event and ApplyTokenData pass a response to HandleHttpResponse.
 * That method stores a changed access_token, raises AccessTokenChanged and starts RefreshOnTtl.
 * RefreshOnTtl waits expires_in seconds, requests a new token with the refresh token, then handles
 * the result the same way. Clear stops any pending renewal and empties the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DiContainer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalrotia.Messaging;
using Dalrotia.VPN.Shared;

namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// This class sets up and refreshes oauth token.
    /// It's to be used for OE API authorization.
    /// </summary>
    [Export(typeof(IOAuth))]
    public class OAuth : IOAuth
    {
        public event EventHandler<EventArgs<string>> AccessTokenChanged;

        public string AccessToken { get; private set; }

        private readonly IVpnApiClient<JObject> apiClient;

        /// <summary>
        /// Replaced on each renewal; cancelling it makes a pending delay throw, so no refresh
        /// request follows.
        /// </summary>
        private CancellationTokenSource renewal = new CancellationTokenSource();

        public OAuth()
            : this(new VpnApiClient<JObject>(DiContainer.DiContainer.Resolve<ISettings>(), new System.Net.Http.HttpClient(), VpnSettings.OeApiUrl + "oauth/token", "OAuth"))
        {
        }

        public OAuth(IVpnApiClient<JObject> apiClient)
        {
            this.apiClient = apiClient;

            // Picks up a token the client already holds; stays null when Data or its access_token
            // is missing.
            AccessToken = this.apiClient.Data?["access_token"]?.ToString();

            this.apiClient.DataChanged += OnDataChanged;
        }

        public async Task Refresh(string token)
        {
            // A null or empty code sends no request.
            if (string.IsNullOrEmpty(token)) return;

            await apiClient.Refresh($"?grant_type=authorization_code&client_id=avpn0&code=lt-launcher-{token}");
        }

        public void Clear()
        {
            renewal.Cancel();
            apiClient.Clear();
            AccessToken = string.Empty;
            AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
        }

        private void OnDataChanged(object sender, EventArgs args)
        {
            HandleHttpResponse();
        }

        public void ApplyTokenData(string tokenData)
        {
            var token = JsonConvert.DeserializeObject<JObject>(tokenData);
            HandleHttpResponse(token);
        }

        private void HandleHttpResponse()
        {
            HandleHttpResponse(apiClient.Data);
        }

        private void HandleHttpResponse(JObject response)
        {
            if (response == null) return;

            var accessToken = response["access_token"]?.ToString();
            // A repeated token returns early, so it neither raises the event nor restarts the
            // renewal timer.
            if (accessToken == AccessToken) return;

            AccessToken = accessToken;
            AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));

            // Each new token starts a renewal timer in place of the last one; the next refresh begins
            // once expires_in seconds pass. A missing expires_in throws here.
            RefreshOnTtl((int)response["expires_in"], response["refresh_token"]?.ToString()).CatchAll();
        }

        /// <summary>
        /// Refreshes the token once the time-to-live has passed.
        /// </summary>
        private async Task RefreshOnTtl(int ttlSeconds, string refreshToken)
        {
            renewal.Cancel();
            renewal = new CancellationTokenSource();
            // With expires_in 3600 this waits 3,600,000 ms.
            await Task.Delay(ttlSeconds * 1000, renewal.Token);

            await apiClient.Refresh($"?grant_type=refresh_token&client_id=avpn0&refresh_token={refreshToken}");
            // If the client also raised DataChanged for this response, the equality check above
            // makes this second pass do nothing.
            HandleHttpResponse();
        }
    }
}
