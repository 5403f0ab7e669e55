/*
 * Seals and opens Opus voice payloads with AES-GCM under a per-frequency key, and maps frequencies
 * to the net GUIDs those keys belong to. FrequencyCipher accepts only net ids that FrequencyGrants
 * treats as keyed frequencies. Each frame's net, speaker, session, organisation, sequence and send
 * time go into the authenticated data, so a payload attached to altered metadata fails to open.
 * FrequencyGrants also decides which grants count as public and may use a frequency key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenlaTec.Core;

public sealed record FrequencyKeySelection(Guid NetId, string Key);

public sealed class FrequencyCipher : IDisposable {
  /// <summary>
  /// Sealed layout: 4-byte OVE1 marker, 12-byte nonce at offset 4, 16-byte tag at offset 16,
  /// ciphertext from offset 32.
  /// </summary>
  const int HeaderBytes = 32;
  public Guid NetId { get; }
  readonly byte[] _key;
  public FrequencyCipher(Guid netId, string key) {
    // 64 hex characters decode to a 32-byte AES-256 key, and non-hex input also throws
    // FormatException.
    if (!FrequencyGrants.IsKeyedFrequencyId(netId) || key.Length != 64) throw new FormatException();
    NetId = netId;
    _key = Convert.FromHexString(key);
  }
  public static bool IsEncrypted(ReadOnlySpan<byte> payload) => payload.Length is > HeaderBytes and <=1307 && payload.StartsWith("OVE1"u8);
  public VoiceFrame? Open(VoiceFrame frame) {
    if (!IsEncrypted(frame.Opus)) return null;
    var plain = new byte[frame.Opus.Length - HeaderBytes];
    Span<byte> aad = stackalloc byte[84]; WriteAssociatedData(frame, aad);
    try {
      using var gcm = new AesGcm(_key, 16);
      gcm.Decrypt(frame.Opus.AsSpan(4, 12), frame.Opus.AsSpan(HeaderBytes), frame.Opus.AsSpan(16, 16), plain, aad);
      return frame with { Opus = plain };
    } catch (CryptographicException) {
      // Failed authentication and unencrypted input both come back as null, with the output buffer
      // zeroed first.
      CryptographicOperations.ZeroMemory(plain);
      return null;
    }
  }
  public VoiceFrame Protect(VoiceFrame frame) {
    if (frame.Opus.Length is < 1 or > VoiceProtocol.MaxOpusBytes) throw new VoiceAuthException();
    var sealed_ = new byte[HeaderBytes + frame.Opus.Length];
    "OVE1"u8.CopyTo(sealed_);
    RandomNumberGenerator.Fill(sealed_.AsSpan(4, 12));
    Span<byte> aad = stackalloc byte[84]; WriteAssociatedData(frame, aad);
    using var gcm = new AesGcm(_key, 16);
    gcm.Encrypt(sealed_.AsSpan(4, 12), frame.Opus, sealed_.AsSpan(HeaderBytes), sealed_.AsSpan(16, 16), aad);
    return frame with { Opus = sealed_ };
  }
  /// <summary>
  /// Fills 84 bytes: marker, four big-endian GUIDs at offsets 4, 20, 36 and 52, then Sequence and
  /// SentAt as big-endian 64-bit values at 68 and 76.
  /// </summary>
  static void WriteAssociatedData(VoiceFrame frame, Span<byte> data) {
    "OVE1"u8.CopyTo(data);
    frame.NetId.TryWriteBytes(data.Slice(4, 16), true, out _);
    frame.SpeakerId.TryWriteBytes(data.Slice(20, 16), true, out _);
    frame.SessionId.TryWriteBytes(data.Slice(36, 16), true, out _);
    frame.OrgId.TryWriteBytes(data.Slice(52, 16), true, out _);
    BinaryPrimitives.WriteUInt64BigEndian(data.Slice(68,8), frame.Sequence);
    BinaryPrimitives.WriteInt64BigEndian(data.Slice(76,8), frame.SentAt);
  }
  public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}

public static class FrequencyGrants {
  public const string FrequencyKeyFeature = "frequency-key-v1";
  static readonly byte[] FrequencyPrefix = [0x4f,0x3b,0x58,0xe1,0xec,0x2c,0x47,0x01,0xaf,0x01,0,0,0x00];
  public static bool IsKeyedFrequencyId(Guid id) {
    Span<byte> b = stackalloc byte[16]; id.TryWriteBytes(b, true, out _);
    if (!b[..13].SequenceEqual(FrequencyPrefix)) return false;
    // The last three bytes hold the frequency, so PublicId(12345) ends in 003039 and reads back as
    // 0x003039 = 12345; zero is rejected.
    var frequency = b[13] << 16 | b[14] << 8 | b[15];
    return frequency is > 0 and < 200000;
  }
  public static bool CanUseFrequencyKey(NetGrant grant) => IsPublic(grant) && IsKeyedFrequencyId(grant.Id);
  public static Guid PublicId(int frequency) {
    if (frequency < 0 || frequency >= 200000) throw new ArgumentOutOfRangeException(nameof(frequency));
    return frequency == 0 ? VoiceProtocol.GlobalNetId : Guid.Parse($"4f3b58e1-ec2c-4701-af01-{frequency:x12}");
  }
  /// <summary>
  /// Requires a global, non-group-encrypted grant that is a frequency net matching PublicId, the
  /// global net without frequency, or a community intercom other than the global and emergency
  /// nets.
  /// </summary>
  public static bool IsPublic(NetGrant grant) =>
    grant.Scope == "global" && !grant.GroupEncrypted &&
    (!grant.Community && grant.FrequencyHundredths is int f && f is >= 0 and < 200000 && grant.Id == PublicId(grant.FrequencyHundredths.Value) ||
     !grant.Community && grant.FrequencyHundredths is null && grant.Id == VoiceProtocol.GlobalNetId ||
     grant.Community && grant.FrequencyHundredths is null && grant.Intercom && grant.Id != VoiceProtocol.GlobalNetId && grant.Id != VoiceProtocol.EmergencyNetId);
}

public sealed record MediaKey(Guid NetId, long Epoch, string Key);
public sealed record MediaBundle(Guid OrgId, Guid ProfileId, Guid SessionId, long Epoch, MediaKey[] Keys);
