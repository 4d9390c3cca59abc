/*
 * Builds the account settings page from the mirrored account state: who is signed in, the
 * membership or the plans on offer, the top-up balance and packs, a link to prices, and sign-out.
 * Listen attaches two handlers, one for account changes and one for catalog changes, and both lead
 * to RebuildSoon. Build remembers the balance row, and every path through Build queues RevealTopUp
 * when WantsTopUp is set. RevealTopUp then scrolls the balance into view and clears the flag.
 * Shown asks the kernel for fresh account data each time the page appears.
 */
using System.ComponentModel;
using Ralvotor.App;
using Ralvotor.App.Support;
using Ralvotor.App.Views;
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.Core.Model;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Hit = Microsoft.UI.Xaml.HorizontalAlignment;
using Gl = Microsoft.UI.Xaml.GridLength;
using Column = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using Text = Microsoft.UI.Xaml.Controls.TextBlock;
using Tone = Microsoft.UI.Text.FontWeights;
using Colors = Microsoft.UI.Colors;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using SolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using CornerRadius = Microsoft.UI.Xaml.CornerRadius;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Ralvotor.App.Views.Preferences;

/// <summary>
/// Who you are signed in as, the membership, and the top-up balance.
/// </summary>
sealed class AccountPage : SettingsPage
{
    /// <summary>Set when the page should be scrolled to the balance once it is shown.</summary>
    public static bool WantsTopUp { get; set; }

    /// <summary>Where the balance sits on the page, once built, so the eye can be taken there.</summary>
    FrameworkElement? balanceRow;

    public AccountPage() : base("SettingsAccount") { }

    /// <summary>
    /// The same two handlers are added when on is true and removed when it is false. Calling with
    /// true twice in a row would attach each handler twice, so calls should alternate.
    /// </summary>
    protected override void Listen(bool on)
    {
        if (on)
        {
            Kernel.Mirror.Account.Changed += RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
        }
        else
        {
            Kernel.Mirror.Account.Changed -= RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
        }
    }

