using System.Collections.Specialized;
using System.ComponentModel;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Account;

/// <summary>
/// A running total of what a person's tasks have cost, kept in the settings under <see cref="Key"/>, so that
/// deleting a conversation does not make the number go backwards.
/// </summary>
public sealed class Spending : IDisposable
{
    public const string Key = "spentUSD";

    private readonly Mirror mirror;
    private readonly Dictionary<TaskItem, double> seen = [];

    public Spending(Mirror mirror)
    {
        this.mirror = mirror;
        mirror.Tasks.CollectionChanged += TasksChanged;
        foreach (var task in mirror.Tasks)
            Watch(task);
    }

    /// <summary>
    /// Lives in the settings rather than in the tasks, so it survives restarts and deleted tasks.
    /// </summary>
    public static double Total => Settings.GetNumber(Key) ?? 0;

    private void TasksChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // A changed collection says nothing about which conversations it gained or lost (a refreshed list
        // re-adds every one of them), so the tasks are compared with the ones already watched.
        foreach (var task in mirror.Tasks.Where(task => !seen.ContainsKey(task)).ToList())
            Watch(task);
        // Unsubscribes from tasks that are gone, so removed tasks are no longer held by this
        // object and their later changes are not counted.
        foreach (var task in seen.Keys.Where(task => !mirror.Tasks.Contains(task)).ToList())
        {
            task.PropertyChanged -= CostChanged;
            seen.Remove(task);
        }
    }

    private void Watch(TaskItem task)
    {
        // A newly watched task's existing cost counts as the baseline; only increases after this
        // point are added.
        seen[task] = task.Cost;
        task.PropertyChanged += CostChanged;
    }

    private void CostChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(TaskItem.Cost) || sender is not TaskItem task || !seen.TryGetValue(task, out var last))
            return;
        // Only a rise is added to the total; a drop takes nothing back and becomes the new starting point.
        if (task.Cost > last)
            Settings.Set(Key, Total + (task.Cost - last));
        // Also reached after a drop, so a later rise back up is counted from the lower value.
        seen[task] = task.Cost;
    }

    public void Dispose()
    {
        // Detaches every handler; without this the mirror and the tasks would keep this object
        // alive.
        mirror.Tasks.CollectionChanged -= TasksChanged;
        foreach (var task in seen.Keys)
            task.PropertyChanged -= CostChanged;
        seen.Clear();
    }
}
