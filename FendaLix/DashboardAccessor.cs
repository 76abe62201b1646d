/*
 * Opens account pages in the web viewer, but sends the user through login first when no access
 * token is available. It relays the authenticator's AccessTokenChanged as TokenChanged and exposes
 * the token as an empty string rather than null. StartLogin and OpenDashboard lead to the same
 * dashboard page, while StartUpgrade targets the upgrade page.
 */
using Dalrotia.Messaging;
using Dalrotia.VPN.Core;
using System;
using System.Threading.Tasks;

namespace FendaLix
{
    [DiContainer.Export(typeof(IUserManagement))]
    public class DashboardAccessor : IUserManagement
    {
        private IWebViewer webViewer;
        private IOAuth authenticator;

        public DashboardAccessor()
                    : this(
                          DiContainer.DiContainer.Resolve<IWebViewer>(),
                          DiContainer.DiContainer.Resolve<IOAuth>())
        {
        }

        public DashboardAccessor(IWebViewer webViewer, IOAuth authenticator)
        {
            this.webViewer = webViewer;
            this.authenticator = authenticator;

            // Forwards each token change with the authenticator as sender.
            this.authenticator.AccessTokenChanged += (sender, e) =>
            {
                this.TokenChanged?.Invoke(sender, e);
            };
        }

        public string Token
        {
            get
            {
                return this.authenticator.AccessToken ?? String.Empty;
            }
        }

        public event EventHandler<EventArgs<string>> TokenChanged;

        public void Clear()
        {
            this.authenticator.Clear();
        }

        private Task OpenLinkOrLoggedIn(string link)
        {
            // Reading AccessToken may itself start a background refresh when the token is expired.
            if (String.IsNullOrEmpty(this.authenticator?.AccessToken))
            {
                // Login goes through the concrete Authenticator's StartAuthentication; once it
                // completes, the requested link is not opened by this call.
                return (this.authenticator as Authenticator).StartAuthentication();
            }
            else
            {
                // The access token goes, escaped, into the query string of the page being opened.
                this.webViewer.Show($"{link}/?token=" + Uri.EscapeDataString(this.authenticator.AccessToken));
                return Task.FromResult(true);
            }
        }

        public Task OpenDashboard()
        {
            return OpenLinkOrLoggedIn(VpnSettings.AccountsUrl + "dashboard");
        }

        public Task StartLogin()
        {
            // Login is the same call as opening the dashboard, which triggers authentication when
            // no token is present.
            return OpenDashboard();
        }

        public Task StartUpgrade()
        {
            return OpenLinkOrLoggedIn(VpnSettings.AccountsUrl + "upgrade");
        }
    }
}
