/*
 * Reads a device reply from a network stream until a terminator appears or a fixed time runs out.
 * Receive polls DataAvailable and decodes each chunk. It optionally drops linefeeds, appends the
 * text to the caller's buffer, and raises Receiving so a handler can cancel. The outcome is left
 * in ReceiveProcessStatus: Success, Cancelled, TimeoutElapsed, or Unknown when an exception was
 * caught.
 */
namespace Core.Connections.Communications
{
    using Ardalis.GuardClauses;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;

    public class ResponseTimeoutTcpReceiveProcessor : ReceiveProcessor
    {
        private readonly Encoding m_encoding;
        private readonly NetworkStream m_networkStream;
        private readonly TimeSpan m_responseTimeout;
        private readonly List<string> m_terminators;
        private ReceiveProcessStatus m_receiveProcessStatus;

        public ResponseTimeoutTcpReceiveProcessor(TimeSpan responseTimeout, List<string> terminators, NetworkStream networkStream, Encoding encoding)
        {
            Guard.Against.Null(networkStream, nameof(networkStream));
            Guard.Against.Null(terminators, nameof(terminators));

            m_responseTimeout = responseTimeout;
            m_terminators = terminators;
            m_networkStream = networkStream;
            // The encoding is not guarded. A null encoding fails at GetString inside Receive, and
            // the catch turns that failure into the Unknown status.
            m_encoding = encoding;
            // On by default. With it, a CRLF reply ends in a bare CR, so the lone CR terminator is
            // the one that matches.
            StripLinefeeds = true;
        }

        public override void Receive(StringBuilder inputBuffer, string outgoingCommand)
        {
            _ = Guard.Against.Null(outgoingCommand, nameof(outgoingCommand));
            _ = Guard.Against.Null(inputBuffer, nameof(inputBuffer));

            try
            {
                var buffer = new byte[1024];
                // Reset at the start so an instance used more than once does not report the
                // previous call's status.
                m_receiveProcessStatus = ReceiveProcessStatus.Unknown;
                var stopwatch = new System.Diagnostics.Stopwatch();
                // The timeout counts from the start of the call and is not extended when data
                // arrives.
                stopwatch.Start();
                do
                {
                    if (m_networkStream.DataAvailable)
                    {
                        // Network stream seems to respond slow at times, so we need to use a DataAvailable flag and stopwatch timer,
                        // rather than do blocking Read() operations and check for Read() == 0.
                        var bytesRead = m_networkStream.Read(buffer, 0, buffer.Length);
                        var data = m_encoding.GetString(buffer, 0, bytesRead);
                        if (StripLinefeeds)
                        {
                            data = data.Replace("\n", "");
                        }

                        inputBuffer.Append(data);

                        if (inputBuffer.Length > 0)
                        {
                            // BytesReceived carries the total length of the accumulated buffer in
                            // characters, not the size of this chunk.
                            var arguments = new ReceivingEventArgs(inputBuffer.Length, false);
                            OnReceiving(arguments);
                            if (arguments.Cancel)
                            {
                                m_receiveProcessStatus = ReceiveProcessStatus.Cancelled;
                                return;
                            }


                            var bufferAsString = inputBuffer.ToString();
                            // When the buffer contains the command, a terminator counts only after
                            // the first command-length characters, so the echo's own CR does not
                            // end the receive. Example: for command "ABC\r", a buffer of "ABC\r"
                            // leaves "" and reading continues, while "ABC\r1\r" leaves "1\r" and
                            // succeeds. An empty command skips nothing.
                            if (bufferAsString.Contains(outgoingCommand))
                            {
                                var bufferAfterEcho = bufferAsString[outgoingCommand.Length..];

                                if (m_terminators.Any(terminator => bufferAfterEcho.Contains(terminator)))
                                {
                                    m_receiveProcessStatus = ReceiveProcessStatus.Success;
                                    return;
                                }
                            }
                            else if (m_terminators.Any(terminator => bufferAsString.Contains(terminator)))
                            {
                                m_receiveProcessStatus = ReceiveProcessStatus.Success;
                                return;
                            }
                        }
                        Array.Clear(buffer, 0, buffer.Length);
                    }
                }
                while (stopwatch.Elapsed.TotalMilliseconds <= m_responseTimeout.TotalMilliseconds);

                m_receiveProcessStatus = ReceiveProcessStatus.TimeoutElapsed;
            }
            catch (Exception)
            {
                // Any read or decode error ends the call quietly. The caller sees only Unknown and
                // whatever was appended before the error.
                m_receiveProcessStatus = ReceiveProcessStatus.Unknown;
            }
        }

        public bool StripLinefeeds { get; set; }
        public override ReceiveProcessStatus ReceiveProcessStatus => m_receiveProcessStatus;
    }
}
