/*
 * Wraps a single invitation code string in an immutable record compared by value.
 */
namespace ZenlaTec.Core;

public sealed record ParticipantInvitation(string Code);
