/*
 * Builds the controls for a question in the transcript: one row per offered option, and the card
 * that holds the whole question. A ChoiceTemplate fills itself whenever its data context becomes a
 * QuestionChoice. It also listens for that choice's change notifications so it can repaint the
 * highlight without being rebuilt. QuestionTemplate only builds and lays out a padded, rounded
 * card and exposes each part as a public field.
 */
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core;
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
        /// <summary>
        /// The choice being shown is kept so that SetChoice can unsubscribe from it before
        /// subscribing to the next one; without this, a reused row would collect handlers from
        /// earlier choices.
        /// </summary>
        QuestionChoice? choice;

        public ChoiceTemplate(Microsoft.UI.Xaml.RoutedEventHandler click)
        {
            Root.Children.Add(skipMark);
            Root.Children.Add(link);
            Root.Children.Add(sample);
            // The marker, the label and the note are what the link shows, so clicking any of them chooses.
            link.Content = new StackPanel { Children = { new HStack { Children = { marker, label } }, note } };
            // Every row shares the same handler; the Tag set in SetChoice carries the choice so
            // the handler can tell which option was clicked.
            link.Click += click;
            marker.Text = "❯";
            // A rectangle one unit high, filled with the line brush, draws a thin rule; SetChoice
            // shows it only for choices that skip.
            skipMark.Height = 1;
            skipMark.Fill = Ui.Brush("LineBrush");
            Root.DataContextChanged += (s, e) =>
            {
                // A null data context is ignored, so the last choice and its subscription stay
                // until another arrives. A non-null value that is not a QuestionChoice reaches
                // SetChoice as null, which unsubscribes and clears Tag.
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
            // With no choice, Tag is cleared but the texts and visibilities keep their previous
            // values.
            if (choice == null) return;

            AutomationProperties.SetHelpText(link, choice.Note);
            note.Text = choice.Note;
            AutomationProperties.SetName(link, choice.Shown);
            label.Text = choice.Shown;
            sample.Path = choice.Preview;

            skipMark.Visibility = Ui.Show(choice.Skips);
            sample.Visibility = Ui.ShowText(choice.Preview);
            note.Visibility = Ui.Show(choice.HasNote);
            // Painting once here gives the correct initial look without waiting for a change
            // event.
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
            // Events from any sender that is not a QuestionChoice are dropped.
            if (sender is not QuestionChoice) return;
            // A null or empty property name means every property may have changed, so the row
            // repaints. Other names are ignored because only Skips and IsHighlighted affect the
            // painting.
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
        public readonly Border Root = new();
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

        /// <summary>
        /// The question's text and hint, its detail, then what answers it: the choices, yes and
        /// no, or a typed answer, and the answer once given.
        /// </summary>
        public QuestionTemplate()
        {
            // The link's text is the Detail run followed by the fixed "Details" word, so whatever
            // is set on Detail.Text appears as a prefix.
            FirstLink.Content = new TextBlock { Inlines = { Detail, new Run { Text = Loc.L("详情", "Details") } } };
            Tr.Set(SecondLink, "查看全部", "Show all");
            Body.Children.Add(FirstLink);
            Body.Children.Add(Footer);
            Body.Children.Add(SecondLink);
            // The option list and the Choices hint sit together in HintPanel, while the Confirm
            // hint sits in the same row as the yes and no buttons.
            HintPanel.Children.Add(Choices);
            HintPanel.Children.Add(SecondHint);
            Tr.Set(FirstAnswer, "好", "Yes");
            Tr.Set(SecondAnswer, "不要", "No");
            Answers.Children.Add(FirstAnswer);
            Answers.Children.Add(SecondAnswer);
            Answers.Children.Add(ThirdHint);
            FirstHint.Kind = QuestionHintKind.Typing;
            SecondHint.Kind = QuestionHintKind.Choices;
            ThirdHint.Kind = QuestionHintKind.Confirm;
            BodyText.Foreground = Ui.Brush("DimBrush");
            Root.Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10);
            Root.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8);
            Root.Background = Ui.Brush("SettingsCardBrush");
            // The order here sets the vertical order of the card: DetailText at the top, then the
            // heading and body, and the typing hint and BodyText below the answers.
            Root.Child = new StackPanel { Spacing = 6, Children = { DetailText, Heading, Body, HintPanel, Answers, FirstHint, BodyText } };
        }
    }
}
