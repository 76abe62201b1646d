namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// Implemented by the host program.
    /// </summary>
    public interface IDeviceId
    {
        /// <summary>
        /// The device's id in 40 characters.
        /// </summary>
        string Get40 { get; }
    }
}
