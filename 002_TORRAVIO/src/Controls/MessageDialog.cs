namespace TORRAVIO.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>Themed replacement for MessageBox that returns a DialogResult: icon glyph in a tinted circle
/// plus styled action buttons.</summary>
public class MessageDialog : FormWindow
{
    /// <summary>
    /// Stays None until a button is clicked; the Closed handler then maps None to the fallback
    /// choice, so callers always read a concrete result after the dialog closes.
    /// </summary>
    public DialogResult Result { get; private set; }

    public MessageDialog(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Title = caption;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 380; MaxWidth = 620;
        Topmost = false;

        // Auto-classify: most call sites pass (text, caption, Ok) with no icon, which would render
        // EVERY message as a green success check. Derive DANGER for error-ish text, AMBER for
        // confirmations/validation, and INFO otherwise instead of a blind green check.
        if (icon == MessageBoxIcon.None)
        {
            string k = text.ToLowerInvariant();
            // Yes/No button sets always get the question icon, whatever the text says. The keyword
            // checks run in order, so "please enter a valid code, error 4" is classed as Error
            // before Exclamation is considered.
            icon = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? MessageBoxIcon.Question
                 : k.Contains("error") || k.Contains("fail") || k.Contains("invalid") || k.Contains("expired") ? MessageBoxIcon.Error
                 : k.Contains("please") || k.Contains("select") || k.Contains("enter") ? MessageBoxIcon.Exclamation
                 : MessageBoxIcon.Information;
        }

        // Icon glyph + semantic tint
        var (glyph, fgKey, bgKey) = icon switch
        {
            MessageBoxIcon.Error       => ("\uEA39", "DangerBrush",  "DangerSoftBrush"),
            MessageBoxIcon.Exclamation => ("\uE7BA", "WarningBrush", "AccentSoftBrush"),
            MessageBoxIcon.Question    => ("\uE9CE", "InfoBrush",    "InfoSoftBrush"),
            _                          => ("\uE946", "SuccessBrush", "SuccessSoftBrush"),
        };
        // Published on the base window too; the same glyph string also feeds the circle below.
        Glyph = glyph;

        var circle = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(24),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = glyph, FontSize = 22, Style = (Style)FindResource("Icon") }
        };
        // Resource references rather than fixed brushes, so a theme switch while the dialog is
        // open recolours the circle and glyph.
        circle.SetResourceReference(Border.BackgroundProperty, bgKey);
        ((TextBlock)circle.Child).SetResourceReference(TextBlock.ForegroundProperty, fgKey);

        var message = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14.5,
            Margin = new Thickness(16, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 480
        };

        var body = new DockPanel { Margin = new Thickness(24, 22, 24, 18) };
        // The circle must be docked before the message is added: the last child of a DockPanel
        // fills the remaining space, so the message takes whatever width the icon leaves.
        DockPanel.SetDock(circle, Dock.Left);
        body.Children.Add(circle);
        body.Children.Add(message);

        // Action bar
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var footer = new Border
        {
            Child = bar, Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        footer.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        footer.SetResourceReference(Border.BackgroundProperty, "CardBrush");

        void Add(string label, DialogResult r, bool primary, bool isDefault, bool isCancel)
        {
            var b = new Button { Content = label, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
            if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            b.IsDefault = isDefault; b.IsCancel = isCancel;
            // Result is set before Close so the Closed handler sees a choice and does not
            // overwrite it with the fallback.
            b.Click += (s, e) => { Result = r; Close(); };
            bar.Children.Add(b);
        }

        switch (buttons)
        {
            case MessageBoxButtons.YesNo:
                Add("_Yes", TORRAVIO.DialogResult.Yes, true, true, false);
                Add("_No", TORRAVIO.DialogResult.No, false, false, true);
                break;
            case MessageBoxButtons.YesNoCancel:
                Add("_Yes", TORRAVIO.DialogResult.Yes, true, true, false);
                // No is deliberately not the cancel button here; Escape and the cancel key map to
                // Cancel, leaving No as an explicit choice only.
                Add("_No", TORRAVIO.DialogResult.No, false, false, false);
                Add("Cancel", TORRAVIO.DialogResult.Cancel, false, false, true);
                break;
            case MessageBoxButtons.OKCancel:
                Add("OK", TORRAVIO.DialogResult.OK, true, true, false);
                Add("Cancel", TORRAVIO.DialogResult.Cancel, false, false, true);
                break;
            case MessageBoxButtons.RetryCancel:
                Add("_Retry", TORRAVIO.DialogResult.Retry, true, true, false);
                Add("Cancel", TORRAVIO.DialogResult.Cancel, false, false, true);
                break;
            case MessageBoxButtons.AbortRetryIgnore:
                // Abort is the cancel button and is added first so it sits leftmost; Retry stays
                // the default for Enter.
                Add("_Abort", TORRAVIO.DialogResult.Abort, false, false, true);
                Add("_Retry", TORRAVIO.DialogResult.Retry, true, true, false);
                Add("_Ignore", TORRAVIO.DialogResult.Ignore, false, false, false);
                break;
            default:
                // With a single OK button it is default, cancel and primary at once, so both Enter
                // and Escape dismiss with OK.
                Add("OK", TORRAVIO.DialogResult.OK, true, true, true);
                break;
        }

        // The footer must be added before the body; with LastChildFill the body fills what remains
        // above it.
        var root = new DockPanel(); // message over footer (footer at Dock.Bottom)
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

        // Closing without an explicit choice == cancel (Cancel if offered, else the OK/primary)
        Closed += (s, e) => { if (Result == TORRAVIO.DialogResult.None) Result = buttons switch
        {
            MessageBoxButtons.OK => TORRAVIO.DialogResult.OK, MessageBoxButtons.YesNo => TORRAVIO.DialogResult.No,
            MessageBoxButtons.AbortRetryIgnore => TORRAVIO.DialogResult.Abort, _ => TORRAVIO.DialogResult.Cancel
        }; };

        // PreviewKeyDown catches Escape even when a button without IsCancel has focus. Result
        // stays None, so Closed applies the fallback: OK for OK, No for YesNo, Abort for
        // AbortRetryIgnore, Cancel otherwise.
        PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); }; // Escape closes without a choice
    }
}
