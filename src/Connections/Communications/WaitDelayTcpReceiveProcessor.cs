/*
 * Reads a reply that has no terminator by collecting data until the stream stays quiet for the
 * wait delay. Each chunk restarts the timer, is decoded, optionally stripped of linefeeds,
 * appended, and reported through Receiving, whose handler may cancel. Unless the read is cancelled
 * or Read throws, the status ends as Success, even when nothing arrived.
 */
namespace Core.Connections.Communications
{
    using Ardalis.GuardClauses;
    using System;
    using System.Diagnostics;
    using System.Net.Sockets;
    using System.Text;

    public class WaitDelayTcpReceiveProcessor : ReceiveProcessor
    {
        private readonly Encoding m_encoding;
        private readonly NetworkStream m_networkStream;
        private readonly TimeSpan m_waitDelay;
        private ReceiveProcessStatus m_receiveProcessStatus;

        public WaitDelayTcpReceiveProcessor(TimeSpan waitDelay, NetworkStream networkStream, Encoding encoding)
        {
            // Zero and negative delays are rejected, because the quiet-period loop would otherwise
            // end almost at once.
            m_waitDelay = Guard.Against.InvalidInput(waitDelay, nameof(waitDelay), span => span > TimeSpan.Zero);
            m_networkStream = Guard.Against.Null(networkStream, nameof(networkStream));
            m_encoding = encoding;
            StripLinefeeds = true;
        }

        public override void Receive(StringBuilder inputBuffer, string outgoingCommand)
        {
            _ = Guard.Against.Null(inputBuffer, nameof(inputBuffer));

            // Truncated to whole milliseconds, so 400.9 ms becomes 400.
            var waitDelayMilliseconds = (int)m_waitDelay.TotalMilliseconds;
            var buffer = new byte[1024];
            m_receiveProcessStatus = ReceiveProcessStatus.Unknown;
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            do
            {
                if (m_networkStream.DataAvailable)
                {
                    // Network stream seems to respond slow at times, so we need to use a stopwatch timer,
                    // rather than do blocking Read() operations and check for Read() == 0.
                    var bytesRead = m_networkStream.Read(buffer, 0, buffer.Length);
                    var data = m_encoding.GetString(buffer, 0, bytesRead);
                    if (data.Length > 0)
                    {
                        // As long as data has been recieved, restart the timer.
                        stopwatch.Reset();
                        stopwatch.Start();
                    }
                    if (StripLinefeeds)
                    {
                        data = data.Replace("\n", "");
                    }

                    inputBuffer.Append(data);

                    // Raised for every chunk with the buffer's total length. Setting Cancel stops
                    // reading and leaves the status as Cancelled.
                    var arguments = new ReceivingEventArgs(inputBuffer.Length, false);
                    OnReceiving(arguments);
                    if (arguments.Cancel)
                    {
                        m_receiveProcessStatus = ReceiveProcessStatus.Cancelled;
                        return;
                    }

                    Array.Clear(buffer, 0, buffer.Length);
                }
            }
            while (stopwatch.Elapsed.TotalMilliseconds <= waitDelayMilliseconds);
            // Reached only when the quiet period runs out, so a device that stays silent from the
            // start still gives Success with an empty buffer. Exceptions from Read are not caught
            // here and reach the caller.
            m_receiveProcessStatus = ReceiveProcessStatus.Success;
        }

        public bool StripLinefeeds { get; set; }
        public override ReceiveProcessStatus ReceiveProcessStatus => m_receiveProcessStatus;
    }
}
