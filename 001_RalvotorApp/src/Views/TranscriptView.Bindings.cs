/*
 * Builds the transcript's line elements in code, one delegate per line kind, gathered into the
 * LineTemplates factory. For the user, reply and question kinds, the delegate creates the controls
 * and hands each to a binder under a numeric connection id. It binds the line once in phase 0,
 * then registers the binder on the returned root with XamlBindingHelper.SetDataTemplateComponent.
 * The step, file, done and note kinds are built by layout helpers that take the line themselves.
 * The nested setters are where binders write values into controls; text setters turn a null value
 * into the target-null value or an empty string.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Ralvotor.App.Controls;
using Ralvotor.App.Views.Transcript;
using Ralvotor.Core.Model;

namespace Ralvotor.App.Views;

/// <summary>
/// The line templates the transcript builds in code, and what their binders need beside the
/// halves kept in TranscriptView.AskBindings and TranscriptView.UserReplyBindings: their fields,
/// their connections and the setters they write through. Each element is connected to its binder by the ids the binders
/// know, holds its binder, and is given its line once; the binders then follow the line.
/// </summary>
public sealed partial class TranscriptView
{
    /// <summary>The element factory of <c>Lines</c>: one template per line kind.</summary>
    private LineTemplates Templates() => new()
    {
        User = line =>
        {
            var root = new Grid();
            var pictures = new HStack();
            var images = new ImageLinks();
            var text = new Run();
            var lead = new Run { Foreground = Support.Ui.Brush("DimBrush") };
            pictures.Children.Add(images);
            // The dim lead sits in the same TextBlock as the text, so it wraps on with it.
            var words = new TextBlock { TextWrapping = TextWrapping.Wrap, Inlines = { text, lead } };
            root.Children.Add(new StackPanel { Spacing = 4, Children = { pictures, words } });
            root.Background = Support.Ui.Brush("PromptBandBrush");
            root.Padding = new Thickness(10, 6, 10, 6);
            root.ContextRequested += User_ContextRequested;
            var binder = new TranscriptView_obj87_Bindings();
            binder.Connect(87, root);
            binder.Connect(88, pictures);
            binder.Connect(89, images);
            binder.Connect(90, text);
            binder.Connect(91, lead);
            // The line is bound here as item 0 in phase 0; the next phase the call returns is
            // thrown away.
            binder.ProcessBindings(line, 0, 0, out _);
            // Registering the binder on the root is what the element returns as its template
            // component.
            XamlBindingHelper.SetDataTemplateComponent(root, binder);
            return root;
        },
        Text = line =>
        {
            var reply = new ReplyText();
            var binder = new TranscriptView_obj85_Bindings();
            binder.Connect(85, reply);
            binder.ProcessBindings(line, 0, 0, out _);
            XamlBindingHelper.SetDataTemplateComponent(reply, binder);
            return reply;
        },
        Step = line => BuildDetailLineTemplate(line, Toggle_Click, OpenWhole_Click),
        Ask = line =>
        {
            var question = new QuestionTemplate();
            question.FirstAnswer.Click += Yes_Click;
            question.SecondAnswer.Click += No_Click;
            question.FirstLink.Click += Toggle_Click;
            question.SecondLink.Click += OpenWhole_Click;
            // Each choice gets its own element wired to Choice_Click.
            question.Choices.ItemTemplate = new Choices(Choice_Click);
            var binder = new TranscriptView_obj47_Bindings();
            // Position fixes the id: element i gets 47 + i, so Root is 47, Heading 48 and
            // ThirdHint 58, matching the field types obj47 to obj58; reordering the array shifts
            // every id.
            object[] elements =
            [
                question.Root, question.Heading, question.Body, question.BodyText, question.HintPanel, question.FirstHint,
                question.Answers, question.FirstAnswer, question.SecondAnswer, question.SecondHint, question.Choices, question.ThirdHint,
            ];
            for (var index = 0; index < elements.Length; index++) binder.Connect(47 + index, elements[index]);
            object[] detail = [question.Footer, question.FirstLink, question.SecondLink, question.Detail, question.DetailText];
            // The detail part continues at 67, leaving 59 to 66 unused here: Footer 67, the two
            // links 68 and 69, Detail 70, DetailText 71.
            for (var index = 0; index < detail.Length; index++) binder.Connect(67 + index, detail[index]);
            binder.ProcessBindings(line, 0, 0, out _);
            XamlBindingHelper.SetDataTemplateComponent(question.Root, binder);
            return question.Root;
        },
        File = line =>
        {
            // The file, done and note kinds use layouts with Attach rather than a binder.
            var file = new FileLineLayout();
            file.Root.Click += File_Click;
            file.Root.ContextRequested += File_ContextRequested;
            file.Attach(line);
            return file.Root;
        },
        Done = line =>
        {
            var done = new HintLineLayout();
            done.Attach(line);
            return done.Root;
        },
        Note = line =>
        {
            var note = new ProseLineLayout(Account_Click);
            note.Attach(line);
            return note.Root;
        },
    };

    /// <summary>The choices under a question, each one its own <see cref="ChoiceTemplate"/>.</summary>
    private sealed class Choices(RoutedEventHandler click) : IElementFactory
    {
        public UIElement GetElement(ElementFactoryGetArgs args)
        {
            var choice = new ChoiceTemplate(click);
            // The choice's data becomes its root's DataContext, which the template's bindings read
            // from.
            choice.Root.DataContext = args.Data;
            return choice.Root;
        }

        /// <summary>
        /// Nothing is taken back for reuse; GetElement always creates a new element.
        /// </summary>
        public void RecycleElement(ElementFactoryRecycleArgs args) { }
    }

    /// <summary>The setters the binders write through.</summary>
    private static class XamlBindingSetters
    {
        /// <summary>
        /// A null value falls back to targetNullValue and then to an empty string, so with a value
        /// of null and a target-null value of "n/a" the text becomes "n/a", and it is never set to
        /// null.
        /// </summary>
        public static void Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(TextBlock obj, string value, string? targetNullValue) =>
            obj.Text = value ?? targetNullValue ?? "";

        public static void Set_Microsoft_UI_Xaml_Documents_Run_Text(Run obj, string value, string? targetNullValue) =>
            obj.Text = value ?? targetNullValue ?? "";

        public static void Set_Microsoft_UI_Xaml_UIElement_Visibility(UIElement obj, Visibility value) => obj.Visibility = value;

        /// <summary>
        /// Here a null value with a null target-null value leaves Tag null; the object setters
        /// below behave the same way.
        /// </summary>
        public static void Set_Microsoft_UI_Xaml_FrameworkElement_Tag(FrameworkElement obj, object value, string? targetNullValue) =>
            obj.Tag = value ?? targetNullValue;

        public static void Set_Microsoft_UI_Xaml_Controls_ItemsRepeater_ItemsSource(ItemsRepeater obj, object value, string? targetNullValue) =>
            obj.ItemsSource = value ?? targetNullValue;

        public static void Set_Ralvotor_App_Views_Transcript_QuestionHint_Question(QuestionHint obj, object value, string? targetNullValue) =>
            obj.Question = value ?? targetNullValue;

        /// <summary>
        /// Code is an attached property, so any DependencyObject can take it.
        /// </summary>
        public static void Set_Ralvotor_App_Views_Transcript_Painted_Code(DependencyObject obj, string value, string? targetNullValue) =>
            Painted.SetCode(obj, value ?? targetNullValue);

        public static void Set_Ralvotor_App_Views_Transcript_Painted_Diff(DependencyObject obj, bool value) => Painted.SetDiff(obj, value);

        public static void Set_Ralvotor_App_Views_Transcript_ReplyText_Text(ReplyText obj, string value, string? targetNullValue) =>
            obj.Text = value ?? targetNullValue ?? "";

        /// <summary>
        /// targetNullValue is ignored, and a null list passes through as null.
        /// </summary>
        public static void Set_Ralvotor_App_Views_Transcript_ImageLinks_Images(ImageLinks obj, IReadOnlyList<ImageAttachment> value, string? targetNullValue) =>
            obj.Images = value;
    }

    /// <summary>The Ask template's binder: its fields, its connections and its flags.</summary>
    private partial class TranscriptView_obj47_Bindings :
        IDataTemplateExtension,
        Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
        Microsoft.UI.Xaml.Markup.IComponentConnector,
        ITranscriptView_Bindings
    {
        /// <summary>
        /// 1 &lt;&lt; 31 sets the sign bit, so this flag equals int.MinValue.
        /// </summary>
        private const int NOT_PHASED = 1 << 31;
        private const int DATA_CHANGED = 1 << 30;
        private TranscriptLine dataRoot = null!;
        private bool initialized;
        private bool removedDataContextHandler;
        /// <summary>
        /// The root is the only element held weakly; the others are strong references.
        /// </summary>
        private WeakReference obj47 = null!;
        private TextBlock obj48 = null!;
        private StackPanel obj49 = null!;
        private TextBlock obj50 = null!;
        private StackPanel obj51 = null!;
        private QuestionHint obj52 = null!;
        private HStack obj53 = null!;
        private Button obj54 = null!;
        private Button obj55 = null!;
        private QuestionHint obj56 = null!;
        private ItemsRepeater obj57 = null!;
        private QuestionHint obj58 = null!;
        private TextBlock obj67 = null!;
        private LinkButton obj68 = null!;
        private LinkButton obj69 = null!;
        private Run obj70 = null!;
        private TextBlock obj71 = null!;
        /// <summary>
        /// Delegates keyed by name, each called with a phase.
        /// </summary>
        private Dictionary<string, InvokeFunctionDelegate> PendingFunctionBindings = [];
        private readonly TranscriptView_obj47_BindingsTracking bindingsTracking;

        private delegate void InvokeFunctionDelegate(int phase);

        /// <summary>
        /// The tracker is given this binder when it is created, in the constructor.
        /// </summary>
        public TranscriptView_obj47_Bindings() => bindingsTracking = new TranscriptView_obj47_BindingsTracking(this);

        /// <summary>Every binding is in phase 0, so there is never a later phase to process.</summary>
        public bool ProcessBinding(uint phase) => false;

        private partial class TranscriptView_obj47_BindingsTracking
        {
            /// <summary>The choices of the current question: a change among them flushes the pending function bindings.</summary>
            public void UpdateChildListeners_Question_Choices(ObservableCollection<QuestionChoice> obj)
            {
                // Handing over the same collection again returns early, so its handlers are never
                // attached twice.
                if (obj == cache_Question_Choices) return;
                if (cache_Question_Choices is not null)
                {
                    ((INotifyPropertyChanged)cache_Question_Choices).PropertyChanged -= PropertyChanged_Question_Choices;
                    cache_Question_Choices.CollectionChanged -= CollectionChanged_Question_Choices;
                    // The old collection is unhooked before a new one is hooked, so a replaced
                    // list stops reaching this tracker; a null argument leaves nothing tracked.
                    cache_Question_Choices = null;
                }
                if (obj is not null)
                {
                    cache_Question_Choices = obj;
                    ((INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Question_Choices;
                    obj.CollectionChanged += CollectionChanged_Question_Choices;
                }
            }
        }
    }

    /// <summary>The reply template's binder: its fields and its connections.</summary>
    private partial class TranscriptView_obj85_Bindings
    {
        private const int NOT_PHASED = 1 << 31;
        private const int DATA_CHANGED = 1 << 30;
        private TranscriptLine dataRoot = null!;
        private bool initialized;
        private bool removedDataContextHandler;
        private WeakReference obj85 = null!;
        private readonly TranscriptView_obj85_BindingsTracking bindingsTracking;

        public TranscriptView_obj85_Bindings() => bindingsTracking = new TranscriptView_obj85_BindingsTracking(this);

        public void Connect(int connectionId, object target)
        {
            // The binder keeps only id 85 and drops every other id; a target that is not a
            // ReplyText throws InvalidCastException.
            if (connectionId == 85) obj85 = new WeakReference((ReplyText)target);
        }

        /// <summary>
        /// This binder has no nested connectors, so it returns null for every id.
        /// </summary>
        public Microsoft.UI.Xaml.Markup.IComponentConnector? GetBindingConnector(int connectionId, object target) => null;

        public void DataContextChangedHandler(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            // Update runs only when SetDataRoot reports that the root has changed.
            if (SetDataRoot(args.NewValue)) Update();
        }

        public bool ProcessBinding(uint phase) => false;

        public int ProcessBindings(ContainerContentChangingEventArgs args)
        {
            // The list's item, index and phase are passed through, and the phase the call yields
            // goes back to the caller.
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out int nextPhase);
            return nextPhase;
        }

        public void ResetTemplate() => Recycle();
    }
}
