/*
 * Lists built-in skills, your skills and MCP servers in three sections, each row a monospaced name
 * with optional info and a tag. Build records a text snapshot of all three lists; Shown compares a
 * fresh snapshot to it and rebuilds only when they differ. The open buttons create the folder or
 * mcp.json if needed before opening.
 */
using Ralvotor.App.Services;
using Ralvotor.Core;
using Ralvotor.Core.Preferences;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Ralvotor.App.Views.Preferences;

/// Skills and MCP: shipped with Ralvotor, yours, then MCP servers.
/// Folders that do not exist yet are created when opened.
sealed class SkillsPage : SettingsPage
{
    /// <summary>
    /// Snapshot from the last Build; compared in Shown.
    /// </summary>
    string shownLists;

    public SkillsPage()
        : base("SettingsSkills")
    {
    }

    public override void Shown()
    {
        // New folder does not announce itself: look again each time the page comes back, rebuilding
        // only when what is there moved on.
        if (IsLoaded && Lists() != shownLists) RebuildSoon();
    }

    /// <summary>
    /// One line per entry, in list order, built from each item's string form; any added, removed,
    /// reordered or changed entry gives a different string.
    /// </summary>
    static string Lists() =>
        string.Join("\n", SkillList.BuiltIn().Select(skill => "" + skill).Concat(SkillList.Yours().Select(skill => "" + skill))
            .Concat(SkillList.McpServers().Select(server => "" + server)));

    protected override void Build(StackPanel into)
    {
        // Recorded here so Shown compares against what this build shows.
        shownLists = Lists();
        var builtIn = SkillList.BuiltIn();
        var yours = SkillList.Yours();
        var servers = SkillList.McpServers();
        var builtInNames = new HashSet<string>(builtIn.Select(skill => skill.Name));

        into.Children.Add(Form.Section(Loc.L("Ralvotor 自带的技能", "Skills that come with Ralvotor"),
            builtIn.Select(skill => (UIElement)Named(skill.Name, skill.Note, null)), null, "SkillsBuiltIn"));

        // A skill you add that carries the same name as a built-in one shadows it on purpose; it is
        // not an error.
        var rows = new List<UIElement>();
        if (yours.Count == 0) rows.Add(Form.Note(Loc.L("还没有。", "None yet."), "DimBrush"));
        // A name found among the built-in names gets the Replaces tag; a null tag adds no mark.
        rows.AddRange(yours.Select(skill =>
            (UIElement)Named(skill.Name, skill.Note, builtInNames.Contains(skill.Name) ? Loc.L("替换了自带的同名技能", "Replaces the built-in one") : null)));
        rows.Add(Form.Row(Loc.L("技能文件夹", "Skills folder"), Form.Button(Loc.L("打开文件夹", "Open folder"), OpenSkills, "OpenSkillsFolder")));
        into.Children.Add(Form.Section(Loc.L("你加的技能", "Your skills"), rows, null, "SkillsYours"));

        var mcp = new List<UIElement>();
        if (servers.Count == 0) mcp.Add(Form.Note(Loc.L("还没有。", "None yet."), "DimBrush"));
        // Disabled servers are marked Off; enabled ones get no tag.
        mcp.AddRange(servers.Select(server => (UIElement)Named(server.Name, server.Detail, server.Enabled ? null : Loc.L("停用", "Off"))));
        mcp.Add(Form.Row(Loc.L("配置文件 mcp.json", "Config file mcp.json"), Form.Button(Loc.L("打开文件夹", "Open folder"), OpenMcp, "OpenMcpFolder")));
        into.Children.Add(Form.Section(Loc.L("MCP 服务器", "MCP servers"), mcp, null, "SkillsMcp"));
    }

    static Grid Named(string name, string info, string tag)
    {
        var text = new StackPanel { Orientation = Orientation.Vertical, Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var title = Form.Text(name, 0, "FgBrush");
        title.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];
        text.Children.Add(title);
        // The info button appears only when there is text to show.
        if (info.Length > 0) text.Children.Add(Form.Info(Loc.L(name + " 的说明", "About " + name), info));
        if (tag is not null)
        {
            var mark = Form.Text(tag, -2, "OrangeBrush");
            mark.Margin = new Thickness(6, 0, 0, 0);
            text.Children.Add(mark);
        }
        return Form.Row(text, null, true);
    }

    static void OpenSkills()
    {
        // Nothing is opened when EnsureMine returns null.
        var folder = SkillList.EnsureMine();
        if (folder is not null) Shell.Open(folder);
    }

    static void OpenMcp()
    {
        // Ensures mcp.json in the default folder, then reveals the file; a null result opens
        // nothing.
        var file = SkillList.EnsureMcpFile(RalvotorPaths.DefaultFolder);
        if (file is not null) Shell.Reveal(file);
    }
}
