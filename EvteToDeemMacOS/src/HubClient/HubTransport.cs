/*
 * Carries length-prefixed messages over a Unix domain socket at the configured path. The frame
 * layout is an 8-byte Int64 length, then a 4-byte Int32 message type, then a UTF-8 payload. The
 * length counts the type and the payload, but not itself. Before each send or receive,
 * CheckIfConnectionIsEstablishedAsync reuses the live socket or connects again, with a bounded
 * number of retries. A read failure closes the connection so that the next call reconnects. One
 * SemaphoreSlim serializes connecting and closing, but not the reads and writes themselves.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvteTo.Deem.Common.HubClient;
using EvteTo.Deem.Common.Options;

namespace EvteTo.Deem.MacOS.HubClient
{
    public class HubTransport : IHubTransport
    {
        private readonly UdsCommunicationSettings settings;
        private readonly ILogger<HubTransport> logger;
        private readonly UnixDomainSocketEndPoint udsEndPoint;
        private Socket? udsSocket;
        /// <summary>
        /// A one-slot lock shared by connect and close. Closing therefore waits until any retry
        /// loop in progress has finished.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new (1);
        /// <summary>
        /// Large payloads are read in pieces of at most 81920 bytes, so the chunk array stays
        /// bounded, while the MemoryStream collects the whole message.
        /// </summary>
        private const int ReadChunkSize = 81920;

        public HubTransport(IOptions<UdsCommunicationSettings> settings, ILogger<HubTransport> logger)
        {
            this.logger = logger;
            this.settings = settings.Value;
            this.udsEndPoint = new UnixDomainSocketEndPoint(settings.Value.SocketPath);
        }

        ~HubTransport()
        {
            Dispose(false);
        }

        public async Task<bool> SendAsync(byte[] request, CancellationToken cancellationToken)
        {
            try
            {
                if (!await this.CheckIfConnectionIsEstablishedAsync(cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }

                await this.SocketSendAsync(request, cancellationToken);

                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error while sending messages to socket.");
                this.logger.LogDebug(ex, "Error Message: ");
            }

            return false;
        }

        public async Task<(bool Success, int MessageType, string Payload)> ReceiveAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (!await this.CheckIfConnectionIsEstablishedAsync(cancellationToken))
                {
                    return (false, 0, string.Empty);
                }

                // BitConverter uses the host byte order, so both ends of the socket must agree on
                // it.
                var sizeRead = await this.SocketReadAsync(sizeof(Int64), cancellationToken);
                if (!sizeRead.Success)
                {
                    this.CloseConnection();

                    return (false, 0, string.Empty);
                }

                Int64 payloadSize = BitConverter.ToInt64(sizeRead.Buffer);
                // The length must at least cover the 4-byte type field. A smaller value is treated
                // as a broken stream, and the connection is dropped.
                if (payloadSize < sizeof(Int32))
                {
                    this.logger.LogError("Invalid payload size received from hub: {PayloadSize}", payloadSize);
                    this.CloseConnection();

                    return (false, 0, string.Empty);
                }

                var messageTypeRead = await this.SocketReadAsync(sizeof(Int32), cancellationToken);
                if (!messageTypeRead.Success)
                {
                    this.CloseConnection();

                    return (false, 0, string.Empty);
                }

                int messageType = BitConverter.ToInt32(messageTypeRead.Buffer);

                // The payload is the declared length minus the type field. A declared length of
                // 104 reads 4 type bytes and then 100 payload bytes.
                var payloadRead = await this.SocketReadStringAsync(payloadSize - sizeof(Int32), cancellationToken);
                if (!payloadRead.Success)
                {
                    this.CloseConnection();

                    return (false, 0, string.Empty);
                }

                return (true, messageType, payloadRead.Buffer);
            }
            catch (Exception ex)
            {
                this.logger.LogError("Error while reading messages from socket.");
                this.logger.LogDebug(ex, "Error Message: ");
            }

            return (false, 0, string.Empty);
        }

        public void CloseConnection()
        {
            // Blocks until no connect attempt holds the semaphore, then drops the socket. The next
            // send or receive builds a new one.
            this.semaphoreSlim.Wait();
            this.udsSocket?.Close();
            this.udsSocket = null;
            this.semaphoreSlim.Release();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            this.CloseConnection();
        }

        private async Task<bool> CheckIfConnectionIsEstablishedAsync(CancellationToken cancellationToken)
        {
            await this.semaphoreSlim.WaitAsync(cancellationToken);
            try
            {
                // The existing socket is reused only if it exists, reports Connected and the
                // socket file is still present. Otherwise a new socket replaces it.
                if (File.Exists(this.settings.SocketPath!) && this.udsSocket is not null && this.udsSocket.Connected)
                {
                    this.logger.LogDebug("Socket already connected");
                    return true;
                }

                this.udsSocket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

                // With MaxRetryNumber set to 3 and an interval of 1000 ms, there are up to three
                // attempts, each followed by a one-second wait, before the call returns false.
                // With 0, no attempt is made at all.
                int remainingRetries = this.settings.MaxRetryNumber;
                while (!cancellationToken.IsCancellationRequested && remainingRetries > 0)
                {
                    var isConnected = await this.TryConnect(remainingRetries);

                    if (isConnected)
                    {
                        return true;
                    }

                    await Task.Delay(this.settings.ConnectionRetryIntervalInMilliseconds, cancellationToken);
                    this.logger.LogWarning("Scheduling retry after {Interval}ms", this.settings.ConnectionRetryIntervalInMilliseconds);
                    remainingRetries--;
                }

                // After every retry fails, the unconnected socket is disposed and cleared, so the
                // next call starts over.
                this.udsSocket?.Dispose();
                this.udsSocket = null;
            }
            finally
            {
                this.semaphoreSlim.Release();
            }

            return false;
        }

        /// <summary>
        /// Issue one connection attempt to the hub server
        /// </summary>
        /// <returns>True on connection success</returns>
        private async Task<bool> TryConnect(int retries)
        {
            try
            {
                this.logger.LogInformation("Trying to connect with hub server: {SocketPath}", this.settings.SocketPath);
                // The connect is attempted only when the socket file exists. If it does not, this
                // logs a warning and returns false without throwing.
                if (File.Exists(this.settings.SocketPath!))
                {
                    await this.udsSocket!.ConnectAsync(this.udsEndPoint).ConfigureAwait(false);
                    return true;
                }
                else
                {
                    this.logger.LogWarning(
                        "The socket in path : '{SocketPath}' does not exist. Will retry connecting to socket in {RetryInterval} milliseconds. remainingRetries: {RemainingRetries}",
                        this.settings.SocketPath,
                        this.settings.ConnectionRetryIntervalInMilliseconds,
                        retries);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogWarning("Can't connect to the hub server: {ErrorStr}", ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Send functions
        /// </summary>
        private async Task SocketSendAsync(byte[] buffer, CancellationToken cancellationToken)
        {
            int sentSize = 0;

            // A single send may accept only part of the buffer, so the loop resumes at the first
            // unsent byte until every byte has gone.
            do
            {
                ArraySegment<byte> byteSegment = new (buffer, sentSize, buffer.Length - sentSize);

                var currentSentSize = await this.udsSocket!.SendAsync(byteSegment, SocketFlags.None, cancellationToken).ConfigureAwait(false);
                sentSize += currentSentSize;
            }
            while (sentSize < buffer.Length);
        }

        /// <summary>
        /// Read functions
        /// </summary>
        private async Task<(bool Success, byte[] Buffer)> SocketReadAsync(long size, CancellationToken cancellationToken)
        {
            // A negative size cannot be read. The caller gets a failure, just as if the connection
            // had closed.
            if (size < 0)
            {
                return (false, Array.Empty<byte>());
            }

            long restOfBytesToRead = size;
            using var buffer = new MemoryStream();
            // For a read of 10 bytes the chunk holds 10 bytes, and for 200000 bytes it holds
            // 81920. A size of 0 skips the loop and returns an empty success.
            var chunk = new byte[(int)Math.Min(size, ReadChunkSize)];

            while (!cancellationToken.IsCancellationRequested && restOfBytesToRead > 0)
            {
                ArraySegment<byte> segment = new (chunk, 0, (int)Math.Min(restOfBytesToRead, chunk.Length));

                var numberOfBytesRead = await this.udsSocket!.ReceiveAsync(segment, SocketFlags.None, cancellationToken);

                // A zero-byte receive means the peer has closed the stream. Bytes already gathered
                // are discarded.
                if (numberOfBytesRead == 0)
                {
                    // indicate the connection has been closed
                    return (false, Array.Empty<byte>());
                }

                buffer.Write(chunk, 0, numberOfBytesRead);
                restOfBytesToRead -= numberOfBytesRead;
            }

            return (true, buffer.ToArray());
        }

        private async Task<(bool Success, string Buffer)> SocketReadStringAsync(long size, CancellationToken cancellationToken)
        {
            var bytesRead = await this.SocketReadAsync(size, cancellationToken);
            // The bytes are decoded even on failure, where the array is empty, so the caller must
            // check Success.
            var buffer = Encoding.UTF8.GetString(bytesRead.Buffer);
            return (bytesRead.Success, buffer);
        }
    }
}
