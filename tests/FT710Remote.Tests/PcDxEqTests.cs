/*
 * Checks PcDxEqSampleProvider against a 0.5-gain mono sine at 48 kHz. Disabled, its output must
 * match a fresh generator sample for sample. Enabled, it must pass 1 kHz while cutting 60 Hz.
 * Switching it on must blend from the dry signal to the filtered one linearly over 960 samples.
 */
using FT710Remote.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace FT710Remote.Tests;

public class PcDxEqTests
{
    private const int Rate = 48_000;

    private static ISampleProvider Tone(double hz) =>
        new SignalGenerator(Rate, 1) { Frequency = hz, Gain = 0.5, Type = SignalGeneratorType.Sin };

    private static float[] Read(ISampleProvider provider, int count)
    {
        var buffer = new float[count];
        // Fails unless the provider fills the whole buffer in a single call.
        Assert.Equal(count, provider.Read(buffer, 0, count));
        return buffer;
    }

    private static double Rms(float[] samples) => Math.Sqrt(samples.Average(s => (double)s * s));

    [Fact]
    public void CreatedDisabledItPassesTheInputThrough()
    {
        var eq = new PcDxEqSampleProvider(Tone(1000), enabled: false);
        Assert.Equal(Read(Tone(1000), 4800), Read(eq, 4800));
    }

    [Fact]
    public void EnabledItCutsALowToneAgainstOneAt1kHz()
    {
        // The first 0.1 s lets the filters settle.
        var low = Read(new PcDxEqSampleProvider(Tone(60), enabled: true), Rate)[4800..];
        var mid = Read(new PcDxEqSampleProvider(Tone(1000), enabled: true), Rate)[4800..];

        Assert.True(Rms(mid) > 0.2, $"1 kHz came out at {Rms(mid)}");
        Assert.True(Rms(low) < Rms(mid) / 8, $"60 Hz {Rms(low)} against 1 kHz {Rms(mid)}");
    }

    [Fact]
    public void TogglingEnabledCrossfadesOverAbout20Milliseconds()
    {
        // Each Tone call makes its own generator, so the dry, wet and toggled outputs line up
        // sample by sample.
        var dry = Read(Tone(100), 2000);
        var wet = Read(new PcDxEqSampleProvider(Tone(100), enabled: true), 2000);
        var toggled = new PcDxEqSampleProvider(Tone(100), enabled: false) { Enabled = true };
        var output = Read(toggled, 2000);

        // 20 ms at 48 kHz mono is 960 samples; the share of the wet signal grows by 1/960 a sample.
        for (int i = 0; i < 2000; i++)
        {
            // Where wet and dry nearly coincide, the ratio below would divide by almost zero, so
            // those samples are skipped.
            if (Math.Abs(wet[i] - dry[i]) < 0.05) continue;
            var mix = (output[i] - dry[i]) / (wet[i] - dry[i]);
            Assert.Equal(Math.Min(1, (i + 1) / 960.0), mix, 0.01);
        }
    }
}
