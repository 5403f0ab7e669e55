/*
 * Pairs a participant account with its signing key and key package as one immutable value.
 */
namespace ZenlaTec.Core;

public sealed record ParticipantApplicant(
    ParticipantAccount Account,
    string SigningKey,
    string KeyPackage);
