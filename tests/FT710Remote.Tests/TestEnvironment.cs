using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace FT710Remote.Tests;

/// <summary>Keeps every test away from the user's files and from any server but 127.0.0.1.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Isolate()
    {
        // LocalApplicationData: GetFolderPath gives "" for a folder that does not exist.
        var data = Directory.CreateTempSubdirectory("ft710-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("CONSOLE710_LICENCE_URL", "http://127.0.0.1:" + FreePort());
    }

    /// <summary>A loopback port that nothing listens on, until someone takes it.</summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
