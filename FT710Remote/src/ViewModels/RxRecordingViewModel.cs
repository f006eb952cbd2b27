/*
 * Records captured receive audio into a hidden temporary WAV file in the recordings folder. On
 * stop it renames the file after the UTC start time and a cleaned callsign, writes a JSON sidecar
 * with start time, frequency and callsign, and puts the entry at the top of the list. AcceptAudio
 * can run on another thread and shares the writer state with Stop under a lock; status changes
 * from other threads go through the dispatcher captured at construction. Playback feeds the file
 * to a shared-mode WASAPI output, and each stopped player is disposed once on a pool thread after
 * a short delay.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Windows.Threading;
using FT710Remote.Audio;
using FT710Remote.Contrib;

namespace FT710Remote.ViewModels;

public sealed record RxRecordingInfo(string FilePath, DateTime StartedUtc, double DurationSeconds, long? FrequencyHz, string Callsign)
{
    public string DateTimeText => StartedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    /// <summary>
    /// Hours appear only from 3600 seconds up, so 75 seconds shows as 1:15 and 3725 seconds as
    /// 1:02:05.
    /// </summary>
    public string DurationText => TimeSpan.FromSeconds(DurationSeconds).ToString(DurationSeconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    /// <summary>
    /// Hertz become MHz with six decimals, so 7074000 shows as 7.074000 MHz; a missing frequency
    /// shows as an empty string.
    /// </summary>
    public string FrequencyText => FrequencyHz is null ? "" : (FrequencyHz.Value / 1_000_000.0).ToString("0.000000") + " MHz";
}

public sealed class RxRecordingViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<long?> _frequency;
    private readonly Action<string>? _transmit;
    private readonly Func<string, bool>? _canTransmit;
    private readonly Func<bool>? _ensureCapture;
    private readonly string _folder;
    private WaveFileWriter? _writer;
    private WaveFormat? _format;
    private string? _temporary;
    private DateTime _started;
    /// <summary>
    /// Taken from the constructing thread, so status updates queued from AcceptAudio and
    /// PlayerStopped run on that thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private DateTime _lastStatusUpdate;
    /// <summary>
    /// Sampled once when recording starts, so retuning during a recording doesn't change the
    /// frequency that is saved.
    /// </summary>
    private long? _recordFrequency;
    private WasapiOut? _player;
    private readonly Func<string?>? _speakerId;
    private AudioFileReader? _reader;
    /// <summary>
    /// Keeps AcceptAudio from writing while Stop disposes the writer and clears the temporary path.
    /// </summary>
    private readonly object _gate = new();
    private string _callsign = "";
    private string _status = "Ready";
    private bool _recording;
    /// <summary>
    /// Chunk and byte counts include chunks that were dropped for a format mismatch; they are only
    /// reported when a recording ends with no audio.
    /// </summary>
    private long _chunks;
    private long _bytes;
    private RxRecordingInfo? _selected;
    public ObservableCollection<RxRecordingInfo> Recordings { get; } = new();
    public bool IsRecording => _recording;
    public string Folder => _folder;
    public string Callsign { get => _callsign; set { _callsign = value; Changed(); } }
    public string Status { get => _status; private set { _status = value; Changed(); } }
    public RxRecordingInfo? Selected { get => _selected; set { _selected = value; Changed(); CommandManager.InvalidateRequerySuggested(); } }
    public ICommand RecordCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand StopPlaybackCommand { get; }
    public ICommand TransmitCommand { get; }
    public ICommand DeleteCommand { get; }
    /// <summary>
    /// Compares by reference so each player is disposed at most once, although ReleaseLater can be
    /// queued for it more than once.
    /// </summary>
    private readonly HashSet<object> _released = new(ReferenceEqualityComparer.Instance);

    public RxRecordingViewModel(Func<long?> frequency, Action<string>? transmit = null, Func<string, bool>? canTransmit = null, string? folder = null, Func<bool>? ensureCapture = null, Func<string?>? speakerId = null)
    {
        _frequency = frequency;
        _transmit = transmit;
        _canTransmit = canTransmit;
        _ensureCapture = ensureCapture;
        _speakerId = speakerId;
        // With no folder given, recordings go under the user's local application data.
        _folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "RX Recordings");
        Directory.CreateDirectory(_folder);
        Load();
        RecordCommand = new RelayCommand(_ => Start(), _ => !_recording);
        StopCommand = new RelayCommand(_ => Stop(), _ => _recording);
        // Each command acts on its parameter when that is a recording, otherwise on Selected.
        PlayCommand = new RelayCommand(p => Play(p as RxRecordingInfo ?? Selected), p => (p as RxRecordingInfo ?? Selected) is { } x && File.Exists(x.FilePath));
        StopPlaybackCommand = new RelayCommand(_ => StopPlayback(), _ => _player is not null);
        // Playback is stopped before handing the path to the transmit callback; with no
        // canTransmit callback the command stays disabled.
        TransmitCommand = new RelayCommand(p => { if ((p as RxRecordingInfo ?? Selected) is { } item) { StopPlayback(); _transmit?.Invoke(item.FilePath); } }, p => (p as RxRecordingInfo ?? Selected) is { } item && (_canTransmit?.Invoke(item.FilePath) ?? false));
        DeleteCommand = new RelayCommand(p => Delete(p as RxRecordingInfo ?? Selected), p => !_recording && (p as RxRecordingInfo ?? Selected) is not null);
    }

    private void Load()
    {
        // Newest files by creation time come first; a file that fails to open as audio is skipped.
        foreach (var file in Directory.EnumerateFiles(_folder, "*.wav").OrderByDescending(File.GetCreationTimeUtc))
        {
            try
            {
                using var reader = new AudioFileReader(file);
                var metadata = ReadMetadata(file);
                // Without a readable sidecar, the file's creation time stands in for the start
                // time and the callsign is empty.
                Recordings.Add(new RxRecordingInfo(file, metadata?.StartedUtc ?? File.GetCreationTimeUtc(file), reader.TotalTime.TotalSeconds, metadata?.FrequencyHz, metadata?.Callsign ?? ""));
            }
            catch { }
        }
    }
    private static string MetadataPath(string wav) => Path.ChangeExtension(wav, ".json");
    private static Metadata? ReadMetadata(string wav)
    {
        try
        {
            string meta = MetadataPath(wav);
            // A missing sidecar or any read or parse failure yields null.
            return File.Exists(meta) ? JsonSerializer.Deserialize<Metadata>(File.ReadAllText(meta)) : null;
        }
        catch { return null; }
    }
    private void Start()
    {
        StopPlayback();
        // A capture callback returning false cancels the start before any state changes.
        if (_ensureCapture is not null && !_ensureCapture())
        {
            Status = "RX recording unavailable - RX audio capture could not be started.";
            return;
        }
        // The writer is created on the first chunk, because the wave format is only known then;
        // the temporary name begins with a dot and a random GUID.
        _started = DateTime.UtcNow; _lastStatusUpdate = DateTime.MinValue; _recordFrequency = _frequency(); _format = null; _writer = null; _chunks = _bytes = 0; _temporary = Path.Combine(_folder, "." + Guid.NewGuid().ToString("N") + ".wav"); _recording = true; Status = "Recording RX - waiting for audio"; Changed(nameof(IsRecording)); CommandManager.InvalidateRequerySuggested();
    }

    public void AcceptAudio(CapturedAudioChunk chunk)
    {
        lock (_gate)
        {
            // Chunks arriving before Start or after Stop are ignored.
            if (!_recording || _temporary is null) return;
            _chunks++;
            _bytes += chunk.Bytes.Length;
            if (_writer is null)
            {
                _format = chunk.Format;
                _writer = new WaveFileWriter(_temporary, chunk.Format);
            }
            // Chunks whose sample rate, bit depth, channel count or encoding differ from the first
            // chunk are dropped.
            if (_format is not { } format || format.SampleRate != chunk.Format.SampleRate || format.BitsPerSample != chunk.Format.BitsPerSample || format.Channels != chunk.Format.Channels || format.Encoding != chunk.Format.Encoding)
                return;
            _writer.Write(chunk.Bytes, 0, chunk.Bytes.Length);
        }
        // Status refreshes are limited to one every 250 ms; this check runs outside the lock.
        if (DateTime.UtcNow - _lastStatusUpdate >= TimeSpan.FromMilliseconds(250))
        {
            _lastStatusUpdate = DateTime.UtcNow;
            // An update that runs after Stop leaves Stop's status in place.
            _dispatcher.BeginInvoke(() => { if (_recording) Status = $"Recording RX - {DateTime.UtcNow - _started:m\\:ss}"; });
        }
    }
    private void Stop()
    {
        string? temporary;
        lock (_gate)
        {
            if (!_recording) return;
            _recording = false; _writer?.Dispose(); _writer = null; _format = null; temporary = _temporary; _temporary = null;
        }
        try
        {
            // A temporary file under 64 bytes is treated as holding no audio and is deleted
            // instead of saved.
            if (temporary is null || !File.Exists(temporary) || new FileInfo(temporary).Length < 64) { if (temporary is not null) File.Delete(temporary); Status = $"RX recording stopped - no RX audio samples received. (chunks={_chunks}, bytes={_bytes})"; return; }
            // Only ASCII letters, digits, '-' and '/' survive; "  dl1abc " becomes "DL1ABC".
            string callsign = new(Callsign.Trim().ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '/').ToArray());
            // The name uses the UTC start time, e.g. RX-20240101-120000-DL1ABC.wav, with a portable
            // callsign's '/' written as '_' (DL1ABC_P); an existing file of that name is overwritten
            // by the move.
            string file = Path.Combine(_folder, $"RX-{_started:yyyyMMdd-HHmmss}{(callsign.Length > 0 ? "-" + callsign.Replace('/', '_') : "")}.wav");
            File.Move(temporary, file, true);
            // The duration is read back from the saved file rather than worked out from the byte
            // count.
            using var reader = new AudioFileReader(file);
            var item = new RxRecordingInfo(file, _started, reader.TotalTime.TotalSeconds, _recordFrequency, callsign);
            File.WriteAllText(MetadataPath(file), JsonSerializer.Serialize(new Metadata(item.StartedUtc, item.FrequencyHz, item.Callsign), new JsonSerializerOptions { WriteIndented = true }));
            // The callsign box is cleared, so the next recording starts without one.
            Recordings.Insert(0, item); Selected = item; Callsign = ""; Status = "Saved " + Path.GetFileName(file);
        }
        catch (Exception ex) { Status = "Recording error: " + ex.Message; }
        finally { Changed(nameof(IsRecording)); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>
    /// Adds a WAV produced elsewhere: its frequency comes from the first radio change, if there is
    /// one, and any failure leaves the list unchanged.
    /// </summary>
    public void AddContribution(CwContributionResult result)
    {
        try
        {
            long? frequency = result.Metadata.RadioChanges.FirstOrDefault()?.FrequencyHz;
            var item = new RxRecordingInfo(result.WavePath, result.Metadata.StartUtc, result.DurationSeconds, frequency, "");
            File.WriteAllText(MetadataPath(result.WavePath), JsonSerializer.Serialize(new Metadata(item.StartedUtc, item.FrequencyHz, item.Callsign), new JsonSerializerOptions { WriteIndented = true }));
            Recordings.Insert(0, item);
        }
        catch { }
    }

    private void Play(RxRecordingInfo? item)
    {
        // Does nothing when audio hardware is disabled.
        if (item is null || AudioHardware.Disabled) return;
        AudioFileReader? reader = null;
        WasapiOut? player = null;
        try
        {
            StopPlayback();
            reader = new AudioFileReader(item.FilePath);
            // Picks the configured speaker for multimedia rendering and excludes devices the
            // catalog identifies as the radio's USB audio; output is shared mode, event-driven,
            // with 100 ms latency.
            using (var devicesEnumerator = new MMDeviceEnumerator())
                player = new WasapiOut(AudioDeviceCatalog.Select(devicesEnumerator, DataFlow.Render, _speakerId?.Invoke(), name => !AudioDeviceCatalog.IsRadioUsb(name), Role.Multimedia), AudioClientShareMode.Shared, true, 100);
            player.Init(reader);
            player.PlaybackStopped += PlayerStopped;
            _player = player; _reader = reader; player.Play();
            Status = "Playing " + Path.GetFileName(item.FilePath);
            CommandManager.InvalidateRequerySuggested();
        }
        catch (Exception ex)
        {
            // Undoes whatever Play set up before the failure, so no half-started player stays
            // referenced.
            if (ReferenceEquals(_player, player)) { _player = null; _reader = null; }
            if (player is not null) player.PlaybackStopped -= PlayerStopped;
            try { player?.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }
            Status = "Playback error: " + ex.Message; CommandManager.InvalidateRequerySuggested();
        }
    }
    private void PlayerStopped(object? sender, StoppedEventArgs e)
    {
        // The stop event may arrive off the UI thread; once on the dispatcher, events from a
        // player that is no longer current are ignored.
        _dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(sender, _player)) return;
            StopPlayback();
            Status = e.Exception is null ? "Ready" : "Playback error: " + e.Exception.Message;
        });
    }
    private void StopPlayback()
    {
        // The fields are cleared first, so a stop event for this player no longer matches _player.
        var player = _player; var reader = _reader; _player = null; _reader = null;
        if (player is not null)
        {
            player.PlaybackStopped -= PlayerStopped;
            // Release happens after the player's own stop event, or at once if Stop throws or the
            // player already reports Stopped; _released prevents a double dispose.
            player.PlaybackStopped += (_, _) => ReleaseLater(player, reader);
            try { player.Stop(); } catch { ReleaseLater(player, reader); }
            if (player.PlaybackState == PlaybackState.Stopped) ReleaseLater(player, reader);
        }
        else
        {
            try { reader?.Dispose(); } catch { }
        }
        CommandManager.InvalidateRequerySuggested();
    }
    private void ReleaseLater(WasapiOut player, AudioFileReader? reader)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // Disposal waits 200 ms before running.
            Thread.Sleep(200);
            lock (_released) if (!_released.Add(player)) return;
            try { player.Dispose(); } catch { }
            try { reader?.Dispose(); } catch { }
        });
    }
    private void Delete(RxRecordingInfo? item)
    {
        if (item is null) return;
        StopPlayback();
        // Retries up to ten times, 100 ms apart, while an IOException occurs, because the released
        // player may still hold the file for about 200 ms.
        for (int i = 0; i < 10; i++)
        {
            try { File.Delete(item.FilePath); break; }
            catch (IOException) when (i < 9) { Thread.Sleep(100); }
            catch { break; }
        }
        // The WAV is deleted again here so that a final failure is reported; both sidecars are
        // then deleted and the entry is removed only if every step succeeds.
        try { File.Delete(item.FilePath); File.Delete(MetadataPath(item.FilePath)); File.Delete(CwContributionRecorder.MetadataPathFor(item.FilePath)); Recordings.Remove(item); if (Selected == item) Selected = null; Status = "Recording deleted"; }
        catch (Exception ex) { Status = "Delete failed: " + ex.Message; }
    }
    /// <summary>
    /// An active recording is finished and saved before playback is stopped.
    /// </summary>
    public void Dispose() { if (_recording) Stop(); StopPlayback(); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// This is the shape of the JSON sidecar stored next to each WAV.
    /// </summary>
    private sealed record Metadata(DateTime StartedUtc, long? FrequencyHz, string Callsign);
}
