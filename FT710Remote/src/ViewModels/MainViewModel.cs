using FT710Remote.Cat;

namespace FT710Remote.ViewModels;

/// <summary>The program's state that its windows share: the radio link.</summary>
public sealed class MainViewModel
{
    /// <summary>The CAT link to the radio on this PC's serial port; closed until App opens it.</summary>
    public LocalRadio LocalRadio { get; } = new();

    public bool IsConnected => LocalRadio.IsOpen;

    /// <summary>
    /// True while a Remote operator holds the radio link. This source holds no Remote hosting, so
    /// nothing sets it.
    /// </summary>
    public bool IsRemoteClientConnected { get; }
}
