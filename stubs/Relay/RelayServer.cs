// Stand-in for the voice relay server, for tests and the example on this machine. It serves HTTPS
// on 127.0.0.1 with a self-signed certificate it makes at start, speaks the library's WebSocket
// protocol on /voice, checks tickets with the library's TicketValidator, forwards audio between the
// connections granted a net, and serves the private net routes (ParticipantNets). State is kept in
// memory; there is no QUIC.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZenlaTec.Core;

namespace Stubs;

public sealed class RelayServer : IAsyncDisposable
{
    private const int RosterPage = 20;
    private readonly WebApplication _app;
    private readonly TicketIssuer _issuer;
    private readonly TicketValidator _validator;
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();
    private readonly CancellationTokenSource _stop = new();
    public Uri Origin { get; private set; } = null!;
    public string CertificateSha256 { get; }

    private RelayServer(TicketIssuer issuer)
    {
        _issuer = issuer;
        _validator = issuer.CreateValidator();
        var certificate = CreateCertificate();
        CertificateSha256 = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        _app = builder.Build();
        _app.UseWebSockets();
        _app.Map("/voice", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !context.WebSockets.WebSocketRequestedProtocols.Contains(VoiceProtocol.Alpn))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync(VoiceProtocol.Alpn);
            await ServeAsync(socket);
        });
        new ParticipantNets(issuer).Map(_app);
    }

    public static async Task<RelayServer> StartAsync(TicketIssuer issuer)
    {
        var relay = new RelayServer(issuer);
        await relay._app.StartAsync();
        var address = relay._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        relay.Origin = new Uri(address.TrimEnd('/') + "/");
        return relay;
    }

    /// <summary>Self-signed, naming 127.0.0.1, so the library's loopback pin accepts it.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    private async Task ServeAsync(WebSocket socket)
    {
        // The newest session the issuer minted and no connection used yet, else a fresh one.
        var connection = new Connection(new WebSocketWire(socket), _issuer.Sessions.TryPop(out var session) ? session : Guid.NewGuid());
        _connections[connection] = 0;
        try
        {
            await SendAsync(connection, Control(connection, "welcome", null));
            while (true)
            {
                var message = await connection.Wire.ReceiveAsync(_stop.Token);
                if (message.Kind == WireKind.Control) await OnControlAsync(connection, VoiceProtocol.Decode<ClientControl>(message.Data));
                else await OnAudioAsync(connection, message);
            }
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException or InvalidDataException or System.Text.Json.JsonException) { }
        finally
        {
            _connections.TryRemove(connection, out _);
            connection.Closed.TrySetResult();
        }
    }

    private async Task OnControlAsync(Connection connection, ClientControl control)
    {
        var ticket = connection.Ticket;
        switch (control.Kind)
        {
            case "renew":
                try
                {
                    ticket = _validator.Consume(control.Ticket ?? "", DateTimeOffset.UtcNow);
                    if (ticket.SessionId != connection.SessionId) throw new VoiceAuthException();
                }
                catch (VoiceAuthException)
                {
                    await SendAsync(connection, Control(connection, "error", control.RequestId) with { Nets = [], Error = "ticket expired" });
                    return;
                }
                connection.Ticket = ticket;
                connection.Renewals++;
                await SendAsync(connection, Control(connection, "welcome", control.RequestId));
                return;
            case "ping":
                await SendAsync(connection, Control(connection,
                    control.Features == FrequencyGrants.FrequencyKeyFeature ? "frequency-key-supported" : "welcome", control.RequestId));
                return;
            case "frequency-key":
                // Clearing the key (Enabled false, no net) always succeeds.
                var keyed = control.Enabled == false || ticket?.Nets.FirstOrDefault(n => n.Id == control.NetId) is { } grant && FrequencyGrants.CanUseFrequencyKey(grant);
                await SendAsync(connection, Control(connection, keyed ? "frequency-key-set" : "frequency-key-unavailable", control.RequestId));
                return;
            case "roster":
                var matches = Authorized().Where(other => other.Nets.Any(n => n.Id == control.NetId) &&
                    other.Name.Contains(control.Query ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();
                var page = control.Page ?? 0;
                var people = matches.Skip(page * RosterPage).Take(RosterPage).Select(Presence).ToArray();
                await SendAsync(connection, Control(connection, "roster", control.RequestId) with
                {
                    Roster = new ChannelRoster(control.NetId ?? Guid.Empty, people.Length, matches.Length, page, people)
                });
                return;
        }
    }

    private async Task OnAudioAsync(Connection sender, WireMessage message)
    {
        VoiceFrame frame;
        try { frame = VoiceFrame.Decode(message.Data); }
        catch (InvalidDataException) { return; }
        if (frame.NetId == VoiceProtocol.MediaProbeId)
        {
            await SendAsync(sender, message);
            return;
        }
        if (sender.Ticket?.Nets.Any(n => n.Id == frame.NetId && n.CanTransmit) != true) return;
        foreach (var other in _connections.Keys)
            if (other != sender && other.Ticket?.Nets.Any(n => n.Id == frame.NetId) == true) await SendAsync(other, message);
    }

    private IEnumerable<VoiceTicket> Authorized() => _connections.Keys.Select(c => c.Ticket).OfType<VoiceTicket>();

    private static PeerPresence Presence(VoiceTicket ticket) =>
        new(ticket.ProfileId, ticket.Name, [.. ticket.Nets.Select(n => n.Id)], ticket.OrgId, ticket.OrgName);

    private ServerControl Control(Connection connection, string kind, Guid? requestId)
    {
        var peers = Authorized().Select(Presence).ToArray();
        return new(kind, connection.SessionId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), connection.Ticket?.ExpiresAt ?? 0,
            connection.Ticket?.Nets ?? [], peers, peers.Length, requestId, Sequence: Math.Max(1, connection.Renewals), Participant: connection.Participant);
    }

    private static Task SendAsync(Connection connection, ServerControl control) =>
        SendAsync(connection, new WireMessage(WireKind.Control, VoiceProtocol.Encode(control)));

    private static async Task SendAsync(Connection connection, WireMessage message)
    {
        try { await connection.Wire.SendAsync(message, CancellationToken.None); }
        catch (Exception error) when (error is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
    }

    /// <summary>Says goodbye to every connection before closing it, then stops the server.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var connection in _connections.Keys)
        {
            await SendAsync(connection, Control(connection, "goodbye", null));
            try { await connection.Wire.CloseAsync(CancellationToken.None); }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        }
        // Cancelling a receive aborts its socket and drops unsent output, so each connection gets a
        // moment to take its goodbye and close first.
        await Task.WhenAny(Task.WhenAll(_connections.Keys.Select(c => c.Closed.Task)), Task.Delay(1000));
        _stop.Cancel();
        await _app.StopAsync();
        await _app.DisposeAsync();
        _stop.Dispose();
    }

    private sealed class Connection(WebSocketWire wire, Guid sessionId)
    {
        public WebSocketWire Wire { get; } = wire;
        public Guid SessionId { get; } = sessionId;
        public Guid Participant { get; } = Guid.NewGuid();
        public VoiceTicket? Ticket { get; set; }
        public long Renewals { get; set; }
        public TaskCompletionSource Closed { get; } = new();
    }
}
