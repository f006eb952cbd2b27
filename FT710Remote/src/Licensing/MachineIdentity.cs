using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FT710Remote.Licensing;

/// <summary>
/// Stable, non-reversible identifier for this Windows installation.
///
/// Built from the registry MachineGuid (falling back to machine and user name)
/// and hashed, so the raw GUID never leaves the machine. Used as the lookup key
/// for the licence/trial server.
/// </summary>
public static class MachineIdentity
{
    /// <summary>
    /// Computed once on first use; the registry is read at most once per process.
    /// </summary>
    private static readonly Lazy<string> Value = new(Compute);

    /// <summary>Lower-case hex SHA-256.</summary>
    public static string Id => Value.Value;

    private static string Compute()
    {
        string? machineGuid = null;
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch { }

        // The fallback changes with the machine or user name, so the id, and any trial tied to it,
        // changes too.
        string raw = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName + "|" + Environment.UserName
            : machineGuid;

        // The fixed prefix separates this hash from any other hash of the same GUID; altering it
        // changes every machine id.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("710Console.machine.v1|" + raw));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
