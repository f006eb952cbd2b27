/*
 * Runs each sample read from the wrapped source through its channel's four filters, then blends
 * the filtered and original signal by a mix level. Toggling Enabled ramps that mix over about 20
 * ms instead of switching at once. Filter state and the interleaved channel position carry over
 * between Read calls.
 */
using System;
using System.Linq;
using NAudio.Dsp;
using NAudio.Wave;

namespace FT710Remote.Audio;

/// <summary>Local PC-side voice EQ that crossfades in and out when toggled.</summary>
public sealed class PcDxEqSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly BiQuadFilter[][] _filters;
    private int _channel;
    private float _mix;
    private volatile bool _enabled;

    public bool Enabled { get => _enabled; set => _enabled = value; }
    public WaveFormat WaveFormat => _source.WaveFormat;

    public PcDxEqSampleProvider(ISampleProvider source, bool enabled)
    {
        _source = source;
        Enabled = enabled;
        _mix = enabled ? 1 : 0;
        var rate = WaveFormat.SampleRate;
        // Each channel gets its own filter instances, so one channel's filter state never touches
        // another's.
        _filters = Enumerable.Range(0, WaveFormat.Channels).Select(_ => new[]
        {
            BiQuadFilter.HighPassFilter(rate, Math.Min(250, rate * .1f), .707f),
            BiQuadFilter.PeakingEQ(rate, Math.Min(450, rate * .15f), .8f, -3),
            BiQuadFilter.PeakingEQ(rate, Math.Min(1800, rate * .25f), .9f, 3),
            BiQuadFilter.LowPassFilter(rate, Math.Min(2800, rate * .4f), .707f)
        }).ToArray();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // The mix moves by step per sample, so a full fade takes rate×channels×0.02 samples. At
        // 48000 Hz stereo, step is 1/1920, which is 960 frames or 20 ms.
        var step = 1f / Math.Max(1, WaveFormat.SampleRate * WaveFormat.Channels * .02f);
        for (int i = offset; i < offset + read; i++)
        {
            var dry = buffer[i];
            float wet = dry;
            foreach (var filter in _filters[_channel]) wet = filter.Transform(wet);
            // This scales the filtered signal by 1/√2, about −3 dB.
            wet *= .7071068f;
            _mix = Math.Clamp(_mix + (Enabled ? step : -step), 0, 1); // transparent bypass boundary
            buffer[i] = dry + (wet - dry) * _mix;
            _channel = (_channel + 1) % WaveFormat.Channels;
        }
        return read;
    }
}
