/*
 * Orders tasks newest first by UpdatedAt, then groups them under case-insensitive folder labels in
 * that order, so each group's position follows its most recently updated task. Groups filters by a
 * trimmed query before grouping. Entries flattens the groups into one list and adds a null first
 * element when the query is blank. The other members are independent helpers: a wrapping highlight
 * index, status counts, and localized link and placement text.
 */
using Ralvotor.Core.Model;
using System.Collections.ObjectModel;

namespace Ralvotor.Core.Shell;

public static class TaskList
{
    public const int RecentCount = 8;
    public const int VisibleRows = 12;

    /// <summary>
    /// OrderByDescending is stable, so tasks with equal UpdatedAt keep their input order.
    /// </summary>
    public static IReadOnlyList<TaskItem> Latest(IEnumerable<TaskItem> tasks)
    {
        var sorted = new List<TaskItem>();
        sorted.AddRange(tasks.OrderByDescending(task => task.UpdatedAt));
        return new ReadOnlyCollection<TaskItem>(sorted);
    }

    public static IReadOnlyList<TaskItem> Recent(
        IEnumerable<TaskItem> tasks, int count = RecentCount)
    {
        var recent = new List<TaskItem>();
        recent.AddRange(Latest(tasks).Take(count));
        return new ReadOnlyCollection<TaskItem>(recent);
    }

    public static IReadOnlyList<FolderGroup> ByFolder(IEnumerable<TaskItem> tasks)
    {
        var buckets = new List<(string Folder, List<TaskItem> Tasks)>();
        // Maps each label to its bucket index. A bucket keeps the spelling of the first task seen,
        // which is the newest, so "Docs" and "docs" merge under whichever was updated last.
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var task in Latest(tasks))
        {
            var label = RalvotorPaths.Label(task.Folder);
            if (!index.TryGetValue(label, out var i))
            {
                i = buckets.Count;
                index[label] = i;
                buckets.Add((label, new List<TaskItem>()));
            }
            buckets[i].Tasks.Add(task);
        }
        var groups = new List<FolderGroup>();
        groups.AddRange(buckets.Select(group => new FolderGroup(group.Folder, group.Tasks)));
        return new ReadOnlyCollection<FolderGroup>(groups);
    }

    public static IReadOnlyList<FolderGroup> Groups(IEnumerable<TaskItem> tasks, string query)
    {
        // A null query throws here, and a blank or whitespace-only query keeps every task.
        var typed = query.Trim();
        var matching = typed.Length == 0
            ? tasks
            : tasks.Where(task => Matches(task, typed));
        return ByFolder(matching);
    }

    public static IReadOnlyList<TaskItem> Entries(IEnumerable<TaskItem> tasks, string query)
    {
        var groups = Groups(tasks, query)
            .SelectMany(group => group.Tasks);
        if (query.Trim().Length != 0)
        {
            var ordered = new List<TaskItem>();
            ordered.AddRange(groups);
            return new ReadOnlyCollection<TaskItem>(ordered);
        }
        // Without a query, index 0 holds null and tasks start at index 1, so callers must skip or
        // handle that slot.
        var heading = new List<TaskItem>{ null! };
        heading.AddRange(groups);
        return new ReadOnlyCollection<TaskItem>(heading);
    }

    public static bool Matches(TaskItem task, string typed) =>
        task.Title.Contains(typed, StringComparison.OrdinalIgnoreCase)
        || RalvotorPaths.Label(task.Folder).Contains(typed, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The outer add-and-modulo turns C#'s negative remainders into a wrap: highlight 0, delta -1,
    /// count 5 gives (-1 % 5 + 5) % 5 = 4. A count of zero or less yields 0.
    /// </summary>
    public static int Move(int highlight, int delta, int count) =>
        count <= 0 ? 0 : ((highlight + delta) % count + count) % count;

    public static int Waiting(IEnumerable<TaskItem> tasks) =>
        tasks.Count(task => task.Status == TaskState.Waiting);

    public static int Busy(IEnumerable<TaskItem> tasks) =>
        tasks.Count(task => task.IsBusy);

    public static string AllTasksLink(int total, int listed = RecentCount) =>
        total <= listed
            ? Localizer.L("搜索任务  Ctrl+K", "Search tasks  Ctrl+K")
            : Localizer.L($"全部 {total} 个任务  Ctrl+K", $"All {total} tasks  Ctrl+K");

    /// <summary>
    /// Placement values outside the three handled cases yield null.
    /// </summary>
    public static string? Placement(TaskPlacement placement) => placement switch
    {
        TaskPlacement.Here => Localizer.L("当前", "Current"),
        TaskPlacement.OtherTab => Localizer.L("开在别的标签页", "Open in another tab"),
        TaskPlacement.OtherWindow => Localizer.L("开在别的窗口", "Open in another window"),
        _ => null
    };
}

public sealed record FolderGroup(string Folder, IReadOnlyList<TaskItem> Tasks);
