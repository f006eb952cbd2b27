// Plays both peers on 127.0.0.1: a remote sends a radio command to a station, the station
// answers with a command result and then sends one scope frame in a binary packet.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using FT710Remote.Protocol;

var token = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
using var remoteTcp = new TcpClient();
await remoteTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, token);
using var stationTcp = await listener.AcceptTcpClientAsync(token);
listener.Stop();
using var station = WebSocket.CreateFromStream(stationTcp.GetStream(), true, null, Timeout.InfiniteTimeSpan);
using var remote = WebSocket.CreateFromStream(remoteTcp.GetStream(), false, null, Timeout.InfiniteTimeSpan);

// Remote: ask the station to tune VFO A.
var arguments = new Dictionary<string, JsonElement>
{
    ["vfo"] = JsonSerializer.SerializeToElement("a"),
    ["hz"] = JsonSerializer.SerializeToElement(14_074_000L),
};
await WebSocketProtocol.SendControlAsync(remote,
    ControlEnvelope.Create(MessageTypes.RadioCommand, new RadioCommandMessage("set.frequency", arguments), id: 1), token);

// Station: read the command and answer it.
var request = (await WebSocketProtocol.ReceiveControlAsync(station, token))!;
var command = request.Read<RadioCommandMessage>()!;
Console.WriteLine($"station: {request.Type} #{request.Id} {command.Name} vfo={command.Get<string>("vfo")} hz={command.Get<long>("hz")}");
await WebSocketProtocol.SendControlAsync(station,
    ControlEnvelope.Create(MessageTypes.CommandResult, new CommandResultMessage(true, Data: "14074000"), request.Id), token);

// Remote: read the answer.
var answer = (await WebSocketProtocol.ReceiveControlAsync(remote, token))!;
var result = answer.Read<CommandResultMessage>()!;
Console.WriteLine($"remote: {answer.Type} #{answer.Id} success={result.Success} data={result.Data}");

// Station: one scope frame of 16 bins, carried in a binary packet on the Scope channel.
var bins = Enumerable.Range(0, 16).Select(i => (byte)(i * 16)).ToArray();
var frame = new ScopeFrameMessage(14_074_000, 50_000, 14_049_000, 0, bins.Length - 1, bins);
var packet = new BinaryPacket(BinaryChannel.Scope, BinaryPacketKind.ScopeFrame, 1, DateTime.UtcNow.Ticks, ScopeFrameCodec.Encode(frame));
await WebSocketProtocol.SendBinaryAsync(station, BinaryPacketCodec.Encode(packet), token);

// Remote: unwrap the packet, then the frame.
var message = (await WebSocketProtocol.ReceiveMessageAsync(remote, ProtocolConstants.MaximumMediaMessageBytes, token))!.Value;
if (!BinaryPacketCodec.TryDecode(message.Bytes, out var received) || !ScopeFrameCodec.TryDecode(received.Payload.Span, out var scope))
{
    Console.WriteLine("remote: the scope packet did not decode");
    return 1;
}
Console.WriteLine($"remote: {received.Channel}/{received.Kind} #{received.Sequence} centre={scope.CenterHz} span={scope.SpanHz} " +
                  $"left={scope.WindowLeftHz} bins={scope.Bins.Length} [{string.Join(' ', scope.Bins)}]");
return 0;
