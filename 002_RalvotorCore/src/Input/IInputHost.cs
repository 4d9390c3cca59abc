using Ralvotor.Core.Model;

namespace Ralvotor.Core.Input;

/// <summary>
/// A task's composer: what it holds and the actions its slash commands and
/// controls offer.
/// </summary>
public interface IInputHost
{
    // What is selected right now.
    TaskItem? Task { get; }
    /// <summary>
    /// The model the next prompt goes to; SetModel changes it.
    /// </summary>
    ModelOption Model { get; }
    /// <summary>
    /// How hard the model thinks on the next prompt; SetThink changes it.
    /// </summary>
    ThinkLevel Think { get; }
    RunMode Mode { get; }
    string Folder { get; }
    bool PlanFirst { get; }

    /// Every model the composer offers.
    IReadOnlyList<ModelOption> Models { get; }

    /// The slash commands Pi offers.
    IReadOnlyList<PiCommand> PiCommands { get; }

    /// The images waiting to go with the next prompt.
    IList<ImageAttachment> Attachments { get; }

    /// Whether the composer keeps what it holds.
    bool RemembersInput { get; }

    // Composing.
    /// <summary>
    /// Sends the words with the images; false when they did not go out.
    /// </summary>
    bool Send(string text, bool later, IReadOnlyList<ImageAttachment> images);

    /// <summary>
    /// Takes one of the entries in Models.
    /// </summary>
    void SetModel(ModelOption model);

    void SetThink(ThinkLevel level);

    // The rest of a slash menu, and the controls the composer offers beside
    // its typing.
    void SetMode(RunMode mode);
    void ChooseFolder();
    void TogglePlan();
    /// <summary>
    /// Compacts the task's history; focus is passed along with the request.
    /// </summary>
    void Compact(string focus);
    void ShowSession();
    void Rename(TaskItem task, string name);
    void Note(string text);
    /// <summary>
    /// Branches the task at the given transcript line.
    /// </summary>
    void Branch(TaskItem task, TranscriptLine line);
    void Duplicate(TaskItem task);
    void Export(TaskItem task);
    void CopyLastReply(TaskItem task);

    /// Answer a question the task is waiting on; `line` is the asking
    /// message when one was answered directly.
    void Answer(TaskItem task, bool ok, TranscriptLine? line = null);

    // Escape, and undoing the last question.
    void Stop();
    /// <summary>
    /// Undoes the last question, the counterpart of Answer.
    /// </summary>
    void TakeBack();
}
