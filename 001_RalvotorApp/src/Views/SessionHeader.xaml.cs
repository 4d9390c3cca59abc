using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.ViewModels;
using Ralvotor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Ralvotor.App.Views;

/// <summary>
/// The session header a new session and an open task window show above their content:
/// the bot face, the tab's setup and folder label, and the app version.
/// </summary>
public sealed partial class SessionHeader : UserControl
{
    /// <summary>The tab whose setup and folder label the header shows.</summary>
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
        nameof(State), typeof(TabState), typeof(SessionHeader), new PropertyMetadata(null));

    public SessionHeader()
    {
        InitializeComponent();
        VersionRun.Text = "v" + App.Version;

        // The bot face scales with the body size like the surrounding text.
        SizeFace();
        // Subscribed only while loaded, so an unloaded header is not held by the text size event;
        // SizeFace above covers the size before the first load.
        Loaded += (_, _) => TextSize.Changed += SizeFace;
        Unloaded += (_, _) => TextSize.Changed -= SizeFace;
    }

    public TabState? State
    {
        get => (TabState?)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    private void SizeFace()
    {
        // Face is 3.2 times the body size each way: a body size of 15 gives a 48 by 48 face.
        Face.Width = TextSize.Body * 3.2;
        Face.Height = TextSize.Body * 3.2;
    }
}
