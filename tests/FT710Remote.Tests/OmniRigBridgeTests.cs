using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FT710Remote.OmniRig;

namespace FT710Remote.Tests;

/// <summary>
/// The CAT share's other end on 127.0.0.1: a radio's state, changed by the sets it receives and
/// reported by its answers to the bridge's poll and to "ID;".
/// </summary>
public sealed class CatPeer : IDisposable
{
    private readonly TcpListener _listener;
    private TcpClient? _connection;
    private long _freqA = 14_074_000, _freqB = 7_074_000;
    private int _receiveOnB, _transmitOnB, _pitchStep = 50;
    private char _mode = '2';
    public int Port { get; }
    /// <summary>While set, the radio takes commands but answers none, and the connection stays open.</summary>
    public volatile bool Silent;

    /// <summary>Listens on the given port, or on a free one when it is 0.</summary>
    public CatPeer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                using var connection = _connection = _listener.AcceptTcpClient();
                var stream = connection.GetStream();
                var command = new StringBuilder();
                for (int b; (b = stream.ReadByte()) >= 0;)
                {
                    if (b != ';') { command.Append((char)b); continue; }
                    if (Answer(command.ToString()) is { } answer && !Silent) stream.Write(Encoding.ASCII.GetBytes(answer));
                    command.Clear();
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    private string? Answer(string command)
    {
        var value = command[2..];
        switch (command[..2])
        {
            case "IF" when value == "":
                // Memory channel, frequency, clarifier offset, RX and TX clarifier flags, mode, then
                // VFO, tone and shift fields left at zero: 28 characters with the ';'.
                return $"IF001{(_receiveOnB == 1 ? _freqB : _freqA):D9}+000000{_mode}00000;";
            case "ID": return "ID0000;";
            // Powering off drops the connection.
            case "PS": throw new IOException("The radio is off.");
            case "FA" when value == "": return $"FA{_freqA:D9};";
            case "FA": _freqA = long.Parse(value); return null;
            case "FB" when value == "": return $"FB{_freqB:D9};";
            case "FB": _freqB = long.Parse(value); return null;
            case "VS" when value == "": return $"VS{_receiveOnB};";
            case "VS": _receiveOnB = int.Parse(value); return null;
            // FT2 and FT3 transmit on VFO A and B; they read back as FT0 and FT1.
            case "FT" when value == "": return $"FT{_transmitOnB};";
            case "FT": _transmitOnB = int.Parse(value) - 2; return null;
            case "ST": _transmitOnB = int.Parse(value); return null;
            case "TX" when value == "": return "TX0;";
            case "MD" when value == "0": return $"MD0{_mode};";
            case "MD": _mode = value[1]; return null;
            case "KP" when value == "": return $"KP{_pitchStep:D2};";
            case "KP": _pitchStep = int.Parse(value); return null;
            default: return null;
        }
    }

    /// <summary>Stops listening and drops the bridge's connection.</summary>
    public void Dispose()
    {
        _listener.Stop();
        _connection?.Dispose();
    }
}

public class OmniRigBridgeTests
{
    private static void WaitFor(Func<bool> condition, string what, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// A loopback port with nothing listening: a bridge made on it stays NotResponding and raises
    /// nothing until a CatPeer starts there, so its handlers can be attached first.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new CatPeer();
        return probe.Port;
    }

    [Fact]
    public void TheBridgeGoesOnlineAndShowsThePeersState()
    {
        var port = FreePort();
        var statusChanges = 0;
        using var bridge = new OmniRigBridge(port);
        bridge.StatusChanged += () => Interlocked.Increment(ref statusChanges);
        using var peer = new CatPeer(port);

        WaitFor(() => bridge.Status == RigStatus.Online && bridge.State != null, "Online");

        Assert.Equal(new OmniRigBridge.Snapshot(14_074_000, 14_074_000, 7_074_000, 800, 0, 0x40000, 0x100000,
            0x80, 0x10000, 0x200000, 0x2000000), bridge.State);
        Assert.True(statusChanges >= 1);
    }

