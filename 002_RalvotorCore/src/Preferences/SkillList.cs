using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralvotor.Core.Preferences;

/// <summary>Reads the skills in the data folder, and the MCP servers in its <c>mcp.json</c>, for Settings to list.</summary>
public static class SkillList
{
    /// <summary>The skills the person has added — the <c>skills</c> folder in the data folder.</summary>
    public static string Mine => Path.Combine(RalvotorPaths.Support, "skills");

    /// <summary>Where the skills that come with Ralvotor are kept.</summary>
    public static string BuiltInFolder => Path.Combine(RalvotorPaths.Support, "skills-builtin");

    /// <summary>Where the MCP servers are listed — <c>agent/mcp.json</c> in the data folder.</summary>
    public static string McpFile => Path.Combine(RalvotorPaths.Support, "agent", "mcp.json");

    /// <summary>What a skill is for, in a line or two — pointing somebody at the right one, not describing each one.
    /// Empty for a skill whose name says enough for itself.</summary>
    public static string? Note(string command) => command switch
    {
        "skill:docx" => Localizer.L("做、改、读 Word 文档", "Create, edit and read Word documents"),
        "skill:xlsx" => Localizer.L("做、改、读 Excel 表格", "Create, edit and read Excel spreadsheets"),
        "skill:pptx" => Localizer.L("做、改、读 PPT", "Create, edit and read PowerPoint decks"),
        "skill:pdf" => Localizer.L("读、合并、拆分、生成 PDF，填 PDF 表单", "Read, merge, split, create and fill in PDFs"),
        "skill:frontend-design" => Localizer.L("做网页时把样子做得讲究", "Make web pages look considered"),
        "skill:video" => Localizer.L("做视频、剪视频：先和你把要求定好再动手", "Make or edit videos, settling the brief with you first"),
        _ => null,
    };

    /// <summary>The skills Ralvotor ships with, less those kept behind the video skill.</summary>
    public static IReadOnlyList<Listed> BuiltIn()
    {
        // Names listed in the video skill's file are dropped here, so a skill that is only reached
        // through the video skill never shows in the built-in list.
        HashSet<string> hidden = BehindVideo();
        return [.. ListedIn(BuiltInFolder).Where(skill => !hidden.Contains(skill.Name))];
    }

    /// <summary>The skills the person has added.</summary>
    public static IReadOnlyList<Listed> Yours() => ListedIn(Mine);

