/*
 * Control messages travel as JSON text frames and other payloads as binary frames over one
 * WebSocket. Both receive paths rely on ReceiveMessageAsync, which joins fragments up to a byte
 * cap and returns null when the peer closes. Control receive then rejects non-text frames, a null
 * JSON value and any envelope whose version differs from Version. The constants hold the size
 * caps, code lifetimes and heartbeat timings.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;

namespace FT710Remote.Protocol;

/// <summary>
/// Bumped whenever the control vocabulary changes incompatibly and deliberately.
/// </summary>
public static class ProtocolConstants
{
	public const int Version = 1;
	/// <summary>
	/// Control cap of 262,144 bytes, passed to ReceiveMessageAsync by ReceiveControlAsync.
	/// </summary>
	public const int MaximumControlMessageBytes = 256 * 1024;
	public const int MaximumMediaMessageBytes = 128 * 1024;
	/// <summary>
	/// Both code lifetimes are 900 seconds, that is 15 minutes.
	/// </summary>
	public const int ShareCodeLifetimeSeconds = 15 * 60;
	public const int DirectPairingCodeLifetimeSeconds = 15 * 60;
	public const int NormalHeartbeatMilliseconds = 1_000;
	/// <summary>
	/// A 150 ms transmit heartbeat fits about three times inside the 500 ms transmit watchdog.
	/// </summary>
	public const int TransmitHeartbeatMilliseconds = 150;
	public const int TransmitWatchdogMilliseconds = 500;
}

public static class WebSocketProtocol
{
	public static Task SendControlAsync(WebSocket socket, ControlEnvelope message, CancellationToken cancellationToken)
	{
		// Uses the shared options, so property names are camelCase and null properties are left
		// out.
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options);
		return socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
	}

	public static async Task<ControlEnvelope?> ReceiveControlAsync(WebSocket socket, CancellationToken cancellationToken)
	{
		var message = await ReceiveMessageAsync(socket, ProtocolConstants.MaximumControlMessageBytes, cancellationToken);
		if (message is null)
			return null;
		if (message.Value.Type != WebSocketMessageType.Text)
			throw new InvalidDataException("Expected a control message.");

		// A JSON null becomes an error here, because a null return is kept to mean the socket
		// closed.
		var envelope = JsonSerializer.Deserialize<ControlEnvelope>(message.Value.Bytes.Span, ProtocolJson.Options)
			?? throw new InvalidDataException("Control message was empty.");
		if (envelope.Version != ProtocolConstants.Version)
			throw new InvalidDataException("Unsupported protocol version.");
		return envelope;
	}

	public static Task SendBinaryAsync(WebSocket socket, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
		socket.SendAsync(payload, WebSocketMessageType.Binary, endOfMessage: true, cancellationToken).AsTask();

	public static async Task<(WebSocketMessageType Type, ReadOnlyMemory<byte> Bytes)?> ReceiveMessageAsync(
		WebSocket socket,
		int maximumBytes,
		CancellationToken cancellationToken)
	{
		// The buffer is at most 16 KiB. Longer messages arrive over several loop passes and build
		// up in the stream.
		byte[] buffer = new byte[Math.Min(maximumBytes, 16 * 1024)];
		using var stream = new MemoryStream();
		while (true)
		{
			var result = await socket.ReceiveAsync(buffer, cancellationToken);
			if (result.MessageType == WebSocketMessageType.Close)
				return null;
			// The check runs before writing, so a message of exactly maximumBytes is accepted and
			// one byte more throws; for example, a 262,145-byte control message fails.
			if (stream.Length + result.Count > maximumBytes)
				throw new InvalidDataException("WebSocket message is too large.");
			stream.Write(buffer, 0, result.Count);
			// The type comes from the final fragment. ToArray copies the bytes so they outlive the
			// disposed stream.
			if (result.EndOfMessage)
				return (result.MessageType, stream.ToArray());
		}
	}
}
