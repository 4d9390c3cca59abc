using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Services;

/// <summary>
/// Puts the app's language on elements, so that the texts, fonts and input method that come with
/// them follow it, flyouts and dialogs made in code included.
/// </summary>
public static class UiLanguage
{
    private static string Current => Loc.Culture.Name;

    /// <summary>Stamps the language on a menu's items whenever it opens.</summary>
    public static T Follow<T>(T flyout) where T : MenuFlyout
    {
        flyout.Opening += (_, _) =>
        {
            foreach (var item in flyout.Items) Now(item);
        };
        return flyout;
    }

    /// <summary>Stamps the language on an element now, and again on every change while it is loaded.</summary>
    public static T Tag<T>(T element) where T : FrameworkElement
    {
        void Apply() => Now(element);
        Apply();
        element.Loaded += (_, _) => { Loc.Changed -= Apply; Loc.Changed += Apply; Apply(); };
        element.Unloaded += (_, _) => Loc.Changed -= Apply;
        return element;
    }

    public static void Now(DependencyObject element)
    {
        if (element is FrameworkElement framework) framework.Language = Current;
    }
}
