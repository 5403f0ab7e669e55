/*
 * Carries framed messages over a QUIC connection, one message per unidirectional stream, each a
 * three-byte header (kind, then big-endian length) followed by the payload. A pump started by the
 * constructor accepts inbound streams, reads each in its own task under a concurrency limit, and
 * queues decoded messages in a bounded channel that ReceiveAsync drains. SendAsync opens one
 * stream per message and hands it to a drain task, which waits for delivery, then disposes the
 * stream and returns its send slot. The shared _stop source ends the pump, reads and drains;
 * DisposeAsync cancels it and waits for all of them before disposing the connection.
 */
using System.Net;
using System.Net.Quic;
using System.Net.Security;
using System.Threading.Channels;

namespace ZenlaTec.Core;

/// <summary>Framed messages over bounded unidirectional QUIC streams.</summary>
public sealed class QuicWire : IVoiceWire
{
    private readonly QuicConnection connection;
    private readonly Task _pump;
    private readonly bool _server;
    private readonly SemaphoreSlim _sendSlots;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Holds at most 32 unread messages; when it is full the oldest is dropped, so a slow reader
    /// loses stale messages instead of blocking the read tasks.
    /// </summary>
    private readonly Channel<WireMessage> _incoming = Channel.CreateBounded<WireMessage>(
        new BoundedChannelOptions(32)
        { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly HashSet<Task> _outbound = [];

    public QuicWire(QuicConnection connection, bool server = false)
    {
        this.connection = connection;
        _server = server;
        // A server allows 128 concurrent outbound streams and a client 32; the inbound limit in
        // PumpAsync uses the opposite pair.
        _sendSlots = new(server ? 128 : 32);
        _pump = PumpAsync();
    }

    public string Transport => "quic-tls13";

    public static async Task<QuicWire> ConnectAsync(Uri endpoint, string? testCertificateSha256, CancellationToken ct)
    {
        if (!QuicConnection.IsSupported || endpoint.Scheme != "https") throw new NotSupportedException("Secure QUIC is unavailable.");
        var tls = new SslClientAuthenticationOptions
        {
            ApplicationProtocols = [new SslApplicationProtocol(VoiceProtocol.Alpn)],
            TargetHost = endpoint.DnsSafeHost
        };
        if (testCertificateSha256 is not null)
        {
            // A pin is the 64-character hex SHA-256 of the certificate and is accepted only for
            // loopback endpoints.
            if (!endpoint.IsLoopback || testCertificateSha256.Length != 64) throw new ArgumentException("Test pinning is loopback-only.");
            // With a pin, chain errors are ignored, but the certificate must be present, match the
            // host name and hash to the pinned value, compared in constant time.
            tls.RemoteCertificateValidationCallback = (_, cert, _, errors) => cert is not null &&
                (errors & (SslPolicyErrors.RemoteCertificateNotAvailable | SslPolicyErrors.RemoteCertificateNameMismatch)) == 0 &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(cert.GetRawCertData()), Convert.FromHexString(testCertificateSha256));
        }
        var client = await QuicConnection.ConnectAsync(new QuicClientConnectionOptions
        {
            RemoteEndPoint = new DnsEndPoint(endpoint.DnsSafeHost, endpoint.Port),
            DefaultCloseErrorCode = 1,
            DefaultStreamErrorCode = 2,
            MaxInboundUnidirectionalStreams = 128,
            MaxInboundBidirectionalStreams = 0,
            IdleTimeout = TimeSpan.FromSeconds(20),
            ClientAuthenticationOptions = tls
        }, ct);
        return new QuicWire(client);
    }

    public async ValueTask<WireMessage> ReceiveAsync(CancellationToken ct) => await _incoming.Reader.ReadAsync(ct);

    private async Task PumpAsync()
    {
        // A slot is taken before each accept and released when that stream's read ends, so at most
        // 32 (server) or 128 (client) streams are read at once.
        using var slots = new SemaphoreSlim(_server ? 32 : 128);
        var reads = new HashSet<Task>();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await slots.WaitAsync(_stop.Token);
                QuicStream stream;
                try { stream = await connection.AcceptInboundStreamAsync(_stop.Token); }
                catch { slots.Release(); throw; }
                var read = ReadAndReleaseAsync(stream);
                lock (reads) reads.Add(read);
                _ = read.ContinueWith(done =>
                    { lock (reads) reads.Remove(done); }, TaskScheduler.Default);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or QuicException or ObjectDisposedException)
        {
            // Cancellation, connection errors and disposal complete the channel with that error;
            // any other exception leaves the pump after the finally block runs.
            _incoming.Writer.TryComplete(e);
        }
        finally
        {
            // Cancelling first stops every outstanding read before they are awaited; the last
            // TryComplete does nothing if an error already completed the channel.
            _stop.Cancel();
            Task[] draining;
            lock (reads) draining = [.. reads];
            await Task.WhenAll(draining);
            _incoming.Writer.TryComplete();
        }

        async Task ReadAndReleaseAsync(QuicStream accepted)
        {
            try { await ReadStreamAsync(accepted, _stop.Token); }
            finally { slots.Release(); }
        }
    }

