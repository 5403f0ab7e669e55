/*
 * Runs voice-client scenarios end to end over a Loopback relay. It covers connecting and ticket
 * reuse, audio on plain, group-encrypted and frequency-keyed nets, probes and roster lookup, and
 * how sessions end. Clients connect through Loopback.ConnectAsync and speak with TransmitAsync,
 * and each result is checked with HeardAsync or AssertSilentAsync. Renewals use a newly signed
 * ticket from loop.Ticket.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using Stubs;
using ZenlaTec.Core;

namespace Core.Tests;

public class VoiceJobTests
{
    private static readonly NetGrant Plain = new(Guid.NewGuid(), "Ops", true);

    [Fact]
    public async Task ConnectFallsBackToWebSocketAndRefusesASpentTicket()
    {
        await using var loop = await Loopback.StartAsync();
        var mallory = TicketIssuer.Ticket(loop.Org, Guid.NewGuid(), loop.Issuer.NewSession(), "Mallory", [Plain]);
        // Pinning a certificate hash that was not taken from the relay makes the connection fail
        // with WebSocketException, even though the issuer signed the ticket.
        await Assert.ThrowsAsync<WebSocketException>(() => VoiceClient.ConnectAsync(loop.Relay.Origin, loop.Issuer.Sign(mallory), false,
            CancellationToken.None, Convert.ToHexString(new byte[32])));
        var alice = await loop.ConnectAsync("Alice", [Plain], preferQuic: true);
        // QUIC was preferred, yet the client reports the TLS WebSocket transport, so it fell back.
        Assert.Equal("websocket-tls", alice.Client.Transport);
        Assert.Equal([Plain], alice.Client.State.Nets);
        var spent = loop.Ticket(alice);
        // The renewal consumes this ticket, so the ticket can no longer open a new connection, and
        // the client asks the user to sign in again.
        await alice.Client.RenewAsync(spent, CancellationToken.None);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            VoiceClient.ConnectAsync(loop.Relay.Origin, spent, false, CancellationToken.None, loop.Relay.CertificateSha256));
        Assert.Equal("Sign in again to refresh server authorization.", refused.Message);
    }

    [Fact]
    public async Task PlainNetCarriesAudioToOthersOnly()
    {
        await using var loop = await Loopback.StartAsync();
        var alice = await loop.ConnectAsync("Alice", [Plain]);
        var bob = await loop.ConnectAsync("Bob", [Plain]);
        await alice.Client.TransmitAsync(Plain.Id, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, (await Loopback.HeardAsync(bob.Client)).Opus);
        // The speaker's own client gets no copy of its audio.
        await Loopback.AssertSilentAsync(alice.Client);
    }

    [Fact]
    public async Task GroupEncryptedNetKeepsWorkingAcrossKeyRotation()
    {
        await using var loop = await Loopback.StartAsync();
        var secure = new NetGrant(Guid.NewGuid(), "Secure", true, GroupEncrypted: true);
        // mediaEpoch gives each client a media bundle at epoch 1 for the group-encrypted net.
        var alice = await loop.ConnectAsync("Alice", [secure], mediaEpoch: 1);
        var bob = await loop.ConnectAsync("Bob", [secure], mediaEpoch: 1);
        await alice.Client.TransmitAsync(secure.Id, new byte[] { 4 });
        Assert.Equal(new byte[] { 4 }, (await Loopback.HeardAsync(bob.Client)).Opus);
        foreach (var member in new[] { alice, bob })
            await member.Client.RenewAsync(loop.Ticket(member), CancellationToken.None, loop.Issuer.Media(loop.Org, member.Profile, member.Session, 2, [secure]));
        // Carol holds only the epoch-2 key, so she hears Alice only if Alice's renewal moved her to it.
        var carol = await loop.ConnectAsync("Carol", [secure], mediaEpoch: 2);
        await alice.Client.TransmitAsync(secure.Id, new byte[] { 5 });
        Assert.Equal(new byte[] { 5 }, (await Loopback.HeardAsync(bob.Client)).Opus);
        // Bob, after renewing, and Carol, who joined with only epoch 2, both hear frames sent
        // after the rotation.
        Assert.Equal(new byte[] { 5 }, (await Loopback.HeardAsync(carol.Client)).Opus);
    }

    [Fact]
    public async Task FrequencyKeyIsSharedOnlyByItsHolders()
    {
        await using var loop = await Loopback.StartAsync();
        var frequency = new NetGrant(FrequencyGrants.PublicId(14500), "145.00", true, Scope: "global", FrequencyHundredths: 14500);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var alice = await loop.ConnectAsync("Alice", [frequency], mediaEpoch: 1);
        var bob = await loop.ConnectAsync("Bob", [frequency], mediaEpoch: 1);
        // Carol holds the frequency grant but gets no media bundle and never sets the key.
        var carol = await loop.ConnectAsync("Carol", [frequency]);
        await alice.Client.SetFrequencyKeyAsync(frequency.Id, key, CancellationToken.None);
        // Alice and Bob install the same random 32-byte key, as hex, for the frequency net.
        await bob.Client.SetFrequencyKeyAsync(frequency.Id, key, CancellationToken.None);
        // A renewal that still grants the keyed net keeps the key.
        await alice.Client.RenewAsync(loop.Ticket(alice), CancellationToken.None, loop.Issuer.Media(loop.Org, alice.Profile, alice.Session, 1, [frequency]));
        Assert.Equal(frequency.Id, alice.Client.FrequencyKeyNetId);
        await alice.Client.TransmitAsync(frequency.Id, new byte[] { 6 });
        Assert.Equal(new byte[] { 6 }, (await Loopback.HeardAsync(bob.Client)).Opus);
        // Carol has no key and hears nothing of Alice's transmission.
        await Loopback.AssertSilentAsync(carol.Client);
        // Passing nulls clears the key, and the client stays connected.
        await alice.Client.SetFrequencyKeyAsync(null, null, CancellationToken.None);
        Assert.Null(alice.Client.FrequencyKeyNetId);
        Assert.True(alice.Client.Connected);
    }

    [Fact]
    public async Task ProbesMeasureRoundTripsAndRosterFindsByName()
    {
        await using var loop = await Loopback.StartAsync();
        var alice = await loop.ConnectAsync("Alice", [Plain]);
        var bob = await loop.ConnectAsync("Bob", [Plain]);
        // Both probes return a round trip of zero or more.
        Assert.True(await alice.Client.ProbeAsync(CancellationToken.None) >= 0);
        Assert.True(await alice.Client.ProbeMediaAsync(CancellationToken.None) >= 0);
        // A search for "BO" on the plain net, with 0 as the last argument, returns exactly one
        // person, Bob.
        var roster = await alice.Client.RosterAsync(Plain.Id, "BO", 0, CancellationToken.None);
        Assert.Equal(bob.Profile, Assert.Single(roster.People).ProfileId);
    }

    [Fact]
    public async Task SpentRenewalOrRelayStopEndsTheSession()
    {
        await using var loop = await Loopback.StartAsync();
        var alice = await loop.ConnectAsync("Alice", [Plain]);
        var bob = await loop.ConnectAsync("Bob", [Plain]);
        var changed = false;
        // Records whether StateChanged fires at any later point; the end of the session must make
        // it fire.
        alice.Client.StateChanged += _ => changed = true;
        // A renewal whose welcome grants no nets is not installed, and the call says so.
        var empty = loop.Issuer.Sign(TicketIssuer.Ticket(loop.Org, alice.Profile, alice.Session, alice.Name, []));
        await Assert.ThrowsAsync<VoiceAuthException>(() => alice.Client.RenewAsync(empty, CancellationToken.None));
        // The failed renewal leaves the earlier grant in place.
        Assert.Equal([Plain], alice.Client.State.Nets);
        var spent = loop.Ticket(alice);
        await alice.Client.RenewAsync(spent, CancellationToken.None);
        // Reusing the spent ticket may fail either as an auth error or as a cancellation, and both
        // are accepted.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => alice.Client.RenewAsync(spent, CancellationToken.None));
        Assert.True(refused is VoiceAuthException or OperationCanceledException);
        // The frame channel completes within 5 seconds once the session ends, and the client then
        // reports itself disconnected.
        await alice.Client.Frames.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(changed);
        Assert.False(alice.Client.Connected);
        // Stopping the relay ends Bob's session in the same way.
        await loop.StopRelayAsync();
        await bob.Client.Frames.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(bob.Client.Connected);
    }
}
