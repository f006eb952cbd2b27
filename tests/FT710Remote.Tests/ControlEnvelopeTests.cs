/*
 * Checks the JSON shape of a control envelope and how a radio command's arguments are read. Get
 * returns a typed argument, gives the fallback for a missing or null one, and throws for one of
 * the wrong shape.
 */
using System.Text.Json;
using FT710Remote.Protocol;

namespace FT710Remote.Tests;

public class ControlEnvelopeTests
{
    private static RadioCommandMessage Command(string json) => new("set.frequency",
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json));

    [Fact]
    public void CreateThenReadGivesTheMessageBackWithCamelCaseNamesAndNoNulls()
    {
        var envelope = ControlEnvelope.Create(MessageTypes.CommandResult, new CommandResultMessage(true, Data: "ok"), 7);

        // The options write camelCase names and drop nulls, so the unset middle field of the
        // result is absent from the JSON yet reads back as null.
        var json = JsonSerializer.Serialize(envelope, ProtocolJson.Options);
        Assert.Equal("""{"v":1,"type":"command.result","id":7,"data":{"success":true,"data":"ok"}}""", json);

        var read = JsonSerializer.Deserialize<ControlEnvelope>(json, ProtocolJson.Options)!;
        Assert.Equal(new CommandResultMessage(true, null, "ok"), read.Read<CommandResultMessage>());
    }

    [Fact]
    public void GetReadsAnArgumentOrGivesTheFallback()
    {
        var command = Command("""{"hz":14074000,"vfo":null}""");
        Assert.Equal(14_074_000, command.Get<long>("hz"));
        // A JSON null counts as missing, as does a command built with no arguments at all.
        Assert.Equal("a", command.Get("vfo", "a"));
        Assert.Equal(5, command.Get("missing", 5));
        Assert.Equal(5, new RadioCommandMessage("ptt").Get("hz", 5));
    }

    [Fact]
    public void GetOfAValueOfTheWrongShapeThrows()
    {
        Assert.Throws<JsonException>(() => Command("""{"hz":"fast"}""").Get<long>("hz", 1));
    }
}
