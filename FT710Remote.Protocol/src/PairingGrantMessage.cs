/*
 * Immutable record bundling a station's id and name with a client id and credential.
 */
namespace FT710Remote.Protocol;

public sealed record PairingGrantMessage(
    string StationId,
    string StationName,
    string ClientId,
    string Credential);
