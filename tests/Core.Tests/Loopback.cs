/*
 * Hosts a ticket issuer and a relay server in the test process, and connects voice clients of one
 * random organization to them. StartAsync is the way to build one, because it is the only place
 * that assigns Relay, starting the server with the shared Issuer. ConnectAsync signs a ticket for
 * each client and keeps the client, so DisposeAsync can close every client before it stops the
 * relay and disposes the issuer. The assembly attribute runs the tests of this assembly one at a
 * time.
 */
using Stubs;
using ZenlaTec.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests;

/// <summary>The issuer and relay stand-ins on this machine, and clients of one organization connected to them.</summary>
sealed class Loopback : IAsyncDisposable
{
    public readonly TicketIssuer Issuer = new();
    public readonly Guid Org = Guid.NewGuid();
    public RelayServer Relay { get; private set; } = null!;
    private readonly List<VoiceClient> _clients = [];
    /// <summary>
    /// StopRelayAsync sets this, so a relay stopped early in a test is not disposed again when the
    /// loopback is disposed.
    /// </summary>
    private bool _stopped;

    public sealed record Member(VoiceClient Client, Guid Profile, Guid Session, string Name, NetGrant[] Nets);

    public static async Task<Loopback> StartAsync()
    {
        var loopback = new Loopback();
        loopback.Relay = await RelayServer.StartAsync(loopback.Issuer);
        return loopback;
    }

    public async Task<Member> ConnectAsync(string name, NetGrant[] nets, long? mediaEpoch = null, bool preferQuic = false,
        IParticipantMedia? participant = null)
    {
        // A participant's own profile id is used so the ticket names the same profile as its
        // media; with no participant, a random profile is made.
        var profile = participant?.ProfileId ?? Guid.NewGuid();
        var session = Issuer.NewSession();
        var client = await VoiceClient.ConnectAsync(Relay.Origin, Issuer.Sign(TicketIssuer.Ticket(Org, profile, session, name, nets)), preferQuic,
            CancellationToken.None, Relay.CertificateSha256, mediaEpoch is { } epoch ? Issuer.Media(Org, profile, session, epoch, nets) : null, participant);
        _clients.Add(client);
        return new(client, profile, session, name, nets);
    }

    public string Ticket(Member member) => Issuer.Sign(TicketIssuer.Ticket(Org, member.Profile, member.Session, member.Name, member.Nets));

    public static async Task<VoiceFrame> HeardAsync(VoiceClient client)
    {
        // Fails with OperationCanceledException if no frame arrives within 5000 ms.
        using var timeout = new CancellationTokenSource(5000);
        return await client.Frames.ReadAsync(timeout.Token);
    }

    public static async Task AssertSilentAsync(VoiceClient client)
    {
        // This only proves silence for the 300 ms window; a frame that arrives later goes
        // unnoticed.
        await Task.Delay(300);
        Assert.False(client.Frames.TryRead(out _));
    }

    public async Task StopRelayAsync()
    {
        if (_stopped) return;
        _stopped = true;
        await Relay.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) await client.DisposeAsync();
        await StopRelayAsync();
        Issuer.Dispose();
    }
}