    [Fact]
    public void EachSetterComesBackInStateWithItsChangeMask()
    {
        var port = FreePort();
        using var bridge = new OmniRigBridge(port);
        var changes = new ConcurrentQueue<int>();
        bridge.ParamsChanged += changes.Enqueue;
        using var peer = new CatPeer(port);
        // The first poll's full redraw comes just after Online; it is awaited so that it cannot
        // stand in for a setter's change below.
        WaitFor(() => !changes.IsEmpty, "the first poll");

        void Check(Action set, int mask, Func<OmniRigBridge.Snapshot, bool> applied, string what)
        {
            changes.Clear();
            set();
            WaitFor(() => changes.Any(m => (m & mask) == mask), what);
            Assert.True(applied(bridge.State!), what);
        }

        Check(() => bridge.SetFreqA(7_100_000), 0x02 | 0x04, s => s.FreqA == 7_100_000 && s.Freq == 7_100_000, "VFO A");
        Check(() => bridge.SetMode(0x800000), 0x800000, s => s.Mode == 0x800000, "mode");
        // Split is on while the receiving and transmitting VFOs differ.
        foreach (var vfo in new[] { 0x100, 0x200, 0x400, 0x80 })
            Check(() => bridge.SetVfo(vfo), vfo, s => s.Vfo == vfo && s.Split == (vfo is 0x100 or 0x200 ? 0x8000 : 0x10000), $"VFO mask {vfo:X}");
        Check(() => bridge.SetSplit(0x8000), 0x8000, s => s.Split == 0x8000, "split on");
        Check(() => bridge.SetSplit(0x10000), 0x10000, s => s.Split == 0x10000, "split off");
        Check(() => bridge.SetPitch(700), 0x10, s => s.Pitch == 700, "pitch");
    }

    [Fact]
    public async Task SendCustomGetsTheReplyUpToItsReplyEnd()
    {
        using var peer = new CatPeer();
        using var bridge = new OmniRigBridge(peer.Port);
        var reply = new TaskCompletionSource<string>();

        bridge.SendCustom("FB;"u8.ToArray(), 0, ";", (_, bytes) => reply.SetResult(Encoding.ASCII.GetString(bytes)));

        Assert.Equal("FB007074000;", await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task WhenThePeerClosesTheRigIsNotRespondingAndQueuedRequestsCompleteEmpty()
    {
        var peer = new CatPeer();
        using var bridge = new OmniRigBridge(peer.Port);
        WaitFor(() => bridge.Status == RigStatus.Online, "Online");
        var statusChanged = new ManualResetEventSlim();
        bridge.StatusChanged += statusChanged.Set;

        peer.Dispose();

        Assert.True(statusChanged.Wait(10_000));
        Assert.Equal(RigStatus.NotResponding, bridge.Status);
        var reply = new TaskCompletionSource<byte[]>();
        bridge.SendCustom("FA;"u8.ToArray(), 0, ";", (_, bytes) => reply.SetResult(bytes));
        Assert.Empty(await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task WhenTheRigStopsAnsweringOnAnOpenShareItIsNotRespondingAndRawRequestsComplete()
    {
        using var peer = new CatPeer();
        using var bridge = new OmniRigBridge(peer.Port);
        WaitFor(() => bridge.Status == RigStatus.Online, "Online");

        peer.Silent = true;

        // A missed poll, then two failed resyncs: about 9 s.
        WaitFor(() => bridge.Status == RigStatus.NotResponding, "NotResponding", 30);
        var reply = new TaskCompletionSource<byte[]>();
        bridge.SendCustom("FA;"u8.ToArray(), 0, ";", (_, bytes) => reply.SetResult(bytes));
        Assert.Empty(await reply.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ARawRequestWhoseConnectionClosesMidDialogStillCompletes()
    {
        using var peer = new CatPeer();
        using var bridge = new OmniRigBridge(peer.Port);
        WaitFor(() => bridge.Status == RigStatus.Online, "Online");
        var reply = new TaskCompletionSource<byte[]>();

        bridge.SendCustom("PS0;"u8.ToArray(), 0, ";", (_, bytes) => reply.SetResult(bytes));

        Assert.Empty(await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void ParseRefusesAnIfFrameOfTheWrongLengthAndFallsBackToItsFrequencyWithoutFa()
    {
        const string frame = "IF001007074000+001011200000;";

        Assert.Null(OmniRigBridge.Parse(new Dictionary<string, string> { ["IF"] = frame[..^2] + ";" }));

        var state = OmniRigBridge.Parse(new Dictionary<string, string> { ["IF"] = frame, ["FA"] = "FA0140;" })!;
        Assert.Equal((7_074_000, 7_074_000, 10, 0x20000, 0x80000), (state.Freq, state.FreqA, state.RitOffset, state.Rit, state.Xit));
    }
}
