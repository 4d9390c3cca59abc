using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>The two events said aloud — a task finished, or is waiting for the user to confirm — worked out
/// from how a task's state moved.</summary>
public static class TaskEvents
{
    /// <summary>What the move from <paramref name="before"/> to <paramref name="now"/> says a task did: a running
    /// or waiting task going idle or done has finished; a task that starts waiting is waiting; an idle or done
    /// task running again has started; every other move says nothing.</summary>
    public static TaskEvent Between(TaskState before, TaskState now) =>
        (before, now) switch
        {
            (TaskState.Running or TaskState.Waiting, TaskState.Idle or TaskState.Done) => TaskEvent.Finished,
            (_, TaskState.Waiting) when before != TaskState.Waiting => TaskEvent.Waiting,
            (TaskState.Idle or TaskState.Done, TaskState.Running) => TaskEvent.Started,
            _ => TaskEvent.None
        };

    /// <summary>The words an event takes — in the interface language, the task named; nothing for
    /// any other event.</summary>
    public static string? Spoken(TaskEvent happened, string task) => happened switch
    {
        TaskEvent.Finished => Localizer.L($"「{task}」做完了", $"\"{task}\" is done"),
        TaskEvent.Waiting => Localizer.L($"「{task}」停下来等你确认", $"\"{task}\" is waiting for you"),
        _ => null
    };
}
