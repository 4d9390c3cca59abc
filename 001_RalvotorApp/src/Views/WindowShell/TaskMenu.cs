/*
 * Builds the right-click menus for a task in the list and for a tab, plus the rename dialog that
 * both menus open. Each menu is created once, but its items are refilled in its Opening handler.
 * So enabled states, the tab's selected task and the item texts are all worked out at the moment
 * the menu opens. Every entry comes from Item, which attaches an automation id, optional shortcut
 * text and icon, and a click handler. Those handlers hand off to App.Current, App.Kernel, the
 * window or RenameDialog.Ask.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvotor.App.Services;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Ralvotor.Core.Model;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Ralvotor.App.Views.WindowShell;

/// <summary>
/// The right-click menus: on a task and on a tab.
/// </summary>
internal static class TaskMenu
{
    /// <summary>
    /// Builds a task's menu. <paramref name="rename"/> is false where double-clicking already
    /// renames, so the item is not repeated.
    /// </summary>
    public static MenuFlyout ForList(TaskItem task, MainWindow window, TabState tab, bool rename, Action? closing = null)
    {
        // The flyout starts empty here and gets its items only when it opens.
        var menu = RalvotorLook.FollowFlyout(UiLanguage.Follow(new MenuFlyout()));
        menu.Opening += (_, _) =>
        {
            // Clearing first keeps each opening from adding a second copy of every item.
            menu.Items.Clear();
            // Open in new tab and Duplicate run the optional closing callback before they act;
            // Rename, Export and Delete do not.
            menu.Items.Add(Item("TaskMenuNewTab", Loc.L("在新标签页打开", "Open in new tab"),
                () => { closing?.Invoke(); App.Current.OpenInNewTab(task, window); }, glyph: TaskMenu.Glyphs.NewTab));
            // With rename false, the Rename item is left out, and Delete also shows no shortcut
            // text.
            if (rename)
            {
                menu.Items.Add(Item("TaskMenuRename", Loc.L("重命名…", "Rename…"),
                    () => RenameDialog.Ask(task, window.Content.XamlRoot), "F2", TaskMenu.Glyphs.Rename));
            }
            menu.Items.Add(Item("TaskMenuDuplicate", Loc.L("复制一份", "Duplicate"),
                () => { closing?.Invoke(); App.Current.Duplicate(task, tab); }, glyph: TaskMenu.Glyphs.Copy));
            menu.Items.Add(Item("TaskMenuExport", Loc.L("导出成网页", "Export as web page"),
                () => App.Kernel.Export(task)));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Item("TaskMenuDelete", Loc.L("删除任务", "Delete task"),
                () => App.Current.Delete(task), rename ? "Delete" : null, TaskMenu.Glyphs.Delete));
        };
        return menu;
    }

    /// <summary>
    /// Builds a tab's menu.
    /// </summary>
    /// <remarks>
    /// It acts on <strong>this tab</strong> whatever is active: right-click a tab in the
    /// background and the menu offers to close <em>that</em> one, not the chat before you.
    /// The task items are offered only when the tab has a task selected.
    /// </remarks>
    public static MenuFlyout ForTab(TabState tab, MainWindow window)
    {
        // Built the same way as ForList: the items are created afresh on each Opening.
        var menu = RalvotorLook.FollowFlyout(UiLanguage.Follow(new MenuFlyout()));
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            menu.Items.Add(Item("TabMenuClose", Loc.L("关闭标签页", "Close tab"),
                () => window.CloseTab(tab), "Ctrl+W", TaskMenu.Glyphs.Close));

            var closeOthers = Item("TabMenuCloseOthers", Loc.L("关闭其他标签页", "Close other tabs"),
                () => window.CloseOtherTabs(tab));
            // Close other tabs is enabled only when the window has at least two tabs. TabStates is
            // counted again on each opening.
            closeOthers.IsEnabled = window.TabStates.Count() > 1;
            menu.Items.Add(closeOthers);

            var closeRight = Item("TabMenuCloseRight", Loc.L("关闭右侧标签页", "Close tabs to the right"),
                () => window.CloseTabsToTheRight(tab));
            // Checked at opening time, so the enabled state matches the tab order at that moment.
            closeRight.IsEnabled = window.HasTabsToTheRight(tab);
            menu.Items.Add(closeRight);

            menu.Items.Add(Item("TabMenuMove", Loc.L("移到新窗口", "Move to new window"),
                () => window.MoveToNewWindow(tab), glyph: TaskMenu.Glyphs.NewWindow));

            // The selected task is read on each opening. With no selection, the menu ends at Move
            // to new window.
            var task = tab.SelectedTask;
            if (task is not null)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                // Passes null for keys, so this Rename item shows no shortcut text.
                menu.Items.Add(Item("TabMenuRename", Loc.L("重命名…", "Rename…"),
                    () => RenameDialog.Ask(task, window.Content.XamlRoot), null, TaskMenu.Glyphs.Rename));
                menu.Items.Add(Item("TabMenuDuplicate", Loc.L("复制一份", "Duplicate"),
                    () => App.Current.Duplicate(task, tab), glyph: TaskMenu.Glyphs.Copy));
                menu.Items.Add(Item("TabMenuExport", Loc.L("导出成网页", "Export as web page"),
                    () => App.Kernel.Export(task)));
                menu.Items.Add(Item("TabMenuCopy", Loc.L("复制最后一条回答", "Copy last answer"),
                    () => App.Current.CopyLastReply(task)));
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(Item("TabMenuDelete", Loc.L("删除任务", "Delete task"),
                    () => App.Current.Delete(task), glyph: TaskMenu.Glyphs.Delete));
            }
        };
        return menu;
    }

    /// <summary>
    /// Makes one menu entry: text, optional shortcut text and icon, an automation id for UI tests,
    /// and a click that runs the given action.
    /// </summary>
    public static MenuFlyoutItem Item(string id, string text, Action action, string? keys = null, string? glyph = null)
    {
        var item = new MenuFlyoutItem { Text = text };
        UiLanguage.Now(item);
        if (keys is not null) item.KeyboardAcceleratorTextOverride = keys;
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        AutomationProperties.SetAutomationId(item, id);
        // Every click runs the action with no arguments; anything it needs must already be
        // captured in its closure.
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Icon font codepoints for the menu items.
    /// </summary>
    internal static class Glyphs
    {
        public const string NewTab = "\uECCD";
        public const string NewWindow = "\uE8A7";
        public const string Close = "\uE711";
        public const string Rename = "\uE8AC";
        public const string Copy = "\uE8C8";
        public const string Delete = "\uE74D";
        public const string Search = "\uE721";
        public const string Settings = "\uE713";
    }
}

/// <summary>
/// One place that renames a task, so both menus ask the same question.
/// </summary>
internal static class RenameDialog
{
    /// <summary>
    /// Asks for a new title and passes it to App.Kernel.Rename. It returns without renaming if
    /// there is no root, if the dialog is cancelled or if it cannot be shown.
    /// </summary>
    public static async Task Ask(TaskItem task, XamlRoot? root)
    {
        // A ContentDialog needs a XamlRoot to show, so without one there is no dialog and no
        // rename.
        if (root is null) return;

        // The box starts with the current title, so OK without any edit keeps the same name.
        var box = new TextBox
        {
            Text = task.Title,
            PlaceholderText = Loc.L("名字", "Name"),
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["MonoFont"],
            IsSpellCheckEnabled = false
        };
        AutomationProperties.SetAutomationId(box, "RenameBox");
        TextSize.SetOffset(box, 0);

        var dialog = RalvotorLook.Dialog(UiLanguage.Tag(new ContentDialog
        {
            XamlRoot = root,
            Title = Loc.L("给任务改名", "Rename task"),
            Content = box,
            PrimaryButtonText = Loc.L("确定", "OK"),
            CloseButtonText = Loc.L("取消", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        }));

        // Enter inside the box is the OK.
        bool entered = false;
        // Focus and select-all wait until the box is loaded, so typing at once replaces the old
        // name.
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            box.SelectAll();
        };
        box.KeyDown += (_, args) =>
        {
            // Keys other than Enter are left to the TextBox as normal.
            if (args.Key != Windows.System.VirtualKey.Enter) return;
            args.Handled = true;
            entered = true;
            // Hide makes ShowAsync complete with None, not Primary, so the entered flag is what
            // turns Enter into a rename.
            dialog.Hide();
        };

        try
        {
            // The text is passed exactly as it stands in the box; Cancel or Escape leaves the
            // title as it was.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary || entered)
                App.Kernel.Rename(task, box.Text);
        }
        catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // ShowAsync can throw, for example when another ContentDialog is already open. The
            // failure is only logged, and the task keeps its title.
            Log.Write($"shell: rename dialog not shown ({e.Message})");
        }
    }
}
