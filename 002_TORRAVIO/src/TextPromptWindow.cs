/*
 * Modal prompt for one line of text, up to 40 characters, with an optional caller-supplied check.
 * OK trims the text, rejects an empty result, and then passes the trimmed text to the check
 * delegate. A non-null string from the check is shown as an inline error and keeps the window
 * open. A null result closes the window with OK, and the caller then reads Value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Small modal window that asks for one line of text.
    /// </summary>
    public class TextPromptWindow : FormWindow
    {
        private readonly TextBox _box;
        private readonly TextBlock _error;
        /// <summary>
        /// The check gets the trimmed text and returns an error message, or null to accept it.
        /// </summary>
        private readonly Func<string, string> _check;

        /// <summary>Text entered by the user (trimmed).</summary>
        public string Value => _box.Text.Trim();

        /// <summary>
        /// The default prompt is titled NAME, starts empty and has no extra check.
        /// </summary>
        public TextPromptWindow() : this("NAME", "Name", "", null) { }

        public TextPromptWindow(string title, string label, string value,
                                Func<string, string> check)
        {
            Title = title;
            Glyph = "\uE8AC";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            _check = check;

            var lbl = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap };
            lbl.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            _box = new TextBox { Text = value, MaxLength = 40, MinWidth = 360 };
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                                     Visibility = Visibility.Collapsed };
            _error.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

            var ok = new Button { Content = "_OK", IsDefault = true, MinWidth = 110, MinHeight = 40 };
            ok.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            ok.Click += (o, e) =>
            {
                // Text made only of spaces trims to an empty string and gets "Type a name.". With
                // no check delegate, the null-conditional call yields null, so any non-empty text
                // is accepted.
                string err = Value.Length == 0 ? "Type a name." : _check?.Invoke(Value);
                if (err != null) { _error.Text = err; _error.Visibility = Visibility.Visible; return; }
                DialogResult = DialogResult.OK;
            };
            var cancel = new Button { Content = "_Cancel", IsCancel = true, MinWidth = 100,
                                      MinHeight = 40, Margin = new Thickness(10, 0, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                           HorizontalAlignment = HorizontalAlignment.Right,
                                           Margin = new Thickness(0, 16, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(lbl);
            panel.Children.Add(_box);
            panel.Children.Add(_error);
            panel.Children.Add(buttons);
            Content = panel;
            // Selecting all the starting text lets typing replace a pre-filled value at once.
            Loaded += (o, e) => { _box.Focus(); _box.SelectAll(); };
        }
    }
}
