namespace Dalrotia.VPN.Core
{
    /// <summary>
    /// Implemented by the host program.
    /// </summary>
    public interface IWebViewer
    {
        void Show(string url);
    }
}
