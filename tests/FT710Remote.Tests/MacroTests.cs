/*
 * Checks that MacroStore.Parse splits macro text into CAT commands, or names a problem and returns
 * no commands. Checks that CatCommandClassifier expects a reply only for a bare read or a read
 * with its selector. Checks that the store starts with twelve empty buttons and saves and reloads
 * them together with the window position.
 */
using FT710Remote.Cat;
using FT710Remote.Macros;

namespace FT710Remote.Tests;

public class MacroTests
{
    [Fact]
    public void ParseSplitsTheCommandsAndIgnoresSpacesAndLineBreaks()
    {
        var (commands, problem) = MacroStore.Parse(" FA014074000; MD03;\r\n  IF;\n");
        Assert.Null(problem);
        Assert.Equal(new[] { "FA014074000;", "MD03;", "IF;" }, commands);
    }

    /// <summary>
    /// A trailing "MD03" has no ';' of its own; "12;" has no letters; "F;" has only one; "fa;" is
    /// lower case, which does not count. In "FA; 12;" the valid FA is dropped too.
    /// </summary>
    [Theory]
    [InlineData("", "no CAT command")]
    [InlineData(" \r\n ", "no CAT command")]
    [InlineData("FA014074000; MD03", "no closing")]
    [InlineData("FA; 12;", "two letters")]
    [InlineData("F;", "two letters")]
    [InlineData("fa;", "two letters")]
    public void ParseNamesTheProblemAndGivesNoCommands(string text, string problem)
    {
        var (commands, found) = MacroStore.Parse(text);
        Assert.Contains(problem, found);
        Assert.Empty(commands);
    }

    /// <summary>
    /// MD takes a one-character selector, so "MD0;" is a read and "MD03;" a set. KP is a read only
    /// when bare; TX1 and VS1 carry values. AB and SV are actions and never expect a reply.
    /// </summary>
    [Theory]
    [InlineData("FA;", true)]
    [InlineData("IF;", true)]
    [InlineData("KP;", true)]
    [InlineData("MD0;", true)]
    [InlineData("FA014074000;", false)]
    [InlineData("MD03;", false)]
    [InlineData("TX1;", false)]
    [InlineData("VS1;", false)]
    [InlineData("AB;", false)]
    [InlineData("SV;", false)]
    public void ExpectsReplyOnlyForReads(string command, bool read)
    {
        Assert.Equal(read, CatCommandClassifier.ExpectsReply(command));
    }
}

public class MacroStoreTests
{
    [Fact]
    public void WithNoFileTheStoreHoldsTwelveEmptyButtonsAndSaveThenLoadGivesThemBack()
    {
        // Each test run has a new, empty LocalApplicationData (TestEnvironment).
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FT710Remote", "macros.json");
        Assert.False(File.Exists(file));

        var data = MacroStore.Load();
        Assert.Null(data.Left);
        Assert.Equal(12, data.Buttons.Count);
        Assert.All(data.Buttons, b => Assert.True(b.IsEmpty));

        data.Left = 120.5;
        data.Top = 80;
        // A named button with commands shows that the buttons, not only the position, survive the
        // round trip.
        data.Buttons[0] = new MacroButton { Name = "FT8 20m", Commands = "FA014074000; MD0C;" };
        MacroStore.Save(data);

        var loaded = MacroStore.Load();
        Assert.True(File.Exists(file));
        Assert.Equal((120.5, 80.0), (loaded.Left, loaded.Top));
        Assert.Equal(data.Buttons.Select(b => (b.Name, b.Commands)), loaded.Buttons.Select(b => (b.Name, b.Commands)));
    }
}
