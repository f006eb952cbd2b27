/*
 * Round-trips ScopeFrameMessage through ScopeFrameCodec, checks which byte arrays TryDecode
 * refuses, and checks which bin counts Encode rejects. A 1024-bin frame encodes to 1058 bytes,
 * which is the bins plus 34 further bytes.
 */
using FT710Remote.Protocol;

namespace FT710Remote.Tests;

public class ScopeFrameTests
{
    /// <summary>
    /// Bin i holds (byte)i, which wraps past 255, and the last bin index is bins − 1, so a frame of
    /// 0 bins gets −1.
    /// </summary>
    private static ScopeFrameMessage Frame(long? left, int bins) =>
        new(14_074_000, 100_000, left, 0, bins - 1, Enumerable.Range(0, bins).Select(i => (byte)i).ToArray());

    [Fact]
    public void EncodeThenDecodeGivesTheFrameBack()
    {
        var bytes = ScopeFrameCodec.Encode(Frame(14_024_000, 1024));
        Assert.Equal(1058, bytes.Length);

        Assert.True(ScopeFrameCodec.TryDecode(bytes, out var frame));
        Assert.Equal(14_074_000, frame.CenterHz);
        Assert.Equal(100_000, frame.SpanHz);
        Assert.Equal(14_024_000, frame.WindowLeftHz);
        Assert.Equal(0, frame.FirstBin);
        Assert.Equal(1023, frame.LastBin);
        Assert.Equal(Frame(null, 1024).Bins, frame.Bins);
    }

    [Fact]
    public void AnAbsentWindowEdgeComesBackNull()
    {
        Assert.True(ScopeFrameCodec.TryDecode(ScopeFrameCodec.Encode(Frame(null, 8)), out var frame));
        Assert.Null(frame.WindowLeftHz);
    }

    [Fact]
    public void AZeroOrMismatchedBinCountIsRefused()
    {
        Assert.False(ScopeFrameCodec.TryDecode(ScopeFrameCodec.Encode(Frame(null, 0)), out _));

        var bytes = ScopeFrameCodec.Encode(Frame(null, 8));
        // Dropping or adding one byte leaves a length that does not fit the frame's bin count. A
        // 33-byte prefix is shorter than the 34 non-bin bytes seen in the 1024-bin case.
        Assert.False(ScopeFrameCodec.TryDecode(bytes[..^1], out _));
        Assert.False(ScopeFrameCodec.TryDecode(bytes.Concat(new byte[1]).ToArray(), out _));
        Assert.False(ScopeFrameCodec.TryDecode(bytes[..33], out _));
    }

    [Fact]
    public void MoreThan4096BinsThrowsOnEncode()
    {
        Assert.True(ScopeFrameCodec.TryDecode(ScopeFrameCodec.Encode(Frame(null, 4096)), out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScopeFrameCodec.Encode(Frame(null, 4097)));
    }
}
