/*
 * Immutable positional records with value equality and no behavior, carrying share codes, station
 * and session tokens, and device and app details.
 */
using System;

namespace FT710Remote.Protocol;

/// <summary>
/// ExpiresAt is a DateTimeOffset, so it keeps its UTC offset.
/// </summary>
public sealed record StationRegisteredResponse(string ShareCode, string StationToken, DateTimeOffset ExpiresAt);

public sealed record RemoteRedeemRequest(string ShareCode, string AppVersion, string DeviceName);

public sealed record SessionPairedResponse(string SessionId, string SessionToken, string PeerName);

public sealed record ChannelAuthentication(string SessionToken);

public sealed record DirectStationRegisterRequest(string StationId, string StationName, string AppVersion);
