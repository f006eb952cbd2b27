/*
 * Converts packets to and from a fixed 24-byte little-endian header followed by the payload bytes.
 * Encode writes the magic, a constant 1, channel, kind, a zero byte, sequence, timestamp and
 * payload length in that order. TryDecode reads the same layout back and returns false instead of
 * throwing on any mismatch.
 */
using System;
using System.Buffers.Binary;

namespace FT710Remote.Protocol;

public readonly record struct BinaryPacket(
    BinaryChannel Channel,
    BinaryPacketKind Kind,
    uint Sequence,
    long TimestampTicks,
    ReadOnlyMemory<byte> Payload);

public static class BinaryPacketCodec
{
    private const uint Magic = 0x3152_5446; // "FTR1"

    public const int HeaderSize = 24;

    public static byte[] Encode(BinaryPacket packet)
    {
        // The array holds the header plus the payload, e.g. a 10-byte payload gives 34 bytes with
        // 10 written at offset 20.
        var bytes = new byte[HeaderSize + packet.Payload.Length];
        Span<byte> span = bytes;
        BinaryPrimitives.WriteUInt32LittleEndian(span, Magic);
        span[4] = 1;
        span[5] = (byte)packet.Channel;
        span[6] = (byte)packet.Kind;
        span[7] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], packet.Sequence);
        BinaryPrimitives.WriteInt64LittleEndian(span[12..], packet.TimestampTicks);
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], packet.Payload.Length);
        packet.Payload.Span.CopyTo(span[HeaderSize..]);
        return bytes;
    }

    public static bool TryDecode(ReadOnlyMemory<byte> bytes, out BinaryPacket packet)
    {
        packet = default;
        if (bytes.Length < HeaderSize)
        {
            return false;
        }

        var span = bytes.Span;
        if (BinaryPrimitives.ReadUInt32LittleEndian(span) != Magic || span[4] != 1)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(span[20..]);
        // The length must be non-negative, within the media limit and exactly match the buffer, so
        // truncated input and trailing bytes both fail.
        if (length is < 0 or > ProtocolConstants.MaximumMediaMessageBytes || bytes.Length != HeaderSize + length)
        {
            return false;
        }

        var channel = (BinaryChannel)span[5];
        var kind = (BinaryPacketKind)span[6];
        // Only channel bytes 1–2 and kind bytes 1–3 are accepted; byte 7 is not checked.
        if (span[5] is < 1 or > 2 || span[6] is < 1 or > 3)
        {
            return false;
        }

        // The payload is a slice of the input memory, so it shares storage with the caller's
        // buffer.
        packet = new BinaryPacket(
            channel,
            kind,
            BinaryPrimitives.ReadUInt32LittleEndian(span[8..]),
            BinaryPrimitives.ReadInt64LittleEndian(span[12..]),
            bytes[HeaderSize..]);
        return true;
    }
}
