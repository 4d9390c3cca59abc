namespace Ralvotor.Core.Remote;

/// <summary>
/// What the remote-control pair prompt (native sheet) must do about <i>keys</i>.
/// A key never approves a phone: Return with the focus on Allow does nothing,
/// Return anywhere else denies, and Escape always denies.
/// </summary>
public static class PairPromptRules
{
    /// <summary>The answer a keypress alone is allowed to mean.
    /// 单靠按键能得到的回答。</summary>
    public static PromptAnswer OnKey(PromptKey key, bool focusOnAllow) => key switch
    {
        PromptKey.Enter when !focusOnAllow => PromptAnswer.Deny,
        PromptKey.Escape => PromptAnswer.Deny,
        _ => PromptAnswer.None,
    };

    /// <summary>How the prompt moves when other prompts are stacked behind the
    /// dialog: each one on the stack pushes it down-right by one notch.
    /// 多个请求排着时弹窗往右下挪一格:每个排在后面的请求让它多挪一格。</summary>
    public static (int X, int Y) Offset(int others) => (others * 28, others * 28);
}
