/*
 * Asynchronous requests to the OE service, each answered with an OeMessage: status sync, Otlu and
 * Adlu generation, token polling and token login.
 */
using System;
using System.Threading.Tasks;

namespace Dalrotia.VPN.Shared
{
    public interface IOeMessenger : IDisposable
    {
        Task<OeMessage> SyncStatus();

        Task<OeMessage> RequestGenerateOtlu(string section);

        Task<OeMessage> RequestGenerateAdlu(string section = "login");

        Task<OeMessage> PollForToken(string loginToken);

        Task<OeMessage> LoginWithToken(string token);

        void Close();
    }
}
