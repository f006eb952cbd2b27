using System.Diagnostics;
using System.IO.Ports;
using FT710Remote.Cat;
using FT710Remote.Macros;

namespace FT710Remote.Tests;

/// <summary>
/// A radio on the far end of a pseudo-terminal pair made by socat: it keeps the values that sets
/// give it and answers a read of one it holds; a read of anything else gets no answer.
/// </summary>
public sealed class PtyRadio : IDisposable
{
    private readonly Process _socat;
    private readonly SerialPort _radio;
    /// <summary>
    /// FA starts with a value so a read has an answer even before any set.
    /// </summary>
    private readonly Dictionary<string, string> _values = new() { ["FA"] = "014074000" };
    public string PcPort { get; }

    public PtyRadio()
    {
        var folder = Directory.CreateTempSubdirectory("ft710-pty-").FullName;
        PcPort = Path.Combine(folder, "pc");
        var radioPort = Path.Combine(folder, "radio");
        // With echo off, bytes the PC writes are not sent back to it, where they would look like a
        // reply.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={radioPort} pty,raw,echo=0,link={PcPort}");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(radioPort) && File.Exists(PcPort)) && DateTime.UtcNow < deadline) Thread.Sleep(20);

        _radio = new SerialPort(radioPort, 38400);
        _radio.Open();
        new Thread(Answer) { IsBackground = true }.Start();
    }

    private void Answer()
    {
        try
        {
            while (true)
            {
                // ReadTo drops the ';'. "FA007074000" stores "007074000" under FA, and "FA" alone
                // writes back "FA007074000;".
                var body = _radio.ReadTo(";");
                var name = body[..2];
                if (body.Length > 2) _values[name] = body[2..];
                else if (_values.TryGetValue(name, out var value)) _radio.Write(name + value + ";");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException) { }
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        _radio.Dispose();
    }
}

public class LocalRadioTests : IClassFixture<PtyRadio>
{
    private readonly PtyRadio _pty;

    public LocalRadioTests(PtyRadio pty) => _pty = pty;

    [Fact]
    public void AMacroSetsTheRadioAndShowsTheAnswerToItsRead()
    {
        using var radio = new LocalRadio();
        radio.Open(_pty.PcPort, 38400);

        // As the macros window runs a button: parse, then each command with or without a reply.
        var (commands, _) = MacroStore.Parse("FA007074000; FA;");
        var replies = commands.Select(c => radio.ExecuteExternalCat("macro", c, CatCommandClassifier.ExpectsReply(c), 600)).ToList();

        // The set returns null, and the read returns the value the set just stored.
        Assert.Equal(new[] { null, "FA007074000;" }, replies);
    }

    [Fact]
    public void AReadWithNoAnswerTimesOutNamingTheSourceAndTheCommand()
    {
        using var radio = new LocalRadio();
        radio.Open(_pty.PcPort, 38400);

        // Nothing is held under IF, so the radio stays silent and the 300 ms timeout fires.
        var error = Assert.Throws<TimeoutException>(() => radio.ExecuteExternalCat("macro", "IF;", true, 300));
        Assert.Contains("macro", error.Message);
        Assert.Contains("IF;", error.Message);
    }

    [Fact]
    public void ACommandWithTheLinkClosedThrows()
    {
        using var radio = new LocalRadio();
        // Open is never called, so there is no port and the call throws before anything is
        // written.
        Assert.Throws<InvalidOperationException>(() => radio.ExecuteExternalCat("macro", "FA;", true, 300));
    }
}
