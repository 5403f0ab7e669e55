/*
 * Exception carrying a boolean Organization flag, set at construction and read-only.
 */
namespace ZenlaTec.Core;

public sealed class VoiceCapacityException(bool organization) : Exception
{
    public bool Organization { get; } = organization;
}
