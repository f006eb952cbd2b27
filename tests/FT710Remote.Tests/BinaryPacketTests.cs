/*
 * Builds a packet with a known header and a counting payload, then checks that decoding gives
 * every field back. It also checks that TryDecode returns false, rather than throwing, for a
 * changed header byte, a length that disagrees with the buffer, or a payload over the cap.
 */
using System.Buffers.Binary;
using FT710Remote.Protocol;

namespace FT710Remote.Tests;

public class BinaryPacketTests
{
    /// <summary>
    /// Payload bytes count up from 0, so a shifted or cut payload shows in the comparison. The
    /// default of 100 bytes gives a 124-byte packet.
    /// </summary>
    private static byte[] Encoded(int payloadLength = 100) => BinaryPacketCodec.Encode(new BinaryPacket(
        BinaryChannel.Audio, BinaryPacketKind.TxAudio, 42, 638_000_000_000_000_000,
        Enumerable.Range(0, payloadLength).Select(i => (byte)i).ToArray()));

    [Fact]
    public void EncodeThenDecodeGivesThePacketBack()
    {
        var bytes = Encoded();
        // 100 payload bytes plus a 24-byte header, so the payload starts at offset 24, as the last
        // assertion expects.
        Assert.Equal(124, bytes.Length);

        Assert.True(BinaryPacketCodec.TryDecode(bytes, out var packet));
        Assert.Equal(BinaryChannel.Audio, packet.Channel);
        Assert.Equal(BinaryPacketKind.TxAudio, packet.Kind);
        Assert.Equal(42u, packet.Sequence);
        Assert.Equal(638_000_000_000_000_000, packet.TimestampTicks);
        Assert.Equal(bytes[24..], packet.Payload.ToArray());
    }

    /// <summary>
    /// Each case overwrites one header byte: the magic at 0, the version at 4, the channel at 5 and
    /// the kind at 6. The below and above values sit on each side of the range that decoding
    /// accepts.
    /// </summary>
    [Theory]
    [InlineData(0, 0x47)]  // magic
    [InlineData(4, 2)]     // version
    [InlineData(5, 0)]     // channel below range
    [InlineData(5, 3)]     // channel above range
    [InlineData(6, 0)]     // kind below range
    [InlineData(6, 4)]     // kind above range
    public void AHeaderByteOutOfItsRangeIsRefused(int offset, byte value)
    {
        var bytes = Encoded();
        bytes[offset] = value;
        Assert.False(BinaryPacketCodec.TryDecode(bytes, out _));
    }

    [Fact]
    public void ALengthThatDoesNotFillTheBufferExactlyIsRefused()
    {
        // One byte extra, one byte short, and 23 bytes (less than a whole header) are all refused.
        // Then the four bytes at offset 20, written as a little-endian -1, are refused even though
        // the buffer is otherwise intact.
        var bytes = Encoded();
        Assert.False(BinaryPacketCodec.TryDecode(bytes.Concat(new byte[1]).ToArray(), out _));
        Assert.False(BinaryPacketCodec.TryDecode(bytes[..^1], out _));
        Assert.False(BinaryPacketCodec.TryDecode(bytes[..23], out _));

        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(20), -1);
        Assert.False(BinaryPacketCodec.TryDecode(bytes, out _));
    }

    [Fact]
    public void APayloadOverTheCapIsRefused()
    {
        // A payload of 131072 bytes is the largest accepted; one byte more is refused.
        Assert.True(BinaryPacketCodec.TryDecode(Encoded(131072), out _));
        Assert.False(BinaryPacketCodec.TryDecode(Encoded(131073), out _));
    }
}
