using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FT710Remote.OmniRig;

/// <summary>
/// Omni-Rig CAT backend. A worker thread owns one raw TCP connection to the local CAT
/// share. It writes queued commands, brokers raw request/reply dialogs and polls the rig
/// state once per cycle. ParamsChanged carries the parameter masks of what changed.
///
/// When a reply does not arrive complete, the next round-trip first sends the marker
/// "ID;" and drops every frame up to its echo, so that stale replies are discarded.
/// </summary>
internal sealed class OmniRigBridge : IDisposable
{
    public const int Readable = 0x7FFF87BE;
    public const int Writeable = 0x7FFFFFFE;

    private const int Modes = 0x7F800000;
    private const string PollBatch = "IF;FA;FB;VS;FT;TX;MD0;KP;";
    private const int PollIntervalMs = 300;
    private const int PollTimeoutMs = 2500;
    private const string ResyncMarker = "ID;";

    private static readonly string[] PollPrefixes = { "IF", "FA", "FB", "VS", "FT", "TX", "MD", "KP" };

    private readonly object _sync = new();
    private readonly int _port;
    private readonly Thread _thread;
    private readonly ConcurrentQueue<string> _writes = new();
    private readonly ConcurrentQueue<CustomRequest> _custom = new();
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stop;

    private TcpClient? _client;
    private NetworkStream? _stream;
    private int _status = RigStatus.NotResponding;
    private bool _resync;
    private Snapshot? _state;
    private int _missedPolls;

    public OmniRigBridge(int rawCatPort)
    {
        _port = rawCatPort;
        _thread = new Thread(Run) { IsBackground = true, Name = "Omni-Rig bridge" };
        _thread.Start();
    }

    public int Status { get { lock (_sync) { return _status; } } }
    public Snapshot? State { get { lock (_sync) { return _state; } } }

    /// <summary>Raised on the bridge thread with parameter change masks after fresh state.</summary>
    public event Action<int>? ParamsChanged;
    public event Action? StatusChanged;

    /// <summary>
    /// Frequencies are clamped to 0..999,999,999 Hz so the value always fits the nine digits of D9.
    /// </summary>
    public void SetFreqA(int hz) => Send($"FA{Clamp(hz):D9};");
    public void SetFreqB(int hz) => Send($"FB{Clamp(hz):D9};");

    /// <summary>The generic frequency setter feeds the VFO the console currently monitors.</summary>
    public void SetFreq(int hz)
    {
        var s = State;
        if (s != null && IsB(s)) SetFreqB(hz);
        else SetFreqA(hz);
    }

    /// <summary>
    /// Pitch is sent as a two-digit step of 10 Hz above 300 Hz, clamped to 0..75; for example 700
    /// Hz gives (700-300)/10 = 40, so "KP40;".
    /// </summary>
    public void SetPitch(int hz) =>
        Send($"KP{Math.Clamp((hz - 300) / 10, 0, 75):D2};");

    public void SetVfo(int param)
    {
        string? cmd = param switch
        {
            0x80 => "VS0;FT2;",
            0x100 => "VS0;FT3;",
            0x200 => "VS1;FT2;",
            0x400 => "VS1;FT3;",
            0x800 => "VS0;",
            0x1000 => "VS1;",
            0x2000 => "AB;",
            0x4000 => "SV;",
            _ => null,
        };
        if (cmd != null) Send(cmd);
    }

    public void SetSplit(int param)
    {
        if (param == 0x8000) Send("ST1;");       // split on
        else if (param == 0x10000) Send("ST0;"); // split off
    }

    public void SetTx(int param)
    {
        if (param == 0x400000) Send("TX1;");
        else if (param == 0x200000) Send("TX0;");
    }

    public void SetRit(int param)
    {
        if (param == 0x40) { ClearRit(); return; }    // RIT clear
        // Only the RIT on/off masks go on from here; any other value is ignored.
        if (param != 0x20000 && param != 0x40000) return;
        var s = State;
        // The CF command sets RIT and XIT together, so the current XIT state from the last poll is
        // resent unchanged; before the first poll XIT counts as off.
        bool xit = s != null && s.Xit == 0x80000;
        Send($"CF000{(param == 0x20000 ? 1 : 0)}{(xit ? 1 : 0)}000;");
    }

