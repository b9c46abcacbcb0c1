/*
 * How a receive ended: success, timeout, cancellation, or not known.
 */
namespace Core.Connections.Communications
{
    public enum ReceiveProcessStatus
    {
        Unknown,
        Success,
        TimeoutElapsed,
        Cancelled
    }
}
