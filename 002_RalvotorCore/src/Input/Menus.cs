namespace Ralvotor.Core.Input;

/// <summary>One row of the composer's menu: its key, the name shown first, its description, and a dim value on the right.</summary>
public sealed record MenuRow(string Id, string Name, string Title, string Value)
{
    /// <summary>The widest name, in terminal cells, so that the titles line up.</summary>
    public static int NameCells(IReadOnlyList<MenuRow> rows) =>
        rows.Count == 0 ? 0 : rows.Max(row => Shell.TextColumns.Width(row.Name));
}

/// <summary>The menu the composer has open, and for an options menu whose options it lists.</summary>
public sealed record MenuState(MenuKind Kind, SlashCommand? Command = null)
{
    public static MenuState Closed { get; } = new(MenuKind.Closed);
    public static MenuState Commands { get; } = new(MenuKind.Commands);
    public static MenuState Files { get; } = new(MenuKind.Files);
    public static MenuState Forks { get; } = new(MenuKind.Forks);
    public static MenuState Options(SlashCommand command) => new(MenuKind.Options, command);

    public bool IsOpen => Kind != MenuKind.Closed;
}
