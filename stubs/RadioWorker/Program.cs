// Stand-in for the private radio worker that ParticipantMediaWorker starts: a plain group key
// engine with no real key agreement. Each net is a group with one random AES-256 key per epoch;
// commits and welcomes carry the epoch key in plain JSON. The device's signing key and its nets are
// kept in a vault file sealed with the vault key. One JSON request per line on standard input, one
// reply per line on standard output.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
Worker? worker = null;
while (Console.ReadLine() is { } line)
{
    JsonObject reply;
    try
    {
        var command = JsonSerializer.Deserialize<Command>(line, json)!;
        worker ??= command.Mode == "open-vault" ? new Worker(command, json) : throw new InvalidOperationException("Open the vault first.");
        reply = new JsonObject { ["ok"] = true, ["value"] = worker.Handle(command) };
    }
    catch (Exception error) when (error is InvalidOperationException or JsonException or CryptographicException or FormatException)
    {
        reply = new JsonObject { ["ok"] = false, ["error"] = error.Message };
    }
    Console.Out.WriteLine(reply.ToJsonString());
}

sealed record Route(Guid NetId, Guid Org, Guid Speaker, Guid Session, ulong Seq, long Sent);

sealed record Command(string? Mode, string? Control, string? VaultDirectory, byte[]? Key, Guid Organization, Guid Profile, Route? Route,
    byte[]? Value, Guid NetId, Device? Device, int[]? Fingerprint, JsonElement Welcome, JsonElement Commit, JsonElement Lease, Guid Id);

sealed record Device(Guid Organization, Guid Profile, [property: JsonPropertyName("signing_key")] int[] SigningKey);

sealed class Group
{
    public long Epoch { get; set; }
    public Dictionary<long, byte[]> Keys { get; set; } = [];
    public List<Device> Members { get; set; } = [];
    public bool NeedsEpoch { get; set; }
}

sealed record Vault(byte[] SigningKey, Dictionary<Guid, Group> Nets);

sealed class Worker
{
    private readonly JsonSerializerOptions _json;
    private readonly string _path;
    private readonly byte[] _key;
    private readonly Device _device;
    private readonly Vault _vault;
    private readonly List<JsonObject> _deliveries = [];

    public Worker(Command open, JsonSerializerOptions json)
    {
        _json = json;
        _path = Path.Combine(open.VaultDirectory!, "radio-vault.bin");
        _key = open.Key is { Length: 32 } key ? key : throw new InvalidOperationException("Invalid vault key.");
        _vault = File.Exists(_path) ? JsonSerializer.Deserialize<Vault>(Unseal(File.ReadAllBytes(_path)), json)! : new(RandomNumberGenerator.GetBytes(32), []);
        _device = new(open.Organization, open.Profile, [.. _vault.SigningKey.Select(b => (int)b)]);
        Save();
    }

