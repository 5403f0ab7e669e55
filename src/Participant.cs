/*
 * Immutable records for participant traffic: a request names an action and may carry a commit or
 * lease, and a delivery status reports epochs with optional byte payloads.
 */
namespace ZenlaTec.Core;

public sealed record ParticipantAccount(Guid Organization, Guid Profile);

/// <summary>
/// Record equality compares the byte[] members by reference, so two commits holding equal bytes in
/// separate arrays are not equal.
/// </summary>
public sealed record ParticipantCommit(
    Guid Id,
    long Epoch,
    byte[] Commit,
    ParticipantAccount? Recipient = null,
    byte[]? Welcome = null
);

public sealed record ParticipantLease(long Epoch, long ExpiresAt, byte[] Payload);

public sealed record ParticipantRequest(
    string Action,
    long? After = null,
    ParticipantCommit? Change = null,
    ParticipantLease? Lease = null
);

public sealed record ParticipantDeliveryStatus(
    long Epoch,
    bool HistoryUnavailable,
    long? DeliveredEpoch,
    byte[]? Commit,
    byte[]? Welcome,
    byte[]? Lease,
    bool RekeyRequested = false
);
