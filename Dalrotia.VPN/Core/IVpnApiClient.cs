/*
 * A cached result of type T that a request string refreshes, with an event when it is replaced.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Core
{
    public interface IVpnApiClient<T>
    {
        T Data { get; }

        event EventHandler DataChanged;

        Task Refresh(string request);

        void Clear();
    }
}
