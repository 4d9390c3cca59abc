using System.Collections.ObjectModel;
using System.Linq;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>
/// What the user has typed for one window, and what was given back to it, held until the window can take <br/>
/// input again. Kept per window, so typing for a window that isn't connected isn't lost.
/// </summary>
public sealed class TabInbox
{
    public ObservableCollection<ImageAttachment> Attachments { get; } = [];

    /// <summary>
    /// Null while the window takes no input; text is then held instead.
    /// </summary>
    private Action<string>? box;
    /// <summary>
    /// Given-back text comes before typed text in Held.
    /// </summary>
    private string given = "";
    private string typed = "";

    /// <summary>What is held for this window while it takes no input.</summary>
    public string Held => Join(given, typed);

    /// <summary>Text goes straight to the window when it takes input, otherwise it is held; images join the attachments.</summary>
    public void GiveBack(string text, IReadOnlyList<ImageAttachment> images)
    {
        if (text.Length > 0)
        {
            // While connected, text is passed on and nothing is held.
            if (box is not null) box(text);
            else given = Join(given, text);
        }
        foreach (var image in images) Attach(image);
    }

    /// <summary>One image once, in arrival order.</summary>
    public void Attach(ImageAttachment image)
    {
        // Images are unique by File; a repeat is ignored.
        if (Attachments.All(each => each.File != image.File)) Attachments.Add(image);
    }

    /// <summary>Takes what a task holds and gives it back to this window.</summary>
    public void TakeLeftovers(TaskItem task)
    {
        var (text, images) = Leftovers.Take(task);
        GiveBack(text, images);
    }

    /// <summary>
    /// From now on text goes straight to <paramref name="input"/>; what is held goes along at once.
    /// </summary>
    public void Connect(Action<string> input)
    {
        // The box is set and both fields emptied before the held text is delivered, so it is sent
        // once and text given back during input goes straight through.
        box = input;
        var held = Held;
        given = "";
        typed = "";
        if (held.Length > 0) input(held);
    }

    /// <summary>The window no longer takes input: what was typed keeps waiting for it.</summary>
    public void Disconnect(string text)
    {
        box = null;
        // Text typed across several disconnects accumulates, one line apart.
        typed = Join(typed, text);
    }

    /// <summary>
    /// Empty sides are skipped: Join("", "b") is "b", Join("a", "b") is "a\nb".
    /// </summary>
    private static string Join(string first, string then) => first.Length == 0 ? then : then.Length == 0 ? first : first + "\n" + then;
}
