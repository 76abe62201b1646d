/*
 * Runs an OAuth2-style login and keeps the resulting tokens fresh. StartAuthentication opens a
 * login page in the web viewer with a random state value, then polls a state-keyed endpoint until
 * a token response arrives and stores it in the cached VpnApiClient. That cached JSON object is
 * the only store for the access and refresh tokens, while TokenExpiration is computed locally from
 * expires_in. Reading an expired AccessToken starts a background Refresh, which posts a
 * refresh_token grant under an async lock; the client's DataChanged event then updates the expiry
 * and raises AccessTokenChanged. A user-profile client, registered as a lazy DI getter, is
 * refreshed on every token change.
 */
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nito.AsyncEx;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace FendaLix
{
    /// <summary>
    /// Abstraction of Oauth2 Authentication process
    /// </summary>
    [DiContainer.Export(typeof(IOAuth))]
    public class Authenticator : IOAuth
    {
        /// <summary>
        /// These client values go both into the login query string and into the refresh request
        /// body.
        /// </summary>
        private const string clientID = "<client-id>";
        private const string clientSecret = "<client-secret>";

        /// <summary>
        /// The endpoints are computed on every access, so they follow the current
        /// VpnSettings.AccountsUrl.
        /// </summary>
        private static string loginEndpoint => VpnSettings.AccountsUrl + "login/";
        private static string tokenEndpoint => VpnSettings.AccountsUrl + "oauth/token";
        private static string userProfileEndpoint => VpnSettings.AccountsUrl + "wp-json/api/v1/user/";

        /// <summary>
        /// Delay in milliseconds between attempts in PollForToken.
        /// </summary>
        internal int PollingInterval { get; set; } = 5000;

        private ISettings settings;
        private VpnApiClient<JObject> httpClient;
        private IDeviceId deviceId;
        private IWebViewer webViewer;
        /// <summary>
        /// Serializes Refresh, so concurrent callers such as several AccessToken reads send at most
        /// one refresh request at a time.
        /// </summary>
        private readonly AsyncLock refreshLock = new AsyncLock();
        /// <summary>
        /// Set by StartAuthentication and used by PollForToken to build the poll URL, so polling
        /// needs StartAuthentication to have run first.
        /// </summary>
        private string state = string.Empty;
        private JsonApiClient<UserProfile> userProfile;

        public Authenticator()
            : this(
                  DiContainer.DiContainer.Resolve<ISettings>(),
                  new VpnApiClient<JObject>(
                      DiContainer.DiContainer.Resolve<ISettings>(), 
                      new HttpClient(), tokenEndpoint, 
                      "OAuth",
                      null),
                      DiContainer.DiContainer.Resolve<IDeviceId>(),
                      DiContainer.DiContainer.Resolve<IWebViewer>())
        {
        }

        /// <summary>
        /// Constructor with arguments for unit tests
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="httpClient">mocked version</param>
        public Authenticator(ISettings settings,
        VpnApiClient<JObject> httpClient,
        IDeviceId deviceId,
        IWebViewer webViewer)
        {
            this.settings = settings;
            this.httpClient = httpClient;
            this.deviceId = deviceId;
            this.webViewer = webViewer;

            this.httpClient.ClearOnHttpRequestError = true;
            // Subscribing here routes every change to the cached token data, including refresh
            // responses, through HttpClient_DataChanged.
            this.httpClient.DataChanged += HttpClient_DataChanged;

            // The first call builds the profile client, starts a refresh without awaiting it and
            // subscribes to token changes; later calls return the same instance.
            DiContainer.DiContainer.SetGetter("UserProfile", 
                () => {
                    if (this.userProfile == null)
                    {
                        userProfile = new JsonApiClient<UserProfile>(new VpnApiClient<JObject>(userProfileEndpoint, "UserProfile"));
                        RefreshUserProfile(AccessToken).CatchAll();
                        this.AccessTokenChanged += UserProfileRefreshHandler;
                    }

                    return userProfile;
                });
        }


        private void HttpClient_DataChanged(object sender, EventArgs e)
        {
            var data = this.httpClient.Data;
            // On missing data or an "error" key the expiry is left unchanged, but listeners are
            // still notified with whatever AccessToken now returns.
            if (data == null || data.TryGetValue("error", out var _))
            {
                Serilog.Log.Debug("Could not refresh token");
                this.AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
                return;
            }

            // Example: expires_in 3600 sets the expiry one hour after the current UTC time.
            this.TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(data["expires_in"].Value<int>());
            this.AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
        }

        public string AccessToken
        {
            get
            {
                // The getter starts a refresh in the background but returns the currently cached
                // token at once; the new token arrives through AccessTokenChanged.
                if (TokenIsExpired())
                {
                    Refresh().CatchAll();
                }

                // Null when there is no cached data or no access_token key.
                return this.httpClient.Data?["access_token"]?.ToString();
            }
        }

        public string RefreshToken => this.httpClient.Data?["refresh_token"]?.ToString();

        public DateTime TokenExpiration { get; private set; }

        public event EventHandler<EventArgs<string>> AccessTokenChanged;

        public bool TokenIsExpired()
        {
            // TokenExpiration starts at DateTime.MinValue, so a new instance counts as expired
            // until a token is stored.
            return this.TokenExpiration < DateTime.UtcNow;
        }

        public void RefreshAccessToken()
        {
            Refresh().CatchAll();
        }

        public async Task Refresh(string neverExpiringToken = "")
        {
            using (await this.refreshLock.LockAsync())
            {
                // Returns when the token is still valid or no refresh token is cached, as before
                // login or after Clear.
                if (!TokenIsExpired() || string.IsNullOrEmpty(this.RefreshToken))
                {
                    return;
                }

                Serilog.Log.Debug("Refreshing access token.");
                // Pushes the expiry 10 seconds ahead before the request, so TokenIsExpired stays
                // false while it runs and reads of AccessToken start no further refreshes; after
                // 10 seconds a new attempt becomes possible.
                this.TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(10);

                var postData = new JObject
                {
                    ["grant_type"] = "refresh_token",
                    ["refresh_token"] = this.RefreshToken,
                    ["client_id"] = clientID,
                    ["client_secret"] = clientSecret,
                };

                // No real expiry is set here; HttpClient_DataChanged sets it when the client's
                // data changes.
                await this.httpClient.Refresh(postData.ToString());
            }
        }

        /// <summary>
        /// Starts the authentication process.
        /// </summary>
        public async Task StartAuthentication()
        {
            // 32 random bytes encode to 43 base64url characters; the same value links this login
            // page to the later poll.
            this.state = randomDataBase64url(32);
            var request = string.Format(
                "{0}?scope=license&client_id={1}&client_secret={2}&state={3}&di={4}&dn={5}&dt=desktop",
                loginEndpoint, clientID, clientSecret, this.state, this.deviceId.Get40,
                Environment.MachineName);
            // Only the endpoint is logged, not the full request carrying the state and client
            // values.
            Serilog.Log.Debug($"Authorization request: {loginEndpoint}");
            // The viewer is shown first, and the user completes login there while this method
            // polls.
            webViewer.Show(request);

            var response = await PollForToken();
            // An empty result means the poll timed out; the cache, expiry and listeners are left
            // untouched.
            if (string.IsNullOrEmpty(response))
            {
                return;
            }

            // The error handler marks every deserialization error as handled, so malformed JSON
            // yields a partial or null object instead of an exception.
            this.httpClient.UpdateCache(
                JsonConvert.DeserializeObject<JObject>(
                    response,
                    new JsonSerializerSettings
                    {
                        Error = (sender, e) => { e.ErrorContext.Handled = true; }
                    }));
            var expiresIn = this.httpClient.Data?["expires_in"];

            // Without expires_in the expiry is set to now, so the token counts as expired almost
            // at once.
            this.TokenExpiration = DateTime.UtcNow + TimeSpan.FromSeconds(expiresIn == null ? 0 : expiresIn.Value<int>());
            this.AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
        }

        /// <summary>
        /// The default timeout of 300000 ms is five minutes, which is about 60 attempts at the
        /// default 5000 ms interval.
        /// </summary>
        internal async Task<string> PollForToken(int timeout = 300000)
        {
            using var pollHttpClient = new HttpClient();

            string request = string.Format(VpnSettings.AccountsUrl + "wp-json/oauth/state/token/{0}", this.state);
            Serilog.Log.Debug($"Polling for access-token: {request}");
            
            // count grows with each attempt, so every poll URL is distinct.
            int count = 0;
            var tick = Environment.TickCount;
            // Elapsed time is taken as a difference of TickCount values, which stays correct
            // across the wraparound of the int counter.
            while (Environment.TickCount - tick < timeout)
            {
                HttpResponseMessage response;
                try
                {
                    response = await pollHttpClient.GetAsync($"{request}?count={count++}");
                    // A non-success status is treated like an exception: the loop waits and tries
                    // again.
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch(Exception e)
                {
                    Serilog.Log.Warning($"Failed to poll for access_token; {e}");
                }

                // The loop can run past the timeout by up to one interval plus the time of one
                // request.
                await Task.Delay(PollingInterval);
            }

            return string.Empty;
        }

        public void Clear()
        {
            // Emptying the cache drops both tokens, so listeners receive a null AccessToken.
            this.httpClient.UpdateCache(null);
            this.AccessTokenChanged?.Invoke(this, new EventArgs<string>(AccessToken));
        }

        protected static string randomDataBase64url(uint length)
        {
            // Uses the cryptographic generator, so the state value cannot be guessed in advance.
            var rng = new System.Security.Cryptography.RNGCryptoServiceProvider();
            byte[] bytes = new byte[length];
            rng.GetBytes(bytes);
            return base64urlencodeNoPadding(bytes);
        }

        /// <summary>
        /// Example: bytes FB FF give "+/8=" in base64, which becomes "-_8".
        /// </summary>
        protected static string base64urlencodeNoPadding(byte[] buffer)
        {
            string b64 = Convert.ToBase64String(buffer);
            // Converts base64 to base64url.
            b64 = b64.Replace("+", "-");
            b64 = b64.Replace("/", "_");
            // Strips padding.
            b64 = b64.Replace("=", "");
            return b64;
        }

        public void ApplyTokenData(string tokenData)
        {
        }

        /// <summary>
        /// Re-fetches the user profile whenever the access token changes.
        /// </summary>
        private void UserProfileRefreshHandler(object sender, EventArgs<string> e)
        {
            RefreshUserProfile(e.Value).CatchAll();
        }

        private async Task RefreshUserProfile(string accessToken)
        {
            await this.userProfile.Refresh(String.Empty);
        }
    }
}
