namespace Ralvotor.Core.Remote;

/// <summary>
/// When a pair prompt's Allow/Deny may take effect. A phone may raise the
/// prompt, but an answer only counts once the prompt has been open for a
/// moment and, unless switched off, the computer has been in use for a moment
/// since.
///
/// 弹窗的允许/拒绝什么时候算数:手机可以让弹窗弹出来,但弹窗要开够一会儿,
/// 而且(除非关掉这一条)电脑要已经被用了一会儿,回答才算。
/// </summary>
public sealed record AllowGate
{
    /// <summary>A phone waiting must not be served before the desktop has had this
    /// long to pull its attention. 弹窗开着至少这么久才放行 Allow/Deny。</summary>
    public double Delay { init; get; } = 1.5;

    /// <summary>How long the computer must have been active before Allow/Deny
    /// count. 电脑得已经在用了这么久。</summary>
    public double Settle { init; get; } = 0.4;

    /// <param name="now">Injected clock for tests. 供测试注入的时钟。</param>
    public bool IsOpen(DateTimeOffset shownAt, DateTimeOffset? activeSince, DateTimeOffset now)
    {
        // Example: with Delay 1.5, a sheet shown at t=0 refuses any answer until t=1.5 s.
        if ((now - shownAt).TotalSeconds < Delay) return false;
        if (!NeedsActiveWindow) return true;
        // If the computer has never been active (activeSince is null), the gate stays shut however
        // long the sheet has been open.
        return activeSince is { } since && (now - since).TotalSeconds >= Settle;
    }

    /// <summary>Whether Allow requires that the user has recently been on the
    /// computer (window active / real input), not merely that the dialog has
    /// been open for at least <see cref="Delay"/>. A dialog raised at 3am with
    /// no one at the desk satisfies Delay alone; this closes that gap when true.
    /// 是否额外要求「这会儿电脑被用过」:弹窗平白开了很久但电脑没被碰,不能
    /// 算 Allow -- 设成 true 就补上这一空子;false 则只要等待够久就行。</summary>
    public bool NeedsActiveWindow { init; get; } = true;
}
