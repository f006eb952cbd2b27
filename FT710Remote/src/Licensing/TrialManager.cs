using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FT710Remote.Licensing;

public enum TrialState
{
    Trial,
    Expired,
    Licensed,
    Offline
}

public sealed record TrialStatus(TrialState State, int DaysRemaining, string? LicenceKey, string? Message);

/// <summary>
/// Licence state, decided by the 710 Console licence server. Every launch asks the server
/// whether this key is licensed here, and the answer comes back signed, so it is verified
/// before it is trusted.
///
/// The server's reply is cached (DPAPI-protected for the current Windows user) so a closed
/// laptop or a flaky connection does not lock anyone out. The cache is only a grace
/// period for being offline, not a separate licence - once it goes stale, the answer
/// has to come from the server again.
/// </summary>
public sealed class TrialManager
{
    /// <summary>
    /// Upper bound on the age of a cached reply, measured from the server's own timestamp, before
    /// offline use is refused.
    /// </summary>
    public const int OfflineGraceDays = 7;

    /// <summary>
    /// A cached server time may sit up to ten minutes ahead of the local clock before the clock is
    /// treated as behind; clock drift alone should not lock the user out.
    /// </summary>
    private static readonly TimeSpan ClockSkewAllowance = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Extra DPAPI entropy: the cache only unprotects with this same byte sequence, so changing it
    /// makes every existing cache unreadable and forces one online check.
    /// </summary>
    private static readonly byte[] Entropy = "710Console.Licence.v2"u8.ToArray();

    private readonly string _cachePath;
    private readonly string _licencePath;

    // Decided by the server; 30 is only the fallback before any reply has been seen.
    public int TrialDays { get; private set; } = 30;

    public TrialManager()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote");
        Directory.CreateDirectory(dir);
        _cachePath = Path.Combine(dir, "licence-cache.dat");
        _licencePath = Path.Combine(dir, "licence.key");
    }

    /// <summary>Ask the licence server, falling back to the cached reply within the offline grace period.</summary>
    public TrialStatus Check()
    {
        var key = LoadLicence();
        // A null reply means the server could not be reached or its answer failed verification;
        // either way the cache decides.
        var reply = LicenceServer.Check(key);

        if (reply != null)
        {
            // Every fresh reply overwrites the cache, including refusals, so the offline answer
            // always matches the most recent server verdict.
            SaveCache(reply);
            return FromReply(reply, key, DateTime.UtcNow, offline: false);
        }

        // Server unreachable - fall back to the cached answer, within a grace period.
        var cached = LoadCache();
        if (cached == null)
            return new TrialStatus(TrialState.Offline, 0, key,
                "710 Console needs an internet connection to start or confirm your licence. Connect and press Retry.");

        var now = DateTime.UtcNow;
        // Age is counted from the server's timestamp, not the file time, so copying or touching
        // the cache file does not extend the grace period.
        var age = now - cached.ServerTime;
        // A negative age beyond the skew allowance means the local clock is earlier than the
        // server's was.
        if (age < -ClockSkewAllowance)
            return new TrialStatus(TrialState.Offline, 0, key,
                "Your PC clock is behind the licence server's time. Correct the date and time, then press Retry.");
        if (age > TimeSpan.FromDays(OfflineGraceDays))
            return new TrialStatus(TrialState.Offline, 0, key,
                $"710 Console could not reach the licence server for more than {OfflineGraceDays} days. Connect to the internet and press Retry.");

        return FromReply(cached, key, now, offline: true);
    }

    public (bool ok, string message) ActivateLicence(string key)
    {
        key = key.Trim();
        // Local format check first, so a malformed key never reaches the server.
        if (!LicenceValidator.Validate(key))
            return (false, "That licence key is not valid, or has expired.");

        // Activation always goes to the server - there is nothing to fall back on while
        // trying a key for the first time on this machine.
        var reply = LicenceServer.Check(key);
        if (reply == null)
            return (false, "Could not reach the licence server. Check your internet connection and try again.");

        // Cached even when the key is refused, so a later offline start reflects the refusal.
        SaveCache(reply);
        if (reply.Status != "licensed")
            return (false, reply.Message ?? "The licence server did not accept this key.");

        // The key file is written only after the server says licensed; a failed write leaves the
        // cached reply in place but no key.
        try { File.WriteAllText(_licencePath, key); }
        catch (Exception ex) { return (false, "Could not save the licence: " + ex.Message); }

        return (true, "Licence activated for " + reply.Licensee + ".");
    }

    /// <summary>Free up the activation seat for this PC so the key can be moved to another machine.</summary>
    public (bool ok, string message) DeactivateThisPc()
    {
        var key = LoadLicence();
        if (key == null)
            return (false, "This PC has no licence to deactivate.");

        var reply = LicenceServer.Deactivate(key);
        if (reply == null)
            return (false, "Could not reach the licence server. Deactivation needs an internet connection.");

        // Deactivation's reply replaces the cache so an offline start afterwards cannot still
        // report licensed.
        SaveCache(reply);
        try { File.Delete(_licencePath); } catch { /* ignore */ }
        return (true, "This PC has been deactivated. You can now activate the key on another machine.");
    }

    private TrialStatus FromReply(LicenceReply reply, string? key, DateTime now, bool offline)
    {
        TrialDays = reply.TrialDays;

        // The server reports days remaining as of when it answered. If we are answering
        // from the cache, count down locally from the trial start instead - so a cached
        // answer's remaining days still go down while the box is off or offline.
        var daysRemaining = offline
            ? Math.Max(0, reply.TrialDays - (int)Math.Floor((now - reply.TrialStart).TotalDays))
            : reply.DaysRemaining;

        return reply.Status switch
        {
            "licensed" => new TrialStatus(TrialState.Licensed, 0, key, null),
            "key_in_use" or "invalid_key" => new TrialStatus(daysRemaining <= 0 ? TrialState.Expired : TrialState.Trial, daysRemaining, key, reply.Message),
            _ => new TrialStatus(daysRemaining > 0 ? TrialState.Trial : TrialState.Expired, daysRemaining, null, null)
        };
    }

    private string? LoadLicence()
    {
        try { return File.Exists(_licencePath) ? File.ReadAllText(_licencePath).Trim() : null; }
        catch { return null; }
    }

    /// <summary>Persist the server's reply verbatim (payload and signature) so it can be re-verified later.</summary>
    private void SaveCache(LicenceReply reply)
    {
        try
        {
            var record = new CachedReply(reply.Payload, reply.Signature);
            var json = JsonSerializer.Serialize(record);
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_cachePath, protectedBytes);
        }
        catch { /* caching is a convenience; ignore failures */ }
    }

    private LicenceReply? LoadCache()
    {
        try
        {
            if (!File.Exists(_cachePath)) return null;
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_cachePath), Entropy, DataProtectionScope.CurrentUser));
            var record = JsonSerializer.Deserialize<CachedReply>(json);
            if (record == null) return null;
            // Re-verify: the cache file is writable on disk, so trust nothing in it.
            return LicenceServer.Verify(record.Payload, record.Signature, null);
        }
        catch { return null; }
    }

    private sealed record CachedReply(string Payload, string Signature);
}