    /// <summary>
    /// Timeouts and peer aborts drop only this stream, while bad framing or a broken stream
    /// completes the channel with the error and stops the whole wire.
    /// </summary>
    private async Task ReadStreamAsync(QuicStream source, CancellationToken ct)
    {
        await using var stream = source;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Three seconds for the whole message; once the header shows audio, the deadline is
            // reset to 300 ms from that point.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            var header = new byte[3];
            await stream.ReadExactlyAsync(header, deadline.Token);
            var kind = (WireKind)header[0];
            if (kind == WireKind.Audio) deadline.CancelAfter(300);
            // Big-endian 16-bit length: header bytes 0x05 and 0xB6 give 1462, the largest audio
            // payload.
            int length = (header[1] << 8) | header[2];
            // Unknown kinds get a limit of 0, so every length fails the check below; control
            // allows 12288 bytes on a server and 65535 on a client.
            int maxLength = kind switch
            {
                WireKind.Control => _server ? 12288 : ushort.MaxValue,
                WireKind.Audio => 1462,
                _ => 0
            };
            if (length < 1 || length > maxLength) throw new InvalidDataException("Invalid stream size.");
            var payload = new byte[length];
            await stream.ReadExactlyAsync(payload, deadline.Token);
            // Each stream carries exactly one message, so any byte after the payload is a framing
            // error.
            var extra = new byte[1];
            if (await stream.ReadAsync(extra, deadline.Token) != 0) throw new InvalidDataException("Trailing data.");
            _incoming.Writer.TryWrite(new WireMessage(kind, payload));
        }
        catch (OperationCanceledException) { }
        catch (QuicException expected) when (expected.QuicError == QuicError.StreamAborted) { }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException or QuicException or ObjectDisposedException)
        {
            _incoming.Writer.TryComplete(e);
            _stop.Cancel();
        }
    }

    /// <summary>
    /// The call returns once the bytes are written with writes completed; from then on the drain
    /// task owns both the stream and the send slot.
    /// </summary>
    public async ValueTask SendAsync(WireMessage message, CancellationToken ct)
    {
        int maxLength = message.Kind == WireKind.Audio ? 1462 : VoiceProtocol.MaxControlBytes;
        if (message.Data.Length < 1 || message.Data.Length > maxLength) throw new InvalidDataException("Oversized stream.");
        var bytes = new byte[message.Data.Length + 3];
        bytes[0] = (byte)message.Kind;
        bytes[1] = (byte)(message.Data.Length >> 8);
        bytes[2] = (byte)message.Data.Length;
        message.Data.CopyTo(bytes, 3);
        using var cancelled = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        await _sendSlots.WaitAsync(cancelled.Token);
        QuicStream? stream = null;
        try
        {
            stream = await connection.OpenOutboundStreamAsync(QuicStreamType.Unidirectional, cancelled.Token);
            await stream.WriteAsync(bytes, completeWrites: true, cancelled.Token);
            var drain = DrainOutboundAsync(stream, message.Kind == WireKind.Audio ? 300 : 3000);
            lock (_outbound) _outbound.Add(drain);
            _ = drain.ContinueWith(done =>
                { lock (_outbound) _outbound.Remove(done); }, TaskScheduler.Default);
            // Ownership has passed to the drain task, so the catch below must not release the slot
            // again.
            stream = null;
        }
        catch
        {
            // If the stream was opened, its write side is aborted with code 2 and it is disposed;
            // on every failure path the slot is returned before rethrowing.
            if (stream is not null)
            {
                try
                {
                    stream.Abort(QuicAbortDirection.Write, 2);
                    await stream.DisposeAsync();
                }
                catch (QuicException) { }
                finally
                {
                    _sendSlots.Release();
                }
            }
            else _sendSlots.Release();
            throw;
        }
    }

    /// <summary>
    /// Waits until the peer has acknowledged all written data, up to 300 ms for audio or 3000 ms
    /// for control, and aborts the write side on timeout or stop; the stream is disposed and the
    /// slot released whatever happens.
    /// </summary>
    private async Task DrainOutboundAsync(QuicStream stream, int milliseconds)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        deadline.CancelAfter(milliseconds);
        try
        {
            try { await stream.WritesClosed.WaitAsync(deadline.Token); }
            catch (OperationCanceledException)
            {
                try { stream.Abort(QuicAbortDirection.Write, 2); } catch (ObjectDisposedException) { } catch (QuicException) { }
            }
            catch (QuicException) { }
        }
        finally
        {
            try { await stream.DisposeAsync(); } catch (QuicException) { } finally { _sendSlots.Release(); }
        }
    }

    public async ValueTask CloseAsync(CancellationToken ct) => await connection.CloseAsync(1, ct);

    /// <summary>
    /// The order matters: the pump ends and waits for its reads, then the drains finish, and only
    /// then is the connection disposed; _stop goes last because every task links to its token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _pump;
        Task[] draining;
        lock (_outbound) draining = [.. _outbound];
        await Task.WhenAll(draining);
        await connection.DisposeAsync();
        _stop.Dispose();
    }
}
