/*
 * Builds a two-step email sign-in screen: the user types an address, asks for a mailed code, then
 * types that code to finish. All visible state is derived from the shared account model, and every
 * text edit, account or language change and a one-second timer funnel into Refresh, which
 * recomputes visibility, enablement and the resend countdown. SendCode and SignIn refuse empty
 * input or a request already in flight, await the kernel call, then refresh. Handlers on the
 * static Account, Loc and TextSize events are attached on Loaded and removed on Unloaded, and the
 * timer runs only between the two.
 */
using Ralvotor.App.Controls;
using Ralvotor.App.Support;
using Ralvotor.App.Views.Onboarding;
using Ralvotor.Core;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.Text;
using Windows.Foundation;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Ralvotor.App.Views.SignIn;

/// <summary>Sign in with email and a mailed code.</summary>
public sealed class SignInView : UserControl
{
	/// <summary>How long the resend link waits, in seconds.</summary>
	private const int ResendWait = 60;

	private readonly TextBox email;
	private readonly TextBox code;
	private readonly StackPanel codeBlock;
	private readonly TextBlock sentTo;
	private readonly TextBlock problem;
	private readonly Button send;
	private readonly StackPanel signInLine;
	private readonly Button signIn;
	private readonly LinkButton resend;
	private readonly TextBlock resendText;
	private readonly BotFace face;
	private readonly DispatcherQueueTimer clock;
	/// <summary>
	/// The CodeEmail value Refresh last reacted to, so the email box is prefilled once per change
	/// of that address rather than on every timer tick.
	/// </summary>
	private string? shownSentTo;

