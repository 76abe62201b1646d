/*
 * Holds an access token that callers can refresh, clear or set from token data, with an event
 * carrying each new value.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.Messaging;

namespace Dalrotia.VPN.Core
{
    public interface IOAuth
    {
        string AccessToken { get; }

        event EventHandler<EventArgs<string>> AccessTokenChanged;

        Task Refresh(string token);

        void Clear();

        void ApplyTokenData(string tokenData);
    }
}
