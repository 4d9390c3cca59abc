namespace Ralvotor.Core.Input;

/// <summary>The words, names and titles of the composer's own slash commands, in menu order.</summary>
public static class SlashCommands
{
    public static IReadOnlyList<SlashCommand> All { get; } = Enum.GetValues<SlashCommand>();

    /// <summary>The word typed after the slash: "model", "think" and so on.</summary>
    public static string Word(SlashCommand command) => command.ToString().ToLowerInvariant();

    public static string Name(SlashCommand command) => "/" + Word(command);

    public static string Title(SlashCommand command) => command switch
    {
        SlashCommand.Model => Localizer.L("换模型", "Switch model"),
        SlashCommand.Think => Localizer.L("思考强度", "Thinking level"),
        SlashCommand.Mode => Localizer.L("自动或手动", "Auto or manual"),
        SlashCommand.Folder => Localizer.L("换文件夹", "Change folder"),
        SlashCommand.Plan => Localizer.L("先计划再做", "Plan first"),
        SlashCommand.Compact => Localizer.L("压缩上下文", "Compact the context"),
        SlashCommand.Session => Localizer.L("会话信息", "Session details"),
        SlashCommand.Name => Localizer.L("给任务改名", "Rename the task"),
        SlashCommand.Fork => Localizer.L("从某句话另开任务", "Branch from a message"),
        SlashCommand.Clone => Localizer.L("复制任务", "Duplicate the task"),
        SlashCommand.Export => Localizer.L("导出对话", "Export the conversation"),
        SlashCommand.Copy => Localizer.L("复制最后的回复", "Copy the last reply"),
        _ => Localizer.L("列出命令", "List the commands"),
    };

    /// <summary>The command a typed word names, in any case; null when it names none.</summary>
    public static SlashCommand? Named(string typed) =>
        All.Where(command => Word(command).Equals(typed, StringComparison.OrdinalIgnoreCase)).Cast<SlashCommand?>().FirstOrDefault();

    /// <summary>The command whose word this is exactly; null for anything else, the kernel's commands included.</summary>
    public static SlashCommand? NamedExactly(string word) =>
        All.Where(command => Word(command) == word).Cast<SlashCommand?>().FirstOrDefault();

    /// <summary>Whether what is typed after the command is free text rather than a choice.</summary>
    public static bool TakesText(SlashCommand command) =>
        command is SlashCommand.Plan or SlashCommand.Compact or SlashCommand.Name;

    /// <summary>Where a kernel command comes from, as the menu says it.</summary>
    public static string SourceLabel(string source) => source switch
    {
        "user" => Localizer.L("我的", "Yours"),
        "prompt" => Localizer.L("提示词", "Prompt"),
        "skill" => Localizer.L("技能", "Skill"),
        "extension" => Localizer.L("扩展", "Extension"),
        _ => source,
    };

    public static string HelpText() =>
        string.Join("\n", All.Select(command => Name(command) + "  " + Title(command))
            .Append(Localizer.L("输入 / 还能看到技能和扩展带来的命令。", "Type / to see the commands that skills and extensions add as well.")));
}
