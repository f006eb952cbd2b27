using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FT710Remote.Licensing;

/// <summary>
/// A signed reply from the licence server, together with the exact JSON text that
/// was signed so the caller can verify and inspect it.
/// </summary>
public sealed record LicenceReply(
    string Payload,
    string Signature,
    string Status,
    DateTime ServerTime,
    DateTime TrialStart,
    int TrialDays,
    int DaysRemaining,
    string? Licensee,
    string? Message);

/// <summary>
/// Client for the 710 Console licence server.
///
/// Every answer is signed with a P-256/ECDSA key whose public half is compiled
/// into the app, and must name this machine's id.
///
/// The server URL can be overridden with the CONSOLE710_LICENCE_URL environment
/// variable for testing.
/// </summary>
public static class LicenceServer
{
    // Public half of the key the server signs responses with.
    private const string ResponsePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA63T8yLwzHiETz5zZBsmEvaEKoPmVOcOq56e675zmevgFhrho6AiN6/Q+2yboYZV5u57yHU9ZS2aRIBa/Ct7ZQ==";

    private const string ProductionUrl = "https://licence.console-vendor.example";

    /// <summary>
    /// One shared client for the app's lifetime; the 8-second timeout bounds how long the UI thread
    /// can block in Send.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Read on every request, so changing the environment variable takes effect without restarting.
    /// </summary>
    private static Uri BaseUri =>
        new(Environment.GetEnvironmentVariable("CONSOLE710_LICENCE_URL") ?? ProductionUrl);

    /// <summary>
    /// Asks the server for the trial status. The nonce round-trip means a response
    /// can't be replayed from an earlier check. Returns null on any network or
    /// verification failure.
    /// </summary>
    public static LicenceReply? Check(string? licenceKey) => Send("/v1/check", licenceKey);

    public static LicenceReply? Deactivate(string licenceKey) => Send("/v1/deactivate", licenceKey);

    private static LicenceReply? Send(string path, string? licenceKey)
    {
        // A fresh 128-bit nonce per request; the reply must echo it, so an old signed reply won't
        // verify for this call.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            // Task.Run keeps the async HTTP work off the caller's synchronisation context, so
            // blocking on it from the UI thread cannot deadlock.
            return Task.Run(async () =>
            {
                using HttpResponseMessage response = await Http.PostAsJsonAsync(
                    new Uri(BaseUri, path),
                    new { machineId = MachineIdentity.Id, nonce, licenceKey });

                // Non-success status codes give null, the same as a network failure, so callers
                // cannot tell them apart.
                if (!response.IsSuccessStatusCode) return null;

                var envelope = await response.Content.ReadFromJsonAsync<Envelope>();
                if (envelope is null) return null;

                // Only the signed payload string is trusted; the envelope is just transport.
                return Verify(envelope.Payload, envelope.Signature, expectedNonce: nonce);
            }).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies a signed payload offline and checks it was issued for this machine
    /// (and, where a nonce is supplied, for this request).
    /// </summary>
    public static LicenceReply? Verify(string payload, string signature, string? expectedNonce)
    {
        // Missing payload or signature is treated as unverified rather than throwing.
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(signature)) return null;

        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ResponsePublicKey), out _);

            // The signature covers the exact UTF-8 bytes of the payload text, so the server must
            // sign the same JSON string it sends.
            if (!ecdsa.VerifyData(Encoding.UTF8.GetBytes(payload),
                                  Convert.FromBase64String(signature),
                                  HashAlgorithmName.SHA256))
                return null;

            using JsonDocument doc = JsonDocument.Parse(payload);
            JsonElement root = doc.RootElement;

            // A validly signed reply issued for another machine is rejected, so replies cannot be
            // copied between PCs.
            if (root.GetProperty("machineId").GetString() != MachineIdentity.Id) return null;
            // A null nonce skips the replay check, allowing a previously stored reply to be
            // re-verified offline.
            if (expectedNonce is not null)
            {
                if (root.GetProperty("nonce").GetString() != expectedNonce) return null;
            }

            return new LicenceReply(
                Payload: payload,
                Signature: signature,
                Status: root.GetProperty("status").GetString() ?? "",
                ServerTime: root.GetProperty("serverTime").GetDateTime().ToUniversalTime(),
                TrialStart: root.GetProperty("trialStart").GetDateTime().ToUniversalTime(),
                TrialDays: root.GetProperty("trialDays").GetInt32(),
                DaysRemaining: root.GetProperty("daysRemaining").GetInt32(),
                Licensee: root.TryGetProperty("licensee", out var l) ? l.GetString() : null,
                Message: root.TryGetProperty("message", out var m) ? m.GetString() : null);
        }
        catch
        {
            // Missing or mistyped JSON properties throw and are reported as a failed verification.
            return null;
        }
    }

    private sealed record Envelope(string Payload, string Signature);
}
