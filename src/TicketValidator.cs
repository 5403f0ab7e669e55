/*
 * Verifies compact ES256 JWTs for voice joins and relay administration, each against its own set
 * of P-256 public keys. The constructor checks both key sets and refuses key material shared
 * between them. Both Consume methods run ReadSigned for the header and signature, decode the
 * payload, check claims and the time window, and only then record the ticket ID in a replay cache
 * kept per ticket type. Every rejection surfaces as VoiceAuthException.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenlaTec.Core;

/// <summary>
/// Carries one fixed message whichever check failed.
/// </summary>
public sealed class VoiceAuthException : Exception
{
    public VoiceAuthException() : base("Voice authorization failed.")
    {
    }
}

/// <summary>Validates ES256 JWT tickets.</summary>
public sealed partial class TicketValidator
{
    public bool AdministrationEnabled => _administrationKeys.Count > 0;
    private readonly TicketReplayCache _voiceReplay = new(64, 8192, 2048, 64);
    private readonly TicketReplayCache _administrationReplay = new(1, 4096, 4096, 64);
    private readonly IReadOnlyDictionary<string, string> _administrationKeys;
    private readonly IReadOnlyDictionary<string, string> _publicKeys;
    private readonly string _issuer;
    public TicketValidator(IReadOnlyDictionary<string, string> publicKeys, string issuer, IReadOnlyDictionary<string, string>? administrationKeys = null)
    {
        // At least one voice key is required; an empty administration set turns
        // AdministrationEnabled off.
        if (publicKeys.Count == 0) throw new ArgumentException("Public signing keys are required.");
        _publicKeys = new Dictionary<string, string>(publicKeys, StringComparer.Ordinal);
        _administrationKeys = administrationKeys is null ? new Dictionary<string, string>() : new Dictionary<string, string>(administrationKeys, StringComparer.Ordinal);
        _issuer = issuer;
        // Keys are compared as parsed SubjectPublicKeyInfo, so the same key under two IDs or two
        // PEM encodings still counts as overlap.
        if (ReadKeys(_publicKeys, false).Overlaps(ReadKeys(_administrationKeys, true)))
            throw new ArgumentException("Relay administration requires separate signing keys.");
    }

    private static HashSet<string> ReadKeys(IReadOnlyDictionary<string, string> keys, bool administration)
    {
        var parsed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, pem) in keys)
        {
            // IDs must be non-blank and at most 48 characters, and start with "admin-" exactly
            // when the administration set is read; PEM text is capped at 16384 characters and may
            // not hold a private key.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 48 || id.StartsWith("admin-", StringComparison.Ordinal) != administration ||
                pem.Length > 16384 || pem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new ArgumentException("Use distinct public signing key IDs.");
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem.AsSpan());
            var curve = ecdsa.ExportParameters(false).Curve;
            // This OID is the standard identifier of P-256; any other curve is refused.
            if (curve.Oid.Value != "1.2.840.10045.3.1.7") throw new ArgumentException("Use P-256 voice signing keys.");
            parsed.Add(Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
        }
        return parsed;
    }
    public VoiceTicket Consume(string token, DateTimeOffset now)
    {
        var ticket = Validate(token, now);
        // Replay is recorded only after signature and claims pass, so a rejected token never takes
        // a cache entry.
        _voiceReplay.Consume(ticket.OrgId, ticket.ProfileId, ticket.TicketId, ticket.ExpiresAt, now.ToUnixTimeSeconds());
        return ticket;
    }
    private VoiceTicket Validate(string token, DateTimeOffset now)
    {
        try
        {
            // With current at 1000, IssuedAt must lie in 965..1005 and ExpiresAt above both
            // current and IssuedAt but at most IssuedAt + 30; IssuedAt 990 allows 1001..1020.
            var ticket = VoiceProtocol.Decode<VoiceTicket>(ReadSigned(token, _publicKeys));
            var current = now.ToUnixTimeSeconds();
            // Voice tickets keep the administration time window, and every grant must be one the
            // relay accepts.
            if (ticket.Issuer != _issuer || ticket.Audience != "zenlatec-voice" || ticket.ProfileId == Guid.Empty || ticket.OrgId == Guid.Empty ||
                ticket.SessionId == Guid.Empty || ticket.TicketId == Guid.Empty || ticket.IssuedAt > current + 5 || ticket.IssuedAt < current - 35 ||
                ticket.ExpiresAt <= current || ticket.ExpiresAt <= ticket.IssuedAt || ticket.ExpiresAt > ticket.IssuedAt + 30 || !ticket.Nets.All(AcceptsNetwork)) throw new VoiceAuthException();
            return ticket;
        }
        catch (VoiceAuthException) { throw; }
        catch (Exception error) when (error is System.Text.Json.JsonException or FormatException or CryptographicException or InvalidOperationException or KeyNotFoundException or ArgumentException or InvalidDataException or NullReferenceException)
        {
            // Parse and lookup failures, such as a header missing a property, become the same
            // VoiceAuthException as a failed check.
            throw new VoiceAuthException();
        }
    }
    /// <summary>
    /// Base64url without padding: bytes FB FF are "+/8=" in standard Base64 and come out as "-_8".
    /// </summary>
    public static string Base64(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public AdministrationTicket ConsumeAdministration(string token, string action, ReadOnlySpan<byte> body, DateTimeOffset now)
    {
        try
        {
            // Cheap length and action checks run before any parsing; the action must be one of
            // three known names.
            if (token.Length is < 80 or > 2048 || body.Length is < 2 or > 2048 || action is not ("state" or "revoke" or "network-access")) throw new VoiceAuthException();
            var ticket = VoiceProtocol.Decode<AdministrationTicket>(ReadSigned(token, _administrationKeys));
            var current = now.ToUnixTimeSeconds();
            // Lowercase hex SHA-256 of the exact body; RequestHash must equal it, tying the ticket
            // to this body as well as to the action.
            string bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
            if (ticket.Issuer != _issuer || ticket.Audience != "zenlatec-admin" || ticket.ActorId == Guid.Empty || ticket.TicketId == Guid.Empty ||
                ticket.Action != action || ticket.RequestHash != bodyHash || ticket.IssuedAt > current + 5 || ticket.IssuedAt < current - 35 ||
                ticket.ExpiresAt <= current || ticket.ExpiresAt <= ticket.IssuedAt || ticket.ExpiresAt > ticket.IssuedAt + 30) throw new VoiceAuthException();
            // Keyed with Guid.Empty in place of an organization, so entries depend on actor and
            // ticket ID.
            _administrationReplay.Consume(Guid.Empty, ticket.ActorId, ticket.TicketId, ticket.ExpiresAt, current);
            return ticket;
        }
        catch (VoiceAuthException) { throw; }
        catch (Exception error) when (error is System.Text.Json.JsonException or FormatException or CryptographicException or InvalidOperationException or KeyNotFoundException or ArgumentException or InvalidDataException or NullReferenceException)
        {
            throw new VoiceAuthException();
        }
    }
    /// <summary>
    /// Checks the header and the ES256 signature against one key set and returns the payload.
    /// </summary>
    private static byte[] ReadSigned(string token, IReadOnlyDictionary<string, string> keys)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) throw new VoiceAuthException();
        using var header = System.Text.Json.JsonDocument.Parse(Unbase64(parts[0]));
        var root = header.RootElement;
        // The header must hold exactly alg, typ and kid; a missing one makes GetProperty throw
        // KeyNotFoundException.
        if (root.EnumerateObject().Count() != 3 || root.GetProperty("alg").GetString() != "ES256" || root.GetProperty("typ").GetString() != "JWT") throw new VoiceAuthException();
        var kid = root.GetProperty("kid").GetString();
        // The kid is looked up only in the set passed in, so a voice token never verifies under an
        // administration key, or the reverse.
        if (kid is null || !keys.TryGetValue(kid, out var publicKey)) throw new VoiceAuthException();
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKey.AsSpan());
        var signature = Unbase64(parts[2]);
        // ES256 signatures are 64 bytes of raw r and s; the signed input is the ASCII text of the
        // first two segments as received.
        if (signature.Length != 64 || !ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new VoiceAuthException();
        return Unbase64(parts[1]);
    }
    private static byte[] Unbase64(string value)
    {
        // Only base64url characters pass, so padded input is refused; "-_8" becomes "+/8" and is
        // padded to "+/8=" before decoding.
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_')) throw new FormatException();
        string standard = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(standard.PadRight((standard.Length + 3) / 4 * 4, '='));
    }
    /// <summary>
    /// Grants flagged ParticipantOrganizer pass only in participant scope with CanTransmit set;
    /// then each scope has its own rules, unknown scopes are refused, and an empty Nets list passes
    /// All in Validate.
    /// </summary>
    private bool AcceptsNetwork(NetGrant grant) => (!grant.ParticipantOrganizer || (grant.Scope == VoiceProtocol.ParticipantScope && grant.CanTransmit)) && grant.Scope switch
    {
        "tenant" => !grant.Community && grant.Id != VoiceProtocol.GlobalNetId && grant.Id != VoiceProtocol.EmergencyNetId,
        "global" => FrequencyGrants.IsPublic(grant),
        "emergency" => !grant.Community && grant.Id == VoiceProtocol.EmergencyNetId && !grant.GroupEncrypted && grant.FrequencyHundredths == 200000,
        VoiceProtocol.ParticipantScope => !grant.Community && !grant.GroupEncrypted && grant.FrequencyHundredths is null && grant.PlanNetId is null && grant.Id != VoiceProtocol.GlobalNetId && grant.Id != VoiceProtocol.EmergencyNetId && grant.Id != VoiceProtocol.MediaProbeId,
        _ => false
    };
}
