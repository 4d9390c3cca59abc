using System.Linq;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Shell;

/// <summary>When the app stays open, hides or closes, and the texts it shows about that.</summary>
public static class Lifetime
{
    /// <summary>Stays open while any task is busy, unless <paramref name="kernelGaveUp"/>.</summary>
    public static bool StaysOpen(IEnumerable<TaskItem> tasks, bool kernelGaveUp = false) => !kernelGaveUp && tasks.Any(task => task.IsBusy);

    /// <summary>
    /// Hides only when not quitting, not already hidden, no other window is on screen and work
    /// keeps the app open; OnClose closes outright otherwise.
    /// </summary>
    public static bool HidesOnClose(bool quitting, bool hidden, bool anotherOnScreen, bool staysOpen) => !quitting && !hidden && !anotherOnScreen && staysOpen;

    /// <summary>Closing while work keeps the app open hides it when running in the background is on, and asks otherwise.</summary>
    public static CloseAction OnClose(bool quitting, bool hidden, bool anotherOnScreen, bool staysOpen, bool background) =>
        HidesOnClose(quitting, hidden, anotherOnScreen, staysOpen) ? (background ? CloseAction.Hide : CloseAction.Ask) : CloseAction.Close;

    /// <summary>Title, body, and the three replies' labels.</summary>
    public static (string Title, string Body, string Keep, string Stop, string Dismiss) CloseQuestion(int busy) => (
        busy == 1 ? Localizer.L("还有 1 个任务在做", "1 task is still running") : Localizer.L($"还有 {busy} 个任务在做", $"{busy} tasks are still running"),
        busy == 1 ? Localizer.L("可以让它在后台做完，做完后 Ralvotor 自己退出；也可以现在停下。", "Ralvotor can finish it in the background and exit when it's done, or stop it now.") : Localizer.L("可以让它们在后台做完，做完后 Ralvotor 自己退出；也可以现在停下。", "Ralvotor can finish them in the background and exit when they're done, or stop them now."),
        Localizer.L("在后台做完", "Finish in background"),
        Localizer.L("停止并退出", "Stop and exit"),
        Localizer.L("取消", "Cancel"));

    /// <summary>Ends only when no other window is open and either no windows are left or all are hidden with nothing keeping the app open.</summary>
    public static bool EndsNow(int windows, int hiddenWindows, bool otherWindowOpen, bool staysOpen) => !otherWindowOpen && (windows == 0 || hiddenWindows >= windows && !staysOpen);

    /// <summary>
    /// With more than one waiting, the task name is not shown.
    /// </summary>
    public static (string Title, string Body) WaitingNotice(string task, int waiting = 1) => waiting > 1 ? (Localizer.L("有任务等你确认", "Tasks are waiting for you"), Localizer.L($"有 {waiting} 个任务等你确认，点这里打开。", $"{waiting} tasks are waiting for you. Click here to open the latest.")) : (Localizer.L("有任务等你确认", "A task is waiting for you"), Localizer.L("「" + task + "」停下来等你确认，点这里打开。", "\"" + task + "\" stopped to wait for your answer. Click here to open it."));

    /// <summary>
    /// Singular wording only for exactly one busy task.
    /// </summary>
    public static (string Title, string Body) BackgroundNotice(int busy) => (Localizer.L("Ralvotor 还在后台做事", "Ralvotor is still at work"), busy == 1 ? Localizer.L("还有 1 个任务没做完，做完后 Ralvotor 会自己退出。点这条通知，或点任务栏右下角 ^ 里的 Ralvotor 图标，可以打开窗口。", "1 task isn't done yet; Ralvotor exits by itself once it is. To open the window, click this notification or Ralvotor's icon under ^ at the right end of the taskbar.") : Localizer.L($"还有 {busy} 个任务没做完，做完后 Ralvotor 会自己退出。点这条通知，或点任务栏右下角 ^ 里的 Ralvotor 图标，可以打开窗口。", $"{busy} tasks aren't done yet; Ralvotor exits by itself once they are. To open the window, click this notification or Ralvotor's icon under ^ at the right end of the taskbar."));

    /// <summary>
    /// Zero or fewer waiting shows just "Ralvotor".
    /// </summary>
    public static string TrayTip(int waiting) => waiting > 0 ? (waiting == 1 ? Localizer.L("Ralvotor · 1 个任务等你确认", "Ralvotor · 1 task waiting for you") : Localizer.L($"Ralvotor · {waiting} 个任务等你确认", $"Ralvotor · {waiting} tasks waiting for you")) : "Ralvotor";

    /// <summary>Kept short for the tray; more than nine reads as "9+".</summary>
    public static string BadgeText(int waiting) => waiting > 0 ? (waiting > 9 ? "9+" : waiting.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "";

    /// <summary>
    /// Only 1 gets singular wording; 0 reads as "0 tasks".
    /// </summary>
    public static string BadgeDescription(int waiting) => waiting == 1 ? Localizer.L("1 个任务等你确认", "1 task waiting for you") : Localizer.L($"{waiting} 个任务等你确认", $"{waiting} tasks waiting for you");

    /// <summary>The same key for the same support folder, whatever its spelling or trailing separator.</summary>
    public static string InstanceKey(string supportFolder)
    {
        // Full path, no trailing separators, upper-cased, so "c:\data\" and "C:\Data" give one
        // key.
        var folder = System.IO.Path.GetFullPath(supportFolder).TrimEnd('\\', '/').ToUpperInvariant();
        // The key is "Ralvotor-" plus the first 16 hex characters, 8 bytes, of the SHA-256 of the
        // folder.
        return "Ralvotor-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(folder)))[..16];
    }
}