	public SignInView()
	{
		AutomationProperties.SetAutomationId(this, "SignIn");
		TextSize.SetOffset(this, 0);
		FontFamily = Mono;
		Foreground = Ui.Brush("FgBrush");

		face = new BotFace { Bob = 0.03, Fps = 30, VerticalAlignment = VerticalAlignment.Center };
		TextBlock title = new() { Text = "Ralvotor", FontWeight = FontWeights.SemiBold, FontFamily = Mono };
		TextBlock promise = new() { Foreground = Ui.Brush("DimBrush"), FontFamily = Mono, TextWrapping = TextWrapping.Wrap };
		Tr.Set(promise, "用邮箱登录，不用设密码。", "Sign in with your email. No password needed.");
		StackPanel brand = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
		brand.Children.Add(face);
		brand.Children.Add(new StackPanel
		{
			Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
			Children = { title, promise }
		});

		email = Field("SignInEmail", "name@example.com");
		code = Field("SignInCode", "");
		email.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) } };
		// Enter moves focus to the code box when a code was already sent for this same tidied
		// address; otherwise it asks for a code. Setting Handled keeps the Enter out of the box.
		email.PreviewKeyDown += (_, args) =>
		{
			if (args.Key != VirtualKey.Enter) return;
			args.Handled = true;
			if (Account.CodeEmail is { } sentFor && sentFor == Tidy(email.Text)) code.Focus(FocusState.Programmatic);
			else _ = SendCode();
		};
		// Every edit refreshes, so the send and resend controls follow whether the tidied text is
		// empty and whether it still matches the address the code went to.
		email.TextChanged += (_, _) => Refresh();
		StackPanel emailField = Labeled("邮箱", "Email", email);

		code.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.NumericPin) } };
		code.PreviewKeyDown += (_, args) =>
		{
			if (args.Key != VirtualKey.Enter) return;
			args.Handled = true;
			_ = SignIn();
		};
		code.TextChanged += (_, _) => Refresh();
		sentTo = Small("DimBrush");
		AutomationProperties.SetAutomationId(sentTo, "SignInSentTo");
		codeBlock = Labeled("验证码", "Code", code);
		codeBlock.Children.Add(sentTo);

		problem = new TextBlock { Foreground = Ui.Brush("OrangeBrush"), TextWrapping = TextWrapping.Wrap, FontFamily = Mono };
		AutomationProperties.SetAutomationId(problem, "SignInProblem");

		send = Forward("发送验证码", "Send code", "SendCode");
		send.Click += (_, _) => _ = SendCode();
		signIn = Forward("登录", "Sign in", "SignInButton");
		signIn.Click += (_, _) => _ = SignIn();
		resendText = new TextBlock { FontFamily = Mono };
		resend = new LinkButton { Content = resendText, VerticalAlignment = VerticalAlignment.Center };
		TextSize.SetOffset(resend, 0);
		AutomationProperties.SetAutomationId(resend, "ResendCode");
		resend.Click += (_, _) => _ = SendCode();
		signInLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { signIn, resend } };

		StackPanel column = new() { Width = 400, Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center };
		// Send and signInLine sit in separate slots, but Refresh shows only one of them at a time,
		// so they appear to take turns in the same place.
		foreach (UIElement child in new UIElement[] { brand, emailField, codeBlock, problem, send, signInLine })
			column.Children.Add(child);
		StackPanel policies = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
		policies.Children.Add(Link("隐私政策", "Privacy Policy", "https://product.example/privacy", "PrivacyLink"));
		policies.Children.Add(Small("DimBrush", "·"));
		policies.Children.Add(Link("用户条款", "Terms of Use", "https://product.example/terms", "TermsLink"));

		Grid canvas = new();
		// The two star rows split the spare height, centring the column in row 1 and pushing the
		// policy links in row 3 to the bottom; MinHeight keeps at least 24 between them, and the
		// ScrollViewer takes over when the window is too short.
		canvas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 24 });
		canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		canvas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 24 });
		canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		Grid.SetRow(column, 1);
		Grid.SetRow(policies, 3);
		canvas.Children.Add(column);
		canvas.Children.Add(policies);
		Content = new ScrollViewer { Content = canvas, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		// The timer comes from the creating thread's queue, so Tick runs Refresh on the UI thread;
		// one second matches the whole-second countdown.
		clock = DispatcherQueue.GetForCurrentThread().CreateTimer();
		clock.Interval = TimeSpan.FromSeconds(1);
		clock.Tick += (_, _) => Refresh();
		// Focus goes to the email box while no code is pending, otherwise straight to the code
		// box.
		Loaded += (_, _) =>
		{
			Account.Changed += Refresh;
			Loc.Changed += Refresh;
			TextSize.Changed += SizeFace;
			clock.Start();
			SizeFace();
			Refresh();
			(Account.CodeEmail == null ? email : code).Focus(FocusState.Programmatic);
		};
		// Account, Loc and TextSize are static, so without unsubscribing their events would keep
		// this view alive and refreshing after it leaves the tree.
		Unloaded += (_, _) =>
		{
			Account.Changed -= Refresh;
			Loc.Changed -= Refresh;
			TextSize.Changed -= SizeFace;
			clock.Stop();
		};
	}

	private static Ralvotor.Core.Model.AccountState Account => App.Kernel.Mirror.Account;
	private static FontFamily Mono => (FontFamily)Application.Current.Resources["MonoFont"];
	private static string Tidy(string text) => text.Trim().ToLowerInvariant();

	/// <summary>Show the sign in state and whether a code can be asked again.</summary>
	private void Refresh()
	{
		var account = Account;
		var sentFor = account.CodeEmail;
		if (sentFor != shownSentTo)
		{
			shownSentTo = sentFor;
			// Prefills only an empty box, so an address the user already typed is never
			// overwritten.
			if (sentFor != null && email.Text.Length == 0) email.Text = sentFor;
		}
		// CodeEmail alone picks the step: the code block and signInLine appear once a code was
		// sent, the send button only before.
		codeBlock.Visibility = Ui.Show(account.CodeEmail != null);
		sentTo.Text = account.CodeEmail == null ? "" : Loc.L($"验证码已发到 {account.CodeEmail}。", $"The code was sent to {account.CodeEmail}.");
		problem.Text = account.Problem ?? "";
		problem.Visibility = Ui.ShowText(account.Problem);
		send.Visibility = Ui.Show(account.CodeEmail == null);
		signInLine.Visibility = Ui.Show(account.CodeEmail != null);
		send.IsEnabled = Tidy(email.Text).Length > 0 && !account.IsWorking;
		signIn.IsEnabled = Tidy(code.Text).Length > 0 && !account.IsWorking;
		// The countdown runs only while the typed address matches the one the code went to and a
		// send time exists. Sent 42 seconds ago gives 60 - 42 = 18, shown as "Send again in 18 s";
		// after 60 seconds Math.Max clamps to 0, and a different address gives 0, so resending is
		// allowed at once.
		var wait = account.CodeEmail is { } sent && sent == Tidy(email.Text) && account.CodeSentAt is { } at
			? Math.Max(0, ResendWait - (int)(DateTimeOffset.UtcNow - at).TotalSeconds) : 0;
		resendText.Text = wait > 0 ? Loc.L($"{wait} 秒后可以重新发送", $"Send again in {wait} s") : Loc.L("重新发送", "Send again");
		// Resend needs a non-empty address, no request in flight and the wait run out.
		resend.IsEnabled = Tidy(email.Text).Length > 0 && !account.IsWorking && wait <= 0;
	}

	private void SizeFace()
	{
		// The face stays square at 3.2 times the body text size and is resized whenever TextSize
		// changes.
		face.Width = TextSize.Body * 3.2;
		face.Height = TextSize.Body * 3.2;
	}

	/// <summary>Ask for a code to be mailed to the typed address.</summary>
	private async Task SendCode()
	{
		// Enter and the resend link also call here, so the button's enablement rules are checked
		// again; IsWorking stops a second request while one runs. The raw text, not the tidied
		// one, goes to the kernel.
		if (Tidy(email.Text).Length == 0 || Account.IsWorking) return;
		// On success the old code is cleared and focus moves to the code box; Refresh runs either
		// way so any reported problem shows.
		if (await App.Kernel.SendCode(email.Text)) { code.Text = ""; code.Focus(FocusState.Programmatic); }
		Refresh();
	}

	/// <summary>Turn the typed code into a real sign in.</summary>
	private async Task SignIn()
	{
		if (Tidy(code.Text).Length == 0 || Account.IsWorking) return;
		// The code is cleared only when verification succeeds, so a rejected code stays for
		// editing.
		if (await App.Kernel.Verify(code.Text)) code.Text = "";
		Refresh();
	}

	/// <summary>A one line text box without border or background; line breaks are taken out.</summary>
	private static TextBox Field(string id, string placeholder)
	{
		TextBox box = new()
		{
			AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, PlaceholderText = placeholder,
			FontFamily = Mono, Padding = new Thickness(0), MinHeight = 0, BorderThickness = new Thickness(0),
			IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
			SelectionHighlightColor = (SolidColorBrush)Ui.Brush("BlueBrush")
		};
		TextSize.SetOffset(box, 0);
		AutomationProperties.SetAutomationId(box, id);
		box.TextChanged += (_, _) =>
		{
			// Any CR or LF, typed or pasted, is removed and the caret moved to the end, keeping
			// one line: "12\r\n34" becomes "1234".
			if (box.Text.Contains('\r', StringComparison.Ordinal) || box.Text.Contains('\n', StringComparison.Ordinal))
			{
				box.Text = box.Text.Replace("\r", "", StringComparison.Ordinal).Replace("\n", "", StringComparison.Ordinal);
				box.SelectionStart = box.Text.Length;
			}
		};
		SolidColorBrush clear = new(Colors.Transparent);
		string[] nowhere = { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
			"TextControlBackgroundDisabled", "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
			"TextControlBorderBrushFocused", "TextControlBorderBrushDisabled" };
		// Local overrides of these theme keys make background and border transparent in every
		// pointer, focus and disabled state, leaving only the underline from Labeled.
		foreach (string key in nowhere) box.Resources[key] = clear;
		foreach (string key in new[] { "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused" })
			box.Resources[key] = Ui.Brush("FgBrush");
		foreach (string key in new[] { "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused" })
			box.Resources[key] = Ui.Brush("DimBrush");
		box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
		box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
		return box;
	}

	/// <summary>A label, one prompt character, and the field, with a line under them.</summary>
	private static StackPanel Labeled(string zh, string en, TextBox field)
	{
		TextBlock caption = Small("DimBrush");
		Tr.Set(caption, zh, en);
		TextBlock prompt = new() { Text = "❯", Foreground = Ui.Brush("BlueBrush"), FontFamily = Mono, VerticalAlignment = VerticalAlignment.Center };
		Grid row = new() { ColumnSpacing = 10 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// The prompt stays in the auto-width column 0 and the field fills the rest.
		Grid.SetColumn(field, 1);
		row.Children.Add(prompt);
		row.Children.Add(field);
		StackPanel panel = new() { Spacing = 7, Children = { caption, row, new Rectangle { Height = 1, Fill = Ui.Brush("LineBrush") } } };
		return panel;
	}

	private static TextBlock Small(string brush, string text = "")
	{
		TextBlock block = new() { Text = text, Foreground = Ui.Brush(brush), FontFamily = Mono, TextWrapping = TextWrapping.Wrap };
		// Captions and links get offset -2, where the fields and resend link use 0.
		TextSize.SetOffset(block, -2);
		return block;
	}

	/// <summary>The forward button of the tour, aligned to the left.</summary>
	private static Button Forward(string zh, string en, string id)
	{
		Button button = TourDecor.Forward();
		button.HorizontalAlignment = HorizontalAlignment.Left;
		Tr.Set(button, zh, en);
		AutomationProperties.SetAutomationId(button, id);
		return button;
	}

	/// <summary>A small outbound link.</summary>
	private static LinkButton Link(string zh, string en, string url, string id)
	{
		TextBlock block = Small("DimBrush");
		block.TextDecorations = TextDecorations.Underline;
		Tr.Set(block, zh, en);
		LinkButton button = new() { Content = block };
		AutomationProperties.SetAutomationId(button, id);
		Tr.Set(button, zh, en, "Name");
		button.Click += (_, _) => Services.Shell.Open(url);
		return button;
	}
}
