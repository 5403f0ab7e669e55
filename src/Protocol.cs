/*
 * Defines the protocol's message records: a JSON control message from the server, a roster page, a
 * kind-plus-bytes wrapper and a binary voice frame. VoiceFrame.Encode writes a fixed 86-byte
 * big-endian header followed by the Opus payload. Decode reverses it, checking the magic bytes,
 * the exact length and the media size before it builds the record.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace ZenlaTec.Core;

public sealed record ChannelRoster(Guid NetId, int VisibleCount, int Total, int Page, PeerPresence[] People);

/// <summary>
/// Each nullable property marked WhenWritingNull is left out of the serialized JSON when null, so
/// one record can carry many message kinds without empty fields; the non-nullable properties are
/// always written.
/// </summary>
public sealed record ServerControl(
    string Kind,
    Guid SessionId,
    long ServerTime,
    long ExpiresAt,
    NetGrant[] Nets,
    PeerPresence[] Peers,
    int PeerCount = 0,
    Guid? RequestId = null,
    long AuthorizationRevision = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? BusyNetId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ChannelRoster? Roster = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Sequence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Error = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? Participant = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? SelectedNet = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] byte[]? Nonce = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Token = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DtlsFingerprint = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MediaPort = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? ClientCertificates = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? SupportedCiphers = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? DevelopmentSession = null);

public sealed record WireMessage(WireKind Kind, byte[] Data);

public sealed record VoiceFrame(Guid NetId, Guid SpeakerId, ulong Sequence, long SentAt, byte[] Opus, Guid SessionId = default, Guid OrgId = default) {
    /// <summary>
    /// The header is 4 magic bytes, then net, speaker, 8-byte sequence, 8-byte sent time, session,
    /// org (16 bytes per Guid) and a 2-byte payload length: 4+16+16+8+8+16+16+2 = 86.
    /// </summary>
    public const int HeaderSize = 86;

    public byte[] Encode() {
        // An empty net id is rejected here and again in Decode, so neither side accepts such a
        // frame.
        if (NetId == Guid.Empty) throw new InvalidDataException("Invalid audio frame.");
        VoiceProtocol.RequireValidMediaSize(Opus);
        var bytes = new byte[HeaderSize + Opus.Length];
        "ORV1"u8.CopyTo(bytes);
        // The true flag writes each Guid in big-endian byte order, matching how Decode reads them
        // back.
        NetId.TryWriteBytes(bytes.AsSpan(4, 16), true, out _);
        SpeakerId.TryWriteBytes(bytes.AsSpan(20, 16), true, out _);
        BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(36), Sequence);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(44), SentAt);
        SessionId.TryWriteBytes(bytes.AsSpan(52, 16), true, out _);
        OrgId.TryWriteBytes(bytes.AsSpan(68, 16), true, out _);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(84), (ushort)Opus.Length);
        Opus.CopyTo(bytes, HeaderSize);
        return bytes;
    }

    public static VoiceFrame Decode(ReadOnlySpan<byte> bytes) {
        if (bytes.Length < HeaderSize || !bytes.Slice(0, 4).SequenceEqual("ORV1"u8)) throw new InvalidDataException("Invalid audio header.");
        var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(84));
        // The length must match exactly: a 100-byte payload needs 186 bytes in total, and both
        // trailing and missing bytes are rejected.
        if (bytes.Length != HeaderSize + length) throw new InvalidDataException("Invalid audio length.");
        VoiceProtocol.RequireValidMediaSize(bytes.Slice(HeaderSize));
        var netId = new Guid(bytes.Slice(4, 16), true);
        if (netId == Guid.Empty) throw new InvalidDataException("Invalid net.");
        // ToArray copies the payload, so the returned frame does not reference the caller's
        // buffer.
        return new VoiceFrame(netId,
            new Guid(bytes.Slice(20, 16), true),
            BinaryPrimitives.ReadUInt64BigEndian(bytes.Slice(36)),
            BinaryPrimitives.ReadInt64BigEndian(bytes.Slice(44)),
            bytes.Slice(HeaderSize).ToArray(),
            new Guid(bytes.Slice(52, 16), true),
            new Guid(bytes.Slice(68, 16), true));
    }
}
