/*
 * Converts the wrapped client's raw JSON to T on every read, so each Data access runs ToObject
 * again and returns a new object; null JSON data gives T's default.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// Reads an API client's JSON data as T.
    /// </summary>
    public class JsonApiClient<T>
    {
        private readonly VpnApiClient<JObject> client;

        public JsonApiClient(VpnApiClient<JObject> client)
        {
            this.client = client;
        }

        public T Data => this.client.Data == null ? default : this.client.Data.ToObject<T>();

        public Task Refresh(string request)
        {
            return this.client.Refresh(request);
        }
    }
}
