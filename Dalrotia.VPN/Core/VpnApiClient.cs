/*
 * Posts each request to one fixed URL, adding the IOAuth bearer token when one was given, and
 * keeps the deserialized answer in Data, mirrored as JSON in ISettings under the cache key. The
 * constructor loads that cached JSON, so Data has a value before the first request. Network errors
 * and non-success statuses are logged rather than thrown. After such a failure the old data stays
 * unless ClearOnHttpRequestError is set.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// Posts requests to one URL and keeps the last answer, cached in the settings under a key.
    /// </summary>
    public class VpnApiClient<T> : IVpnApiClient<T>
    {
        private readonly ISettings settings;
        private readonly HttpClient httpClient;
        private readonly string url;
        private readonly string cacheKey;
        private readonly IOAuth oauth;

        public VpnApiClient(ISettings settings, HttpClient httpClient, string url, string cacheKey, IOAuth oauth = null)
        {
            this.settings = settings;
            this.httpClient = httpClient;
            this.url = url;
            this.cacheKey = cacheKey;
            this.oauth = oauth;

            var cached = this.settings.Get(cacheKey);
            // A missing or empty cache entry leaves Data at default, which is null for reference
            // types such as JObject.
            this.Data = string.IsNullOrEmpty(cached) ? default : JsonConvert.DeserializeObject<T>(cached);
        }

        /// <summary>
        /// A client whose requests carry the signed-in user's token.
        /// </summary>
        public VpnApiClient(string url, string cacheKey)
            : this(DiContainer.DiContainer.Resolve<ISettings>(), new HttpClient(), url, cacheKey, DiContainer.DiContainer.Resolve<IOAuth>())
        {
        }

        public T Data { get; private set; }

        public bool ClearOnHttpRequestError { get; set; }

        public event EventHandler DataChanged;

        /// <summary>
        /// A request that begins with '?' is a query added to the URL; any other is the JSON body.
        /// </summary>
        public async Task Refresh(string request)
        {
            string body = null;
            try
            {
                // A null request throws here, inside the try, so it is logged and handled like a
                // failed request instead of reaching the caller.
                var isQuery = request.StartsWith("?");
                var message = new HttpRequestMessage(HttpMethod.Post, isQuery ? this.url + request : this.url);
                if (!isQuery)
                {
                    message.Content = new StringContent(request, Encoding.UTF8, "application/json");
                }

                if (this.oauth != null)
                {
                    // The token is read at send time, so a token refreshed in the meantime is used
                    // by the next request without rebuilding the client.
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.oauth.AccessToken);
                }

                var response = await this.httpClient.SendAsync(message);
                if (response.IsSuccessStatusCode)
                {
                    body = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    Serilog.Log.Warning($"{this.url} answered {(int)response.StatusCode}");
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Warning($"Request to {this.url} failed; {e}");
            }

            // Example: with ClearOnHttpRequestError false, a 500 answer leaves Data and the cache
            // untouched and raises no event. With it true, Data becomes default, the cache stores
            // that, and DataChanged still fires.
            if (body == null && !this.ClearOnHttpRequestError)
            {
                return;
            }

            UpdateCache(body == null ? default : JsonConvert.DeserializeObject<T>(body));
            this.DataChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateCache(T data)
        {
            this.Data = data;
            this.settings.Set(this.cacheKey, JsonConvert.SerializeObject(data));
        }

        public void Clear()
        {
            UpdateCache(default);
        }
    }
}
