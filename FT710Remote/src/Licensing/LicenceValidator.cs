using System;
using System.Security.Cryptography;
using System.Text;

namespace FT710Remote.Licensing;

/// <summary>
/// Validates 710 Console licence keys.
///
/// A key is a self-contained token containing the signed licence payload, so it
/// works fully offline with nothing to host:
///
///     key = [4-byte payload length] [payload bytes] [P-256 signature r||s]
///
/// where payload = UTF-8 text "Licensee|expiry(ISO-8601, UTC, round-trip)".
///
/// The public key is compiled in below. Validating proves the key was produced by
/// the holder of the matching private key.
/// </summary>
public static class LicenceValidator
{
    // P-256 public key, base64 SubjectPublicKeyInfo.
    private const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEA8LKHtAsvWyxPJFiaNqIELzRHNKZvILmGAkfY9p4TSG/v4gkpmmpsFY+vzCevGLzCYAooymI9Ir/3lxlVHy6Gg==";

    /// <summary>True if the key is genuine and not expired.</summary>
    public static bool Validate(string key)
    {
        try
        {
            byte[] blob = Convert.FromBase64String(key);
            // A valid key needs at least the 4-byte length plus some payload and signature, so
            // anything shorter is rejected before reading the length.
            if (blob.Length < 8) return false;

            // The length prefix is read in the machine's byte order, little-endian on the
            // platforms .NET 8 targets.
            int payloadLen = BitConverter.ToInt32(blob, 0);
            // Rejects negative or oversized lengths before allocating; a payload filling the whole
            // remainder leaves an empty signature, which then fails verification.
            if (payloadLen <= 0 || payloadLen > blob.Length - 4) return false;

            var payload = new byte[payloadLen];
            // Whatever follows the payload is treated as the signature, so a 4+N+64 byte blob
            // yields a 64-byte r||s signature.
            var signature = new byte[blob.Length - 4 - payloadLen];
            Array.Copy(blob, 4,              payload,   0, payloadLen);
            Array.Copy(blob, 4 + payloadLen, signature, 0, signature.Length);

            var info = ParsePayload(Encoding.UTF8.GetString(payload));
            if (info == null) return false;
            // Expiry is checked before the signature, so a stale key fails without the cost of
            // verification; both must pass for true.
            if (info.Value.Expiry < DateTime.UtcNow) return false;

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);

            // The signature covers the raw payload bytes, not the decoded text, so the signer must
            // hash exactly these bytes.
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch
        {
            // Bad base64, bad key import and malformed signatures all end up as an invalid key
            // rather than an exception.
            return false;
        }
    }

    /// <summary>Parses the licence details without checking expiry. Null if unreadable.</summary>
    public static LicenceInfo? GetInfo(string key)
    {
        try
        {
            byte[] blob = Convert.FromBase64String(key);
            int payloadLen = BitConverter.ToInt32(blob, 0);
            // No length bounds check here; an out-of-range length throws and is caught, giving
            // null.
            return ParsePayload(Encoding.UTF8.GetString(blob, 4, payloadLen));
        }
        catch
        {
            return null;
        }
    }

    private static LicenceInfo? ParsePayload(string payload)
    {
        string[] parts = payload.Split('|');
        // Extra '|' fields are ignored, but a licensee name containing '|' would shift the expiry
        // field.
        if (parts.Length < 2) return null;
        if (!DateTime.TryParse(parts[1], null,
              System.Globalization.DateTimeStyles.RoundtripKind, out DateTime expiry))
            return null;
        // Expiry is normalised to UTC so the comparison with DateTime.UtcNow in Validate holds
        // whatever kind the text carried.
        return new LicenceInfo(parts[0], expiry.ToUniversalTime());
    }
}

public readonly record struct LicenceInfo(string Licensee, DateTime Expiry);
