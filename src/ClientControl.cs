/*
 * Immutable control message in which only Kind is required and every other value defaults to null.
 */
using System.Text.Json.Serialization;

namespace ZenlaTec.Core;

public sealed record ClientControl(
    string Kind,
    string? Ticket = null,
    Guid? NetId = null,
    bool? Enabled = null,
    Guid? RequestId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Query = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Page = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ParticipantNetId = null,
    string? Features = null
);
