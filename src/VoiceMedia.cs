/*
 * Carries voice-protocol messages over a binary WebSocket, where each frame is one kind byte
 * followed by the payload. ConnectAsync opens the wss socket. ReceiveAsync reassembles and
 * size-checks frames, and SendAsync adds the kind byte under a lock. CloseAsync comes before
 * DisposeAsync.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace ZenlaTec.Core;

public enum WireKind : byte { Control = 1, Audio = 2 }

public sealed class WebSocketWire : IVoiceWire
{
    /// <summary>
    /// With a count of one, at most one SendAsync writes to the socket at a time.
    /// </summary>
    private WebSocket socket; private readonly SemaphoreSlim _send = new(1);
    public WebSocketWire(WebSocket socket) { this.socket = socket; }
    public string Transport => "websocket-tls";
    public static async Task<WebSocketWire> ConnectAsync(Uri endpoint, string? testCertificateSha256, CancellationToken ct)
    {
        if (endpoint.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("HTTPS is required.");
        var ws = new ClientWebSocket();
        ws.Options.AddSubProtocol(VoiceProtocol.Alpn);
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        if (testCertificateSha256 is not null)
        {
            // Pins must be 64 hex characters (a SHA-256 digest) and are allowed only for loopback
            // endpoints.
            if (!endpoint.IsLoopback || testCertificateSha256.Length != 64) throw new ArgumentException("Test pinning is loopback-only.");
            // Passes when a certificate is present, its name matches and its SHA-256 equals the
            // pin; other policy error flags are not consulted.
            ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => cert is not null &&
                (errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) == 0 &&
                CryptographicOperations.FixedTimeEquals(SHA256.HashData(cert.GetRawCertData()), Convert.FromHexString(testCertificateSha256));
        }
        // Rewrites the HTTPS URI to wss at path /voice with no query or fragment; a failed connect
        // disposes the socket before rethrowing.
        try { await ws.ConnectAsync(new UriBuilder(endpoint) { Scheme = "wss", Path = "/voice", Query = "", Fragment = "" }.Uri, ct); return new WebSocketWire(ws); }
        catch { ws.Dispose(); throw; }
    }
    public async ValueTask<WireMessage> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024]; int total = 0; ValueWebSocketReceiveResult result;
        do
        {
            // A full 64 KiB buffer whose message is still unfinished is rejected rather than
            // grown.
            if (total == buffer.Length) throw new InvalidDataException("Oversized message.");
            result = await socket.ReceiveAsync(buffer.AsMemory(total), ct);
            if (result.MessageType != WebSocketMessageType.Binary) throw new InvalidDataException("Binary protocol required.");
            total += result.Count;
        } while (!result.EndOfMessage);
        if (total < 2) throw new InvalidDataException("Empty message.");
        // Unknown kinds get a limit of zero, and since at least one payload byte exists they
        // always fail below; a 1,463-byte audio frame leaves a 1,462-byte payload, the most
        // allowed.
        var kind = (WireKind)buffer[0]; int max = kind == WireKind.Control ? VoiceProtocol.MaxControlBytes : kind == WireKind.Audio ? 1_462 : 0;
        if (total - 1 > max) throw new InvalidDataException("Oversized message.");
        return new WireMessage(kind, buffer.AsSpan(1, total - 1).ToArray());
    }
    public async ValueTask SendAsync(WireMessage message, CancellationToken ct)
    {
        var bytes = new byte[message.Data.Length + 1]; bytes[0] = (byte)message.Kind; message.Data.CopyTo(bytes, 1);
        await _send.WaitAsync(ct);
        try { await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Binary, true, ct); } finally { _send.Release(); }
    }
    /// <summary>
    /// Sends only the local close frame and does not wait for the peer's reply.
    /// </summary>
    public async ValueTask CloseAsync(CancellationToken ct) { if (socket.State == WebSocketState.Open) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Session ended", ct); }
    public ValueTask DisposeAsync() { socket.Dispose(); _send.Dispose(); return ValueTask.CompletedTask; }
}
