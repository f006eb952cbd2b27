/*
 * Packs a scope frame into a 34-byte little-endian header followed by one byte per bin, and
 * unpacks it again. The header holds center, span and window-left as 64-bit values, the first and
 * last bin as 32-bit values, and the bin count as 16 bits. A missing window-left is sent as -1.
 * Decoding accepts only buffers whose length matches the header's count exactly.
 */
using System.Buffers.Binary;

namespace FT710Remote.Protocol;

/// <summary>
/// One complete radio scope frame.
/// </summary>
public readonly record struct ScopeFrameMessage(
	long CenterHz,
	long SpanHz,
	long? WindowLeftHz,
	int FirstBin,
	int LastBin,
	byte[] Bins);

/// <summary>
/// Scope metadata is deliberately fixed-length so the viewer can reject
/// short or torn frames.
/// </summary>
public static class ScopeFrameCodec
{
	/// <summary>
	/// 8 + 8 + 8 + 4 + 4 + 2 = 34 bytes before the bins.
	/// </summary>
	private const int MetadataSize = 34;

	public static byte[] Encode(ScopeFrameMessage frame)
	{
		if (frame.Bins.Length > 4096)
			throw new ArgumentOutOfRangeException(nameof(frame));

		var result = new byte[MetadataSize + frame.Bins.Length];
		var span = result.AsSpan();
		BinaryPrimitives.WriteInt64LittleEndian(span, frame.CenterHz);
		BinaryPrimitives.WriteInt64LittleEndian(span[8..], frame.SpanHz);
		BinaryPrimitives.WriteInt64LittleEndian(span[16..], frame.WindowLeftHz ?? -1);
		BinaryPrimitives.WriteInt32LittleEndian(span[24..], frame.FirstBin);
		BinaryPrimitives.WriteInt32LittleEndian(span[28..], frame.LastBin);
		BinaryPrimitives.WriteUInt16LittleEndian(span[32..], checked((ushort)frame.Bins.Length));
		frame.Bins.CopyTo(span[MetadataSize..]);
		return result;
	}

	public static bool TryDecode(ReadOnlySpan<byte> bytes, out ScopeFrameMessage frame)
	{
		frame = default;
		if (bytes.Length < MetadataSize)
			return false;
		int binCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes[32..]);
		// A 100-bin frame must be exactly 134 bytes; any trailing or missing bytes make it fail.
		if (binCount is < 1 or > 4096 ||
			bytes.Length != MetadataSize + binCount)
			return false;

		// Any negative value, not only -1, decodes as no window.
		long left = BinaryPrimitives.ReadInt64LittleEndian(bytes[16..]);
		frame = new ScopeFrameMessage(
			BinaryPrimitives.ReadInt64LittleEndian(bytes),
			BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]),
			left >= 0 ? left : null,
			BinaryPrimitives.ReadInt32LittleEndian(bytes[24..]),
			BinaryPrimitives.ReadInt32LittleEndian(bytes[28..]),
			bytes[MetadataSize..].ToArray());
		return true;
	}
}
