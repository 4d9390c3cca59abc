using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Support;

/// <summary>
/// Words on an element that follow the language: set now, and again on every change of language
/// while the element is loaded.
/// </summary>
public static class Tr
{
    /// <summary><paramref name="property"/> is "Text" (a text block's text, or a control's content), "Content" or "Name" (the automation name).</summary>
    public static void Set(DependencyObject element, string zh, string en, string property = "Text")
    {
        void Apply()
        {
            var text = Loc.L(zh, en);
            switch (element)
            {
                case not null when property == "Name": AutomationProperties.SetName(element, text); break;
                case TextBlock block: block.Text = text; break;
                case ContentControl control: control.Content = text; break;
            }
        }
        Apply();
        if (element is FrameworkElement framework)
        {
            framework.Loaded += (_, _) => { Loc.Changed -= Apply; Loc.Changed += Apply; Apply(); };
            framework.Unloaded += (_, _) => Loc.Changed -= Apply;
        }
    }
}
