/*
 * Checks the preference and shell helpers, several of which keep static state. Settings persists
 * values to settings.json in the test support folder, and Localizer, LanguageOverride and
 * NewTaskDefaults read or write process-wide values. Tests that change such values put them back
 * in finally blocks. The rest call pure functions with worked inputs: folder labels, skill and MCP
 * listings, natural sort, colours, tints, display overrides, window placement and startup entries.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Ralvotor.Core.Model;
using Ralvotor.Core.Preferences;
using Ralvotor.Core.Shell;

namespace Ralvotor.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void ValuesPersistInTheSupportFolderAndRaiseChangedOnce()
    {
        List<string> changed = [];
        Settings.Changed += changed.Add;
        try
        {
            Settings.Set("test.number", 2.5);
            // Setting the same value again raises no Changed, so four calls report three keys.
            Settings.Set("test.number", 2.5);
            Settings.Set("test.flag", true);
            Settings.Set("test.list", new JsonArray(1, 2));
            Assert.Equal(["test.number", "test.flag", "test.list"], changed);
            Assert.Equal(2.5, Settings.GetNumber("test.number"));
            // GetString on a stored number gives null rather than its text.
            Assert.Null(Settings.GetString("test.number"));
            Assert.True(Settings.GetBool("test.flag", defaultValue: false));
            Assert.True(Settings.GetBool("test.missing", defaultValue: true));
            // The value is already in settings.json in the support folder.
            string saved = File.ReadAllText(Path.Combine(TestSetup.Support, "settings.json"));
            Assert.Equal(2.5, JsonNode.Parse(saved)!["test.number"]!.GetValue<double>());

            // Get hands out a copy: adding to it leaves the stored list at two items.
            Settings.Get("test.list")!.AsArray().Add(3);
            Assert.Equal(2, Settings.Get("test.list")!.AsArray().Count);
            // Setting null removes the key.
            Settings.Set("test.number", null);
            Assert.Null(Settings.Get("test.number"));
        }
        finally { Settings.Changed -= changed.Add; }
    }

    [Fact]
    public void AReopenIsNeededOnlyWhenThePickDiffersFromTheControlsLanguage()
    {
        LanguageOverride.Picked = null;
        // With no pick no reopen is needed. A pick needs one only when its language differs from
        // the controls' culture; languages are compared, so zh matches zh-CN, and system is
        // compared against the installed UI language.
        Assert.False(LanguageOverride.NeedsReopen("en-US"));
        LanguageOverride.Picked = "zh";
        Assert.True(LanguageOverride.NeedsReopen("en-US"));
        Assert.False(LanguageOverride.NeedsReopen("zh-CN"));
        LanguageOverride.Picked = "system";
        Assert.False(LanguageOverride.NeedsReopen(System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName + "-XX"));
        LanguageOverride.Picked = null;
    }

    [Fact]
    public void TheLanguageIsChosenAndAnnouncedOnlyWhenItChanges()
    {
        int changes = 0;
        void Count() => changes++;
        Localizer.Changed += Count;
        try
        {
            // The count starts from English, so only the move to zh is announced; using zh a
            // second time is not.
            Localizer.Use("en");
            Localizer.Use("zh");
            // L returns its first argument while Chinese is in use.
            Assert.Equal(("zh", "zh-CN", "中"), (Localizer.Code, Localizer.Culture.Name, Localizer.L("中", "en")));
            Localizer.Use("zh");
            Assert.Equal(1, changes);
        }
        finally
        {
            Localizer.Use("en");
            Localizer.Changed -= Count;
        }
    }

    [Fact]
    public void MatchSystemMeansWindowsLanguageNotTheCultureSetAtLaunch()
    {
        var launched = CultureInfo.CurrentUICulture;
        bool systemChinese = CultureInfo.InstalledUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
        // Started in the other language: the launch set the controls' culture to that pick.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(systemChinese ? "en-US" : "zh-CN");
        try
        {
            Localizer.Use(systemChinese ? "en" : "zh");
            // system must resolve from the installed UI culture, not from CurrentUICulture, so it
            // gives the system's language even though the controls were switched to the other one.
            Localizer.Use("system");
            Assert.Equal(systemChinese ? "zh" : "en", Localizer.Code);
        }
        finally
        {
            CultureInfo.CurrentUICulture = launched;
            Localizer.Use("en");
        }
    }

    [Fact]
    public void PathsAreShownWithTheHomeFolderAsATilde()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Home with a trailing separator becomes ~ alone, and a child keeps its separator. Home
        // followed directly by x is a different folder and is shown unchanged.
        Assert.Equal("~", RalvotorPaths.Label(home + Path.DirectorySeparatorChar));
        Assert.Equal("~" + Path.DirectorySeparatorChar + "a", RalvotorPaths.Label(Path.Combine(home, "a")));
        Assert.Equal(home + "x", RalvotorPaths.Label(home + "x"));
        Assert.Equal("", RalvotorPaths.Label(""));
        // DefaultFolder reads the defaultFolder setting and falls back to home once the setting is
        // removed.
        Settings.Set("defaultFolder", "/chosen");
        try { Assert.Equal("/chosen", RalvotorPaths.DefaultFolder); }
        finally { Settings.Set("defaultFolder", null); }
        Assert.Equal(home, RalvotorPaths.DefaultFolder);
    }
}

public class NewTaskDefaultsTests
{
    private static ModelCatalog Catalog(string defaultId = "all")
    {
        ModelCatalog catalog = new();
        catalog.Take(Json.Parse($$"""
            {"options":[{"id":"all","name":"All","piID":"a"},{"id":"low","name":"Low","piID":"l","think":["low"]}],"defaultID":"{{defaultId}}"}
            """));
        return catalog;
    }

    [Fact]
    public void PickedDefaultsAreSavedAndClampedToTheModel()
    {
        ModelCatalog catalog = Catalog();
        // High is picked first and then a model that offers only Low, so the saved think ends up
        // clamped to Low.
        NewTaskDefaults.PickThink(ThinkLevel.High, catalog);
        NewTaskDefaults.PickMode(RunMode.Manual);
        NewTaskDefaults.PickModel(catalog.Named("low")!, catalog);
        try
        {
            Assert.Equal(("low", ThinkLevel.Low, RunMode.Manual), (NewTaskDefaults.Model(catalog).Id, NewTaskDefaults.Think(catalog), NewTaskDefaults.Mode));
            // The saved object holds model, think and mode in that order, written as wire names.
            Assert.Equal("""{"model":"low","think":"low","mode":"manual"}""", NewTaskDefaults.Saved().ToJsonString());
        }
        finally
        {
            foreach (string key in new[] { NewTaskDefaults.ModelKey, NewTaskDefaults.ThinkKey, NewTaskDefaults.ModeKey }) Settings.Set(key, null);
        }
    }

    [Fact]
    public void ADraftFollowsTheDefaultUnlessItWasPickedByHand()
    {
        ModelCatalog catalog = Catalog();
        DraftSetup before = new(catalog.Named("all")!, ThinkLevel.Medium);
        DraftSetup now = new(catalog.Named("low")!, ThinkLevel.Low);
        // A draft that equals the old default follows the new one.
        Assert.Equal(now, DraftFollowing.AfterNewList(before, before, now, catalog));
        DraftSetup picked = new(catalog.Named("all")!, ThinkLevel.Max);
        // A draft on the old default's model, even with Max picked, lands on low with Low, because
        // low offers nothing higher.
        Assert.Equal(new DraftSetup(catalog.Named("low")!, ThinkLevel.Low), DraftFollowing.AfterNewList(picked, before, now, catalog));
        DraftSetup own = new(catalog.Named("low")!, ThinkLevel.Low);
        // When the default has not changed, a draft of its own is kept. A new default think is
        // clamped to what the draft's model offers.
        Assert.Equal(own, DraftFollowing.AfterNewList(own, before, before, catalog));
        Assert.Equal(ThinkLevel.Low, DraftFollowing.AfterDefaultThink(own, ThinkLevel.Max).Think);
    }
}

public class SkillsTests
{
    [Fact]
    public void SkillsAreListedFromTheirFrontMatterInNaturalOrder()
    {
        string folder = Directory.CreateTempSubdirectory("ralvotor-skills-").FullName;
        void Skill(string name, string text)
        {
            Directory.CreateDirectory(Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, name, "SKILL.md"), text);
        }
        // A folded description joins its lines with a space, and step-2 takes its name from its
        // folder. The underscore folder and the folder without SKILL.md are left out.
        Skill("step-10", "---\nname: step-10\ndescription: >\n  ten\n  steps\n---\nbody");
        Skill("step-2", "---\ndescription: 'two'\n---");
        Skill("_hidden", "---\nname: no\n---");
        Skill("docx", "---\nname: docx\ndescription: mine\n---");
        Directory.CreateDirectory(Path.Combine(folder, "empty"));

        IReadOnlyList<Listed> listed = SkillList.ListedIn(folder);
        Assert.Equal(["docx", "step-2", "step-10"], listed.Select(skill => skill.Name));
        // docx is listed with a fixed note instead of its own description.
        Assert.Equal(["Create, edit and read Word documents", "two", "ten steps"], listed.Select(skill => skill.Note));
    }

    [Fact]
    public void McpServersAreReadAndTheExampleIsWrittenOnce()
    {
        string file = SkillList.McpFile;
        // The file is deleted first, so EnsureMcpFile writes the example: one disabled server
        // whose detail ends with the folder passed in.
        if (File.Exists(file)) File.Delete(file);
        Assert.Equal(file, SkillList.EnsureMcpFile("/work"));
        McpServer example = Assert.Single(SkillList.McpServers());
        Assert.Equal(("example-files", false), (example.Name, example.Enabled));
        Assert.EndsWith("/work", example.Detail);

        File.WriteAllText(file, """{"mcpServers":{"web":{"url":"https://example.com/mcp"},"b":"x"}}""");
        // An existing file is left alone. An entry that is not an object is skipped, and a server
        // with a url is enabled.
        Assert.Equal(file, SkillList.EnsureMcpFile("/other"));
        Assert.Equal(new McpServer("web", "https://example.com/mcp", true), Assert.Single(SkillList.McpServers()));
    }

    [Fact]
    public void NumbersInNamesSortByValue()
    {
        string[] names = ["file-10", "File-2", "file-002b", "file-1"];
        // Compare ignores case and reads digit runs by value. 002 equals 2, and the trailing b
        // then puts file-002b after File-2.
        Array.Sort(names, NaturalOrder.Compare);
        Assert.Equal(["file-1", "File-2", "file-002b", "file-10"], names);
    }
}

public class LookTests
{
    [Fact]
    public void ShadesParseBlendAndMeasureContrast()
    {
        // #RRGGBB parses with full alpha, while a short code throws.
        Assert.Equal(new Shade(255, 0x12, 0x34, 0x56), Shade.Of("#123456"));
        Assert.Throws<FormatException>(() => Shade.Of("#12"));
        // A fraction scales onto 0 to 255: 0.10 × 255 = 25.5 rounds to 26, and half white over
        // black gives 0x80 in each channel.
        Assert.Equal(26, Shade.Black(.10).A);
        Assert.Equal("#FF808080", Shade.White(0.5).Over(Shade.Of("#000000")).Hex);
        // White on black gives the top contrast of 21, checked to six places.
        Assert.Equal(21, Shade.Contrast(Shade.Of("#FFFFFF"), Shade.Of("#000000")), 6);
    }

    [Fact]
    public void TintsReadSavedValuesAndFallBackToTheLook()
    {
        // The tuple reads 128, 128, 255, 0: both halves map to 128, 2.0 is clamped to 255 and -1.0
        // to 0.
        WindowTint tint = Looks.Tint(Look.Dark, new JsonArray(0.5, 2.0, -1.0), 0.5);
        Assert.Equal((128, 128, 255, 0), tint.Argb);
        // A list holding a non-number falls back to the look's default tint.
        Assert.Equal(WindowTint.DefaultFor(Look.Light), Looks.Tint(Look.Light, new JsonArray("x", 1, 1)));
        Assert.True(Looks.IsDefaultBackground(Look.Dark, (0, 0, 1)));
        // system follows the light flag, and an unknown name falls back to Dark.
        Assert.Equal(Look.Light, Looks.Effective("system", systemLight: true));
        Assert.Equal(Look.Dark, Looks.Effective("nonsense", systemLight: true));
    }

    [Fact]
    public void EveryInkHasABrushAndHighContrastMapsThem()
    {
        foreach (string brush in new[] { "FgBrush", "DimBrush", "FaintBrush", "BlueBrush", "GreenBrush", "OrangeBrush", "PurpleBrush", "CyanBrush", "RedBrush" })
        {
            Assert.Contains(LookPalette.Brushes, role => role.Key == brush);
            Assert.True(HighContrastPalette.Map.ContainsKey(brush), brush);
        }
    }

    [Fact]
    public void DisplayOverridesTextScaleAndPlacement()
    {
        // Unknown entries are ignored. Scale 3 comes out as 2.25, so the text factor is capped
        // there, and high contrast gives opacity 1 whatever value is passed.
        DisplayState state = DisplayState.Normal.With("hc=1, scale=3, effects=on, theme=light, nonsense");
        Assert.True(state.HighContrast);
        Assert.Equal(2.25, state.TextFactor);
        Assert.Equal(1, state.Opacity(0.3));
        Assert.True(TextScaleRestart.Needed(1.0, 1.25));
        // A restart is needed when the effective factor changes. 2.5 and 3 both sit above the cap,
        // so they give the same factor and no restart.
        Assert.False(TextScaleRestart.Needed(2.5, 3));
        // Placement keeps the window on screen. Placed over the box at 1800, an 880-wide window
        // would run past 1920, so X becomes 1920 − 880 = 1040.
        Assert.Equal(1040, SettingsLayout.Place(new ScreenBox(1800, 0, 1000, 800), new ScreenBox(0, 0, 1920, 1080), 880, 680).X);
    }

    [Fact]
    public void StartupEntriesAreNamedAndRecognised()
    {
        string program = Path.GetFullPath("ralvotor.exe");
        // Desktop is dropped from the name, and -Beta.2 becomes a space followed by Beta2.
        Assert.Equal("Ralvotor", StartupEntry.NameFor("RalvotorDesktop"));
        Assert.Equal("Ralvotor Beta2", StartupEntry.NameFor("RalvotorDesktop-Beta.2"));
        // The state bytes [2] and [3] read as enabled and as disabled by the user. A command for
        // another program reads as disabled, and the startup switch is matched regardless of case.
        Assert.Equal(StartupState.Enabled, StartupEntry.Read(StartupEntry.Command(program), program, [2]));
        Assert.Equal(StartupState.DisabledByUser, StartupEntry.Read(StartupEntry.Command(program), program, [3]));
        Assert.Equal(StartupState.Disabled, StartupEntry.Read("\"other.exe\" --startup", program, null));
        Assert.True(StartupEntry.StartedAtSignIn(["x", "--STARTUP"]));
    }
}
