namespace FT710Remote.Protocol;

public static class ProtocolJson
{
    /// <summary>
    /// Web defaults give camelCase names; null properties are left out, so an unset StationId is
    /// not sent at all.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}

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
