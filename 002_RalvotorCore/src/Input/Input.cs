namespace Ralvotor.Core.Input;

/// <summary>Which menu the composer has open.</summary>
public enum MenuKind { Closed, Commands, Options, Files, Forks }

/// <summary>The composer's own slash commands.</summary>
public enum SlashCommand
{
    /// <summary>
    /// Each member is one slash command the composer offers.
    /// </summary>
    Model,
    Think,
    Mode,
    Folder,
    Plan,
    Compact,
    Session,
    Name,
    Fork,
    Clone,
    Export,
    Copy,
    Help,
}

/// <summary>What a status bar item does when pressed.</summary>
public enum StatusAction { Read, ChooseFolder, ChooseModel, ChooseThink, ChooseMode, TogglePlan, ShowSession, OpenCommands }
