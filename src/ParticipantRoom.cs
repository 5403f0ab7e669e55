/*
 * Describes one room with its organizer and organizer key; WelcomeEpoch defaults to null, and
 * Revision is left out of JSON whenever it is null.
 */
using System.Text.Json.Serialization;

namespace ZenlaTec.Core;

public sealed record ParticipantRoom(
    Guid Id,
    string Label,
    ParticipantAccount Organizer,
    string OrganizerKey,
    bool Active,
    bool Owned,
    long? WelcomeEpoch = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Revision = null);
