/*
 * Holds the voice protocol's wire constants, its JSON settings and the ticket and net grant
 * records. A size check accepts either a plain media payload or a participant envelope. Encode and
 * Decode share one options object, which rejects unknown properties and nesting deeper than 16.
 */
using System.Text.Json;

namespace ZenlaTec.Core;

public static class VoiceProtocol
{
public const string Alpn="zenlatec-v1";
/// <summary>
/// SamplesPerFrame is 16000 × 20 / 1000 = 320, and MaxMediaBytes is 1275 + 40 = 1315.
/// </summary>
public const int SampleRate=16_000,FrameMs=20,SamplesPerFrame=320,MaxOpusBytes=1275,ManagedEnvelopeBytes=40,MaxMediaBytes=MaxOpusBytes+ManagedEnvelopeBytes;
public const string ParticipantScope="participant";
public const int ParticipantEnvelopeMinBytes=85, MaxWireMediaBytes=1376;
public const int MaxControlBytes=65535,MaxFrameAgeMs=300,MediaProbeBytes=24;
public static readonly Guid GlobalNetId=Guid.Parse("4f3b58e1-ec2c-4701-a6ee-2d56170bed01");
public static readonly Guid MediaProbeId=Guid.Parse("4f3b58e1-ec2c-4701-a6ee-2d56170befff");
public static readonly Guid EmergencyNetId=Guid.Parse("4f3b58e1-ec2c-4701-a6ee-2d56170bed02");
public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){MaxDepth=16,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
public static byte[] Encode<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Json);
/// <summary>
/// A payload that is the JSON literal null throws InvalidDataException instead of returning null.
/// </summary>
public static T Decode<T>(ReadOnlySpan<byte> bytes)=>JsonSerializer.Deserialize<T>(bytes,Json)??throw new InvalidDataException("Missing message.");
/// <summary>
/// The length must be strictly above 85 and at most 1376, and the payload must start with the ASCII
/// bytes OVP1. For example, 86 bytes passes and 85 fails.
/// </summary>
public static bool IsParticipantMedia(ReadOnlySpan<byte> payload)=>payload.Length is >ParticipantEnvelopeMinBytes and <=MaxWireMediaBytes && payload.StartsWith("OVP1"u8);
/// <summary>
/// Payloads of 1 to 1315 bytes pass as plain media, and 1316 to 1376 pass only as a participant
/// envelope. An empty payload always fails.
/// </summary>
static bool ValidMediaSize(ReadOnlySpan<byte> payload)=>payload.Length is >=1 and <=MaxMediaBytes || IsParticipantMedia(payload);
internal static void RequireValidMediaSize(ReadOnlySpan<byte> payload){if(!ValidMediaSize(payload))throw new InvalidDataException("Invalid audio length.");}
}

/// <summary>
/// FullDuplex is left out of the JSON when null, and Community and ParticipantOrganizer are left
/// out when false.
/// </summary>
public sealed record NetGrant(Guid Id,string Label,bool CanTransmit,bool Intercom=false,string Scope="tenant",int? FrequencyHundredths=null,bool GroupEncrypted=false,Guid? PlanNetId=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]bool? FullDuplex=null,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]bool Community=false,[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]bool ParticipantOrganizer=false);
/// <summary>
/// Six members are written under short names, and ParticipantAccess is left out when null.
/// </summary>
public sealed record VoiceTicket(
	[property:System.Text.Json.Serialization.JsonPropertyName("iss")]string Issuer,
	[property:System.Text.Json.Serialization.JsonPropertyName("aud")]string Audience,
	[property:System.Text.Json.Serialization.JsonPropertyName("sub")]Guid ProfileId,
	Guid OrgId,
	Guid SessionId,
	string Name,
	NetGrant[] Nets,
	[property:System.Text.Json.Serialization.JsonPropertyName("iat")]long IssuedAt,
	[property:System.Text.Json.Serialization.JsonPropertyName("exp")]long ExpiresAt,
	[property:System.Text.Json.Serialization.JsonPropertyName("jti")]Guid TicketId,
	string OrgName="Organization",
	[property:System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]string? ParticipantAccess=null);
