/*
 * Describes what a participant can see and do, with a flag and a list of rooms; when serialized,
 * CanManageNets is dropped while false and ClosedNets while null.
 */
using System.Text.Json.Serialization;

namespace ZenlaTec.Core;

public sealed record ParticipantDirectory(
    bool CanOrganize,
    ParticipantRoom[] Rooms,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CanManageNets = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid[]? ClosedNets = null);
