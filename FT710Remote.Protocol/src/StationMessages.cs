/*
 * Immutable records for station registration and a remote rejoin exchange that carries a challenge
 * nonce and a proof.
 */
namespace FT710Remote.Protocol;

/// <summary>
/// StationId may be omitted and then defaults to null.
/// </summary>
public sealed record StationRegisterRequest(
    string AppVersion,
    string DeviceName,
    string? StationId = null);

public sealed record RemoteRejoinRequest(
    string StationId,
    string ClientId,
    string AppVersion,
    string DeviceName);

public sealed record RejoinChallengeMessage(string Nonce);

public sealed record RejoinProofMessage(string Proof);
