/*
 * Request sends one OeMessage and awaits an OeMessage reply.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared
{
    public interface IOeWebSocket : IDisposable
    {
        Task<OeMessage> Request(OeMessage request);

        void Close();
    }
}
