/*
 * Lets each ticket be consumed once before it expires, throwing on replays, expired tickets or
 * exceeded shard, organization or profile caps. Consume locks the organization's shard, prunes
 * expired entries, checks the caps, then records the ticket in its map, its counts and its expiry
 * queue.
 */
namespace ZenlaTec.Core;

internal sealed class TicketReplayCache
{
    private readonly int _shardLimit;
    private readonly int _organizationLimit;
    private readonly int _profileLimit;
    private readonly Shard[] _shards;
    public TicketReplayCache(int shards, int shardLimit, int organizationLimit, int profileLimit)
    {
        _shardLimit = shardLimit;
        _organizationLimit = organizationLimit;
        _profileLimit = profileLimit;
        _shards = Enumerable.Range(0, shards).Select(_ => new Shard()).ToArray();
    }
    public void Consume(Guid organization, Guid profile, Guid ticket, long expires, long now)
    {
        // Casting to uint keeps the index non-negative: hash -7 becomes 4294967289, giving shard 1
        // of 4. One organization's tickets share one shard, so its cap is global.
        Shard shard = _shards[(uint)organization.GetHashCode() % (uint)_shards.Length];
        lock (shard)
        {
            // Expired entries free their slots and counts only when a later call reaches this
            // shard.
            while (shard.Expirations.TryPeek(out Key expired, out long expiresAt) && expiresAt <= now)
            {
                shard.Expirations.Dequeue();
                shard.Tickets.Remove(expired);
                Decrement(shard.Organizations, expired.Organization);
                Decrement(shard.Profiles, (expired.Organization, expired.Profile));
            }
            Key key = new(organization, profile, ticket);
            (Guid, Guid) profileKey = (organization, profile);
            int organizationCount = shard.Organizations.GetValueOrDefault(organization), profileCount = shard.Profiles.GetValueOrDefault(profileKey);
            // Every check comes before any update, so a rejected or duplicate ticket leaves the
            // shard unchanged.
            if (expires <= now || shard.Tickets.Count >= _shardLimit || organizationCount >= _organizationLimit || profileCount >= _profileLimit || !shard.Tickets.TryAdd(key, expires))
            {
                throw new VoiceAuthException();
            }
            shard.Organizations[organization] = organizationCount + 1;
            shard.Profiles[profileKey] = profileCount + 1;
            shard.Expirations.Enqueue(key, expires);
        }
    }
    /// <summary>
    /// Removing a count at 1 keeps no zero entries; the key must already be present.
    /// </summary>
    private static void Decrement<T>(Dictionary<T, int> counts, T key) { if (counts[key] == 1) { counts.Remove(key); } else { counts[key]--; } }
    private readonly record struct Key(Guid Organization, Guid Profile, Guid Ticket);
    private sealed class Shard
    {
        public readonly Dictionary<Key, long> Tickets = new();
        public readonly Dictionary<Guid, int> Organizations = new();
        public readonly Dictionary<(Guid, Guid), int> Profiles = new();
        public readonly PriorityQueue<Key, long> Expirations = new();
    }
}
