// Stand-in for the brand's accounts site (sign-in page, OAuth token endpoint, user profile,
// dashboard and upgrade pages) and for the OE API's token endpoint, so that the sign-in and
// token jobs can run on this machine. It binds 127.0.0.1 only and sells nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OAuthServer
{
    public class OAuthServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> signedInStates = new HashSet<string>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();

        public int ExpiresIn { get; set; } = 3600;

        public string User { get; set; } = "user@example.org";

        public static void Main(string[] args)
        {
            var server = new OAuthServer();
            var prefix = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5080")}/";
            server.ExpiresIn = args.Length > 1 ? int.Parse(args[1]) : server.ExpiresIn;
            server.User = args.Length > 2 ? args[2] : server.User;
            server.Start(prefix);
            Console.WriteLine($"Listening on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            this.listener.Prefixes.Add(prefix);
            this.listener.Start();
            Task.Run(async () =>
            {
                while (this.listener.IsListening)
                {
                    var context = await this.listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var query = request.QueryString;
            var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
            int status;
            string page;
            lock (this.accessTokens)
            {
                if (path == "/login/")
                {
                    var state = query["state"];
                    status = string.IsNullOrEmpty(state) ? 400 : 200;
                    page = status == 400 ? "No state" : $"Signed in as {this.User}";
                    if (status == 200)
                    {
                        this.signedInStates.Add(state);
                    }
                }
                else if (path.StartsWith("/wp-json/oauth/state/token/"))
                {
                    var signedIn = this.signedInStates.Remove(path.Substring("/wp-json/oauth/state/token/".Length));
                    status = signedIn ? 200 : 404;
                    page = signedIn ? NewToken() : "Not signed in";
                }
                else if (path == "/oauth/token" && request.HttpMethod == "POST")
                {
                    var body = new StreamReader(request.InputStream).ReadToEnd();
                    var json = query["grant_type"] == null && body.StartsWith("{") ? JObject.Parse(body) : new JObject();
                    string Parameter(string name) => query[name] ?? json[name]?.ToString();
                    // Here any non-empty code is granted without checking that this server issued
                    // it, and parameters come from the query string or a JSON body. An OAuth 2.0
                    // token endpoint takes them form-encoded in the request body and issues tokens
                    // only for a code it issued that has not been used before.
                    var granted = Parameter("grant_type") == "authorization_code"
                        ? !string.IsNullOrEmpty(Parameter("code"))
                        : Parameter("grant_type") == "refresh_token" && this.refreshTokens.Remove(Parameter("refresh_token") ?? "");
                    status = granted ? 200 : 400;
                    page = granted ? NewToken() : "{\"error\":\"invalid_grant\"}";
                }
                else if (path == "/wp-json/api/v1/user/")
                {
                    var known = bearer != null && this.accessTokens.Contains(bearer);
                    status = known ? 200 : 401;
                    page = known ? new JObject { ["name"] = this.User.Split('@')[0], ["email"] = this.User }.ToString() : "Unauthorized";
                }
                else if (path == "/dashboard/" || path == "/upgrade/")
                {
                    var known = query["token"] != null && this.accessTokens.Contains(query["token"]);
                    status = known ? 200 : 401;
                    page = known ? $"{path.Trim('/')} of {this.User}" : "Unauthorized";
                }
                else
                {
                    status = 404;
                    page = "Not found";
                }
            }

            var bytes = Encoding.UTF8.GetBytes(page);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string NewToken()
        {
            var token = new JObject
            {
                ["access_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ["refresh_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ["expires_in"] = this.ExpiresIn,
                ["token_type"] = "Bearer",
            };
            this.accessTokens.Add(token["access_token"].ToString());
            this.refreshTokens.Add(token["refresh_token"].ToString());
            return token.ToString();
        }
    }
}
