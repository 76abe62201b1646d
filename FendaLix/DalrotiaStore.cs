/*
 * Purchase hands off to the registered IUserManagement's upgrade flow, returning null if none
 * resolves.
 */
using Dalrotia.VPN.Core;
using System.Threading.Tasks;

namespace FendaLix
{
    [DiContainer.Export(typeof(IStore))]
    public class DalrotiaStore : IStore
    {
        public Task Purchase()
        {
            return DiContainer.DiContainer.Resolve<IUserManagement>()?.StartUpgrade();
        }
    }
}
