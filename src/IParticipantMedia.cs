/*
 * Contract for participant media identity, net pin checks and frame sealing.
 */
namespace ZenlaTec.Core;

public interface IParticipantMedia
{
    Guid OrganizationId { get; }
    Guid ProfileId { get; }
    bool HasPin(Guid netId);
    byte[] Seal(VoiceFrame frame);
    byte[] Open(VoiceFrame frame);
}
