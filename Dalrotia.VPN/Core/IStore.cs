/*
 * A purchase flow that callers start and await, resolved through the container.
 */
using System.Threading.Tasks;

namespace Dalrotia.VPN.Core
{
    public interface IStore
    {
        Task Purchase();
    }
}
