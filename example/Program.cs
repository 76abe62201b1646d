// Does the host program's part: hands the host's services (settings, device id, web viewer) to the
// two parts through the container, loads the brand modules named on the command line and runs each
// job from a command typed on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dalrotia.VPN.Core;
using DiContainer;
using FendaLix;
using Newtonsoft.Json;
using Serilog;

namespace Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Set up before anything else, so the warnings VpnApiClient logs for failed requests
            // reach the console.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            foreach (var plugin in args)
            {
                // Each argument names an assembly that is loaded before the first resolve. A name
                // that cannot be found throws out of Main before any command is read.
                Assembly.Load(plugin);
            }

            // Resolved once and kept, so every command works on the same IOAuth instance. The
            // handler prints each new token value.
            var oauth = DiContainer.DiContainer.Resolve<IOAuth>();
            oauth.AccessTokenChanged += (sender, e) => Console.WriteLine($"token changed: {e.Value}");
            // Null when no loaded assembly exports IUserManagement. In that case logout clears
            // oauth directly, and the other user commands fail into the catch below.
            var userManagement = DiContainer.DiContainer.Resolve<IUserManagement>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits at the first space only, so a JSON argument containing spaces stays
                // whole. Example: apply {"a": 1} gives the command apply and the argument {"a":
                // 1}.
                var words = line.Trim().Split(' ', 2);
                // A bare command gets an empty argument, so a refresh with no argument calls
                // Refresh with an empty string.
                var argument = words.Length > 1 ? words[1] : string.Empty;
                // Each command's exception is printed and the loop goes on to the next line.
                try
                {
                    switch (words[0])
                    {
                        case "token":
                            Console.WriteLine($"token: {oauth.AccessToken}");
                            break;
                        case "refresh":
                            await oauth.Refresh(argument);
                            break;
                        case "apply":
                            oauth.ApplyTokenData(argument);
                            break;
                        case "logout":
                            if (userManagement != null)
                            {
                                userManagement.Clear();
                            }
                            else
                            {
                                oauth.Clear();
                            }

                            break;
                        case "login":
                            await userManagement.StartLogin();
                            break;
                        case "dashboard":
                            await userManagement.OpenDashboard();
                            break;
                        case "upgrade":
                            await userManagement.StartUpgrade();
                            break;
                        case "purchase":
                            await DiContainer.DiContainer.Resolve<IStore>().Purchase();
                            break;
                        case "profile":
                            await PrintProfile();
                            break;
                        default:
                            Console.WriteLine("commands: token, refresh [T], apply JSON, logout, login, dashboard, upgrade, purchase, profile");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Kept out of Main, so that the brand's assembly loads only when asked for.
        /// </summary>
        private static async Task PrintProfile()
        {
            var profile = DiContainer.DiContainer.Resolve<JsonApiClient<UserProfile>>("UserProfile");
            // An empty request does not start with '?', so it is posted with an empty JSON body to
            // the client's fixed URL.
            await profile.Refresh(string.Empty);
            Console.WriteLine($"profile: {JsonConvert.SerializeObject(profile.Data)}");
        }
    }

    /// <summary>
    /// The host's settings: settings.json in the working directory.
    /// </summary>
    [Export(typeof(ISettings))]
    public class FileSettings : ISettings
    {
        private const string path = "settings.json";
        /// <summary>
        /// Read once at construction. Later changes made to the file by other processes go unseen,
        /// and the next Set overwrites them.
        /// </summary>
        private readonly Dictionary<string, string> values = File.Exists(path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>();

        public string Get(string key)
        {
            lock (this.values)
            {
                return this.values.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (this.values)
            {
                this.values[key] = value;
                // The whole dictionary is rewritten on every Set, inside the lock, so that two Set
                // calls cannot interleave their file writes.
                File.WriteAllText(path, JsonConvert.SerializeObject(this.values));
            }
        }
    }

    [Export(typeof(IDeviceId))]
    public class DeviceId : IDeviceId
    {
        /// <summary>
        /// The SHA-1 of the machine name is 20 bytes, which gives 40 uppercase hex characters. The
        /// same machine name always gives the same id.
        /// </summary>
        public string Get40 => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
    }

    /// <summary>
    /// Opens each page over HTTP as a browser would, and prints what it got.
    /// </summary>
    [Export(typeof(IWebViewer))]
    public class WebViewer : IWebViewer
    {
        private readonly HttpClient httpClient = new HttpClient();

        public void Show(string url)
        {
            Console.WriteLine($"web viewer: {url}");
            // Show has a synchronous signature, so the GET is waited on here and blocks the
            // caller. A failed request throws out of Show.
            var response = this.httpClient.GetAsync(url).GetAwaiter().GetResult();
            Console.WriteLine($"web viewer: {(int)response.StatusCode} {response.Content.ReadAsStringAsync().GetAwaiter().GetResult()}");
        }
    }
}
