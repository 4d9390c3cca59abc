/*
 * Builds the WinUI control trees that display one transcript line each and keeps them in step with
 * the line's PropertyChanged notifications. The three layout classes create their controls once in
 * the constructor and expose them through Root. Attach points a layout at a line: it moves the
 * PropertyChanged subscription from the previous line to the new one and, when given a line,
 * pushes all of its current values. Each notification then refreshes only the controls that depend
 * on the named property, and a null or empty name refreshes all of them. BuildDetailLineTemplate
 * instead builds a new tree bound to one line and reapplies every value on any notification.
 */
using System.ComponentModel;
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

namespace Ralvotor.App.Views;

/// <summary>
/// Line layouts of the transcript. Each layout is attached to one
/// <see cref="TranscriptLine"/> at a time and follows its property changes.
/// </summary>
public sealed partial class TranscriptView : UserControl
{
    /// <summary>
    /// A prose line: tone mark and text in the tone's colour, or, when the line
    /// carries an account link, the text beside a link button to that account.
    /// </summary>
    private sealed class ProseLineLayout
    {
        /// <summary>
        /// Controls are created once per layout and reused for each line attached later; only their
        /// values change.
        /// </summary>
        private readonly TextBlock _prose = new();
        private readonly Run _toneMark = new();
        private readonly Run _text = new();
        private readonly HStack _linkRow = new();
        private readonly TextBlock _linkText = new();
        private readonly LinkButton _linkButton = new();
        private readonly TextBlock _accountLink = new();
        /// <summary>
        /// The line most recently attached; Attach unsubscribes from it before taking a new line.
        /// </summary>
        private TranscriptLine? _line;

        /// <summary>
        /// The account handler is wired once here; Attach keeps the button's Tag on the current
        /// line, so the shared handler can tell which line was clicked.
        /// </summary>
        public ProseLineLayout(RoutedEventHandler account)
        {
            _linkButton.Click += account;
            // The tone mark comes before the text inside one TextBlock, so both runs share the
            // foreground brush that UpdateTone sets.
            _prose.Inlines.Add(_toneMark);
            _prose.Inlines.Add(_text);
            _linkButton.Content = _accountLink;
            _linkRow.Children.Add(_linkText);
            _linkRow.Children.Add(_linkButton);
            // Both rows always stay in Root; UpdateHasAccountLink sets which of them is visible.
            Root.Children.Add(_prose);
            Root.Children.Add(_linkRow);
        }

        public StackPanel Root { get; } = new();

        public void Attach(TranscriptLine? line)
        {
            // Unsubscribing first means a reused layout stops reacting to the line it showed
            // before.
            if (_line is not null)
            {
                ((INotifyPropertyChanged)_line).PropertyChanged -= OnLinePropertyChanged;
            }
            // Tag is assigned before the null check, so attaching null also clears the button's
            // reference to the old line.
            _linkButton.Tag = line;
            if (line is null) return;
            _line = line;
            // Every current value is pushed once here, because the subscription below only reports
            // later changes.
            UpdateTone(line);
            UpdateHasAccountLink(line);
            UpdateText(line);
            UpdateAccountLink(line);
            UpdateToneMark(line);
            ((INotifyPropertyChanged)line).PropertyChanged += OnLinePropertyChanged;
        }

        private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The line is taken from sender rather than _line, so the update reads the line that
            // raised the event.
            if (sender is not TranscriptLine line) return;
            switch (e.PropertyName)
            {
                // A null or empty name is the standard signal that all properties changed, so
                // every update runs; a name not listed falls through with no effect.
                case null or "":
                    UpdateTone(line);
                    UpdateHasAccountLink(line);
                    UpdateText(line);
                    UpdateAccountLink(line);
                    UpdateToneMark(line);
                    break;
                case nameof(TranscriptLine.Tone):
                    UpdateTone(line);
                    break;
                case nameof(TranscriptLine.HasAccountLink):
                    UpdateHasAccountLink(line);
                    break;
                case nameof(TranscriptLine.Text):
                    UpdateText(line);
                    break;
                case nameof(TranscriptLine.AccountLink):
                    UpdateAccountLink(line);
                    break;
                case nameof(TranscriptLine.ToneMark):
                    UpdateToneMark(line);
                    break;
            }
        }

        /// <summary>
        /// Only the prose block gets the tone brush; the link row is not recoloured.
        /// </summary>
        private void UpdateTone(TranscriptLine line) => _prose.Foreground = Ui.ToneBrush(line.Tone);

