// Stand-in for the sign-in service that issues tickets. It makes its ES256 key pairs at start,
// signs voice and administration tickets, mints media bundles, and tells the relay stand-in which
// sessions and private radio accounts it handed out. It checks nobody's identity.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ZenlaTec.Core;

namespace Stubs;

public sealed class TicketIssuer : IDisposable
{
    public const string Name = "loopback-issuer";
    private readonly ECDsa _voice = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ECDsa _administration = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly ConcurrentDictionary<(Guid Org, Guid Net, long Epoch), string> _mediaKeys = new();
    /// <summary>Sessions minted and not yet given to a relay connection, newest on top.</summary>
    internal readonly ConcurrentStack<Guid> Sessions = new();
    /// <summary>Private radio access strings, with the account each stands for and whether it may organize and manage nets.</summary>
    internal readonly ConcurrentDictionary<string, (ParticipantAccount Account, bool Organize)> Access = new();

    public TicketValidator CreateValidator() => new(
        new Dictionary<string, string> { ["voice-1"] = _voice.ExportSubjectPublicKeyInfoPem() }, Name,
        new Dictionary<string, string> { ["admin-1"] = _administration.ExportSubjectPublicKeyInfoPem() });

    public Guid NewSession()
    {
        var session = Guid.NewGuid();
        Sessions.Push(session);
        return session;
    }

    public string ParticipantAccess(ParticipantAccount account, bool organize)
    {
        var access = TicketValidator.Base64(RandomNumberGenerator.GetBytes(32));
        Access[access] = (account, organize);
        return access;
    }

    public static VoiceTicket Ticket(Guid org, Guid profile, Guid session, string name, NetGrant[] nets, string? participantAccess = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new(Name, "zenlatec-voice", profile, org, session, name, nets, now, now + 30, Guid.NewGuid(), ParticipantAccess: participantAccess);
    }

    public string Sign(VoiceTicket ticket) => Sign(ticket, "voice-1", _voice);

    public string Administration(Guid actor, string action, ReadOnlySpan<byte> body)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Sign(new AdministrationTicket(Name, "zenlatec-admin", actor, action, Convert.ToHexStringLower(SHA256.HashData(body)), now, now + 30, Guid.NewGuid()),
            "admin-1", _administration);
    }

    /// <summary>One key per group-encrypted net and epoch, shared by every session of the organization.</summary>
    public MediaBundle Media(Guid org, Guid profile, Guid session, long epoch, NetGrant[] nets) =>
        new(org, profile, session, epoch, [.. nets.Where(n => n.GroupEncrypted).Select(n => new MediaKey(n.Id, epoch,
            _mediaKeys.GetOrAdd((org, n.Id, epoch), _ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)))))]);

    private static string Sign<T>(T payload, string kid, ECDsa key)
    {
        var signed = TicketValidator.Base64(VoiceProtocol.Encode(new { alg = "ES256", typ = "JWT", kid })) + "." + TicketValidator.Base64(VoiceProtocol.Encode(payload));
        return signed + "." + TicketValidator.Base64(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    public void Dispose()
    {
        _voice.Dispose();
        _administration.Dispose();
    }
}
