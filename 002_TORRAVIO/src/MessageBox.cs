/*
 * Every Show overload funnels into the five-argument version that takes an owner. That version
 * either answers at once when Silent is set, or builds a MessageDialog on the UI thread, picks a
 * window to own it and shows it modally. Silent, SilentLog and SilentResponder are shared static
 * state, and the responder is asked only while Silent is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TORRAVIO.Controls;

namespace TORRAVIO;

/// <summary>The app's ONE message box. Every MessageBox.Show call opens the
/// same themed dialog: icon, title, buttons.</summary>
public static class MessageBox
{
	/// <summary>
	/// While true, no dialog appears; each message is recorded in SilentLog as "caption: text" and
	/// answered without the user.
	/// </summary>
	internal static bool Silent { get; set; }
	internal static List<string> SilentLog { get; } = new List<string>();

	/// <summary>What a Silent dialog answers when it needs an answer.</summary>
	internal static Func<string, string, MessageBoxButtons, System.Nullable<DialogResult>> SilentResponder { get; set; }

	public static DialogResult Show(string text) =>
		Show(null, text, "RetailKey Dine", MessageBoxButtons.OK, MessageBoxIcon.None);

	public static DialogResult Show(string text, string caption) =>
		Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) =>
		Show(null, text, caption, buttons, MessageBoxIcon.None);

	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
		Show(null, text, caption, buttons, icon);

	public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) =>
		Show(null, text, caption, buttons, icon);

	public static DialogResult Show(DependencyObject owner, string text) =>
		Show(owner, text, "RetailKey Dine", MessageBoxButtons.OK, MessageBoxIcon.None);

	public static DialogResult Show(DependencyObject owner, string text, string caption) =>
		Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

	public static DialogResult Show(DependencyObject owner, string text, string caption, MessageBoxButtons buttons) =>
		Show(owner, text, caption, buttons, MessageBoxIcon.None);

	public static DialogResult Show(DependencyObject owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
	{
		if (Silent)
		{
			SilentLog.Add(caption + ": " + text);
			// Null text or caption reaches the responder as an empty string; a missing responder
			// or a null answer falls through to the default below.
			var answer = SilentResponder?.Invoke(text ?? "", caption ?? "", buttons);
			if (answer.HasValue) return answer.Value;
			// The default for a Yes/No or Yes/No/Cancel question is No; any other set of buttons
			// gets OK.
			return buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel
				? DialogResult.No : DialogResult.OK;
		}
		// With no running WPF application there is nothing to show, so None comes back.
		if (Application.Current == null) return DialogResult.None;
		// From another thread the call re-enters itself through Dispatcher.Invoke, which blocks
		// the caller until the user answers and passes that answer back.
		if (!Application.Current.Dispatcher.CheckAccess())
			return Application.Current.Dispatcher.Invoke(() => Show(owner, text, caption, buttons, icon));

		var dialog = new MessageDialog(text ?? "", string.IsNullOrWhiteSpace(caption) ? "RetailKey Dine" : caption, buttons, icon);
		// The owner's containing window comes first, then the active window, then MainWindow.
		var parent = owner != null ? Window.GetWindow(owner) : null;
		parent ??= Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
		           ?? Application.Current.MainWindow;
		// Only a visible window other than the dialog itself becomes the Owner, because WPF
		// rejects a window that has not been shown. Any other case centres the dialog on screen.
		if (parent != null && parent != dialog && parent.IsVisible)
		{
			dialog.Owner = parent;
			dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		}
		else
			dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		dialog.ShowDialog();
		// Result holds the button the user pressed, read after ShowDialog returns.
		return dialog.Result;
	}
}