    public void SetXit(int param)
    {
        if (param != 0x80000 && param != 0x100000) return;
        var s = State;
        // The current RIT state from the last poll is resent unchanged because CF carries both
        // flags.
        bool rit = s != null && s.Rit == 0x20000;
        Send($"CF000{(rit ? 1 : 0)}{(param == 0x80000 ? 1 : 0)}000;");
    }

    /// <summary>Sets the RIT offset directly.</summary>
    public void SetRitOffset(int hz)
    {
        hz = Math.Clamp(hz, -9990, 9990);
        // The offset is sent as sign plus four digits; -150 Hz gives "CF001-0150;".
        Send($"CF001{(hz < 0 ? '-' : '+')}{Math.Abs(hz):D4};");
    }

    public void ClearRit() => SetRitOffset(0);

    public void SetMode(int param)
    {
        string? mode = param switch
        {
            0x800000 => "3",
            0x1000000 => "7",
            0x2000000 => "2",
            0x4000000 => "1",
            0x8000000 => "C",
            0x10000000 => "8",
            0x20000000 => "5",
            0x40000000 => "4",
            _ => null,
        };
        if (mode != null) Send("MD0" + mode + ";");
    }

    /// <summary>
    /// Brokers a raw exchange between Omni-Rig's RigCommand and the rig: the request is
    /// written as-is, the reply is the bytes up to ReplyLength received bytes or a
    /// trailing ReplyEnd; done receives the sent bytes and that reply on the bridge
    /// thread.
    /// </summary>
    public void SendCustom(byte[] command, int replyLength, string replyEnd, Action<byte[], byte[]> done)
    {
        _custom.Enqueue(new CustomRequest(command, replyLength, replyEnd, done));
        _wake.Set();
    }

    private void Send(string commands)
    {
        _writes.Enqueue(commands);
        _wake.Set();
    }

    private static int Clamp(int hz) => Math.Clamp(hz, 0, 999_999_999);

    /// <summary>
    /// These three VFO masks all have VFO B as the monitored receiver, matching the VS1 cases in
    /// SetVfo.
    /// </summary>
    private static bool IsB(Snapshot s) => s.Vfo is 0x200 or 0x400 or 0x1000;

