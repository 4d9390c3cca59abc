/*
 * Shows usage in one of four states: local spending when there is no gateway, a sign-in note, a
 * loading or error note, or the full breakdown. The full view adds an allowance section for active
 * members, today's and this month's spending, seven-day bars, a per-model list and any credits.
 * Listen wires account, catalog and setting events to RebuildSoon, and Shown asks the kernel for
 * fresh account data.
 */
using System.ComponentModel;
using Ralvotor.Core;
using Ralvotor.Core.Account;
using Ralvotor.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Views.Preferences;

/// Usage and balance: your allowance if you are a member, what you have
/// spent, each day, each model, every credit.
sealed class UsagePage : SettingsPage
{
    public UsagePage()
        : base("SettingsUsage") { }

    /// <summary>
    /// Each subscription added when on is removed when off, with the same handlers.
    /// </summary>
    protected override void Listen(bool on)
    {
        if (on)
        {
            Kernel.Mirror.Account.Changed += RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged += CatalogChanged;
            Settings.Changed += SettingChanged;
        }
        else
        {
            Kernel.Mirror.Account.Changed -= RebuildSoon;
            Kernel.Mirror.Catalog.PropertyChanged -= CatalogChanged;
            Settings.Changed -= SettingChanged;
        }
    }

    /// <summary>
    /// Only a new default model rebuilds; other catalog property changes are ignored.
    /// </summary>
    void CatalogChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ModelCatalog.DefaultOption)) RebuildSoon();
    }

    void SettingChanged(string key)
    {
        // Other setting keys do not rebuild.
        if (key == "spentUSD") RebuildSoon();
    }

    public override void Shown()
    {
        // Only asks for fresh data; the page rebuilds when Account.Changed fires.
        Kernel.RefreshAccountSoon();
    }

    protected override void Build(StackPanel into)
    {
        var account = Kernel.Mirror.Account;

        // Straight to the provider, no gateway: no allowance, no account — what was
        // spent on this machine instead, as the kernel estimates it from list prices.
        if (!App.UsesGateway)
        {
            into.Children.Add(Form.Section(null, [Form.Row(Loc.L("已用", "Spent"), AccountText.Money(Spending.Total), "Spent")],
                Loc.L("开发直连：这是这个调试版在本机累计的花费，由内核按官方价估算。", "Developer key: what this debug build has spent on this computer so far, as the kernel estimates it from list prices."), null));
            return;
        }

        // Checked before Usage, so a signed-out account never reaches the loading note.
        if (!account.IsSignedIn)
        {
            into.Children.Add(Form.Section(null, Array.Empty<UIElement>(), Loc.L("登录后这里显示你的用量。", "Sign in to see your usage here."), null));
            return;
        }

        var usage = account.Usage;
        if (usage is null)
        {
            // LoadProblem, when set, replaces the loading text, so a failed load shows its reason.
            var note = Form.Note(account.LoadProblem ?? Loc.L("正在读取用量…", "Loading usage…"), "DimBrush");
            AutomationProperties.SetAutomationId(note, "UsageLoading");
            into.Children.Add(Form.Section(null, [note], null, null));
            return;
        }

        var member = account.Member;
        // The allowance section needs an active membership; an inactive or missing member skips
        // it.
        if (member is not null && member.Active)
        {
            // Turns orange once the allowance is used up.
            var used = Form.Text(AccountText.UsedText(member), 0, member.IsUsedUp ? "OrangeBrush" : "FgBrush");
            AutomationProperties.SetAutomationId(used, "AllowanceUsed");

            var allowance = new StackPanel();
            allowance.Children.Add(Form.Row(Loc.L("本月", "This month"), used));
            allowance.Children.Add(Form.Bar(member.Used, member.IsUsedUp, Loc.L("本月的额度已用", "Share of this month's allowance used")));

            into.Children.Add(Form.Section(Loc.L("会员额度", "Allowance"),
                [allowance, Form.Row(Loc.L("这一期", "This period"), AccountText.PeriodText(member), "AllowancePeriod")],
                null, "UsageAllowance"));
        }

        // With an active membership this section is titled as top-up spending to set it apart from
        // the allowance; otherwise it has no title.
        into.Children.Add(Form.Section(member is not null && member.Active ? Loc.L("充值余额的花费", "Spent from the top-up balance") : null,
            [Form.Row(Loc.L("今天", "Today"), AccountText.Money(usage.Today), "SpentToday"),
            Form.Row(Loc.L("本月", "This month"), AccountText.Money(usage.Month), "SpentMonth")], null, null));

        into.Children.Add(Form.Section(Loc.L("最近 7 天", "Last 7 days"), [new DayBars(usage.Days)], null, null));

        var catalog = Kernel.Mirror.Catalog;
        // An empty per-model list shows a note instead of rows.
        into.Children.Add(Form.Section(Loc.L("本月按模型", "This month by model"),
            usage.ByModel.Count == 0 ? [Form.Note(Loc.L("这个月还没有用量。", "No usage yet this month."), "DimBrush")]
            : [.. usage.ByModel.Select(share => (UIElement)Form.Row(AccountText.ModelName(share.Model, catalog), AccountText.Money(share.Usd)))],
            null, "UsageByModel"));

        // The credits section appears only when there are credits; its footer gives their summed
        // amount.
        if (usage.Credits.Count > 0)
        {
            var total = AccountText.Money(usage.Credits.Sum(credit => credit.Usd));
            into.Children.Add(Form.Section(Loc.L("赠送与补偿", "Credits from Ralvotor"),
                usage.Credits.Select(credit => (UIElement)Form.Row(Form.TwoLines(AccountText.CreditTitle(credit), AccountText.Day(credit.At), "FgBrush"), Form.Text("+" + AccountText.Money(credit.Usd), 0, "DimBrush"), false)),
                Loc.L("共 " + total + "，都已加进充值余额。", total + " in all, added to your top-up balance."), "UsageCredits"));
        }
    }
}
