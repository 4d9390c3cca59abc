using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core.Model;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using System.ComponentModel;

namespace Ralvotor.App.Views;

public sealed partial class TranscriptView
{
    /// <summary>
    /// Link to a file mentioned in a transcript line.
    /// </summary>
    sealed class FileLinkTemplate
    {
        public readonly LinkButton Root = new();
        readonly TextBlock label = new();
        TranscriptLine? line;

        public FileLinkTemplate()
        {
            Root.Content = label;
            // Templates are reused for other items, so the element's data context changes over its
            // lifetime; a null context is ignored, which leaves the last line still bound and
            // subscribed.
            Root.DataContextChanged += (s, e) =>
            {
                if (e.NewValue != null)
                    SetLine(e.NewValue as TranscriptLine);
            };
        }

        /// <summary>
        /// The handler is moved from the old line to the new one before anything is shown, so a
        /// recycled template never reacts to changes of a line it no longer displays.
        /// </summary>
        void SetLine(TranscriptLine? value)
        {
            if (line is INotifyPropertyChanged old)
                old.PropertyChanged -= OnPropertyChanged;
            line = value;
            if (line is INotifyPropertyChanged now)
                now.PropertyChanged += OnPropertyChanged;

            // The tag is set even when the value is null or not a TranscriptLine, so it always
            // mirrors the bound line.
            Root.Tag = line;
            if (line == null) return;
            ShowUrl(line.Url);
            ShowText(line.Text);
        }

        void ShowUrl(string url) => ToolTipService.SetToolTip(Root, url);

        /// <summary>
        /// The accessible name and the visible label are kept equal, so a screen reader announces
        /// the same text the user sees.
        /// </summary>
        void ShowText(string text)
        {
            AutomationProperties.SetName(Root, text);
            label.Text = text;
        }

        void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender is used instead of the stored field, so each update shows the values of
            // the line that raised the event.
            if (sender is not TranscriptLine changed) return;
            switch (e.PropertyName)
            {
                // A null or empty property name means every property may have changed, so both the
                // tooltip and the text are refreshed.
                case null or "":
                    ShowUrl(changed.Url);
                    ShowText(changed.Text);
                    break;
                case nameof(TranscriptLine.Url):
                    ShowUrl(changed.Url);
                    break;
                case nameof(TranscriptLine.Text):
                    ShowText(changed.Text);
                    break;
            }
        }
    }

    /// <summary>
    /// One of the options offered under a question.
    /// </summary>
    sealed class ChoiceTemplate
    {
        public readonly StackPanel Root = new();
        readonly Rectangle skipMark = new();
        readonly LinkButton link = new();
        readonly SampleButton sample = new();
        readonly TextBlock marker = new();
        readonly TextBlock label = new();
        readonly TextBlock note = new();
        QuestionChoice? choice;

        public ChoiceTemplate()
        {
            Root.Children.Add(skipMark);
            Root.Children.Add(link);
            Root.Children.Add(sample);
            Root.Children.Add(marker);
            Root.Children.Add(label);
            Root.Children.Add(note);
            // A null context is ignored, so the previous choice stays shown and subscribed until a
            // new one arrives.
            Root.DataContextChanged += (s, e) =>
            {
                if (e.NewValue != null)
                    SetChoice(e.NewValue as QuestionChoice);
            };
        }

        void SetChoice(QuestionChoice? value)
        {
            if (choice is INotifyPropertyChanged old)
                old.PropertyChanged -= OnPropertyChanged;
            choice = value;
            if (choice is INotifyPropertyChanged now)
                now.PropertyChanged += OnPropertyChanged;

            link.Tag = choice;
            if (choice == null) return;

            // The help text and the visible note are set from the same value so both stay in step.
            AutomationProperties.SetHelpText(link, choice.Note);
            note.Text = choice.Note;
            AutomationProperties.SetName(link, choice.Shown);
            label.Text = choice.Shown;
            sample.Path = choice.Preview;

            skipMark.Visibility = Ui.Show(choice.Skips);
            sample.Visibility = Ui.ShowText(choice.Preview);
            note.Visibility = Ui.Show(choice.HasNote);
            // Highlight styling depends on both IsHighlighted and Skips, so it is applied once
            // here and again whenever either changes.
            ShowHighlight();
        }

        void ShowHighlight()
        {
            if (choice == null) return;
            marker.Opacity = Ui.Opaque(choice.IsHighlighted);
            label.Foreground = Ui.ChoiceBrush(choice.IsHighlighted, choice.Skips);
            label.Opacity = Paint.ChoiceOpacity(choice.IsHighlighted, choice.Skips);
            note.Foreground = Ui.NoteBrush(choice.IsHighlighted);
        }

        void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not QuestionChoice) return;
            // Only the highlight and skip state are refreshed on change; the text, note, preview
            // and skip mark keep the values set when the choice was bound.
            if (e.PropertyName is null or "" or nameof(QuestionChoice.Skips)
                or nameof(QuestionChoice.IsHighlighted))
                ShowHighlight();
        }
    }

    /// <summary>
    /// A question line with its hints, answers and options.
    /// </summary>
    sealed class QuestionTemplate
    {
        public readonly TextBlock Heading = new();
        public readonly StackPanel Body = new();
        public readonly TextBlock BodyText = new();
        public readonly StackPanel HintPanel = new();
        public readonly QuestionHint FirstHint = new();
        public readonly HStack Answers = new();
        public readonly Button FirstAnswer = new();
        public readonly Button SecondAnswer = new();
        public readonly QuestionHint SecondHint = new();
        public readonly ItemsRepeater Choices = new();
        public readonly QuestionHint ThirdHint = new();
        public readonly TextBlock Footer = new();
        public readonly LinkButton FirstLink = new();
        public readonly LinkButton SecondLink = new();
        public readonly Run Detail = new();
        public readonly TextBlock DetailText = new();
    }
}
