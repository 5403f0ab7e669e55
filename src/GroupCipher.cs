/*
 * Holds the group keys of one organization, profile and session and uses them to seal and open
 * voice payloads with AES-GCM. The constructor reads and validates a first key set. Stage reads a
 * next set, Commit checks it against the grants and swaps it in, and CancelStage drops it. Protect
 * seals only with the current epoch, while Unprotect accepts keys from the current or staged set.
 * One lock guards both sets because Commit and Dispose zero key bytes that encryption may be
 * using.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ZenlaTec.Core;

// Encrypts and decrypts voice payloads with per-net group keys, bound to the
// frame's net, speaker, session, organization, sequence and send time.
public sealed class GroupCipher : IDisposable
{
    private readonly object _sync = new();
    private readonly Guid _org;
    private readonly Guid _profile;
    private readonly Guid _session;
    private Keys _current;
    /// <summary>
    /// Key set read by Stage and not yet committed; null when nothing is staged.
    /// </summary>
    private Keys? _pending;

    public Guid OrgId => _org;
    public Guid ProfileId => _profile;
    public Guid SessionId => _session;

    public GroupCipher(MediaBundle bundle, NetGrant[] grants)
    {
        if (bundle.OrgId == Guid.Empty || bundle.ProfileId == Guid.Empty ||
            bundle.SessionId == Guid.Empty)
            throw new VoiceAuthException();
        (_org, _profile, _session) = (bundle.OrgId, bundle.ProfileId, bundle.SessionId);
        // The identity fields must be assigned first, because Read compares the bundle against
        // them.
        _current = Read(bundle);
        // A key set that fails the grant check is zeroed before the exception leaves the
        // constructor.
        try { Validate(_current, grants); } catch { Clear(_current); throw; }
    }

    private Keys Read(MediaBundle bundle)
    {
        // Rejects a bundle for another identity, an epoch below 1, a missing key list or more than
        // 39 entries.
        if (bundle.OrgId != _org || bundle.ProfileId != _profile || bundle.SessionId != _session ||
            bundle.Epoch < 1 || bundle.Keys is not { Length: <= 39 })
            throw new VoiceAuthException();
        var values = new Dictionary<(Guid, long), byte[]>();
        try
        {
            foreach (var key in bundle.Keys)
            {
                // A key's epoch must lie within one of the bundle epoch, so a bundle at epoch 5
                // may carry keys for 4, 5 and 6. The 48-character cap bounds the Base64 text
                // before it is decoded.
                if (key.NetId == Guid.Empty || key.Epoch < bundle.Epoch - 1 || key.Epoch > bundle.Epoch + 1 ||
                    key.Key.Length > 48)
                    throw new VoiceAuthException();
                var bytes = Convert.FromBase64String(key.Key);
                // Only 32-byte keys (AES-256) are kept, and a second key for the same net and
                // epoch is refused.
                if (bytes.Length != 32 || !values.TryAdd((key.NetId, key.Epoch), bytes))
                {
                    CryptographicOperations.ZeroMemory(bytes);
                    throw new VoiceAuthException();
                }
            }
            return new(bundle.Epoch, values);
        }
        catch
        {
            // Any failure, including invalid Base64, zeroes the keys gathered so far and surfaces
            // as VoiceAuthException.
            foreach (var value in values.Values) CryptographicOperations.ZeroMemory(value);
            throw new VoiceAuthException();
        }
    }

    private static void Validate(Keys keys, NetGrant[] grants)
    {
        // Every encrypted grant must be tenant-scoped and hold a key for the set's own epoch, and
        // every key must belong to some encrypted grant. Keys for neighbouring epochs of a granted
        // net pass.
        var encrypted = grants.Where(n => n.GroupEncrypted).ToArray();
        if (encrypted.Any(n => n.Scope != "tenant" ||
                               !keys.Values.ContainsKey((n.Id, keys.Epoch))) ||
            keys.Values.Keys.Any(k => !encrypted.Any(n => n.Id == k.NetId)))
            throw new VoiceAuthException();
    }

    public void Stage(MediaBundle bundle)
    {
        // Read runs outside the lock; it touches only the readonly identity fields.
        var next = Read(bundle);
        lock (_sync) { Clear(_pending); _pending = next; }
    }

    public void Commit(NetGrant[] grants)
    {
        lock (_sync)
        {
            if (_pending is null) throw new VoiceAuthException();
            // If validation throws, the staged set stays staged and the current keys are
            // untouched.
            Validate(_pending, grants);
            Clear(_current);
            _current = _pending;
            _pending = null;
        }
    }

    public void CancelStage()
    {
        lock (_sync) { Clear(_pending); _pending = null; }
    }

    private static void Clear(Keys? keys)
    {
        if (keys is not null) foreach (var value in keys.Values.Values) CryptographicOperations.ZeroMemory(value);
    }

    private static byte[] Aad(VoiceFrame f, long epoch)
    {
        // Layout: a 4-byte tag, then net, speaker, session and org as big-endian GUIDs at 4, 20,
        // 36 and 52. Sequence, send time and epoch follow as 8-byte big-endian values at 68, 76
        // and 84, for 92 bytes in all.
        var b = new byte[92];
        "OVG1"u8.CopyTo(b);
        f.NetId.TryWriteBytes(b.AsSpan(4, 16), true, out _);
        f.SpeakerId.TryWriteBytes(b.AsSpan(20, 16), true, out _);
        f.SessionId.TryWriteBytes(b.AsSpan(36, 16), true, out _);
        f.OrgId.TryWriteBytes(b.AsSpan(52, 16), true, out _);
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(68), f.Sequence);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(76), f.SentAt);
        BinaryPrimitives.WriteInt64BigEndian(b.AsSpan(84), epoch);
        return b;
    }

    public VoiceFrame Protect(VoiceFrame frame, NetGrant grant)
    {
        if (frame.Opus.Length is < 1 or > VoiceProtocol.MaxOpusBytes) throw new VoiceAuthException();
        if (!grant.GroupEncrypted) return frame;
        lock (_sync)
        {
            if (grant.Scope != "tenant" || frame.OrgId != _org || frame.SpeakerId != _profile ||
                frame.SessionId != _session || !_current.Values.TryGetValue((frame.NetId, _current.Epoch), out var key))
                throw new VoiceAuthException();
            // Envelope layout: the tag at 0, the epoch at 4, a random 12-byte nonce at 12, and the
            // 16-byte GCM tag at 24. The ciphertext runs from 40 on and is as long as the Opus
            // payload.
            var encrypted = new byte[frame.Opus.Length + VoiceProtocol.ManagedEnvelopeBytes];
            "OVG1"u8.CopyTo(encrypted);
            BinaryPrimitives.WriteInt64BigEndian(encrypted.AsSpan(4), _current.Epoch);
            RandomNumberGenerator.Fill(encrypted.AsSpan(12, 12));
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(encrypted.AsSpan(12, 12), frame.Opus, encrypted.AsSpan(40), encrypted.AsSpan(24, 16),
                       Aad(frame, _current.Epoch));
            return frame with { Opus = encrypted };
        }
    }

    public VoiceFrame? Unprotect(VoiceFrame frame, NetGrant grant)
    {
        if (!grant.GroupEncrypted)
            return frame.Opus.Length <= VoiceProtocol.MaxOpusBytes ? frame : null;
        // Bad input yields null rather than an exception, so a frame that is too short, too long
        // or lacks the tag is dropped.
        if (grant.Scope != "tenant" || frame.Opus.Length <= VoiceProtocol.ManagedEnvelopeBytes || frame.Opus.Length > VoiceProtocol.MaxMediaBytes ||
            !frame.Opus.AsSpan(0, 4).SequenceEqual("OVG1"u8)) return null;
        lock (_sync)
        {
            var epoch = BinaryPrimitives.ReadInt64BigEndian(frame.Opus.AsSpan(4));
            // Falling back to the staged set lets frames from peers already on the next epoch
            // decrypt before Commit.
            if (!_current.Values.TryGetValue((frame.NetId, epoch), out var key) &&
                _pending?.Values.TryGetValue((frame.NetId, epoch), out key) != true) return null;
            var plainText = new byte[frame.Opus.Length - VoiceProtocol.ManagedEnvelopeBytes];
            try
            {
                using var aes = new AesGcm(key, 16);
                // The AAD is rebuilt from the received frame's fields, so a frame whose net,
                // speaker, session, org, sequence or send time was altered fails authentication.
                aes.Decrypt(frame.Opus.AsSpan(12, 12), frame.Opus.AsSpan(40), frame.Opus.AsSpan(24, 16), plainText, Aad(frame, epoch));
                return frame with { Opus = plainText };
            }
            catch (CryptographicException)
            {
                // On authentication failure the buffer is zeroed and the frame dropped.
                CryptographicOperations.ZeroMemory(plainText);
                return null;
            }
        }
    }

    public void Dispose()
    {
        // Zeroes both key sets under the lock, so this cannot overlap an encrypt or decrypt using
        // those bytes.
        lock (_sync) { Clear(_current); Clear(_pending); _pending = null; }
    }

    private sealed record Keys(long Epoch, Dictionary<(Guid NetId, long Epoch), byte[]> Values);
}
