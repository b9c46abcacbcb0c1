/*
 * Base type for processors that fill a caller's buffer with device data. They raise Receiving as
 * data arrives, let handlers cancel, and report the outcome through ReceiveProcessStatus.
 */
namespace Core.Connections.Communications
{
    using System;
    using System.Text;
    public abstract class ReceiveProcessor
    {
        public abstract void Receive(StringBuilder inputBuffer, string outgoingCommand);

        public event EventHandler<ReceivingEventArgs> Receiving;

        public abstract ReceiveProcessStatus ReceiveProcessStatus { get; }

        protected void OnReceiving(ReceivingEventArgs e)
        {
            Receiving?.Invoke(this, e);
        }
    }
}
