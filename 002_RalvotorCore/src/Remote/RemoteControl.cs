using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvotor.Core.Remote;

/// <summary>
/// The desktop's switch for the phone: whether a phone may control this
/// computer, the phones it has let in, their pair requests, and keeping the
/// computer awake while the switch is on.
/// 电脑这边「允许手机遥控这台电脑」的开关:开没开、允许过哪些手机、谁在请求
/// 配对,以及开着时让电脑别睡。</summary>
public sealed partial class RemoteControl : ObservableObject
{
    /// <summary>The device-local preference. Not synced: treating my phone as
    /// allowed must not make yours allowed. 设备级设置,不同步:我这台认账,
    /// 不等于别的电脑也认账。</summary>
    public const string KeepAwakeKey = "remoteKeepAwake";

    /// <summary>This computer counts as in use while it has had input within a
    /// couple of minutes. 两分钟内碰过电脑,就算它在用。</summary>
    public static readonly TimeSpan PresenceWindow = TimeSpan.FromSeconds(120);

    /// <summary>How often we restate "this computer is active" while it still
    /// is. Only when it changes do we tell the server, so the refresh has to
    /// clear the phone's freshness window (<see cref="PresenceWindow"/>) well
    /// inside itself -- every 60 s before it expires at 120 s.
    /// 仍在主导时多久再说一次 -- 只有变了才告诉服务器,所以得比手机的新鲜窗口
    /// (<see cref="PresenceWindow"/>)短得多:每 60 秒一次,赶在 120 秒过期前。</summary>
    public static readonly TimeSpan PresenceRefresh = TimeSpan.FromSeconds(60);

    /// <summary>手机「显示的电脑活动状态」需要随用户操作当下变化,而不是等到
    /// 刷新本地心跳那次。这里只看本地输入空闲,20 秒一检;真正上报服务器仍只在
    /// 状态变化或每 60 秒一次。</summary>
    public static readonly TimeSpan PresenceInterval = TimeSpan.FromSeconds(20);

    private bool toldPresent;            // laptop: what the phone last heard
    private DateTimeOffset? toldAt;      //          ...when
    private IDisposable? presenceTimer;  // laptop: the 20 s active-state refresh

    private bool watching;               // laptop: power and network are being watched
    private bool savesSetting;           // laptop: write the switch back to settings

    private bool keepsAwake = true;

    /// <summary>Ralvotor has a kernel to ask. false in a raw server build: the
    /// card says so instead of offering a switch that does nothing. The app
    /// sets this from its own services. Ralvotor 这个进程有没有 kernel 可问 --
    /// raw 服务器模式造 RemoteControl 时没有 kernel,开关横着也没有意义;
    /// app 的 DI 容器设它。</summary>
    public bool Offered { get; set; } = true;

    /// <summary>Laptop: ask the kernel something. 让电脑去问 kernel。</summary>
    public Action<string, JsonObject, Action> Send { get; set; } =
        static (_, _, done) => done();

    /// <summary>Laptop: whether a task is running. 有没有任务在做。</summary>
    public Func<bool> IsBusy { get; set; } = static () => false;

    /// <summary>Laptop: what is frontmost and how long ago you last touched it.
    /// 当前前台和你碰电脑有多久了。</summary>
    public IPresenceSource Presence { get; set; } = new NoPresence();

    /// <summary>Laptop: the machine-level sleep blocker. 机器级的防睡。</summary>
    public IPowerService Power { get; set; } = new NoPower();

    /// <summary>Laptop: network interfaces. 网络接口。</summary>
    public INetworkWatch Network { get; set; } = new NoNetworkWatch();

    /// <summary>Laptop: the presence refresh timer. presence 刷新定时器。</summary>
    public ITicker Ticker { get; set; } = new NoTicker();

    /// <summary>Laptop: the native sheet that asks whether to let a phone in.
    /// 系统弹窗。</summary>
    public IPairPrompts Prompts { get; set; } = new NoPrompts();