    private void Run()
    {
        while (!_stop)
        {
            try
            {
                // While disconnected, queued work is failed rather than kept, so stale commands
                // never reach the rig after a reconnect.
                if (!EnsureConnected())
                {
                    DropPending();
                    SetStatus(RigStatus.NotResponding);
                    _wake.WaitOne(1000);
                    continue;
                }
                while (_writes.TryDequeue(out var cmds)) Write(cmds);
                while (_custom.TryDequeue(out var custom))
                {
                    // A raw dialog only starts on a framed stream; if resync fails it is requeued
                    // and retried on a later cycle.
                    if (_resync && !Resync())
                    {
                        _custom.Enqueue(custom);
                        break;
                    }
                    // A dialog cut off by a closing share completes with no bytes, as DropPending does.
                    try { RunCustom(custom); }
                    catch { try { custom.Done(custom.Command, Array.Empty<byte>()); } catch { } throw; }
                }
                // Polling is skipped until resync succeeds, since a misaligned stream would mix
                // stale replies into the snapshot. A failed resync counts as a missed poll; once the
                // rig is not responding, queued work is failed as while disconnected.
                if (_resync && !Resync())
                {
                    if (++_missedPolls >= 3) { DropPending(); SetStatus(RigStatus.NotResponding); }
                    _wake.WaitOne(PollIntervalMs);
                    continue;
                }
                Poll();
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
            {
                Disconnect();
                DropPending();
                SetStatus(RigStatus.NotResponding);
            }
            // Command sends and raw requests set the event, so the wait ends early and they are
            // handled without the full interval.
            _wake.WaitOne(PollIntervalMs);
        }
        Disconnect();
    }

    /// <summary>
    /// Drops queued writes and fails queued raw dialogs: they complete with no bytes,
    /// so the caller's wait ends.
    /// </summary>
    private void DropPending()
    {
        while (_writes.TryDequeue(out _)) { }
        while (_custom.TryDequeue(out var request))
        {
            // An exception from a callback is swallowed so one failing caller does not stop the
            // rest of the queue being drained.
            try { request.Done(request.Command, Array.Empty<byte>()); }
            catch { }
        }
    }

    private bool EnsureConnected()
    {
        if (_client is { Connected: true } && _stream != null) return true;
        Disconnect();

        var client = new TcpClient { NoDelay = true };
        try
        {
            // The connect attempt is capped at 1000 ms so the worker loop keeps turning and can
            // still notice the stop flag.
            if (!client.ConnectAsync(System.Net.IPAddress.Loopback, _port).Wait(1000))
            {
                client.Dispose();
                return false;
            }
        }
        catch (Exception)
        {
            client.Dispose();
            return false;
        }
        _client = client;
        _stream = client.GetStream();
        // A fresh connection has no stale replies in flight, so no resync is needed.
        _resync = false;
        return true;
    }

    private void Disconnect()
    {
        try { _stream?.Dispose(); } catch { }
        try { _client?.Dispose(); } catch { }
        _stream = null;
        _client = null;
    }

    private void Write(string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        _stream!.Write(bytes, 0, bytes.Length);
    }

    private void Poll()
    {
        Write(PollBatch);
        var byPrefix = new Dictionary<string, string>(StringComparer.Ordinal);
        ReadFramesUntil(frame =>
        {
            // Only the first matching prefix counts, and a later frame with the same prefix
            // replaces an earlier one.
            foreach (var prefix in PollPrefixes)
                if (frame.StartsWith(prefix, StringComparison.Ordinal)) { byPrefix[prefix] = frame; break; }
            return byPrefix.Count == PollPrefixes.Length;
        }, TimeSpan.FromMilliseconds(PollTimeoutMs));

        // A reply with missing parameters leaves the stream framing in doubt.
        if (byPrefix.Count < PollPrefixes.Length) _resync = true;

        var snapshot = Parse(byPrefix);
        if (snapshot == null)
        {
            // Status drops to not-responding only after three failed polls in a row, so one lost
            // reply does not blink the status.
            if (++_missedPolls >= 3) SetStatus(RigStatus.NotResponding);
            return;
        }
        _missedPolls = 0;

        bool wasOnline;
        int changes;
        lock (_sync)
        {
            wasOnline = _status == RigStatus.Online;
            var previous = _state;
            // A transition notifies a full redraw.
            changes = previous != null && wasOnline ? Changes(previous, snapshot) : AllParams(snapshot);
            _state = snapshot;
        }
        SetStatus(RigStatus.Online);
        // Events are raised outside the lock so handlers can read State and Status without
        // deadlocking.
        if (changes != 0) ParamsChanged?.Invoke(changes);
    }

    /// <summary>Reads CAT frames until done(frame) is true or the timeout expires.</summary>
    private List<string> ReadFramesUntil(Func<string, bool> done, TimeSpan timeout)
    {
        var frames = new List<string>();
        var frame = new StringBuilder();
        // Bytes are read one at a time so reading stops exactly at the frame end and no bytes of
        // the next reply are consumed.
        var buffer = new byte[1];
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (ReadSome(buffer) < 0) continue;
            char c = (char)buffer[0];
            frame.Append(c);
            if (c != ';') continue;
            string text = frame.ToString();
            frame.Clear();
            frames.Add(text);
            if (done(text)) break;
        }
        return frames;
    }

