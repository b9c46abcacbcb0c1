/*
 * Sends text commands to an indicator device over one TCP socket and reads back its replies. The
 * constructor creates the socket but does not connect it; Open connects it, and every exchange
 * method throws InvalidOperationException until then. Each exchange wraps the socket in a
 * short-lived NetworkStream and gives that stream to a receive processor. It then runs
 * WriteCommandToDevice, which sends the command and collects the reply through that processor.
 * Non-terminated reads stop after a quiet period. Terminated reads and immediate commands stop at
 * a line terminator or when a response timeout runs out, and immediate commands also retry until
 * they see an OK or an error reply.
 */
namespace Core.Connections.Communications
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Ardalis.GuardClauses;

    /// <summary>
    /// Every exchange has a blocking form and a Task-based form. The blocking forms run the same
    /// WriteCommandToDevice on the thread pool and wait for it to finish.
    /// </summary>
    public class IndicatorCommunicationsTcp : IndicatorCommunications, IIndicatorCommunications, IIndicatorCommunicationsSimple, IDisposable
    {
        /// <summary>
        /// Every call to Open connects to this endpoint, so a new socket can reconnect to the same
        /// device.
        /// </summary>
        private readonly IPEndPoint m_remoteEndpoint;
        private bool m_disposed;
        /// <summary>
        /// Open replaces this socket, and Close sets it to null. IsOpen treats null as closed.
        /// </summary>
        private Socket m_socket;
        public IndicatorCommunicationsTcp(IPEndPoint remoteEndpoint)
        {
            m_remoteEndpoint = Guard.Against.Null(remoteEndpoint, nameof(remoteEndpoint));
            InitializeSocket();
        }

        public IndicatorCommunicationsTcp(string ipAddress, int port)
        {
            _ = Guard.Against.NullOrWhiteSpace(ipAddress, nameof(ipAddress));
            _ = Guard.Against.OutOfRange(port, nameof(port), 0, 65535);
            // IPAddress.Parse throws FormatException for text that is not an address.
            // InitializeSocket creates an IPv4 socket, so the address must be IPv4 for Connect to
            // succeed.
            m_remoteEndpoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
            InitializeSocket();
        }

        ~IndicatorCommunicationsTcp()
        {
            // Runs only when Dispose was never called. Dispose(false) only marks the object
            // disposed and does not touch the socket.
            Dispose(false);
        }

        public void Close()
        {
            // Only a connected socket is shut down here. A socket that never connected or was
            // dropped is released later by Dispose or by the next Open.
            if (IsOpen)
            {
                m_socket.Shutdown(SocketShutdown.Both);
                m_socket.Close();
                m_socket = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public string GetNonTerminatedData(string command)
        {
            _ = Guard.Against.Null(command, nameof(command));

            // Defaults: 400 ms of silence ends the reply, there is no per-character delay, and the
            // command echo is stripped.
            var waitDelay = TimeSpan.FromMilliseconds(400);
            const int characterDelay = 0;
            const bool removeEcho = true;
            return GetNonTerminatedData(command, characterDelay, removeEcho, waitDelay);
        }

        public Task<string> GetNonTerminatedDataAsync(string command, CancellationToken cancellationToken = default)
        {
            _ = Guard.Against.Null(command, nameof(command));

            var waitDelay = TimeSpan.FromMilliseconds(400);
            const int characterDelay = 0;
            const bool removeEcho = true;
            return GetNonTerminatedDataAsync(command, characterDelay, removeEcho, waitDelay, cancellationToken);
        }

        public string GetNonTerminatedData(string command, int characterDelay, bool removeEcho, TimeSpan waitDelay)
        {
            _ = Guard.Against.Null(command, nameof(command));

            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            // A NetworkStream built from a Socket does not own that socket by default. Disposing
            // the stream at the end of this call therefore leaves the socket open for later
            // exchanges.
            using var stream = new NetworkStream(m_socket);
            var receiveProcessor = new WaitDelayTcpReceiveProcessor(waitDelay, stream, Encoding);
            receiveProcessor.Receiving += (_, e) => OnReceiving(e);

            // Blocks the caller until the thread-pool task ends. GetAwaiter().GetResult() rethrows
            // a failure as its own exception rather than wrapping it in an AggregateException.
            return Task.Run(() => WriteCommandToDevice(command, characterDelay, removeEcho, receiveProcessor)).GetAwaiter().GetResult();
        }

        public async Task<string> GetNonTerminatedDataAsync(string command, int characterDelay, bool removeEcho, TimeSpan waitDelay, CancellationToken cancellationToken = default)
        {
            _ = Guard.Against.Null(command, nameof(command));
            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            await using var networkStream = new NetworkStream(m_socket);
            var receiveProcessor = new WaitDelayTcpReceiveProcessor(waitDelay, networkStream, Encoding);
            receiveProcessor.Receiving += (_, e) => OnReceiving(e);
            // The token only keeps the task from starting. Once WriteCommandToDevice is running,
            // the receive loop does not check the token and ends on its own timing.
            return await Task.Run(() => WriteCommandToDevice(command, characterDelay, removeEcho, receiveProcessor),
                cancellationToken).ConfigureAwait(false);
        }

        public string GetTerminatedData(string command)
        {
            // Defaults: wait up to 10 seconds for a terminator, use no per-character delay, and
            // accept either CRLF or a lone CR as the end of a reply.
            var responseTimeout = TimeSpan.FromMilliseconds(10000);
            const int characterDelay = 0;
            var terminators = new List<string> {"\r\n", "\r"};
            return GetTerminatedData(command, characterDelay, responseTimeout, terminators);
        }

        public Task<string> GetTerminatedDataAsync(string command, CancellationToken cancellationToken = default)
        {
            var responseTimeout = TimeSpan.FromMilliseconds(10000);
            const int characterDelay = 0;
            var terminators = new List<string>() { "\r\n", "\r" };
            return GetTerminatedDataAsync(command, characterDelay, responseTimeout, terminators, cancellationToken);
        }

        public string GetTerminatedData(string command, int characterDelay, TimeSpan responseTimeout, List<string> terminators)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            try
            {
                using var stream = new NetworkStream(m_socket);
                var receiveProcessor = new ResponseTimeoutTcpReceiveProcessor(responseTimeout, terminators, stream, Encoding);
                receiveProcessor.Receiving += (_, e) => OnReceiving(e);
                // Echo removal is always on for terminated reads. Any exception inside the try,
                // including a send failure, makes this method return an empty string instead of
                // throwing.
                return Task.Run(() => WriteCommandToDevice(command, characterDelay, true, receiveProcessor)).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public async Task<string> GetTerminatedDataAsync(string command, int characterDelay, TimeSpan responseTimeout, List<string> terminators, CancellationToken cancellationToken = default)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            try
            {
                await using var networkStream = new NetworkStream(m_socket);
                var receiveProcessor = new ResponseTimeoutTcpReceiveProcessor(responseTimeout, terminators, networkStream, Encoding);
                receiveProcessor.Receiving += (_, e) => OnReceiving(e);
                // As in the blocking form, any failure, including a token that was already
                // cancelled before the task started, gives an empty string.
                return await Task.Run(() => WriteCommandToDevice(command, characterDelay, true, receiveProcessor), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public void Open()
        {
            if (!IsOpen)
            {
                // A fresh socket is created each time, because a closed or dropped socket cannot be
                // reconnected. The previous one is released first.
                m_socket?.Close();
                InitializeSocket();
                // Connect blocks until it connects or throws a SocketException, and nothing here
                // catches that exception.
                m_socket.Connect(m_remoteEndpoint);
            }
        }

        public Task<bool> SendImmediateCommandAsync(string command, CancellationToken cancellationToken = default)
        {
            var responseTimeout = TimeSpan.FromMilliseconds(10000);
            const int characterDelay = 0;
            // Five retries after the first attempt, so the same command can be sent up to six
            // times.
            const int maxRetryCount = 5;
            return SendImmediateCommandAsync(command, characterDelay, responseTimeout, maxRetryCount, cancellationToken);
        }

        public bool SendImmediateCommand(string command, int characterDelay, TimeSpan responseTimeout, int maxRetryCount)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            // retryCount counts failed attempts. The loop runs while retryCount is at most
            // maxRetryCount, so a maxRetryCount of 0 still sends once and a maxRetryCount of 5
            // sends up to six times.
            var retryCount = 0;
            var terminators = new List<string> { "\r\n", "\r" };
            // One stream and one processor serve all attempts. Each attempt resends the command
            // and receives into a new buffer created by WriteCommandToDevice.
            using var stream = new NetworkStream(m_socket);
            var receiveProcessor = new ResponseTimeoutTcpReceiveProcessor(responseTimeout, terminators, stream, Encoding);
            receiveProcessor.Receiving += (_, e) => OnReceiving(e);
            do
            {
                var response = Task.Run(() => WriteCommandToDevice(command, characterDelay, true, receiveProcessor)).GetAwaiter().GetResult();
                // The processor strips linefeeds, so a device reply of "OK\r\n" arrives as "OK\r"
                // and matches here.
                if (response.Contains("OK\r"))
                {
                    return true;
                }

                // Any of these error replies ends the loop at once with false, without any retry.
                if (response.Contains("??\r") || response.Contains("? Unknown Command\r") || response.Contains("? Bad Parameter\r"))
                {
                    return false;
                }
                // Any other reply, including an empty one after a timeout, counts as a failed
                // attempt and the command is sent again.
                retryCount++;

            } while (retryCount <= maxRetryCount);

            return false;
        }

        public async Task<bool> SendImmediateCommandAsync(string command, int characterDelay, TimeSpan responseTimeout, int maxRetryCount, CancellationToken cancellationToken = default)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Can not send while the connection is closed.");
            }

            var retryCount = 0;
            var terminators = new List<string> { "\r\n", "\r" };
            await using var networkStream = new NetworkStream(m_socket);
            var receiveProcessor = new ResponseTimeoutTcpReceiveProcessor(responseTimeout, terminators, networkStream, Encoding);
            receiveProcessor.Receiving += (_, e) => OnReceiving(e);
            do
            {
                var response = await Task.Run(() => WriteCommandToDevice(command, characterDelay, true, receiveProcessor), cancellationToken).ConfigureAwait(false);
                // Follows the same retry rules as SendImmediateCommand. If the token is cancelled,
                // the next attempt throws instead of returning false.
                if (response.Contains("OK\r"))
                {
                    return true;
                }

                if (response.Contains("??\r") || response.Contains("? Unknown Command\r") || response.Contains("? Bad Parameter\r"))
                {
                    return false;
                }
                retryCount++;

            } while (retryCount <= maxRetryCount);

            return false;
        }

        /// <summary>
        /// Socket.Connected reflects the last socket operation, so a peer that has dropped can
        /// still read as open until a send or receive fails.
        /// </summary>
        public override bool IsOpen => m_socket?.Connected ?? false;

        public bool IsStreaming
        {
            get
            {
                if (IsOpen)
                {
                    var character = -1;
                    // Waits at most one second for a single character. The device counts as
                    // streaming if it sends anything unprompted in that time.
                    m_socket.ReceiveTimeout = 1000;
                    using var stream = new NetworkStream(m_socket);
                    var sr = new StreamReader(stream);
                    Thread.Sleep(50);
                    try
                    {
                        // A timeout surfaces as IOException, which leaves character at -1 and the
                        // result false. Characters read here are consumed and never passed on.
                        character = sr.Read();
                    }
                    catch (IOException) { }
                    finally
                    {
                        // Restores the default of 0, which means no timeout, so later reads on
                        // this socket are not cut short.
                        m_socket.ReceiveTimeout = 0;
                    }

                    return character != -1;
                }
                return false;
            }
        }

        public bool SendImmediateCommand(string command)
        {
            var responseTimeout = TimeSpan.FromMilliseconds(10000);
            const int characterDelay = 0;
            const int maxRetryCount = 5;
            return SendImmediateCommand(command, characterDelay, responseTimeout, maxRetryCount);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                Close();
                // Close skips a socket that never connected or whose peer dropped, so it is released
                // here.
                m_socket?.Close();
                GC.SuppressFinalize(this);
            }

            m_disposed = true;
        }

        protected override string SendDataImpl(string data, int characterDelay)
        {

            try
            {
                // An empty string sends nothing but is still returned, so callers get the same
                // value either way.
                if (data != string.Empty)
                {
                    var buffer = Encoding.GetBytes(data);
                    using var stream = new NetworkStream(m_socket);
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();
                }
                return data;
            }
            catch (Exception ex)
            {
                // Every failure, whether from encoding or from the socket, reaches the caller as a
                // CommunicationsException that carries the original exception inside.
                throw new CommunicationsException("There was a problem sending data to the remote device.", ex);
            }
        }

        protected override async Task<string> SendDataAsyncImpl(string data, int characterDelay, CancellationToken token = default)
        {
            try
            {
                if (data != string.Empty)
                {
                    var buffer = Encoding.GetBytes(data);
                    await using var stream = new NetworkStream(m_socket);
                    await stream.WriteAsync(buffer, 0, buffer.Length, token);
                    await stream.FlushAsync(token);
                }
                return data;
            }
            catch (Exception ex)
            {
                throw new CommunicationsException("There was a problem sending data to the remote device.", ex);
            }
        }

        protected override string WriteCommandToDevice(string command, int characterDelay, bool removeEcho, ReceiveProcessor receiveProcessor)
        {
            // Created once per call and shared by every Receive in the loop below, so an echo and
            // the reply that follows it build up in the same buffer.
            var inputBuffer = new StringBuilder(255);
            var returnValue = string.Empty;
            SendData(command, characterDelay);
            // Short pause so the device has begun answering before the processor starts polling.
            Thread.Sleep(50);
            bool outgoingCommandEchoed;
            do
            {
                receiveProcessor.Receive(inputBuffer, command);
                var bufferAsString = inputBuffer.ToString();

                if (removeEcho)
                {
                    var bufferStrippedOfEcho = StripEcho(command, bufferAsString); // A devices echo reponse will match the command that is issued.
                    // True when data arrived but stripping the echo left nothing. The loop then
                    // calls Receive again to wait for the reply that follows the echo.
                    outgoingCommandEchoed = bufferStrippedOfEcho.Length == 0 && bufferAsString.Length > 0;
                    returnValue = bufferStrippedOfEcho;
                }
                else
                {
                    // Without echo removal, a single Receive is the whole answer, echo included.
                    returnValue = bufferAsString;
                    break;
                }
            } while (returnValue.Length == 0 && outgoingCommandEchoed);
            // Empty when nothing arrived at all, because the loop also stops when the buffer
            // itself is empty.
            return returnValue;
        }
        private void InitializeSocket()
        {
            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
        }
    }
}
