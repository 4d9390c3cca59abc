using System.Linq;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>
/// Text and images given back for a task: handed to the inbox of the window that shows it, or kept on the <br/>
/// task until they are taken.
/// </summary>
public static class Leftovers
{
    /// <summary>Gives leftovers to the showing window's inbox, or keeps them on the task when none is showing.</summary>
    public static void Route(TaskItem task, string text, IReadOnlyList<ImageAttachment> images, TabInbox? showing)
    {
        // Nothing is routed when both are empty, so no blank line is ever appended.
        if (text.Length == 0 && images.Count == 0) return;
        if (showing is not null) showing.GiveBack(text, images);
        else Keep(task, text, images);
    }

    public static void Keep(TaskItem task, string text, IReadOnlyList<ImageAttachment> images)
    {
        // Later text goes after earlier text on a new line.
        if (text.Length > 0)
            task.LeftoverText = task.LeftoverText is null ? text : task.LeftoverText + "\n" + text;
        // The check runs as each image is added, so a repeated File within the same batch is
        // dropped too.
        foreach (var image in images.Where(image => task.LeftoverImages.All(each => each.File != image.File)))
            task.LeftoverImages.Add(image);
    }

    /// <summary>Hands the leftovers over and clears them, so nothing is held twice.</summary>
    public static (string Text, IReadOnlyList<ImageAttachment> Images) Take(TaskItem task)
    {
        var text = task.LeftoverText ?? "";
        task.LeftoverText = null;
        // Copied before Clear so the returned list keeps the images.
        var images = task.LeftoverImages.ToList();
        task.LeftoverImages.Clear();
        return (text, images);
    }
}
