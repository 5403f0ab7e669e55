/*
 * Positional record holding a profile's name, its nets, and its organization's identity and name.
 */
namespace ZenlaTec.Core;

public sealed record PeerPresence(Guid ProfileId, string Name, Guid[] Nets, Guid OrgId, string OrgName);