    /// <summary>The names kept behind the video skill, in <c>_ralvotor/hyperframes-skills.txt</c> of the built-in folder —
    /// empty when the file cannot be read.</summary>
    private static HashSet<string> BehindVideo()
    {
        try
        {
            string text = File.ReadAllText(Path.Combine(BuiltInFolder, "_ralvotor", "hyperframes-skills.txt"));
            var names = new HashSet<string>();
            // Splitting on a null separator array splits on any whitespace, so the file may list
            // names one per line, space-separated or both; blank lines are dropped.
            foreach (string name in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                names.Add(name);
            return names;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable list hides nothing, and every built-in skill is shown.
            return [];
        }
    }

    /// <summary>The skills in a folder, each under the name its own <c>SKILL.md</c> gives it, with its note or its
    /// description. Only a folder holding a readable <c>SKILL.md</c> counts; hidden folders and those starting with
    /// <c>_</c> or <c>.</c> are skipped.</summary>
    internal static IReadOnlyList<Listed> ListedIn(string folder)
    {
        string[] folders;
        // A missing or unreadable skills folder lists no skills rather than failing the Settings
        // screen.
        try { folders = Directory.GetDirectories(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        var listed = new List<Listed>();
        foreach (string candidate in folders)
        {
            string folderName = Path.GetFileName(candidate);
            // Folders starting with "_" hold the app's own files, such as the video skill's list,
            // and are never skills.
            if (!folderName.StartsWith('_') && !folderName.StartsWith('.') &&
                !new DirectoryInfo(candidate).Attributes.HasFlag(FileAttributes.Hidden))
            {
                string skill;
                // A folder without a readable SKILL.md is skipped, so a half-copied skill never
                // shows.
                try { skill = File.ReadAllText(Path.Combine(candidate, "SKILL.md")); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                Dictionary<string, string> front = FrontMatter(skill);
                string? given = front.GetValueOrDefault("name");
                // An empty or absent name in the front matter falls back to the folder name.
                string name = given is { Length: > 0 } ? given : folderName;
                // A built-in note wins over the file's own description; with neither, the note is
                // empty rather than null.
                listed.Add(new Listed(name, Note("skill:" + name) ?? front.GetValueOrDefault("description") ?? ""));
            }
        }
        // Sorted by the name shown, not the folder, since the two can differ.
        listed.Sort((a, b) => NaturalOrder.Compare(a.Name, b.Name));
        return listed;
    }

    /// <summary>The <c>key: value</c> pairs between a skill file's first two <c>---</c> lines, without a YAML parser:
    /// indented lines continue the value before them, and quotes around a value are taken off.</summary>
    internal static Dictionary<string, string> FrontMatter(string text)
    {
        // CRLF is folded first so a lone "\r" can then split too, and a "\r\n" never leaves an
        // empty line between two real ones.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n', '\r');
        var result = new Dictionary<string, string>();
        // Without a leading "---" line there is no front matter, and the result is empty.
        if (lines.Length == 0 || lines[0].Trim() != "---") return result;
        string? folded = null;
        foreach (string line in lines.Skip(1))
        {
            // The second "---" ends the block; without one, every line to the end is read as front
            // matter.
            if (line.Trim() == "---") break;
            if (line.Length > 0 && (line[0] == '\t' || line[0] == ' '))
            {
                // An indented line before any key has nothing to continue and is dropped.
                if (folded is not null)
                {
                    string more = line.Trim();
                    // Pieces are joined with single spaces and empty pieces skipped, so
                    // "description: >" followed by two indented lines gives "a b", not " a b".
                    result[folded] = string.Join(' ', new[] { result.GetValueOrDefault(folded) ?? "", more }.Where(piece => piece.Length > 0));
                }
                continue;
            }
            int colon = line.IndexOf(':', StringComparison.Ordinal);
            if (colon < 0) continue;
            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            // A block marker on its own line means the value follows on indented lines, so it
            // starts out empty.
            if (value is ">" or "|" or ">-" or "|-") value = "";
            // Quotes come off only when both ends match, so "a' stays as written.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[^1] == value[0])
                value = value[1..^1];
            result[key] = value;
            // A later key with the same name replaces the earlier one.
            folded = key;
        }
        return result;
    }

    /// <summary>The MCP servers <c>mcp.json</c> lists — empty when the file is missing or broken.</summary>
    public static IReadOnlyList<McpServer> McpServers()
    {
        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(McpFile)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
        // A file that parses but lacks an mcpServers object lists nothing, like a broken file.
        if (root is not JsonObject rootObject || rootObject["mcpServers"] is not JsonObject servers)
            return [];
        var result = new List<McpServer>();
        foreach ((string name, JsonNode? node) in servers)
        {
            if (node is not JsonObject server) continue;
            var detail = new List<string>();
            if (server["command"] is JsonValue command && command.TryGetValue(out string? program)) detail.Add(program);
            // A non-string argument is shown as its JSON text, and a JSON null as "null".
            if (server["args"] is JsonArray args) detail.AddRange(args.Select(arg => arg is JsonValue v && v.TryGetValue(out string? text) ? text : arg?.ToJsonString() ?? "null"));
            // A url, when present, is shown instead of the command line.
            string shown = server["url"] is JsonValue url && url.TryGetValue(out string? endpoint) ? endpoint : string.Join(" ", detail);
            // Absent or non-boolean "enabled" counts as on; only an explicit false turns a server
            // off.
            bool enabled = server["enabled"] is not JsonValue flag || !flag.TryGetValue(out bool on) || on;
            result.Add(new McpServer(name, shown, enabled));
        }
        result.Sort((a, b) => NaturalOrder.Compare(a.Name, b.Name));
        return result;
    }

    /// <summary>Creates <c>mcp.json</c> with one example server in it when it is not there — a commented-out example
    /// sends people hunting, so the example sits in the file as <c>"enabled": false</c>, listed in Settings but
    /// contributing no tool until it is switched on. Returns the path, or <c>null</c> when the folder cannot hold it.</summary>
    public static string? EnsureMcpFile(string exampleFolder)
    {
        string path = McpFile;
        // An existing file is never touched, even when it is empty or broken.
        if (File.Exists(path)) return path;
        JsonObject example = new()
        {
            ["args"] = new JsonArray("-y", "@modelcontextprotocol/server-filesystem", exampleFolder),
            ["command"] = "npx",
            ["description"] = Localizer.L("示例：把 enabled 改成 true 就启用。照这个格式可以再加别的服务器，新开的任务生效。",
                  "Example: change enabled to true to switch it on. Add other servers in the same format; tasks started after that can use them."),
            ["enabled"] = false,
            ["exposure"] = "direct",
        };
        JsonObject seed = new() { ["mcpServers"] = new JsonObject { ["example-files"] = example } };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written beside the target and moved over it, so an interrupted write never leaves a
            // partial mcp.json.
            string staging = path + ".new";
            File.WriteAllText(staging, seed.ToJsonString(new System.Text.Json.JsonSerializerOptions(Json.Compact) { WriteIndented = true }) + "\n");
            File.Move(staging, path, overwrite: true);
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write($"settings: mcp.json could not be written: {e.Message}");
            return null;
        }
    }

    /// <summary>Creates the skills folder when it is not there.
    /// Returns it, or <c>null</c> when it cannot be made.</summary>
    public static string? EnsureMine()
    {
        try { Directory.CreateDirectory(Mine); return Mine; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
