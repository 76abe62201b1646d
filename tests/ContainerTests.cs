/*
 * Checks what the container resolves: IOAuth gives an Authenticator and the same instance each
 * time, while IOeMessenger gives null rather than an exception.
 */
using Dalrotia.VPN.Core;
using Dalrotia.VPN.Shared;
using FendaLix;
using Xunit;

namespace Tests
{
    [Collection("stand-in")]
    public class ContainerTests
    {
        [Fact]
        public void BrandExportTakesThePlaceOfTheCore()
        {
            Assert.IsType<Authenticator>(DiContainer.DiContainer.Resolve<IOAuth>());
            Assert.Same(DiContainer.DiContainer.Resolve<IOAuth>(), DiContainer.DiContainer.Resolve<IOAuth>());
        }

        [Fact]
        public void ContractNothingExportsIsNull()
        {
            Assert.Null(DiContainer.DiContainer.Resolve<IOeMessenger>());
        }
    }
}
