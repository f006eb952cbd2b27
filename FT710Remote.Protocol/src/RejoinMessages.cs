/*
 * Immutable positional records; a decision is matched to its request by the shared RequestId
 * value.
 */
namespace FT710Remote.Protocol;

public sealed record RejoinRequestMessage(
    string RequestId,
    string ClientId,
    string DeviceName,
    string Nonce,
    string Proof);

/// <summary>
/// Reason is optional and defaults to null when omitted.
/// </summary>
public sealed record RejoinDecisionMessage(
    string RequestId,
    bool Accepted,
    string? Reason = null);
