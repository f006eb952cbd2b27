using System.Text.Json.Serialization;

namespace FT710Remote.Macros;

/// <summary>One button of the macros window: its name and the CAT commands it sends.</summary>
public sealed class MacroButton
{
    public string Name { get; set; } = "";
    public string Commands { get; set; } = "";

    [JsonIgnore]
    public bool IsEmpty => string.IsNullOrWhiteSpace(Commands);
}
