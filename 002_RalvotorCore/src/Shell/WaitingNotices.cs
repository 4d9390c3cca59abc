/*
 * Reports tasks that newly entered the waiting state since the previous call, using ids remembered
 * across calls; a task counts as new again after it stops waiting.
 */
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

public sealed class WaitingNotices
{
    private readonly HashSet<string> known = [];

    public IReadOnlyList<TaskItem> Due(
        IEnumerable<TaskItem> tasks, bool hidden)
    {
        var waiting = tasks.Where(task => task.Status == TaskState.Waiting).ToList();
        known.IntersectWith(waiting.Select(task => task.Id));
        var due = new List<TaskItem>();
        foreach (var task in waiting)
        {
            // Ids are recorded even when not hidden, so tasks that began waiting while shown are
            // never reported.
            if (known.Add(task.Id) && hidden) due.Add(task);
        }
        return due;
    }
}
