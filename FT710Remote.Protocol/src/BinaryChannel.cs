/*
 * Byte-sized enums tag binary WebSocket traffic by channel and by packet kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FT710Remote.Protocol;

public enum BinaryChannel : byte
{
	Audio = 1,
	Scope = 2
}

public enum BinaryPacketKind : byte
{
	RxAudio = 1,
	TxAudio = 2,
	ScopeFrame = 3
}
