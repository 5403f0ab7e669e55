/*
 * Checks core rules directly, with no relay. A ticket is consumed once, and it is refused when it
 * is wrongly signed, addressed, timed or granted. An administration ticket is bound to its action
 * and body. The frequency and group ciphers round-trip frames, and a truncated frame fails to
 * decode. Each test builds its own issuer or cipher.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Stubs;
using ZenlaTec.Core;

namespace Core.Tests;

public class RuleTests
{
    private static readonly NetGrant Plain = new(Guid.NewGuid(), "Ops", true);

    /// <summary>
    /// Uses a random organization, profile and session; nets defaults to the single plain grant.
    /// </summary>
    private static VoiceTicket Ticket(NetGrant[]? nets = null) =>
        TicketIssuer.Ticket(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Alice", nets ?? [Plain]);

    [Fact]
    public void VoiceTicketIsAcceptedOnceThenRefusedAsReplay()
    {
        using var issuer = new TicketIssuer();
        var validator = issuer.CreateValidator();
        var ticket = Ticket();
        var token = issuer.Sign(ticket);
        Assert.Equal(ticket.TicketId, validator.Consume(token, DateTimeOffset.UtcNow).TicketId);
        // A second Consume of the same token on the same validator is a replay, and it throws.
        Assert.Throws<VoiceAuthException>(() => validator.Consume(token, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void VoiceTicketIsRefusedWhenSignedElsewhereMisaddressedExpiredOrOverGranted()
    {
        using var issuer = new TicketIssuer();
        using var stranger = new TicketIssuer();
        var validator = issuer.CreateValidator();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Each token differs from an accepted one in a single way: another issuer's key, a
        // different audience, an expiry 30 seconds in the past, a grant of the global net, or text
        // that is not a signed ticket.
        string[] refused =
        [
            stranger.Sign(Ticket()),
            issuer.Sign(Ticket() with { Audience = "zenlatec-admin" }),
            issuer.Sign(Ticket() with { IssuedAt = now - 60, ExpiresAt = now - 30 }),
            issuer.Sign(Ticket([new NetGrant(VoiceProtocol.GlobalNetId, "Global", true)])),
            "not.a.ticket"
        ];
        foreach (var token in refused)
            Assert.Throws<VoiceAuthException>(() => validator.Consume(token, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void AdministrationTicketIsBoundToItsActionAndBody()
    {
        using var issuer = new TicketIssuer();
        var actor = Guid.NewGuid();
        var body = Encoding.UTF8.GetBytes("{\"revoke\":true}");
        // Each call uses a new validator, so a refusal cannot come from replay. First the action
        // and then the body differ from what was signed, and only the exact pair is accepted.
        Assert.Throws<VoiceAuthException>(() => issuer.CreateValidator().ConsumeAdministration(issuer.Administration(actor, "revoke", body), "state", body, DateTimeOffset.UtcNow));
        Assert.Throws<VoiceAuthException>(() => issuer.CreateValidator().ConsumeAdministration(issuer.Administration(actor, "revoke", body), "revoke", "{}"u8, DateTimeOffset.UtcNow));
        Assert.Equal(actor, issuer.CreateValidator().ConsumeAdministration(issuer.Administration(actor, "revoke", body), "revoke", body, DateTimeOffset.UtcNow).ActorId);
    }

    [Fact]
    public void FrequencyCipherOpensWhatItProtectsUnlessTheHeaderChanged()
    {
        using var cipher = new FrequencyCipher(FrequencyGrants.PublicId(14500), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        var frame = new VoiceFrame(cipher.NetId, Guid.NewGuid(), 7, 1000, [1, 2, 3], Guid.NewGuid(), Guid.NewGuid());
        var protectedFrame = cipher.Protect(frame);
        Assert.True(FrequencyCipher.IsEncrypted(protectedFrame.Opus));
        Assert.Equal(frame.Opus, cipher.Open(protectedFrame)!.Opus);
        // Changing only the sequence makes Open return null, so the header is bound to the
        // protected payload.
        Assert.Null(cipher.Open(protectedFrame with { Sequence = 8 }));
        // An empty payload cannot be protected.
        Assert.Throws<VoiceAuthException>(() => cipher.Protect(frame with { Opus = [] }));
    }

    [Fact]
    public void GroupCipherCommitMovesToTheNewEpochAndStillOpensThePrevious()
    {
        var (org, profile, session) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var grant = new NetGrant(Guid.NewGuid(), "Secure", true, GroupEncrypted: true);
        var first = new MediaKey(grant.Id, 1, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        using var cipher = new GroupCipher(new MediaBundle(org, profile, session, 1, [first]), [grant]);
        var frame = new VoiceFrame(grant.Id, profile, 1, 1000, [9, 9], session, org);
        var old = cipher.Protect(frame, grant);
        // Stage adds the epoch-2 key, but protection stays on epoch 1 until Commit. The epoch is
        // read as the big-endian 64-bit value at byte offset 4 of the protected payload.
        cipher.Stage(new MediaBundle(org, profile, session, 2, [first, new MediaKey(grant.Id, 2, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))]));
        Assert.Equal(1, BinaryPrimitives.ReadInt64BigEndian(cipher.Protect(frame, grant).Opus.AsSpan(4)));
        cipher.Commit([grant]);
        Assert.Equal(2, BinaryPrimitives.ReadInt64BigEndian(cipher.Protect(frame, grant).Opus.AsSpan(4)));
        // A frame protected under epoch 1 still opens after the move to epoch 2.
        Assert.Equal(frame.Opus, cipher.Unprotect(old, grant)!.Opus);
    }

    [Fact]
    public void VoiceFrameDecodeRefusesATruncatedFrame()
    {
        var bytes = new VoiceFrame(Guid.NewGuid(), Guid.NewGuid(), 1, 1000, [1, 2, 3]).Encode();
        // Dropping the last byte is enough to make Decode throw.
        Assert.Throws<InvalidDataException>(() => VoiceFrame.Decode(bytes.AsSpan(0, bytes.Length - 1)));
    }
}
