/*
 * Holds the claims for one administrative action; issuer, audience, subject, issue time, expiry
 * and id serialize under the standard JWT claim names, while Action and RequestHash keep the
 * serializer's default naming.
 */
namespace ZenlaTec.Core;

public sealed record AdministrationTicket(
 [property: System.Text.Json.Serialization.JsonPropertyName("iss")] string Issuer, [property: System.Text.Json.Serialization.JsonPropertyName("aud")] string Audience, [property: System.Text.Json.Serialization.JsonPropertyName("sub")] Guid ActorId, string Action, string RequestHash,
 [property: System.Text.Json.Serialization.JsonPropertyName("iat")] long IssuedAt, [property: System.Text.Json.Serialization.JsonPropertyName("exp")] long ExpiresAt, [property: System.Text.Json.Serialization.JsonPropertyName("jti")] Guid TicketId);
