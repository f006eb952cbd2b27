/*
 * Declares the payload records and classes that travel with those message tags. Radio command
 * arguments stay as raw JSON elements until a caller asks for one by name, and only then are
 * converted with the shared protocol serializer options. Radio state is an init-only snapshot
 * whose nullable members let an unread value stay distinct from zero.
 */
namespace FT710Remote.Protocol;

using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// LeaseId is a long, like the lease in the transmit status record, so the two can be matched by
/// value.
/// </summary>
public sealed record TransmitReleaseMessage(long LeaseId, string Reason);

// Server decision for a transmit-control request.
public sealed record TransmitStatusMessage(
    long LeaseId,
    bool Granted,
    bool Transmitting,
    string Reason
);

/// <summary>
/// Both parts are carried as plain strings, and this record performs no check between them.
/// </summary>
public sealed record StationLicenceMessage(string Payload, string Signature);

/// <summary>
/// Arguments defaults to null, so a command with no arguments needs only its name.
/// </summary>
public sealed record RadioCommandMessage(string Name, Dictionary<string, JsonElement>? Arguments = null) {
    /// <summary>
    /// Returns fallback when there are no arguments, when the name is missing, or when
    /// deserialization yields null. For example, with {"hz": 7074000}, Get&lt;long&gt;("hz") gives
    /// 7074000 and Get&lt;long&gt;("mode", 5) gives 5. A value whose JSON cannot convert to T makes
    /// System.Text.Json throw rather than fall back.
    /// </summary>
    public T? Get<T>(string name, T? fallback = default) {
        return Arguments is not null && Arguments.TryGetValue(name, out var value)
            ? value.Deserialize<T>(ProtocolJson.Options) ?? fallback
            : fallback;
    }
}

/// <summary>
/// Error and Data default to null, so a bare success is just Success = true.
/// </summary>
public sealed record CommandResultMessage(bool Success, string? Error = null, string? Data = null);

// Browser-to-server CW keying.
// Burst identifies the browser key-down session, Sequence orders events inside it,
// and AtMs is Performance.now() time on the browser.
public sealed record CwKeyMessage(
    long Burst,
    int Sequence,
    double AtMs,
    bool Down,
    bool Keepalive = false,
    int DelayMs = 200
);

/// <summary>
/// Every member is init-only, so a snapshot is fixed once built. Strings default to empty and
/// ActiveVfo to 'a', so readers never meet null in those.
/// </summary>
public sealed class RadioStateMessage {
    public bool Connected { get; init; }
    public string Port { get; init; } = "";
    public int? Baud { get; init; }
    public string RadioId { get; init; } = "";
    public string Model { get; init; } = "";
    public bool Mock { get; init; }
    public bool? Powered { get; init; }
    public bool SupportsRadioPower { get; init; }
    public bool SupportsCwMemoryPlayback { get; init; }
    public bool CwMemoryPlaybackActive { get; init; }
    public bool SupportsCwSettings { get; init; }
    public bool SupportsCwText { get; init; }
    public bool CwTextActive { get; init; }
    public bool? CwKeyerEnabled { get; init; }
    public bool? CwBreakInEnabled { get; init; }
    public bool? CwFullBreakIn { get; init; }
    public int? CwKeyerType { get; init; }
    public int? CwSpeedWpm { get; init; }
    public int? CwPitchHz { get; init; }
    public int? CwDelayMs { get; init; }
    /// <summary>
    /// Nullable, so a frequency not yet known stays distinct from 0.
    /// </summary>
    public long? VfoA { get; init; }
    public long? VfoB { get; init; }
    public bool Split { get; init; }
    public long ScopeWinLeft { get; init; }
    public long ScopeWinRight { get; init; }
    public char ActiveVfo { get; init; } = 'a';
    public string? Mode { get; init; }
    public int? FilterIdx { get; init; }
    public int? IfShiftHz { get; init; }
    public int? SMeter { get; init; }
    public int? PoMeter { get; init; }
    public int? AlcMeter { get; init; }
    public int? SwrMeter { get; init; }
    public bool Ptt { get; init; }
    public int? Tuner { get; init; }
    public int? TxBpf { get; init; }
    public int? TunerType { get; init; }
    public bool RitOn { get; init; }
    public bool XitOn { get; init; }
    public int ClarOffset { get; init; }
    public int AmcRelease { get; init; }
    public int RfSqlVr { get; init; }
    public int Agc { get; init; }
    public bool VoxOn { get; init; }
    public int VoxGain { get; init; }
    public int VoxDelayIdx { get; init; }
    public int AntiVox { get; init; }
    public int VoxSelect { get; init; }
    public bool DisplayBlanked { get; init; }
    public int ScopeSpeed { get; init; }
    public int ScopePeak { get; init; }
    public int ScopeColor { get; init; }
    public int ScopeModeIdx { get; init; }
    public int ScopeSpanIdx { get; init; }
    public int ScopeLevel { get; init; }
    /// <summary>
    /// Both dictionaries start empty rather than null, so readers can enumerate them without a null
    /// check.
    /// </summary>
    public Dictionary<string, int> TxEq { get; init; } = new();
    // Snapshot of radio knob/switch states, keyed by the JSON control name.
    // Values are numeric (booleans encoded as 0/1) for direct slider binding.
    public Dictionary<string, double> Controls { get; init; } = new();
    /// <summary>
    /// Empty string, not null, stands for no error and no scope status.
    /// </summary>
    public string LastError { get; init; } = "";
    public string ScopeStatus { get; init; } = "";
}
