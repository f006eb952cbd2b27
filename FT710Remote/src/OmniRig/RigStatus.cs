/*
 * Holds the integer rig status codes and turns each code into display text for the user.
 */
namespace FT710Remote.OmniRig;

/// <summary>
/// Rig status values. They mirror Omni-Rig's own NOTCONFIGURED/DISABLED/PORTBUSY/
/// NOTRESPONDING/ONLINE encoding.
/// </summary>
internal static class RigStatus
{
    public const int NotConfigured = 0;
    public const int Disabled = 1;
    public const int PortBusy = 2;
    public const int NotResponding = 3;
    public const int Online = 4;

    /// <summary>
    /// Online has no case of its own, so 4 and any unlisted value, such as 7, fall to the default
    /// and read "On-line".
    /// </summary>
    public static string Text(int status) => status switch
    {
        NotConfigured => "Rig is not configured",
        Disabled => "Rig is disabled",
        PortBusy => "Port is not available",
        NotResponding => "Rig is not responding",
        _ => "On-line",
    };
}