    void CatalogChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a change of the default option triggers a rebuild, because the plan and pack texts
        // below are computed with the catalog.
        if (args.PropertyName == nameof(Ralvotor.Core.Model.ModelCatalog.DefaultOption))
        {
            RebuildSoon();
        }
    }

    public override void Shown()
    {
        // The refresh is asked for on every showing, not just the first.
        Kernel.RefreshAccountSoon();
        // Build also queues RevealTopUp whenever WantsTopUp is set, so this call only covers a
        // page that is already built.
        if (IsLoaded) RevealTopUp();
    }


    protected override void Build(StackPanel into)
    {
        var account = Kernel.Mirror.Account;
        // This is cleared first so a row from an earlier build is never scrolled to. Only
        // TopUpSection sets it again, so on the early-return paths it stays null.
        balanceRow = null;

        // When the gateway is not in use, the page holds a single note and no account rows.
        if (!App.UsesGateway)
        {
            into.Children.Add(Form.Section(null, [], Loc.L(
                "开发直连：这个调试版用本机的 key 直接连模型服务，不用登录。",
                "Developer key: this debug build reaches the model service with the key on this computer, so there is nothing to sign in to.")));
            // This is queued even though there is no balance here; RevealTopUp sees the null row
            // and drops the request, so the flag does not linger.
            if (WantsTopUp) DispatcherQueue.TryEnqueue(RevealTopUp);
            return;
        }

        // Having no email is treated as not being signed in.
        if (account.Email is not { } email)
        {
            into.Children.Add(Form.Section(null, [], Loc.L(
                "还没有登录。回到 Ralvotor 的主窗口登录。",
                "Not signed in. Sign in from Ralvotor's main window.")));
            if (WantsTopUp) DispatcherQueue.TryEnqueue(RevealTopUp);
            return;
        }

        var member = account.Member;
        var rows = new List<UIElement>
        {
            Form.Row(Loc.L("账号", "Account"), email, "AccountEmail"),
        };

        // This row shows only for a membership that is inactive and needs payment. In that case
        // the branches below add neither the member section nor the plans.
        if (member?.Active != true && member?.NeedsPayment == true)
        {
            rows.Add(Form.Row(Loc.L("会员", "Membership"), Form.Line(
                Form.Text(Loc.L("续费没有扣款成功", "The renewal payment did not go through"), color: "DimBrush"),
                Form.Button(Loc.L("管理订阅", "Manage"), Kernel.ManageSubscription, "ManageSubscription", enabled: !account.IsWorking))));
        }

        // The problem text goes in as a dim label with nothing on the value side.
        if (account.Problem is { } problem)
        {
            var low = Form.Dim(problem);
            AutomationProperties.SetAutomationId(low, "AccountProblem");
            rows.Add(Form.Row(low, null, true));
        }

        into.Children.Add(Form.Section(null, rows));

        // Active true gives the member section. A null member, or one that is inactive and not
        // owing payment, gives the plans, since `member?.NeedsPayment != true` holds for null.
        if (member?.Active == true)
        {
            into.Children.Add(MemberSection(account, member));
        }
        else if (member?.NeedsPayment != true)
        {
            into.Children.Add(PlansSection(account));
        }

        // The top-up section is added for every signed-in account. It is also what sets
        // balanceRow.
        into.Children.Add(TopUpSection(account));

        if (account.Prices.Count > 0)
        {
            into.Children.Add(PricesSection());
        }

        // An empty Grid fills the label slot, so the button sits where row values go.
        into.Children.Add(Form.Section(null, [Form.Row(new Grid(), Form.Button(Loc.L("退出登录", "Sign out"), Kernel.SignOut, "SignOut"), false)],
            AccountText.Footnote(member)));
        // This is queued rather than called, so it runs after the children added here have been
        // handed to the page.
        if (WantsTopUp) DispatcherQueue.TryEnqueue(RevealTopUp);
    }

    /// <summary>Puts the balance on the screen.</summary>
    void RevealTopUp()
    {
        // The flag is checked before anything else, so a stale queued call does nothing. With no
        // balance row, the request is dropped.
        if (!WantsTopUp) return;
        if (balanceRow == null) { WantsTopUp = false; return; }
        // Once the list has its size; on the first pass it would scroll to where the rows were going to be.
        var again = DispatcherQueue.CreateTimer();
        // A one-shot 150 ms timer. Each call to RevealTopUp starts its own timer.
        again.Interval = TimeSpan.FromMilliseconds(150);
        again.IsRepeating = false;
        again.Tick += (_, _) =>
        {
            // If the row or the scroller's content is gone by then, the tick returns and
            // WantsTopUp stays set.
            if (balanceRow is not { } row || Scroller.Content is not UIElement content) return;
            Scroller.UpdateLayout();
            // This gives the row's top in the content's coordinates. For example, a row at 412
            // scrolls to 404, leaving 8 pixels above it, and a row at 3 scrolls to 0.
            var at = row.TransformToVisual(content).TransformPoint(new Windows.Foundation.Point(0, 0)).Y;
            // The final true turns off animation, so the jump is immediate.
            Scroller.ChangeView(null, Math.Max(0, at - 8), null, true);
            WantsTopUp = false;
        };
        again.Start();
    }

    static StackPanel PlansSection(AccountState account)
    {
        var catalog = Kernel.Mirror.Catalog;
        // Each plan gets one offer row. Its button is disabled while the account is working, and
        // its automation id is "Subscribe-" followed by the plan id.
        var rows = account.Plans.Select(plan => Offer(plan.Name,
            AccountText.Monthly(plan.Usd),
            AccountText.AllowanceText(plan.Usd, account, catalog),
            Form.Button(Loc.L("订阅", "Subscribe"),
                () => Kernel.Subscribe(plan.Id), "Subscribe-" + plan.Id, enabled: !account.IsWorking,
                announce: Loc.L("订阅 " + plan.Name, "Subscribe to " + plan.Name))));
        return Form.Section(Loc.L("会员", "Membership"), rows,
            Loc.L("每月一份额度，当月随便用，没用完的不累积。只收银行卡，随时可以取消。",
                  "An allowance every month, to use as you like within the month; what is left does not carry over. Cards only; cancel any time."), id: "SettingsPlans");
    }

    static StackPanel MemberSection(AccountState account, Membership member)
    {
        var catalog = Kernel.Mirror.Catalog;
        // This is null when the member's plan is not in the listed plans. The price is then left
        // out of the first row.
        var current = account.Plans.FirstOrDefault(plan => plan.Id == member.Plan);
        // True only when the membership renews, both plan ids are set, and they differ. For
        // example, Plan "b" with PeriodPlan "a" gives true. The value only feeds RenewalText.
        var gifted = member.Renews && member.Plan != null && member.PeriodPlan != null
            && member.Plan != member.PeriodPlan;

        var rows = new List<UIElement>
        {
            Form.Row(member.Plan != null ? "Ralvotor " + Plan.NameOf(member.Plan) : Loc.L("Ralvotor 会员", "Ralvotor membership"),
                Form.Line(
                    current == null ? null : Form.Text(AccountText.Monthly(current.Usd), 0, "DimBrush", false),
                    Form.Button(Loc.L("管理订阅", "Manage"), Kernel.ManageSubscription, "ManageSubscription", enabled: !account.IsWorking)),
                id: "MemberPlan"),
        };

        var usage = new StackPanel();
        // The remaining text turns orange once the allowance is used up.
        var left = Form.Text(member.LeftText, 0, member.IsUsedUp ? "OrangeBrush" : "FgBrush", false);
        AutomationProperties.SetAutomationId(left, "AllowanceLeft");
        usage.Children.Add(Form.Row(Loc.L("本月的额度", "This month's allowance"), left));
        usage.Children.Add(Form.Bar(member.Used, member.IsUsedUp,
            Loc.L("本月的额度已用", "Share of this month's allowance used")));
        rows.Add(usage);

        rows.Add(Form.Row(
            member.Renews ? Loc.L("下次续费", "Renews") : Loc.L("到期", "Ends"),
            AccountText.RenewalText(member, current, gifted),
            id: "MemberRenewal"));

        // This row shows only when the allowance is used up and there is a balance above zero.
        if (member.IsUsedUp && account.Balance is { } balance and > 0)
        {
            rows.Add(Form.Row(Loc.L("现在在用", "Now using"),
                Loc.L("充值余额 " + AccountText.Money(balance), "Top-up balance " + AccountText.Money(balance))));
        }

        // Switch offers appear only for a renewing membership with a known plan, with one offer
        // for each other plan.
        if (member.Renews && member.Plan != null)
        {
            foreach (var other in account.Plans.Where(plan => plan.Id != member.Plan))
            {
                rows.Add(Offer(other.Name, AccountText.Monthly(other.Usd),
                    AccountText.AllowanceText(other.Usd, account, catalog),
                    Form.Button(Loc.L("改为 " + other.Name, "Switch to " + other.Name),
                        () => Kernel.ChangePlan(other.Id), "ChangePlan-" + other.Id, enabled: !account.IsWorking)));
            }
        }

        // The note shows only when switching is offered at all, which needs more than one plan.
        var note = member.Renews && member.Plan != null && account.Plans.Count > 1
            ? Loc.L("改档从下次续费起生效，这个月的额度不变。",
                    "A change of plan starts at the next renewal; this month's allowance stays as it is.")
            : null;

        return Form.Section(Loc.L("会员", "Membership"), rows, note, id: "SettingsMember");
    }

    /// <summary>
    /// This method is not static because it stores the balance row for RevealTopUp.
    /// </summary>
    StackPanel TopUpSection(AccountState account)
    {
        var catalog = Kernel.Mirror.Catalog;
        var row = Form.Row(Loc.L("余额", "Balance"),
            account.Balance is { } balance ? Loc.L(AccountText.Money(balance) + " · 不过期",
                                                  AccountText.Money(balance) + " · never expires") : "…", "Balance");
        balanceRow = row;
        var rows = new List<UIElement> { row };

        foreach (var pack in account.Packs)
        {
            rows.Add(Offer(AccountText.Dollars(pack), null,
                AccountText.PackText(pack, account, catalog),
                Form.Button(Loc.L("充值", "Top up"),
                    () => Kernel.Buy(pack), "TopUp-" + AccountText.Dollars(pack).TrimStart('$'), enabled: !account.IsWorking,
                    announce: Loc.L("充值 " + AccountText.Dollars(pack), "Top up " + AccountText.Dollars(pack)))));
        }

        return Form.Section(Loc.L("充值", "Top up"), rows,
            Loc.L("付多少到账多少，不过期。可以用银行卡或支付宝。",
                  "What you pay is what you get, and it never expires. Pay by card or Alipay."), id: "SettingsTopUp");
    }

    static StackPanel PricesSection()
    {
        // A flat, transparent button that stretches across the section, so the whole row can be
        // pressed.
        var link = new Button
        {
            HorizontalAlignment = Hit.Stretch,
            HorizontalContentAlignment = Hit.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8),
        };
        // The star column takes the label and the auto column holds the icon at the right edge.
        var content = new Grid
        {
            ColumnDefinitions =
            {
                new Column { Width = new Gl(1, GridUnitType.Star) },
                new Column { Width = GridLength.Auto },
            },
        };
        content.Children.Add(Form.Text(Loc.L("每百万 token 的价格", "Price per million tokens")));
        var icon = new FontIcon { Glyph = "\uE76C", Foreground = Ui.Brush("DimBrush"), FontWeight = Tone.SemiBold };
        TextSize.SetOffset(icon, -3);
        Grid.SetColumn(icon, 1);
        content.Children.Add(icon);
        link.Content = content;
        TextSize.SetOffset(link, 0);
        AutomationProperties.SetAutomationId(link, "PricesLink");
        AutomationProperties.SetName(link, Loc.L("每百万 token 的价格", "Price per million tokens"));
        // Pressing opens the settings window at the "prices" page.
        link.Click += (_, _) => App.Current.OpenSettings("prices", null);
        return Form.Section(null, [link],
            Loc.L("做事时模型会反复读同一段上下文，大部分 token 是缓存命中，比输入便宜得多。所以上面「约多少 token」是按 Ralvotor 用户平均的用法估的，实际随用法不同：对话越长、读的文件越大，用得越多。",
                  "While working, the model reads the same context again and again, so most tokens are cache hits, which cost far less than input. The token counts above are estimates from how Ralvotor is used on average; yours depend on how you use it: longer conversations and bigger files use more."));
    }

    // One offer on a row of its own: what it is and what it buys, then what it costs and the press that starts it.
    static Grid Offer(string title, string? price, string detail, Button action)
    {
        var text = Form.Text(title, color: "FgBrush");
        text.FontWeight = Tone.SemiBold;
        var name = new StackPanel { Spacing = 2 };
        name.Children.Add(text);
        name.Children.Add(Form.Dim(detail, -2));
        // The price is left out when null, so top-up packs show only the button beside the text.
        var parts = Form.Line(price == null ? null : Form.Text(price, 0, "DimBrush", false), action);
        return Form.Row(name, parts);
    }
}
