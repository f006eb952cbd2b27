namespace FT710Remote.Cat;

/// <summary>Tells a CAT read, which the radio answers, from a set or an action, which it does not.</summary>
public static class CatCommandClassifier
{
    /// <summary>
    /// Commands whose read names what it reads, with the selector's length: "MD0;" reads the main
    /// band's mode, where "MD03;" sets it.
    /// </summary>
    private static readonly Dictionary<string, int> ReadSelectors = new()
    {
        ["AG"] = 1, ["BC"] = 1, ["BP"] = 2, ["CO"] = 2, ["EX"] = 6, ["GT"] = 1, ["IS"] = 1, ["MD"] = 1,
        ["NA"] = 1, ["NB"] = 1, ["NL"] = 1, ["NR"] = 1, ["PA"] = 1, ["RA"] = 1, ["RG"] = 1, ["RL"] = 1,
        ["RM"] = 1, ["SH"] = 1, ["SM"] = 1, ["SQ"] = 1,
    };

    /// <summary>Actions that carry no value and answer nothing, such as "AB;" (VFO A to B) and "SV;" (swap).</summary>
    private static readonly HashSet<string> Actions = new() { "AB", "AM", "BA", "DN", "MA", "QI", "QR", "RC", "SV", "UP", "ZI" };

    /// <summary>True for a read: the two-letter name alone, or with the selector that its read takes.</summary>
    public static bool ExpectsReply(string command)
    {
        var body = command.Trim().TrimEnd(';');
        if (body.Length < 2) return false;
        var name = body[..2].ToUpperInvariant();
        return !Actions.Contains(name) && body.Length - 2 == ReadSelectors.GetValueOrDefault(name);
    }
}