    public JsonNode? Handle(Command command)
    {
        if (command.Mode is { } mode) return mode switch
        {
            "open-vault" => new JsonObject { ["device"] = Node(_device), ["fingerprint"] = Node(Fingerprint(_device).Select(b => (int)b)) },
            "list-pins" => Node(_vault.Nets.Keys),
            "seal" => Seal(command.Route!, command.Value!),
            "open-frame" => Open(command.Route!, command.Value!),
            _ => throw new InvalidOperationException("Unknown mode.")
        };
        var group = _vault.Nets.GetValueOrDefault(command.NetId);
        JsonNode? result = null;
        switch (command.Control)
        {
            case "create-net":
                var netId = Guid.NewGuid();
                _vault.Nets[netId] = new Group { Epoch = 1, Keys = { [1] = RandomNumberGenerator.GetBytes(32) }, Members = [_device] };
                result = new JsonObject { ["netId"] = netId };
                break;
            case "invitation-request":
                return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            case "invite":
                var invitee = Verified(command);
                Require(group).Members.Add(invitee);
                Advance(command.NetId, group!, invitee);
                break;
            case "join":
                Verified(command);
                var welcome = command.Welcome;
                _vault.Nets[command.NetId] = new Group
                {
                    Epoch = welcome.GetProperty("epoch").GetInt64(),
                    Keys = { [welcome.GetProperty("epoch").GetInt64()] = welcome.GetProperty("key").GetBytesFromBase64() },
                    Members = welcome.GetProperty("members").Deserialize<List<Device>>(_json)!
                };
                break;
            case "remove":
                Require(group).Members.RemoveAll(member => member.Organization == command.Device!.Organization && member.Profile == command.Device.Profile);
                Advance(command.NetId, group!, null);
                break;
            case "rekey":
                Advance(command.NetId, Require(group), null);
                break;
            case "apply":
                var epoch = command.Commit.GetProperty("epoch").GetInt64();
                if (epoch != Require(group).Epoch + 1) throw new InvalidOperationException("The commit is not for the next epoch.");
                group.Keys[epoch] = command.Commit.GetProperty("key").GetBytesFromBase64();
                group.Epoch = epoch;
                group.NeedsEpoch = false;
                break;
            case "net-epoch":
                return new JsonObject { ["admitted"] = group is not null, ["epoch"] = group?.Epoch ?? 0, ["needsEpoch"] = group?.NeedsEpoch ?? false };
            case "issue-lease":
                return new JsonObject { ["net_id"] = command.NetId, ["epoch"] = Require(group).Epoch, ["issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            case "accept-lease":
                if (command.Lease.GetProperty("epoch").GetInt64() > Require(group).Epoch) group.NeedsEpoch = true;
                break;
            case "pending-delivery":
                return _deliveries.FirstOrDefault()?.DeepClone();
            case "acknowledge":
                _deliveries.RemoveAll(delivery => delivery["id"]!.GetValue<Guid>() == command.Id);
                return null;
            case "net-roster":
                return Node(Require(group).Members);
            case "forget-net":
                _vault.Nets.Remove(command.NetId);
                break;
            default:
                throw new InvalidOperationException("Unknown control.");
        }
        Save();
        return result;
    }

    private static Group Require(Group? group) => group ?? throw new InvalidOperationException("This private net is unknown.");

    /// <summary>Moves the group to the next epoch with a new key and queues the commit, with a welcome when it admits a device.</summary>
    private void Advance(Guid netId, Group group, Device? invitee)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        group.Epoch++;
        group.Keys[group.Epoch] = key;
        _deliveries.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid(),
            ["net_id"] = netId,
            ["commit"] = new JsonObject { ["epoch"] = group.Epoch, ["key"] = Convert.ToBase64String(key) },
            ["invitee"] = invitee is null ? null : Node(invitee),
            ["welcome"] = invitee is null ? null : new JsonObject { ["epoch"] = group.Epoch, ["key"] = Convert.ToBase64String(key), ["members"] = Node(group.Members) }
        });
    }

    private Device Verified(Command command)
    {
        var device = command.Device ?? throw new InvalidOperationException("A device is required.");
        if (command.Fingerprint is null || !command.Fingerprint.Select(b => (byte)b).SequenceEqual(Fingerprint(device)))
            throw new InvalidOperationException("The device fingerprint does not match.");
        return device;
    }

    /// <summary>The same hash ParticipantSession shows as a device fingerprint.</summary>
    private static byte[] Fingerprint(Device device)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData("SR7 private net device v1"u8);
        hash.AppendData(device.Organization.ToByteArray(true));
        hash.AppendData(device.Profile.ToByteArray(true));
        hash.AppendData([.. device.SigningKey.Select(b => (byte)b)]);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// "OVP1", the epoch, a nonce and a tag, then the payload padded with at least 45 bytes to a
    /// multiple of 16, its length in the last two: 85 to 100 bytes are added.
    /// </summary>
    private JsonNode? Seal(Route route, byte[] payload)
    {
        if (_vault.Nets.GetValueOrDefault(route.NetId) is not { } group || payload.Length is < 1 or > 1275) return null;
        var plain = new byte[payload.Length + 45 + (16 - (payload.Length + 45) % 16) % 16];
        payload.CopyTo(plain, 0);
        BinaryPrimitives.WriteUInt16BigEndian(plain.AsSpan(plain.Length - 2), (ushort)payload.Length);
        var sealed_ = new byte[40 + plain.Length];
        "OVP1"u8.CopyTo(sealed_);
        BinaryPrimitives.WriteInt64BigEndian(sealed_.AsSpan(4), group.Epoch);
        RandomNumberGenerator.Fill(sealed_.AsSpan(12, 12));
        using var aes = new AesGcm(group.Keys[group.Epoch], 16);
        aes.Encrypt(sealed_.AsSpan(12, 12), plain, sealed_.AsSpan(40), sealed_.AsSpan(24, 16), Bound(route, group.Epoch));
        return Convert.ToBase64String(sealed_);
    }

    private JsonNode? Open(Route route, byte[] sealed_)
    {
        if (_vault.Nets.GetValueOrDefault(route.NetId) is not { } group || sealed_.Length < 88 || !sealed_.AsSpan(0, 4).SequenceEqual("OVP1"u8)) return null;
        var epoch = BinaryPrimitives.ReadInt64BigEndian(sealed_.AsSpan(4));
        if (epoch > group.Epoch) group.NeedsEpoch = true;
        if (!group.Keys.TryGetValue(epoch, out var key)) return null;
        var plain = new byte[sealed_.Length - 40];
        using var aes = new AesGcm(key, 16);
        try { aes.Decrypt(sealed_.AsSpan(12, 12), sealed_.AsSpan(40), sealed_.AsSpan(24, 16), plain, Bound(route, epoch)); }
        catch (CryptographicException) { return null; }
        var length = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(plain.Length - 2));
        return length is >= 1 && length <= plain.Length - 2 ? Convert.ToBase64String(plain, 0, length) : null;
    }

    private static byte[] Bound(Route route, long epoch) =>
        Encoding.UTF8.GetBytes($"OVP1|{route.NetId}|{route.Org}|{route.Speaker}|{route.Session}|{route.Seq}|{route.Sent}|{epoch}");

    private JsonNode? Node<T>(T value) => JsonSerializer.SerializeToNode(value, _json);

    private void Save()
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(_vault, _json);
        var sealed_ = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(sealed_.AsSpan(0, 12));
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(sealed_.AsSpan(0, 12), plain, sealed_.AsSpan(28), sealed_.AsSpan(12, 16));
        File.WriteAllBytes(_path, sealed_);
    }

    private byte[] Unseal(byte[] sealed_)
    {
        var plain = new byte[sealed_.Length - 28];
        using var aes = new AesGcm(_key, 16);
        aes.Decrypt(sealed_.AsSpan(0, 12), sealed_.AsSpan(28), sealed_.AsSpan(12, 16), plain);
        return plain;
    }
}
