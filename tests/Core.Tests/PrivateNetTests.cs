/*
 * Runs private-net scenarios end to end against a Loopback relay, and each account uses a
 * RadioWorker process checked against the SHA-256 of its binary. Open builds a Radio for an
 * account, pairing a participant session and its worker with an access grant from the issuer.
 * EnrollAsync drives the create, invite, claim, approve and verify steps through ControlAsync.
 * Enrolled bundles that setup, and its TuneAsync connects both accounts as voice clients on the
 * net. The tests read the worker's answers as JSON elements and check listing, selection, audio,
 * epoch changes, removal and revisions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Stubs;
using ZenlaTec.Core;

namespace Core.Tests;

public class PrivateNetTests
{
    private static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "RadioWorker");
    /// <summary>
    /// The hash is taken from the worker file itself when the class is first used, so the tests
    /// accept whatever binary sits next to them.
    /// </summary>
    private static readonly string WorkerSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Worker)));

    /// <summary>An account's private radio: its own worker and vault, and an HTTP handler that pins the relay's certificate.</summary>
    private sealed record Radio(ParticipantSession Session, ParticipantAccount Account, string Access) : IDisposable
    {
        public Task<object?> ControlAsync(string action, Guid? net, string? text = null, string? fingerprint = null, ParticipantAccount? account = null, long? revision = null) =>
            Session.ControlAsync(action, net, text, fingerprint, account, Access, CancellationToken.None, revision);
        public void Dispose() => Session.Dispose();
    }

    private static Radio Open(Loopback loop, bool organize)
    {
        var account = new ParticipantAccount(loop.Org, Guid.NewGuid());
        // Each Open makes a new temporary vault directory and a random 32-byte key, so the radios
        // keep separate stored state.
        var worker = new ParticipantMediaWorker(Worker, Convert.FromHexString(WorkerSha256), Directory.CreateTempSubdirectory().FullName,
            RandomNumberGenerator.GetBytes(32), account.Organization, account.Profile);
        var pin = loop.Relay.CertificateSha256;
        // A server certificate is accepted only when the hex SHA-256 of its raw data equals the
        // relay's CertificateSha256; a null certificate is refused.
        var handler = new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is not null && Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())) == pin } };
        return new(new ParticipantSession(worker, loop.Relay.Origin, handler), account, loop.Issuer.ParticipantAccess(account, organize));
    }

    private static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value);

    /// <summary>The organizer creates a net, the member claims an invitation, is approved by fingerprint and verifies the organizer.</summary>
    private static async Task<Guid> EnrollAsync(Radio organizer, Radio member)
    {
        // A net is created only when the list is empty. This lets EnrollAsync run again for the
        // same organizer and reuse the existing net, as SynchronizeFollowsTheNetToItsNextEpoch
        // does.
        if (!Json(await organizer.ControlAsync("list", null)).GetProperty("Rooms").EnumerateArray().Any())
            await organizer.ControlAsync("create", null, "Ops");
        // The first listed room is taken, so with one net this is the net just created or reused.
        var net = Json(await organizer.ControlAsync("list", null)).GetProperty("Rooms")[0].GetProperty("Id").GetGuid();
        var code = Json(await organizer.ControlAsync("invite", net)).GetProperty("code").GetString();
        // The claim text is the net id in "N" format (32 hex digits, no hyphens), then a dot, then
        // the invitation code.
        await member.ControlAsync("claim", null, $"{net:N}.{code}");
        // Assert.Single needs exactly one pending request on the net, which is the claim just
        // made.
        var pending = Assert.Single(Json(await organizer.ControlAsync("pending", net)).EnumerateArray());
        Assert.Equal(member.Session.Fingerprint, pending.GetProperty("Fingerprint").GetString());
        // An approval with a fingerprint other than the member's is refused with this message
        // before the real approval below.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => organizer.ControlAsync("approve", net, fingerprint: new string('0', 64), account: member.Account));
        Assert.Equal("The device fingerprint does not match.", wrong.Message);
        await organizer.ControlAsync("approve", net, fingerprint: member.Session.Fingerprint, account: member.Account);
        // The member in turn checks the organizer's device fingerprint for the net.
        await member.ControlAsync("verify", net, fingerprint: organizer.Session.Fingerprint);
        return net;
    }

    /// <summary>An organizer and a member enrolled on one private net.</summary>
    private sealed record Enrolled(Loopback Loop, Radio Organizer, Radio Member, Guid Net) : IAsyncDisposable
    {
        public static async Task<Enrolled> StartAsync()
        {
            var loop = await Loopback.StartAsync();
            var (organizer, member) = (Open(loop, organize: true), Open(loop, organize: false));
            return new(loop, organizer, member, await EnrollAsync(organizer, member));
        }

        /// <summary>Both connect with their worker as participant media and select the net; the organizer speaks, the member listens.</summary>
        public async Task<(VoiceClient Speaker, VoiceClient Listener)> TuneAsync() => (await TuneAsync(Organizer), await TuneAsync(Member));

        private async Task<VoiceClient> TuneAsync(Radio radio)
        {
            var grant = new NetGrant(Net, "Ops", true, Scope: VoiceProtocol.ParticipantScope);
            // The account's profile id is used as the client name. Passing the worker's media
            // makes ConnectAsync put the worker's ProfileId into the ticket.
            var member = await Loop.ConnectAsync(radio.Account.Profile.ToString(), [grant], participant: radio.Session.Media);
            // Selection takes a newly signed ticket and a media bundle at epoch 1 that holds no
            // keys.
            await member.Client.SelectParticipantAsync(Net, Loop.Ticket(member), Loop.Issuer.Media(Loop.Org, member.Profile, member.Session, 1, []), CancellationToken.None);
            return member.Client;
        }

        public async ValueTask DisposeAsync()
        {
            await Loop.DisposeAsync();
            Organizer.Dispose();
            Member.Dispose();
        }
    }

    [Fact]
    public void PrepareStartsAVerifiedWorkerAndReusesItForTheSameAccount()
    {
        var vault = Directory.CreateTempSubdirectory().FullName;
        var key = RandomNumberGenerator.GetBytes(32);
        var origin = new Uri("https://localhost/");
        var identity = new MediaBundle(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, []);
        ParticipantWorkerSettings Settings(string sha256) => new(Worker, sha256, vault, key.ToArray());
        // A worker hash that does not match the binary makes Prepare return null instead of a
        // session.
        Assert.Null(ParticipantSession.Prepare(null, Settings(new string('0', 64)), origin, identity));
        var first = ParticipantSession.Prepare(null, Settings(WorkerSha256), origin, identity);
        Assert.NotNull(first);
        // With the same identity and settings, Prepare hands back the existing session.
        Assert.Same(first, ParticipantSession.Prepare(first, Settings(WorkerSha256), origin, identity));
        // Changing only the profile id gives a new, distinct session.
        var other = ParticipantSession.Prepare(first, Settings(WorkerSha256), origin, identity with { ProfileId = Guid.NewGuid() });
        Assert.NotNull(other);
        Assert.NotSame(first, other);
        // With no settings, Prepare returns null even when a session already exists.
        Assert.Null(ParticipantSession.Prepare(other, null, origin, identity));
    }

    [Fact]
    public async Task MemberJoinsByInvitationAndFingerprint()
    {
        await using var enrolled = await Enrolled.StartAsync();
        var (organizer, member, net) = (enrolled.Organizer, enrolled.Member, enrolled.Net);
        // After enrollment, the member's own list shows the net as Ready.
        var room = Json(await member.ControlAsync("list", null)).GetProperty("Rooms")[0];
        Assert.True(room.GetProperty("Ready").GetBoolean());
        await member.Session.CheckSelectionAsync(net, member.Access, CancellationToken.None);
        // The organizer's member list holds exactly one entry, and it matches the member's device
        // fingerprint.
        var listed = Assert.Single(Json(await organizer.ControlAsync("members", net)).EnumerateArray());
        Assert.Equal(member.Session.Fingerprint, listed.GetProperty("Fingerprint").GetString());
    }

    [Fact]
    public async Task MemberHearsTheOrganizerOnThePrivateNet()
    {
        await using var enrolled = await Enrolled.StartAsync();
        var (speaker, listener) = await enrolled.TuneAsync();
        await speaker.TransmitAsync(enrolled.Net, new byte[] { 7, 7 });
        Assert.Equal(new byte[] { 7, 7 }, (await Loopback.HeardAsync(listener)).Opus);
    }

    [Fact]
    public async Task SynchronizeFollowsTheNetToItsNextEpoch()
    {
        await using var enrolled = await Enrolled.StartAsync();
        var (organizer, member, net) = (enrolled.Organizer, enrolled.Member, enrolled.Net);
        using var second = Open(enrolled.Loop, organize: false);
        // A second member enrolls on the same net, which is reused because EnrollAsync creates a
        // net only when the list is empty.
        await EnrollAsync(organizer, second);
        member.Session.SetSelection(net);
        await member.Session.SynchronizeAsync(member.Access, CancellationToken.None);
        // The epoch is read back from the member's worker through its "net-epoch" control; after
        // the second enrollment and a sync, it is 3.
        Assert.Equal(3, member.Session.Media.Control(new { Control = "net-epoch", NetId = net }).GetProperty("epoch").GetInt64());
        organizer.Session.SetSelection(net);
        // The organizer syncs, then the member syncs again, and audio still gets through after
        // both tune in.
        await organizer.Session.SynchronizeAsync(organizer.Access, CancellationToken.None);
        await member.Session.SynchronizeAsync(member.Access, CancellationToken.None);
        var (speaker, listener) = await enrolled.TuneAsync();
        await speaker.TransmitAsync(net, new byte[] { 8 });
        Assert.Equal(new byte[] { 8 }, (await Loopback.HeardAsync(listener)).Opus);
    }

    [Fact]
    public async Task RemovedMemberLosesTheNet()
    {
        await using var enrolled = await Enrolled.StartAsync();
        var (organizer, member, net) = (enrolled.Organizer, enrolled.Member, enrolled.Net);
        var (speaker, listener) = await enrolled.TuneAsync();
        var before = await member.ControlAsync("list", null);
        await organizer.ControlAsync("remove", net, account: member.Account);
        Assert.Empty(Json(await member.ControlAsync("list", null)).GetProperty("Rooms").EnumerateArray());
        // The member's worker also no longer holds a pin for the net.
        Assert.False(member.Session.Media.HasPin(net));
        // A list taken earlier still reads as it was, since it asked the worker while it held the gate.
        Assert.True(Json(before).GetProperty("Rooms")[0].GetProperty("Ready").GetBoolean());
        await speaker.TransmitAsync(net, new byte[] { 9 });
        // Audio sent on the net after the removal does not reach the member's client within the
        // silence window.
        await Loopback.AssertSilentAsync(listener);
    }

    [Fact]
    public async Task RenameAndDeleteNeedTheCurrentRevision()
    {
        await using var loop = await Loopback.StartAsync();
        using var organizer = Open(loop, organize: true);
        await organizer.ControlAsync("create", null, "Ops");
        var net = Json(await organizer.ControlAsync("list", null)).GetProperty("Rooms")[0].GetProperty("Id").GetGuid();
        // A new net starts at revision 1, so this rename succeeds and moves the net to revision 2.
        await organizer.ControlAsync("rename", net, "Ops 2", revision: 1);
        // Deleting with the now stale revision 1 fails with this message; revision 2 then
        // succeeds.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => organizer.ControlAsync("delete", net, revision: 1));
        Assert.Equal("The net changed. Refresh and try again.", stale.Message);
        await organizer.ControlAsync("delete", net, revision: 2);
        Assert.Empty(Json(await organizer.ControlAsync("list", null)).GetProperty("Rooms").EnumerateArray());
    }
}
