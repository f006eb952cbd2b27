using System.IO;
using System.Text.Json;

namespace FT710Remote.Macros;

/// <summary>
/// The macro buttons and the window's position, kept as JSON beside the licence files in
/// LocalApplicationData/FT710Remote.
/// </summary>
public static class MacroStore
{
    /// <summary>Four rows of the window's three columns.</summary>
    private const int DefaultButtonCount = 12;

    public sealed class Data
    {
        public double? Left { get; set; }
        public double? Top { get; set; }
        public List<MacroButton> Buttons { get; set; } = new();
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "macros.json");

    /// <summary>The stored macros; empty buttons when there is no file or it cannot be read.</summary>
    public static Data Load()
    {
        var path = FilePath;
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) is { } data)
                return data;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }

        return new Data { Buttons = Enumerable.Range(0, DefaultButtonCount).Select(_ => new MacroButton()).ToList() };
    }

    public static void Save(Data data)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(data));
    }

    /// <summary>
    /// Splits the text into CAT commands, each ending at its ';'; spaces and line breaks between
    /// them are ignored. A problem comes back with no commands.
    /// </summary>
    public static (List<string> Commands, string? Problem) Parse(string text)
    {
        var commands = new List<string>();
        var parts = text.Split(';');
        for (int i = 0; i < parts.Length; i++)
        {
            var body = parts[i].Trim();
            if (body.Length == 0) continue;
            // Only the text after the last ';' has none of its own.
            if (i == parts.Length - 1)
                return (new(), $"\"{body}\" has no closing ';'.");
            if (body.Length < 2 || !char.IsAsciiLetterUpper(body[0]) || !char.IsAsciiLetterUpper(body[1]))
                return (new(), $"\"{body};\" does not begin with the two letters of a CAT command.");
            commands.Add(body + ";");
        }
        return commands.Count == 0 ? (commands, "There is no CAT command in it.") : (commands, null);
    }
}