    /// <summary>Reads one byte; -1 when the poll shows nothing. Throws when the share closes.</summary>
    private int ReadSome(byte[] buffer)
    {
        // The 50 ms select poll keeps reads from blocking past the caller's deadline.
        if (!_client!.Client.Poll(50000, SelectMode.SelectRead)) return -1;
        int n = _stream!.Read(buffer, 0, buffer.Length);
        if (n == 0) throw new IOException("710 Console closed the CAT share connection.");
        return n;
    }

    /// <summary>
    /// Writes one raw request and reads its reply: everything up to ReplyLength
    /// received bytes or a trailing ReplyEnd within 1000 ms. A request that expects no
    /// reply, or whose reply does not complete, sets the resync flag. Everything received
    /// is handed back; done runs on the bridge thread once the read completes.
    /// </summary>
    private void RunCustom(CustomRequest request)
    {
        _stream!.Write(request.Command, 0, request.Command.Length);
        var reply = new List<byte>();
        var buffer = new byte[1];
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(1000);
        // A request with neither a length nor an end marker sends without reading; its reply may
        // still arrive later, so a resync follows.
        bool response = request.ReplyLength > 0 || request.ReplyEnd.Length > 0;
        bool received = !response;
        while (response && DateTime.UtcNow < deadline)
        {
            int n = ReadSome(buffer);
            if (n < 0) continue;
            reply.AddRange(buffer.AsSpan(0, n).ToArray());
            if (request.ReplyLength > 0 && reply.Count >= request.ReplyLength) { received = true; break; }
            if (request.ReplyEnd.Length > 0
                && Encoding.ASCII.GetString(reply.ToArray()).EndsWith(request.ReplyEnd, StringComparison.Ordinal))
            { received = true; break; }
        }

        if (!response || !received) _resync = true;
        try { request.Done(request.Command, reply.ToArray()); }
        catch { }
    }

    /// <summary>
    /// Re-frames the share: sends the terminated marker and drops frames until its echo,
    /// which proves nothing stale is pending.
    /// </summary>
    private bool Resync()
    {
        Write(ResyncMarker);
        var frames = ReadFramesUntil(
            f => f.StartsWith("ID", StringComparison.Ordinal),
            TimeSpan.FromMilliseconds(3000));
        foreach (var frame in frames)
        {
            if (!frame.StartsWith("ID", StringComparison.Ordinal)) continue;
            _resync = false;
            return true;
        }
        return false;
    }

    private void SetStatus(int status)
    {
        bool changed;
        lock (_sync)
        {
            changed = _status != status;
            _status = status;
        }
        if (changed) StatusChanged?.Invoke();
    }

    internal static Snapshot? Parse(IReadOnlyDictionary<string, string> replies)
    {
        // IF is the only frame that is required; the other frames fall back to defaults when they
        // are missing or malformed.
        if (!replies.TryGetValue("IF", out var f) || f.Length != 28) return null;
        int freq = ParseInt(f, 5, 9);
        // IF positions are zero-based: frequency at 5..13, RIT offset at 14..18, the RIT flag at
        // 19 and the XIT flag at 20.
        int rit = f[19] == '1' ? 0x20000 : 0x40000;
        int xit = f[20] == '1' ? 0x80000 : 0x100000;
        int ritOffset = ParseInt(f, 14, 5);

        // Without a valid FA reply, VFO A falls back to the IF frequency.
        int freqA = replies.TryGetValue("FA", out var fa) && fa.Length == 12 ? ParseInt(fa, 2, 9) : freq;
        int freqB = replies.TryGetValue("FB", out var fb) && fb.Length == 12 ? ParseInt(fb, 2, 9) : 0;

        bool onB = replies.TryGetValue("VS", out var vs) && vs.Length >= 4 && vs[2] == '1';
        bool txOnB = replies.TryGetValue("FT", out var ft) && ft.Length >= 4 && ft[2] == '1';
        // VS picks the receiving VFO and FT the transmitting one; for example VS1 with FT1 maps to
        // 0x400, the same pair SetVfo sends for 0x400 ("VS1;FT3;" reads back as FT1).
        int vfo = onB ? (txOnB ? 0x400 : 0x200) : (txOnB ? 0x100 : 0x80);
        // Split is on while the transmitting VFO is not the receiving one.
        int split = onB != txOnB ? 0x8000 : 0x10000;
        int transmit = replies.TryGetValue("TX", out var txr) && txr.Length >= 4 && txr[2] != '0' ? 0x400000 : 0x200000;

        int mode = replies.TryGetValue("MD", out var md) && md.Length >= 5 ? ModeFromCode(md[3]) : 1;
        // This inverts SetPitch: "KP40;" gives 40*10 + 300 = 700 Hz.
        int pitch = replies.TryGetValue("KP", out var kp) && kp.Length >= 5 ? ParseInt(kp, 2, 2) * 10 + 300 : 0;

        return new Snapshot(freq, freqA, freqB, pitch, ritOffset, rit, xit, vfo, split, transmit, mode);
    }

