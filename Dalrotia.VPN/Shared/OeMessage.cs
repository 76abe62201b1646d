/*
 * A message that carries just its type, settable after construction.
 */
namespace Dalrotia.VPN.Shared
{
    public class OeMessage
    {
        public OeMessageType Type { get; set; }
    }
}