        private void UpdateHasAccountLink(TranscriptLine line)
        {
            // Both visibilities come from the same HasAccountLink flag, so a change to it updates
            // the prose block and the link row together.
            _prose.Visibility = Ui.Hide(line.HasAccountLink);
            _linkRow.Visibility = Ui.Show(line.HasAccountLink);
        }

        private void UpdateText(TranscriptLine line)
        {
            // The text goes to both rows, so whichever one is visible shows it; null becomes an
            // empty string in each.
            _linkText.Text = line.Text ?? "";
            _text.Text = line.Text ?? "";
        }

        private void UpdateAccountLink(TranscriptLine line) => _accountLink.Text = line.AccountLink ?? "";

        private void UpdateToneMark(TranscriptLine line) => _toneMark.Text = line.ToneMark ?? "";
    }

    /// <summary>A line of text followed by its hint.</summary>
    private sealed class HintLineLayout
    {
        private readonly TextBlock _text = new();
        private readonly TextBlock _hint = new();
        private TranscriptLine? _line;

        public HintLineLayout()
        {
            // Text first, then hint, side by side in a horizontal stack.
            Root.Children.Add(_text);
            Root.Children.Add(_hint);
        }

        public HStack Root { get; } = new();

        /// <summary>
        /// Follows the same attach pattern as the prose layout but sets no Tag, since this layout
        /// has no button.
        /// </summary>
        public void Attach(TranscriptLine? line)
        {
            if (_line is not null)
            {
                ((INotifyPropertyChanged)_line).PropertyChanged -= OnLinePropertyChanged;
            }
            if (line is null) return;
            _line = line;
            UpdateText(line);
            UpdateHint(line);
            ((INotifyPropertyChanged)line).PropertyChanged += OnLinePropertyChanged;
        }

        private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not TranscriptLine line) return;
            switch (e.PropertyName)
            {
                case null or "":
                    UpdateText(line);
                    UpdateHint(line);
                    break;
                case nameof(TranscriptLine.Text):
                    UpdateText(line);
                    break;
                case nameof(TranscriptLine.Hint):
                    UpdateHint(line);
                    break;
            }
        }

        /// <summary>
        /// Null text or hint is shown as an empty string.
        /// </summary>
        private void UpdateText(TranscriptLine line) => _text.Text = line.Text ?? "";

        private void UpdateHint(TranscriptLine line) => _hint.Text = line.Hint ?? "";
    }

    /// <summary>
    /// A file line: a link whose hint, built from the file's URL and hint, is
    /// both shown and given as the link's help text.
    /// </summary>
    private sealed class FileLineLayout
    {
        private readonly TextBlock _title = new();
        private readonly TextBlock _hint = new();
        private TranscriptLine? _line;

        public FileLineLayout()
        {
            // The link button's content is a vertical stack with the title above the hint.
            var content = new StackPanel();
            content.Children.Add(_title);
            content.Children.Add(_hint);
            Root.Content = content;
        }

        public LinkButton Root { get; } = new();

        public void Attach(TranscriptLine? line)
        {
            if (_line is not null)
            {
                ((INotifyPropertyChanged)_line).PropertyChanged -= OnLinePropertyChanged;
            }
            // The tag is set even when the line is null, so it always mirrors the attached line.
            Root.Tag = line;
            if (line is null) return;
            _line = line;
            // Hint, tooltip and name are all filled before subscribing, so the button is complete
            // before any change arrives.
            UpdateHint(line);
            ShowUrl(line.Url);
            ShowText(line.Text);
            ((INotifyPropertyChanged)line).PropertyChanged += OnLinePropertyChanged;
        }

        private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not TranscriptLine line) return;
            switch (e.PropertyName)
            {
                // A null or empty property name means every property may have changed.
                case null or "":
                    UpdateHint(line);
                    ShowUrl(line.Url);
                    ShowText(line.Text);
                    break;
                // The hint is derived from both Url and Hint together.
                case nameof(TranscriptLine.Url):
                    UpdateHint(line);
                    ShowUrl(line.Url);
                    break;
                case nameof(TranscriptLine.Hint):
                    UpdateHint(line);
                    break;
                case nameof(TranscriptLine.Text):
                    ShowText(line.Text);
                    break;
            }
        }

        private void UpdateHint(TranscriptLine line)
        {
            // The null fallback is applied to both targets, so the help text and the visible hint
            // always match.
            string hint = Transcript.FileActions.Hint(line.Url, line.Hint);
            AutomationProperties.SetHelpText(Root, hint ?? "");
            _hint.Text = hint ?? "";
        }

        /// <summary>
        /// The tooltip shows the raw URL, separate from the derived hint text.
        /// </summary>
        void ShowUrl(string? url) => ToolTipService.SetToolTip(Root, url);

        /// <summary>
        /// The same text is both the button's automation name and its visible title, so assistive
        /// tools announce what is displayed.
        /// </summary>
        void ShowText(string text)
        {
            AutomationProperties.SetName(Root, text);
            _title.Text = text;
        }
    }

    /// <summary>Detail line template: collapsible detail block with preview, full detail and
    /// "show more" link, the step dot, image links, the expand link and the header runs.
    /// Values follow the line's property changes.</summary>
    internal static StackPanel BuildDetailLineTemplate(TranscriptLine line, RoutedEventHandler toggle, RoutedEventHandler openWhole)
    {
        // Every control is local to this call, so each call yields a separate tree tied to the
        // given line.
        var root = new StackPanel();
        var detailBorder = new Border();
        var detailStack = new StackPanel();
        var previewText = new TextBlock();
        var detailText = new TextBlock();
        // Both buttons carry the line in Tag, so the shared toggle and openWhole handlers can find
        // the line they belong to.
        var showMoreButton = new LinkButton { Tag = line };
        var stepDot = new StepDot();
        var imageLinks = new ImageLinks();
        var expandButton = new LinkButton { Tag = line };
        var header = new TextBlock();
        var arrowRun = new Run();
        var textRun = new Run();
        var leadRun = new Run();

        detailStack.Children.Add(previewText);
        detailStack.Children.Add(detailText);
        detailStack.Children.Add(showMoreButton);
        detailBorder.Child = detailStack;
        // A left inset of 22 and a top inset of 2 set the detail block off from the header row
        // above it.
        detailBorder.Padding = new Thickness(22, 2, 0, 0);
        Tr.Set(showMoreButton, "查看全部", "Show all");

        // Arrow, text and lead runs share one TextBlock that becomes the expand button's content,
        // so a click anywhere on the header raises toggle.
        header.Inlines.Add(arrowRun);
        header.Inlines.Add(textRun);
        header.Inlines.Add(leadRun);
        expandButton.Content = header;
        expandButton.Click += toggle;
        showMoreButton.Click += openWhole;

        // Rows run top to bottom: step dot with header, then image links, then the detail block.
        root.Children.Add(new HStack { Children = { stepDot, expandButton } });
        root.Children.Add(imageLinks);
        root.Children.Add(detailBorder);

        // Apply rewrites every bound value from the line each time, so any notification, whatever
        // property it names, leaves the tree matching the line.
        void Apply()
        {
            var detailVisibility = Ui.Show(line.HasDetail);
            detailBorder.Visibility = detailVisibility;
            // Without detail the expand button is disabled too, so toggle cannot be raised for a
            // line that has nothing to expand.
            expandButton.IsEnabled = line.HasDetail;

            Painted.SetCode(previewText, line.DetailPreview);
            // The preview and the full detail are both driven by IsExpanded, through opposite
            // helpers.
            previewText.Visibility = Ui.Hide(line.IsExpanded);

            Painted.SetCode(detailText, line.Detail);
            // Only the full detail gets the diff flag; the preview receives the code text alone.
            Painted.SetDiff(detailText, line.IsDiff);
            detailText.Visibility = Ui.Show(line.IsExpanded);

            // The show-all button depends on both IsExpanded and IsCutShort.
            showMoreButton.Visibility = Ui.ShowBoth(line.IsExpanded, line.IsCutShort);

            stepDot.Failed = line.Failed;
            stepDot.IsRunning = line.IsRunning;

            // Images is assigned unconditionally; the strip's visibility comes separately from
            // HasImages.
            imageLinks.Images = line.Images;
            imageLinks.Visibility = Ui.Show(line.HasImages);

            arrowRun.Text = Ui.Arrow(line.IsExpanded);
            // Null text and a null lead both become empty strings.
            textRun.Text = line.Text ?? string.Empty;
            leadRun.Text = Ui.Lead(line.ShowsHint, line.Hint) ?? string.Empty;
        }

        // Apply fills the tree once before it is returned, then runs again on every
        // PropertyChanged regardless of the property name.
        Apply();
        line.PropertyChanged += (_, _) => Apply();

        return root;
    }
}
