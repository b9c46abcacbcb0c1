namespace Core.Connections.Communications
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The transport-independent part of a link to an indicator: the encoding, the Sending and
    /// Receiving events, and echo removal.
    /// </summary>
    public abstract class IndicatorCommunications
    {
        public event EventHandler<ReceivingEventArgs> Receiving;

        public event EventHandler<SendingEventArgs> Sending;

        public Encoding Encoding { get; set; } = Encoding.ASCII;

        public abstract bool IsOpen { get; }

        public string SendData(string data, int characterDelay)
        {
            Sending?.Invoke(this, new SendingEventArgs(data));
            return SendDataImpl(data, characterDelay);
        }

        public Task<string> SendDataAsync(string data, int characterDelay, CancellationToken cancellationToken = default)
        {
            Sending?.Invoke(this, new SendingEventArgs(data));
            return SendDataAsyncImpl(data, characterDelay, cancellationToken);
        }

        protected void OnReceiving(ReceivingEventArgs e)
        {
            Receiving?.Invoke(this, e);
        }

        /// <summary>
        /// Returns the buffer without the echoed command at its start, or unchanged when it does
        /// not start with it.
        /// </summary>
        protected static string StripEcho(string command, string buffer)
        {
            return buffer.StartsWith(command, StringComparison.Ordinal) ? buffer.Substring(command.Length) : buffer;
        }

        protected abstract string SendDataImpl(string data, int characterDelay);

        protected abstract Task<string> SendDataAsyncImpl(string data, int characterDelay, CancellationToken token = default);

        protected abstract string WriteCommandToDevice(string command, int characterDelay, bool removeEcho, ReceiveProcessor receiveProcessor);
    }
}
