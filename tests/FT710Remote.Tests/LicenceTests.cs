/*
 * Points the licence client at a URL through the CONSOLE710_LICENCE_URL environment variable:
 * either an unused port or a local server whose replies are well-formed but signed by its own key.
 * An unreachable server and a foreign-signed reply both give the same Offline status and message.
 * A key that is malformed, expired or signed by another key is refused before any request is made.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FT710Remote.Licensing;

namespace FT710Remote.Tests;

/// <summary>
/// A licence server on 127.0.0.1 that answers every request with a well-formed reply for this
/// machine and this request, signed by a key of its own: not the one the program trusts.
/// </summary>
public sealed class ForeignLicenceServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string Url { get; }
    public List<string> Requests { get; } = new();

    public ForeignLicenceServer()
    {
        Url = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // The reply echoes the request's machineId and nonce, so only its signature can give
            // the program reason to refuse it.
            using var request = JsonDocument.Parse(context.Request.InputStream);
            // The test thread reads Requests while this loop adds to it, hence the lock. Only the
            // path is kept, so tests can check which endpoint was called, or that none was.
            lock (Requests) Requests.Add(context.Request.Url!.AbsolutePath);
            var payload = JsonSerializer.Serialize(new
            {
                machineId = request.RootElement.GetProperty("machineId").GetString(),
                nonce = request.RootElement.GetProperty("nonce").GetString(),
                status = "licensed",
                serverTime = DateTime.UtcNow,
                trialStart = DateTime.UtcNow,
                trialDays = 30,
                daysRemaining = 30,
                licensee = "Nobody",
            });
            // The signature covers the exact UTF-8 bytes of the payload string, which travels as a
            // string field beside it, so the bytes checked are the bytes signed.
            var signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
            var body = JsonSerializer.SerializeToUtf8Bytes(new { payload, signature });
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _key.Dispose();
    }
}

public class LicenceTests
{
    private const string NoConnection =
        "710 Console needs an internet connection to start or confirm your licence. Connect and press Retry.";

    /// <summary>A key in the licence format: length, "Licensee|expiry", then a signature of a key not the program's.</summary>
    private static string MakeUnsignedKey(string licensee, DateTime expiry)
    {
        // The layout is the payload's length as BitConverter bytes (four, in the machine's byte
        // order), then "Licensee|expiry" with the expiry in round-trip "O" format, then an ECDSA
        // P-256 signature over the payload. On a little-endian PC, a 40-byte payload starts with
        // 40, 0, 0, 0.
        var payload = Encoding.UTF8.GetBytes($"{licensee}|{expiry:O}");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(BitConverter.GetBytes(payload.Length)
            .Concat(payload).Concat(key.SignData(payload, HashAlgorithmName.SHA256)).ToArray());
    }

    private static void PointAt(string url) => Environment.SetEnvironmentVariable("CONSOLE710_LICENCE_URL", url);

    [Fact]
    public void WithNoServerTheGateIsOfflineAndSaysWhy()
    {
        PointAt("http://127.0.0.1:" + TestEnvironment.FreePort());

        var status = new TrialManager().Check();

        // Offline carries zero days, no licensee and the message that asks the user to connect and
        // retry.
        Assert.Equal(new TrialStatus(TrialState.Offline, 0, null, NoConnection), status);
    }

    [Fact]
    public void AReplySignedByAnotherKeyIsRefusedTheSameWay()
    {
        using var server = new ForeignLicenceServer();
        PointAt(server.Url);

        var status = new TrialManager().Check();

        // Exactly one request, to /v1/check, was made, so the refusal comes from checking the
        // reply's signature and not from failing to reach the server.
        Assert.Equal(new[] { "/v1/check" }, server.Requests);
        Assert.Equal(new TrialStatus(TrialState.Offline, 0, null, NoConnection), status);
    }

    [Fact]
    public void ActivateRefusesAMalformedExpiredOrForeignKeyBeforeAskingAnyServer()
    {
        using var server = new ForeignLicenceServer();
        PointAt(server.Url);
        var trial = new TrialManager();

        // Four keys: text that is not Base64, a length prefix of 200 followed by only four bytes,
        // and two foreign-signed keys, one expired a day ago and one good for a year. Each gets
        // the same message.
        foreach (var key in new[]
                 {
                     "not a key",
                     Convert.ToBase64String(new byte[] { 200, 0, 0, 0, 1, 2, 3, 4 }),
                     MakeUnsignedKey("Ann Operator", DateTime.UtcNow.AddDays(-1)),
                     MakeUnsignedKey("Ann Operator", DateTime.UtcNow.AddYears(1)),
                 })
        {
            Assert.Equal((false, "That licence key is not valid, or has expired."), trial.ActivateLicence(key));
        }
        // No request reached the server, so every one of these keys was refused locally.
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void DeactivateWithNoStoredKeySaysSo()
    {
        using var server = new ForeignLicenceServer();
        PointAt(server.Url);

        // A new TrialManager with no stored key refuses deactivation without contacting the
        // server.
        Assert.Equal((false, "This PC has no licence to deactivate."), new TrialManager().DeactivateThisPc());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void GetInfoReadsLicenseeAndExpiry()
    {
        var expiry = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        // A foreign-signed key still gives back its licensee and expiry, so GetInfo reads them
        // without checking the signature. Text that is not a key gives null.
        Assert.Equal(new LicenceInfo("Ann Operator", expiry), LicenceValidator.GetInfo(MakeUnsignedKey("Ann Operator", expiry)));
        Assert.Null(LicenceValidator.GetInfo("not a key"));
    }
}
