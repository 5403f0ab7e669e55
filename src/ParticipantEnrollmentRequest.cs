/*
 * Carries an enrollment action string plus optional fields, all of which default to null; Revision
 * and KnownNets are left out of serialized JSON when null, so a request that lacks them writes
 * only its other fields.
 */
using System.Text.Json.Serialization;

namespace ZenlaTec.Core;

public sealed record ParticipantEnrollmentRequest(
    string Action,
    string? Label = null,
    string? Code = null,
    string? SigningKey = null,
    string? KeyPackage = null,
    ParticipantAccount? Account = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? Revision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid[]? KnownNets = null);
