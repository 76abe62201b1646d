/*
 * Request is explicitly 0, so Response is 1 and Notification 2.
 */
namespace Dalrotia.VPN.Shared
{
    public enum OeMessageType
    {
        Request = 0,
        Response,
        Notification
    }
}