    /// <summary>What time it is -- replaceable so the freshness window can be
    /// driven without real waiting. 当前时间 -- 可替换,好让「多久以前」和连接
    /// 新鲜窗口在测试里可控,不必真等。</summary>
    public Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.Now;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwitchIsOn), nameof(StateText), nameof(UnavailableText), nameof(NoPhonesText))]
    public partial RemoteStatus? Status { get; private set; }

    /// <summary>The switch has been flipped and the server has not answered
    /// yet. The switch follows this; a switch that waited without ever
    /// resolving when the server did not reply would be no switch at all.
    /// 开关已经拨了,但服务器还没答 -- 开关跟着它走;拨了又什么都不做的开关
    /// 等于没有开关。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SwitchIsOn), nameof(StateText))]
    public partial bool? Requested { get; private set; }

    /// <summary>The phone the user asked to remove and has been asked to
    /// confirm removing. 用户点了删除、正等确认的那台手机。</summary>
    [ObservableProperty]
    public partial RemotePhone? ConfirmingRemoval { get; private set; }

    public bool KeepsAwake
    {
        get => keepsAwake;
        set
        {
            // Does nothing when the value is unchanged, so no setting is written and sleep is not
            // re-evaluated.
            if (!SetProperty(ref keepsAwake, value)) return;
            if (savesSetting) Settings.Set(KeepAwakeKey, value);
            UpdateSleep();
        }
    }

    /// <summary>Laptop: read the saved choice, and keep it from now on.
    /// 记得上次开的还是关的,之后的改动也都记。</summary>
    public void UseSettings()
    {
        savesSetting = true;
        // The backing field is set directly rather than through KeepsAwake, so loading does not
        // write the setting back or re-run UpdateSleep.
        keepsAwake = Settings.GetBool(KeepAwakeKey, true);
        OnPropertyChanged(nameof(KeepsAwake));
    }

    /// <summary>We are holding a sleep blocker right now. 我们这会儿正拿着防睡。</summary>
    [ObservableProperty]
    public partial bool IsHoldingAwake { get; private set; }

    /// <summary>The kernel started: forget what the phone last heard, so the
    /// next check says it again. kernel 启动了:忘掉手机上次听到的,下次检查
    /// 会再说一次。</summary>
    public void KernelStarted()
    {
        toldPresent = false;
        toldAt = null;
    }

    /// <summary>The kernel pushes <c>remote.state</c> when a phone connects or
    /// leaves, a pair request arrives, the switch changes. This is the one
    /// function that puts an answer on the card.
    /// 服务器推 remote.state 时进这儿。</summary>
    public void Mirror(JsonElement value)
    {
        if (!Offered || RemoteStatus.From(value) is not { } fresh) return;

        var wasOn = Status?.IsOn == true;
        Status = fresh;
        // Requested only clears when the server reports the value that was asked for; a push
        // carrying the old value leaves the switch showing the requested position until the send's
        // callback clears it.
        if (Requested == fresh.Enabled) Requested = null;    // the answer landed
        var removing = ConfirmingRemoval;
        // If the phone being confirmed for removal is no longer in the list, the confirmation is
        // dropped, so Remove never fires for a phone the server has already let go.
        if (removing is not null && !fresh.Phones.Any(each => each.Id == removing.Id))
            ConfirmingRemoval = null;                        // it left, So no dialogue is left holding Remove

        // Close the prompts of phones no longer waiting; raise one for each new one.
        var waiting = fresh.Pending.Select(each => each.Id).ToHashSet();
        // ToList copies the matches before removal, because removing from prompted while
        // enumerating it would throw.
        foreach (var id in prompted.Where(id => !waiting.Contains(id)).ToList()) { Prompts.Close(id); prompted.Remove(id); }
        // Phones already prompted are skipped, so a repeated push with the same pending list never
        // raises a second sheet.
        foreach (var each in fresh.Pending.Where(each => !prompted.Contains(each.Id)).ToList()) Present(each);

        // Start and Stop run only on an actual change of IsOn; otherwise every push would recreate
        // the timer and re-register the power and network watchers.
        if (fresh.IsOn != wasOn)
        {
            if (fresh.IsOn) Start(); else Stop();
        }
        else if (fresh.IsOn)
        {
            // While remote control stays on, each push still re-checks presence. CheckPresence
            // sends only on a change or once the last report is stale, so this does not spam the
            // server.
            CheckPresence();
        }

        // This runs last, after Start or Stop, so the sleep decision sees the new Status.
        UpdateSleep();
    }

    /// <summary>A phone has asked to be let in. The desktop shows the question
    /// for 你确认 -- the server has no way to, so the thing it queued would wait forever. 有手机来请求允许连接:
    /// 电脑这边把问题摆到你面前 -- 服务器做不了这件事,放在它那里的就会永远等。</summary>
    public void PairRequested(JsonElement parameters)
    {
        if (!Offered) return;
        var id = Json.Str(parameters, "id");
        // A phone whose prompt is already up is ignored, as is a request with no id.
        if (id is null || prompted.Contains(id)) return;
        // Only phones listed as pending in the latest Status are shown. A request that arrives
        // before its state push is dropped here and raised when Mirror sees it pending.
        if (Status?.Pending.FirstOrDefault(each => each.Id == id) is not { } phone) return;

        Present(phone);
    }

    /// <summary>The switch position: the pending one while the change is in
    /// flight, the server's otherwise. 开关的位置:变化还在路上就听它的,否则
    /// 听服务器的。</summary>
    public bool SwitchIsOn => Requested ?? Status?.Enabled == true;

    public void SetEnabled(bool on)
    {
        // Nothing is sent while the service is unavailable or the switch already sits in the
        // wanted position. This includes a change that is still in flight in the same direction.
        if (Status is not { IsAvailable: true } || on == SwitchIsOn) return;
        Requested = on;
        // Requested is cleared when the send completes, whatever the answer, so the switch can
        // never stick in a pending position.
        Send("remote.set", new JsonObject { ["enabled"] = on }, () => Requested = null);
    }

    /// <summary>Let one through. Clearing its callback here is not tidiness:
    /// an answered prompt with its callback still live rejects some day, and
    /// nothing is left to answer that.
    /// 放行:顺手取消它的弹窗回调 -- 已经答过还留着回调,将来某天服务器那头
    /// 超时,就会回头往一份已经放行了的确认里写「拒绝」。</summary>
    public void Allow(string id)
    {
        // The sheet is closed before sending, so the same prompt cannot be answered twice.
        Prompts.Close(id);
        Send("phones.approve", new JsonObject { ["id"] = id }, static () => { });
    }

    public void Deny(string id)
    {
        Prompts.Close(id);
        Send("phones.deny", new JsonObject { ["id"] = id }, static () => { });
    }

    /// <summary>The first click on a phone's remove. It does not remove
    /// anything yet: it asks to confirm first.
    /// 删除的第一下:它不立刻删,而是亮出一行确认。</summary>
    public void AskToRemove(RemotePhone phone)
    {
        ConfirmingRemoval = phone;
    }

    public void Remove(RemotePhone phone)
    {
        ConfirmingRemoval = null;
        // Revoking cuts that phone off from this computer.
        Send("phones.revoke", new JsonObject { ["id"] = phone.Id }, static () => { });
    }

    public void CancelRemoval()
    {
        ConfirmingRemoval = null;
    }

    /// <summary>Show a phone's prompt again, after closing it. Lets the card's
    /// own view outlive the prompt: you can dismiss the sheet by pressing
    /// Esc and still have where to switch. 再取一次弹窗 -- 用户按 Esc 把弹窗
    /// 收掉后,卡片有别的入口能再开;否则收到 Esc 就没路走回这台手机面前了。</summary>
    public void ShowPrompt(string id)
    {
        if (Status?.Pending.FirstOrDefault(each => each.Id == id) is { } phone)
            Present(phone);
    }

    public bool ToldPresent => toldPresent;

    /// <summary>Put the native sheet in front of the user and remember that it
    /// is up, so a pushed state does not raise it again. 弹出弹窗,并记下它已经
    /// 弹过,再推来的状态不会重复弹。</summary>
    private void Present(WaitingPhone phone)
    {
        // The id is recorded before Show, so a Mirror pushed while the sheet opens treats the
        // phone as already prompted.
        prompted.Add(phone.Id);
        var id = phone.Id;
        // The id is captured in a local so the callback does not keep the whole WaitingPhone
        // alive.
        Prompts.Show(phone, allowed => { if (allowed) Allow(id); else Deny(id); });
    }

    /// <summary>The waiting phones whose prompt is already up. 已经弹过弹窗的
    /// 手机。</summary>
    private readonly HashSet<string> prompted = [];

    private bool networkWasUp = true;

    private void Start()
    {
        // Any earlier timer is disposed first, so two timers can never both drive CheckPresence.
        presenceTimer?.Dispose();
        presenceTimer = Ticker.Every(PresenceInterval, CheckPresence);

        Power.StartWatching(UpdateSleep);
        // The network is assumed up at start, so only an actual down-then-up transition triggers a
        // retry.
        networkWasUp = true;
        Network.Start(NetworkChanged);
        watching = true;

        CheckPresence();    // said at once, not at next tick: being frontmost at launch
    }

    private void Stop()
    {
        presenceTimer?.Dispose();
        presenceTimer = null;

        // The watchers are stopped only if they were started. Stop can run from Mirror when Start
        // never did.
        if (watching)
        {
            Network.Stop();
            Power.StopWatching();
        }
        watching = false;

        toldPresent = false;    // turning the switch back on says it again
        toldAt = null;
    }

    /// <summary>The network came back: a phone may already be waiting on us, and
    /// retrying now saves it the rest of its own schedule. 网络回来了:手机可能
    /// 已经在等我们了,现在重试省了它后面的等待。</summary>
    public void NetworkChanged(bool up)
    {
        var wasUp = networkWasUp;
        networkWasUp = up;

        // A retry is sent only on a down-to-up transition while remote control is on and offline;
        // a repeated "up" sends nothing.
        if (up && !wasUp && Status is { IsOn: true, Connection: RemoteConnection.Offline })
            Send("remote.retry", new JsonObject(), static () => { });
    }

    /// <summary>Frontmost changed. 电脑前台变了。</summary>
    public void ForegroundChanged() => CheckPresence();

    /// <summary>Work out whether this computer is in use right now, and say so
    /// only if that has changed or, while in use, the last word is older than
    /// <see cref="PresenceRefresh"/>.
    /// 算这台电脑这会儿在不在用,只有变了、或在用且上次说的已经过了刷新间隔
    /// 才说。</summary>
    public void CheckPresence()
    {
        if (Status?.IsOn != true) return;

        var now = Clock();
        // Example: frontmost with input 119 s ago counts as present, while 120 s does not. With
        // the placeholder source, SecondsSinceInput is infinity, so presence is always false.
        var frontmost = Presence.IsFrontmost && Presence.SecondsSinceInput < PresenceWindow.TotalSeconds;
        // With no earlier report, toldAt is null and the state counts as stale.
        var stale = toldAt is not { } at || now - at >= PresenceRefresh;
        // Presence is sent only on a change, or while present once 60 s have passed. An unchanged
        // absent state is never repeated.
        if (frontmost == toldPresent && !(frontmost && stale)) return;

        toldPresent = frontmost;
        toldAt = now;
        Send("presence.set", new JsonObject { ["active"] = frontmost }, static () => { });
    }

    /// <summary>Keep the computer awake only while it is worth the battery:
    /// the switch is on, keeping awake is chosen, a task is running, and the
    /// power is plugged in.
    /// 让电脑不睡,只在这几条同时满足时:开关开着、选了保持唤醒、有任务、插着电。</summary>
    public void UpdateSleep()
    {
        // If IsBusy or IsOnPower changes, nothing here runs until UpdateSleep is called again. The
        // power watcher calls it and Mirror calls it; busy changes must call it from outside.
        var blocking = Status?.IsOn == true && KeepsAwake && IsBusy() && Power.IsOnPower;
        // Acting only on a change keeps PreventSleep and AllowSleep balanced.
        if (blocking == IsHoldingAwake) return;

        if (blocking)
        {
            // IsHoldingAwake takes PreventSleep's result. If it fails (the placeholder always
            // fails), the next call tries again.
            IsHoldingAwake = Power.PreventSleep(Localizer.L("Ralvotor：手机遥控开着，有任务在做", "Ralvotor: a task is running and remote control is on"));
        }
        else
        {
            Power.AllowSleep();
            IsHoldingAwake = false;
        }
    }

    /// <summary>A display string rebuilt on a language change. 语言改了,显示字符串要重算。</summary>
    public void LanguageChanged()
    {
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(UnavailableText));
        OnPropertyChanged(nameof(NoPhonesText));
    }

    /// <summary>The pair code as two groups. 配对码两个数字一组。</summary>
    public static string Spaced(string code) =>
        code.Length == 6 && code.All(char.IsAsciiDigit) ? code[..3] + " " + code[3..] : code;

    /// <summary>The pair code with a gap between every character.
    /// 每个字符之间留一个空格。</summary>
    public static string Spoken(string code) => string.Join(' ', code.Select(each => $"{each}"));

    /// <summary>What 远程 means right now. 这一刻远程控制在做什么。</summary>
    public string StateText
    {
        get
        {
            if (Status is not { } state)
                return Localizer.L("正在读取…", "Loading…");

            switch (state.Unavailable)
            {
                case RemoteUnavailable.SignedOut:
                    return Localizer.L("还没有登录", "Not signed in");
                case RemoteUnavailable.NoGateway:
                    return Localizer.L("这个版本用不了", "Not available in this build");
                case RemoteUnavailable.Other:
                    return Localizer.L("暂时用不了", "Not available right now");
            }

            // The in-flight text shows only while the request differs from the server's value.
            if (Requested is { } wanted && wanted != state.Enabled)
                return wanted ? Localizer.L("正在打开…", "Turning on…") : Localizer.L("正在关闭…", "Turning off…");

            if (!state.Enabled) return Localizer.L("关", "Off");
            return state.Connection switch
            {
                RemoteConnection.Online => Localizer.L("已打开，手机可以连上这台电脑", "On: your phone can reach this PC"),
                RemoteConnection.Offline => Localizer.L("连不上 Ralvotor 的服务器，正在重试", "Can't reach Ralvotor's server. Trying again…"),
                _ => Localizer.L("正在连接…", "Connecting…"),
            };
        }
    }

    /// <summary>Why it cannot be turned on at all, for the label above the
    /// switch; null when it can. 为什么开关开不了:给开关上面的字,能开就是空。</summary>
    public string? UnavailableText => Status?.Unavailable switch
    {
        RemoteUnavailable.SignedOut =>
            Localizer.L("登录后才能用。回到 Ralvotor 的主窗口登录。", "Sign in first: sign in from Ralvotor's main window."),
        RemoteUnavailable.NoGateway =>
            Localizer.L("开发直连：这个调试版用本机的 key 直接连模型服务，没有账号，所以不能让手机遥控。",
                  "Developer key: this debug build reaches the model services with the keys on this PC and has no account, so a phone cannot control it."),
        RemoteUnavailable.Other =>
            Localizer.L("Ralvotor 暂时不能让手机连上这台电脑。", "Ralvotor cannot let a phone reach this PC right now."),
        _ => null,
    };

    /// <summary>What appears where the list of phones is. 手机列表位置显示什么。</summary>
    public string NoPhonesText
    {
        get
        {
            var computer = Status?.ComputerName;
            string? name = computer is null ? Localizer.L("这台电脑", "this PC") : Localizer.L("「" + computer + "」", "\"" + computer + "\"");
            return Localizer.L("还没有手机。在 iPhone 上打开 Ralvotor，用同一个账号登录，选" + name + "，这台电脑会请你允许。",
                "No phones yet. Open Ralvotor on your iPhone, sign in with the same account and pick " + name + "; this PC will ask you to allow it.");
        }
    }

    /// <summary>When the switch is off there is nothing on the screen for a
    /// phone to pick, so "set it up on the phone" would be an instruction the
    /// user cannot carry out. 开关关着时屏幕上没有要选的东西,所以先请用户
    /// 打开开关。</summary>
    public static string NoPhonesWhileOff => Localizer.L("还没有手机。打开上面的开关后，在 iPhone 上打开 Ralvotor 连接这台电脑。",
        "No phones yet. Turn this on, then open Ralvotor on your iPhone to connect to this PC.");

    public static string PhoneDetail(RemotePhone phone, DateTimeOffset now)
    {
        string connection;
        if (phone.Connected)
            connection = Localizer.L("现在连着", "Connected now");
        else if (phone.Seen is { } seen)
        {
            // Example: a last-seen time 5 s in the future is clamped to now and reads "just now".
            var since = seen > now ? now : seen;    // a clock drifting ahead must not read as seconds-from-now
            var when = Ago(since, now);
            connection = Localizer.L("上次连接：" + when, "Last connected " + when);
        }
        else
        {
            connection = Localizer.L("还没有连上过", "Not connected yet");
        }

        if (phone.Added is not { } added)
            return connection;

        var day = Day(added);
        return connection + Localizer.L(" · " + day + "添加", " · added " + day);
    }

    /// <summary>How long ago, in the user's language and at a resolution that
    /// says something: a phone last seen weeks ago should read as weeks, not
    /// as a date the user has to subtract. 多久以前,用这台设备的语言读:上次
    /// 连着是几周前,不应该只写成一个要用户再换算的日期。</summary>
    public static string Ago(DateTimeOffset when, DateTimeOffset now)
    {
        var age = now - when;
        if (age < TimeSpan.FromMinutes(1)) return Localizer.L("刚刚", "just now");
        if (age < TimeSpan.FromHours(1))
        {
            var minutes = (int)age.TotalMinutes;
            return Localizer.L($"{minutes}分钟前", minutes == 1 ? "1 minute ago" : $"{minutes} minutes ago");
        }
        if (age < TimeSpan.FromDays(1))
        {
            var hours = (int)age.TotalHours;
            return Localizer.L($"{hours}小时前", hours == 1 ? "1 hour ago" : $"{hours} hours ago");
        }

        // Count calendar days, not 24-hour periods.
        var days = Math.Max(1, (now.ToLocalTime().Date - when.ToLocalTime().Date).Days);
        if (days == 1) return Localizer.L("昨天", "yesterday");
        if (days < 7) return Localizer.L($"{days}天前", $"{days} days ago");
        if (days < 30)
        {
            // Example: 13 days becomes 1 week ("last week"), and 14 days becomes 2 weeks.
            var weeks = days / 7;
            return weeks == 1 ? Localizer.L("上周", "last week") : Localizer.L($"{weeks}周前", $"{weeks} weeks ago");
        }
        if (days < 365)
        {
            // Example: 45 days becomes 1 month, and 364 days becomes 12 months.
            var months = Math.Max(1, days / 30);
            return months == 1 ? Localizer.L("上个月", "last month") : Localizer.L($"{months}个月前", $"{months} months ago");
        }
        // Example: 729 days becomes 1 year ("last year").
        var years = days / 365;
        return years == 1 ? Localizer.L("去年", "last year") : Localizer.L($"{years}年前", $"{years} years ago");
    }

    /// <summary>A yyyy-MM-dd date in the user's language order. 按用户语言顺序
    /// 的 yyyy-MM-dd。</summary>
    public static string Day(DateTimeOffset when)
    {
        var local = when.ToLocalTime();
        return Localizer.L($"{local.Year}年{local.Month}月{local.Day}日", local.ToString(Localizer.Culture.DateTimeFormat.ShortDatePattern, Localizer.Culture));
    }
}

/// <summary>Stand-ins used until the app supplies the real services.
/// app 提供真正的服务之前用的占位。</summary>
internal sealed class NoPresence : IPresenceSource
{
    public bool IsFrontmost => false;
    public double SecondsSinceInput => double.PositiveInfinity;
}

internal sealed class NoPower : IPowerService
{
    public bool IsOnPower => true;
    public void StartWatching(Action changed) { }
    public void StopWatching() { }
    public bool PreventSleep(string reason) => false;
    public void AllowSleep() { }
}

internal sealed class NoNetworkWatch : INetworkWatch
{
    public void Start(Action<bool> changed) { }
    public void Stop() { }
}

internal sealed class NoPrompts : IPairPrompts
{
    public void Show(WaitingPhone phone, Action<bool> decide) { }
    public void Close(string id) { }
}

internal sealed class NoTicker : ITicker
{
    public IDisposable Every(TimeSpan interval, Action tick) => new Nothing();

    private sealed class Nothing : IDisposable
    {
        public void Dispose() { }
    }
}
