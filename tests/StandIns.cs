// The tests' stand-ins for the host program's services, and the OAuth stand-in server started in-process.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using Dalrotia.VPN.Core;
using Xunit;

namespace Tests
{
    [DiContainer.Export(typeof(ISettings))]
    public class MemorySettings : ISettings
    {
        private readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public string Get(string key) => this.values.TryGetValue(key, out var value) ? value : null;

        public void Set(string key, string value) => this.values[key] = value;
    }

    [DiContainer.Export(typeof(IDeviceId))]
    public class DeviceId : IDeviceId
    {
        public string Get40 => new string('d', 40);
    }

    /// <summary>
    /// Opens each URL over HTTP as a browser would, and keeps it with the status it got.
    /// </summary>
    [DiContainer.Export(typeof(IWebViewer))]
    public class WebViewer : IWebViewer
    {
        private readonly HttpClient httpClient = new HttpClient();

        public List<(string Url, HttpStatusCode Status)> Shown { get; } = new List<(string, HttpStatusCode)>();

        public void Show(string url)
        {
            this.Shown.Add((url, this.httpClient.GetAsync(url).GetAwaiter().GetResult().StatusCode));
        }
    }

    /// <summary>
    /// The OAuth stand-in on a free loopback port, with both addresses pointed at it.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public StandInServer()
        {
            // Loaded as the host program loads a brand module, before anything is resolved.
            Assembly.Load("FendaLix");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            this.Server.Start(url);
            Environment.SetEnvironmentVariable("DALROTIA_ACCOUNTS_URL", url);
            Environment.SetEnvironmentVariable("DALROTIA_OE_API_URL", url);
        }

        public OAuthServer.OAuthServer Server { get; } = new OAuthServer.OAuthServer();

        public void Dispose() => this.Server.Stop();
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInServer>
    {
    }
}
