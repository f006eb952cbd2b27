/*
 * Tests WebSocketProtocol over a real loopback socket pair. A control envelope sent from the
 * remote side must arrive with its type, id and payload, and a close frame must read as null. A
 * binary message, a wrong envelope version or an oversized text message must make
 * ReceiveControlAsync throw InvalidDataException. A binary packet from BinaryPacketCodec must also
 * cross from station to remote through ReceiveMessageAsync under the media size limit.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using FT710Remote.Protocol;

namespace FT710Remote.Tests;

/// <summary>Both ends of a WebSocket over a connected TCP pair on 127.0.0.1.</summary>
public sealed class WebSocketPair : IDisposable
{
    private readonly TcpClient _client = new();
    private readonly TcpClient _accepted;
    public WebSocket Station { get; }
    public WebSocket Remote { get; }

    public WebSocketPair()
    {
        // Port 0 lets the system pick a free loopback port, and Connect completes against the
        // listen backlog before AcceptTcpClient, so both calls can run on one thread.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        _accepted = listener.AcceptTcpClient();
        listener.Stop();
        // The accepted end acts as the WebSocket server and the connecting end as the client, and
        // the infinite keep-alive interval means neither end sends keep-alive pings.
        Station = WebSocket.CreateFromStream(_accepted.GetStream(), true, null, Timeout.InfiniteTimeSpan);
        Remote = WebSocket.CreateFromStream(_client.GetStream(), false, null, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        Station.Dispose();
        Remote.Dispose();
        _accepted.Dispose();
        _client.Dispose();
    }
}

public class WebSocketProtocolTests
{
    /// <summary>
    /// It is created once for the class, so its ten-second timer runs from when the class is first
    /// initialized and bounds all these tests together rather than each one.
    /// </summary>
    private static readonly CancellationToken Token = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    [Fact]
    public async Task AControlEnvelopeCrossesTheSocket()
    {
        using var pair = new WebSocketPair();
        var sent = ControlEnvelope.Create(MessageTypes.RadioCommand, new RadioCommandMessage("ptt"), 3);

        await WebSocketProtocol.SendControlAsync(pair.Remote, sent, Token);
        var received = await WebSocketProtocol.ReceiveControlAsync(pair.Station, Token);

        Assert.Equal(MessageTypes.RadioCommand, received!.Type);
        Assert.Equal(3, received.Id);
        Assert.Equal("ptt", received.Read<RadioCommandMessage>()!.Name);
    }

    [Fact]
    public async Task ACloseFrameGivesNull()
    {
        using var pair = new WebSocketPair();
        await pair.Remote.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", Token);
        Assert.Null(await WebSocketProtocol.ReceiveControlAsync(pair.Station, Token));
    }

    [Fact]
    public async Task ABinaryMessageOnTheControlPathThrows()
    {
        using var pair = new WebSocketPair();
        await WebSocketProtocol.SendBinaryAsync(pair.Remote, new byte[] { 1, 2, 3 }, Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => WebSocketProtocol.ReceiveControlAsync(pair.Station, Token));
    }

    [Fact]
    public async Task AnEnvelopeOfAnotherVersionThrows()
    {
        using var pair = new WebSocketPair();
        // Written by hand so that the version field can be set to 2.
        var json = """{"v":2,"type":"heartbeat","id":0,"data":{}}""";
        await pair.Remote.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => WebSocketProtocol.ReceiveControlAsync(pair.Station, Token));
    }

    [Fact]
    public async Task AMessageOverTheSizeLimitThrows()
    {
        using var pair = new WebSocketPair();
        var text = new byte[ProtocolConstants.MaximumControlMessageBytes + 1];
        Array.Fill(text, (byte)' ');
        // This send is not awaited, because the receiver throws once the limit is passed and may
        // stop reading, so the send need not finish.
        _ = pair.Remote.SendAsync(text, WebSocketMessageType.Text, true, Token);
        await Assert.ThrowsAsync<InvalidDataException>(() => WebSocketProtocol.ReceiveControlAsync(pair.Station, Token));
    }

    [Fact]
    public async Task ABinaryPacketCrossesTheSocket()
    {
        using var pair = new WebSocketPair();
        var payload = new byte[20_000];
        Random.Shared.NextBytes(payload);
        var bytes = BinaryPacketCodec.Encode(new BinaryPacket(BinaryChannel.Audio, BinaryPacketKind.RxAudio, 9, 1, payload));

        // This test sends from station to remote, the opposite direction to the control test, and
        // reads with the media limit rather than the control one.
        await WebSocketProtocol.SendBinaryAsync(pair.Station, bytes, Token);
        var message = await WebSocketProtocol.ReceiveMessageAsync(pair.Remote, ProtocolConstants.MaximumMediaMessageBytes, Token);

        Assert.Equal(WebSocketMessageType.Binary, message!.Value.Type);
        Assert.True(BinaryPacketCodec.TryDecode(message.Value.Bytes, out var packet));
        Assert.Equal(9u, packet.Sequence);
        Assert.Equal(payload, packet.Payload.ToArray());
    }
}
