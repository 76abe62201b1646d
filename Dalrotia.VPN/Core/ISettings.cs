namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// The host program's stored settings, handed in through the container.
    /// </summary>
    public interface ISettings
    {
        string Get(string key);

        void Set(string key, string value);
    }
}
