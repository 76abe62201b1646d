/*
 * Exposes the signed-in user's token and its changes, and starts the asynchronous sign-in,
 * dashboard and upgrade flows.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;

namespace Dalrotia.VPN.Core
{
    public interface IUserManagement
    {
        string Token { get; }

        event EventHandler<EventArgs<string>> TokenChanged;

        void Clear();

        Task OpenDashboard();

        Task StartLogin();

        Task StartUpgrade();
    }
}
