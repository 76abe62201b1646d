/*
 * Runs the sign-in and token jobs end to end against the in-process OAuthServer from the shared
 * fixture. The container's services and the recording WebViewer are used to check which pages were
 * opened and the status each one got. Next turns the next change event into a task, which each
 * test awaits for up to ten seconds. Both test classes are in one xUnit collection, so they never
 * run in parallel with each other while tests change the server's ExpiresIn.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using FendaLix;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("stand-in")]
    public class JobTests
    {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);
        private readonly OAuthServer.OAuthServer server;
        private readonly IUserManagement user = DiContainer.DiContainer.Resolve<IUserManagement>();
        /// <summary>
        /// The cast succeeds only when the container gives the tests' own WebViewer, whose Shown
        /// list records each URL with its status.
        /// </summary>
        private readonly WebViewer viewer = (WebViewer)DiContainer.DiContainer.Resolve<IWebViewer>();

        public JobTests(StandInServer standIn)
        {
            this.server = standIn.Server;
        }

        private static Task<string> Next(Action<EventHandler<EventArgs<string>>> subscribe)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside
            // the event raiser. The handler is never removed, and TrySetResult ignores every event
            // after the first.
            var next = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => next.TrySetResult(e.Value));
            return next.Task;
        }

        private static Authenticator NewAuthenticator(ISettings settings)
        {
            // No IOAuth is passed, so requests carry no bearer header. The base address is read at
            // call time and so points at the fixture's server, and the cache key is OAuth, the key
            // the tests read back.
            var client = new VpnApiClient<JObject>(settings, new HttpClient(), VpnSettings.AccountsUrl + "oauth/token", "OAuth");
            return new Authenticator(settings, client, new DeviceId(), new WebViewer());
        }

        [Fact]
        public async Task BrandSignIn()
        {
            this.user.Clear();
            var changed = Next(h => this.user.TokenChanged += h);
            await this.user.StartLogin();
            Assert.NotEmpty(this.user.Token);
            Assert.Equal(this.user.Token, await changed.WaitAsync(wait));
            // The di parameter must be a 40-character device id.
            Assert.Matches(@"/login/\?.*&state=[\w-]{43}&di=\w{40}&.*&dt=desktop$", this.viewer.Shown[^1].Url);
            Assert.Equal(HttpStatusCode.OK, this.viewer.Shown[^1].Status);
        }

        [Fact]
        public async Task DashboardAndUpgradeOpenWithTheTokenElseSignIn()
        {
            this.user.Clear();
            await DiContainer.DiContainer.Resolve<IStore>().Purchase();
            Assert.Contains("/login/?", this.viewer.Shown[^1].Url);
            await this.user.OpenDashboard();
            await this.user.StartUpgrade();
            // The last two pages opened must be the dashboard and then the upgrade page, each with
            // the current token in its query, and both must answer 200.
            Assert.Equal((VpnSettings.AccountsUrl + "dashboard/?token=" + this.user.Token, HttpStatusCode.OK), this.viewer.Shown[^2]);
            Assert.Equal((VpnSettings.AccountsUrl + "upgrade/?token=" + this.user.Token, HttpStatusCode.OK), this.viewer.Shown[^1]);

            var oauth = new OAuth();
            oauth.ApplyTokenData("{\"access_token\":\"a+b/c=\",\"expires_in\":3600}");
            await new DashboardAccessor(this.viewer, oauth).OpenDashboard();
            // Each special character must be escaped: '+' to %2B, '/' to %2F, '=' to %3D. Left as
            // is, a '+' would be read back as a space when the query is decoded.
            Assert.EndsWith("/dashboard/?token=a%2Bb%2Fc%3D", this.viewer.Shown[^1].Url);
        }

        [Fact]
        public async Task ExpiredTokenIsRefreshedAndARejectedRefreshClearsIt()
        {
            var authenticator = NewAuthenticator(new MemorySettings());
            // A one-second lifetime makes the token due within the 1100 ms delay. ExpiresIn is set
            // back right after sign-in, so the refreshed token lasts an hour.
            this.server.ExpiresIn = 1;
            await authenticator.StartAuthentication();
            this.server.ExpiresIn = 3600;
            var first = authenticator.AccessToken;
            await Task.Delay(1100);
            var changed = Next(h => authenticator.AccessTokenChanged += h);
            Assert.Equal(first, authenticator.AccessToken);
            Assert.NotEqual(first, await changed.WaitAsync(wait));

            var settings = new MemorySettings();
            // This refresh token was never issued, so the server answers the refresh with 400. The
            // authenticator is then expected to drop the token and report null.
            settings.Set("OAuth", "{\"access_token\":\"a\",\"refresh_token\":\"never-issued\",\"expires_in\":60}");
            var rejected = NewAuthenticator(settings);
            changed = Next(h => rejected.AccessTokenChanged += h);
            Assert.Equal("a", rejected.AccessToken);
            Assert.Null(await changed.WaitAsync(wait));
            Assert.Null(rejected.AccessToken);
        }

        [Fact]
        public async Task SignOutEmptiesTheTokenAndStopsRefresh()
        {
            await this.user.StartLogin();
            var changed = Next(h => this.user.TokenChanged += h);
            this.user.Clear();
            Assert.Null(await changed.WaitAsync(wait));
            Assert.Empty(this.user.Token);
            changed = Next(h => this.user.TokenChanged += h);
            await DiContainer.DiContainer.Resolve<IOAuth>().Refresh(string.Empty);
            Assert.False(changed.IsCompleted);
        }

        [Fact]
        public async Task UserProfileIsFetchedWithTheToken()
        {
            await this.user.StartLogin();
            var profile = DiContainer.DiContainer.Resolve<JsonApiClient<UserProfile>>("UserProfile");
            await profile.Refresh(string.Empty);
            Assert.Equal(("user", this.server.User), (profile.Data.Name, profile.Data.Email));
        }

        [Fact]
        public async Task SignInThatNeverCompletesCachesNothing()
        {
            var settings = new MemorySettings();
            var authenticator = NewAuthenticator(settings);
            authenticator.PollingInterval = 50;
            // No login page was visited, so the server knows no signed-in state. Polling must
            // therefore return an empty result and write nothing to the settings.
            Assert.Empty(await authenticator.PollForToken(300));
            Assert.Null(settings.Get("OAuth"));
        }

        [Fact]
        public async Task OeSignInWithLoginToken()
        {
            var oauth = new OAuth();
            var changed = Next(h => oauth.AccessTokenChanged += h);
            await oauth.Refresh(string.Empty);
            // An empty login token must raise no event, while a non-empty one must be exchanged
            // for a token.
            Assert.False(changed.IsCompleted);
            await oauth.Refresh("some-login-token");
            Assert.NotEmpty(oauth.AccessToken);
            Assert.Equal(oauth.AccessToken, await changed.WaitAsync(wait));
            changed = Next(h => oauth.AccessTokenChanged += h);
            oauth.Clear();
            // OAuth's Clear reports an empty string. IUserManagement's Clear in the sign-out test
            // reports null, while its Token then reads empty.
            Assert.Equal(string.Empty, await changed.WaitAsync(wait));
        }

        [Fact]
        public async Task OeTokenIsRenewedAfterItsTimeToLive()
        {
            var oauth = new OAuth();
            this.server.ExpiresIn = 1;
            await oauth.Refresh("some-login-token");
            var first = oauth.AccessToken;
            var renewed = Next(h => oauth.AccessTokenChanged += h);
            Assert.NotEqual(first, await renewed.WaitAsync(wait));
            oauth.Clear();
            // The delay outlasts the one-second lifetime, so an empty token afterwards shows that
            // Clear also stopped the renewal.
            await Task.Delay(1500);
            Assert.Empty(oauth.AccessToken);
            this.server.ExpiresIn = 3600;
        }

        [Fact]
        public void AppliedTokenRaisesTheEventOnlyWhenNew()
        {
            var oauth = new OAuth();
            var count = 0;
            oauth.AccessTokenChanged += (sender, e) => count++;
            var token = "{\"access_token\":\"applied\",\"refresh_token\":\"r\",\"expires_in\":3600}";
            oauth.ApplyTokenData(token);
            oauth.ApplyTokenData(token);
            // Applying the same data a second time leaves the access token unchanged, so only one
            // event may fire.
            Assert.Equal(1, count);
        }

        [Fact]
        public async Task OeTokenSurvivesARestart()
        {
            var first = new OAuth();
            await first.Refresh("some-login-token");
            // A new instance must see the first one's token, so the token has to be kept outside
            // the instance, in storage both reach.
            Assert.Equal(first.AccessToken, new OAuth().AccessToken);
        }
    }
}
