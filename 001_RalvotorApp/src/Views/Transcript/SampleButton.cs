/*
 * A link that acts on Path: audio paths toggle playback through the shared SamplePlayer, any other
 * path opens as a made file. The label is recomputed when Path changes, when playback or language
 * changes, and on load, reading Stop only while this exact path is the one playing.
 */
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.Core;
using Ralvotor.Core.Text;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Text;

namespace Ralvotor.App.Views.Transcript;

/// <summary>A link that plays a sample audio result or opens a made file.</summary>
public sealed class SampleButton : UserControl
{
	/// <summary>
	/// The change callback calls Update, so the label follows a new Path at once.
	/// </summary>
	public static readonly DependencyProperty PathProperty = DependencyProperty.Register(
		"Path", typeof(string), typeof(SampleButton),
		new PropertyMetadata(null, (element, _) => ((SampleButton)element).Update()));

	public string? Path { get => (string?)GetValue(PathProperty); set => SetValue(PathProperty, value); }

	private readonly TextBlock label = new() { Foreground = Ui.Brush("BlueBrush") };

	public SampleButton()
	{
		IsTabStop = false;
		LinkButton button = new() { Content = label };
		AutomationProperties.SetAutomationId(button, "SampleButton");
		Content = button;
		button.Click += (_, _) =>
		{
			// A null or empty Path makes the click do nothing.
			if (Path is not { Length: > 0 } path) return;
			if (TranscriptText.IsAudio(path)) SamplePlayer.Toggle(path); else Services.Shell.OpenMade(path);
		};
		Loaded += (_, _) => { SamplePlayer.Changed += Update; Loc.Changed += Update; Update(); };
		// SamplePlayer and Loc events are static, so unsubscribing here keeps unloaded buttons
		// from being held and updated.
		Unloaded += (_, _) => { SamplePlayer.Changed -= Update; Loc.Changed -= Update; };
	}

	private void Update()
	{
		var value = Path ?? "";
		label.Text = TranscriptText.IsAudio(value)
			? SamplePlayer.Playing == value ? Loc.L("■ 停止", "■ Stop") : Loc.L("▶ 试听", "▶ Play")
			: Loc.L("打开看", "Open");
	}
}