    /// <summary>
    /// Several mode codes collapse onto one mask, so a mode read back may not round-trip to the
    /// same code through SetMode.
    /// </summary>
    internal static int ModeFromCode(char code) => char.ToUpperInvariant(code) switch
    {
        '1' => 0x4000000,
        '2' => 0x2000000,
        '3' => 0x800000,
        '4' => 0x40000000,
        '5' => 0x20000000,
        '6' => 0x10000000,
        '7' => 0x1000000,
        '8' => 0x10000000,
        '9' => 0x8000000,
        'A' => 0x40000000,
        'B' => 0x40000000,
        'C' => 0x8000000,
        'D' => 0x20000000,
        'E' => 0x40000000,
        'F' => 0x40000000,
        _ => 1,
    };

    /// <summary>
    /// Out-of-range or non-numeric fields read as 0 instead of throwing.
    /// </summary>
    private static int ParseInt(string text, int start, int length) =>
        start + length <= text.Length && int.TryParse(text.AsSpan(start, length), out int value)
            ? value
            : 0;

    /// <summary>
    /// The change mask for the parameters that differ between two states.
    /// </summary>
    internal static int Changes(Snapshot a, Snapshot b)
    {
        int mask = 0;
        if (a.Freq != b.Freq) mask |= 0x02;
        if (a.FreqA != b.FreqA) mask |= 0x04;
        if (a.FreqB != b.FreqB) mask |= 0x08;
        if (a.Pitch != b.Pitch) mask |= 0x10;
        if (a.RitOffset != b.RitOffset) mask |= 0x20;
        // For flag parameters the mask carries the new value's bit, so listeners learn the new
        // state and not only that it changed.
        if (a.Rit != b.Rit) mask |= b.Rit;
        if (a.Xit != b.Xit) mask |= b.Xit;
        if (a.Vfo != b.Vfo) mask |= b.Vfo;
        if (a.Split != b.Split) mask |= b.Split;
        if (a.Tx != b.Tx) mask |= b.Tx;
        if (a.Mode != b.Mode) mask |= b.Mode;
        return mask;
    }

    /// <summary>Every parameter, for a full redraw after an unknown state.</summary>
    private static int AllParams(Snapshot s) =>
        0x02 | 0x04 | 0x08 | 0x10 | 0x20 | s.Rit | s.Xit | s.Vfo | s.Split | s.Tx | s.Mode;

    public void Dispose()
    {
        _stop = true;
        _wake.Set();
        // The join is capped at 2 s. A long read or connect attempt can outlast it; the event is
        // then left to the finalizer, since the thread still waits on it.
        if (_thread.Join(2000)) _wake.Dispose();
    }

    /// <summary>The rig state one batched poll produced, translated to Omni-Rig parameter masks.</summary>
    internal sealed record Snapshot(
        int Freq,
        int FreqA,
        int FreqB,
        int Pitch,
        int RitOffset,
        int Rit,
        int Xit,
        int Vfo,
        int Split,
        int Tx,
        int Mode);

    private sealed record CustomRequest(byte[] Command, int ReplyLength, string ReplyEnd, Action<byte[], byte[]> Done);
}
