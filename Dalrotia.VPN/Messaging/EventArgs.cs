/*
 * Event arguments carrying one read-only value of type T.
 */
namespace Dalrotia.Messaging
{
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T value)
        {
            this.Value = value;
        }

        public T Value { get; }
    }
}
