using Ralvotor.Core.Model;

namespace Ralvotor.Core.Input;

/// <summary>One piece of the status line: its words, its automation id, and what pressing it does.</summary>
public sealed record StatusSegment(string Text, string Id, StatusAction Action);

/// <summary>
/// The line under the composer: model · thinking · mode · folder, then the plan, the context and
/// what the task itself reports, and the way to the commands; and the task's own lines above and
/// below the box.
/// </summary>
public static class StatusLine
{
    /// <summary>The segments in order; while the kernel is not ready, the problem alone.</summary>
    public static IReadOnlyList<StatusSegment> Segments(IInputHost host, string? problem)
    {
        if (problem is not null) return [new(problem, "StatusProblem", StatusAction.Read)];
        List<StatusSegment> segments =
        [
            new(host.Model.Name, "StatusModel", StatusAction.ChooseModel),
            new(Localizer.L("思考 ", "Thinking ") + host.Think.Label(), "StatusThink", StatusAction.ChooseThink),
            new(host.Mode.Label(), "StatusMode", StatusAction.ChooseMode),
            new(RalvotorPaths.Label(host.Folder), "StatusFolder", StatusAction.ChooseFolder),
        ];
        TaskItem? task = host.Task;
        if (host.PlanFirst)
            segments.Add(new(task?.PlanProgress ?? Localizer.L("先计划", "Plan first"), "StatusPlan", StatusAction.TogglePlan));
        if (task?.ContextPercent is { } context)
            segments.Add(new(Localizer.L($"上下文 {context:0}%", $"Context {context:0}%"), "StatusContext", StatusAction.ShowSession));
        if (task is not null)
            segments.AddRange(task.Statuses.Select(status => new StatusSegment(status.Text, "Status-" + status.Key, StatusAction.Read)));
        segments.Add(new(Localizer.L("/ 命令", "/ commands"), "StatusCommands", StatusAction.OpenCommands));
        return segments;
    }

    /// <summary>The lines the task's widgets show above the box, or below it.</summary>
    public static IReadOnlyList<string> WidgetLines(TaskItem? task, bool below) =>
        task is null ? [] : [.. task.Widgets.Where(widget => widget.Below == below).SelectMany(widget => widget.Lines)];
}
