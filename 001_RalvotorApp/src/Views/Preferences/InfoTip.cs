using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ralvotor.App.Services;
using Ralvotor.App.Support;

namespace Ralvotor.App.Views.Preferences;

/// <summary>
/// One explanation stays open at a time. The tip is hosted in the Tips layer of the settings page
/// that holds its button.
/// </summary>
internal static class InfoTip
{
    private static TeachingTip? open;
    private static Button? openFor;

    public static bool IsOpen => open?.IsOpen == true;

    public static void Toggle(Button button, string about, string text)
    {
        // Checked before Close, which clears openFor. A second click on the same button therefore
        // just closes its tip.
        bool openHere = ReferenceEquals(openFor, button) && IsOpen;
        Close();
        // A button that is not inside a SettingsPage gets no tip, because there is no layer to
        // host it.
        if (openHere || PageOf(button) is not { } page) return;

        var body = new TextBlock
        {
            Text = text,
            MaxWidth = 320,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = Ui.Brush("FgBrush"),
        };
        TextSize.SetOffset(body, 0);
        var tip = UiLanguage.Tag(new TeachingTip
        {
            Target = button,
            PreferredPlacement = TeachingTipPlacementMode.BottomRight,
            IsLightDismissEnabled = false,
            Content = body,
        });
        AutomationProperties.SetName(tip, about);
        AutomationProperties.SetAutomationId(tip, "InfoTip");
        tip.Closed += (_, _) =>
        {
            // Closed also fires when a newer tip has already replaced this one. The reference
            // check keeps that late event from clearing the newer tip's state.
            page.Tips.Children.Remove(tip);
            if (ReferenceEquals(open, tip))
            {
                open = null;
                openFor = null;
            }
        };
        //  Inside this page, so the tip belongs to its layer.
        page.Tips.Children.Add(tip);
        open = tip;
        openFor = button;
        // Opened only after it is in the page's tree and recorded as open, so Close can find it.
        tip.IsOpen = true;
        RalvotorLook.FollowOpen(button.XamlRoot);
    }

    public static void Close()
    {
        // The fields are cleared before IsOpen is set to false, so the Closed handler sees them
        // already reset.
        var tip = open;
        open = null;
        openFor = null;
        if (tip is not null) tip.IsOpen = false;
    }

    //  The nearest settings page above the element, if any.
    private static SettingsPage? PageOf(DependencyObject element)
    {
        // Walks visual parents, so the button must already be loaded into the tree.
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is SettingsPage page) return page;
        }
        return null;
    }
}
