using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

public class AdminConfirmWindow : TORRAVIO.Controls.FormWindow
{
    readonly PasswordBox _password = new();
    /// <summary>
    /// Null when the constructor gets a null understandText, and Update then treats the checkbox
    /// rule as met.
    /// </summary>
    readonly CheckBox _understand;
    readonly Button _ok;

    public string Password => _password.Password;

    public AdminConfirmWindow(string title, string intro, System.Collections.Generic.IList<(string, string)> facts,
        string? warning, string understandText, string okText, bool danger)
    {
        Title = title;
        Subtitle = "Administrator confirmation";
        // The danger flag picks both this header glyph and the OK button style further down.
        Glyph = danger ? "\uE7BA" : "\uE72E";
        Width = 600;
        // The width is fixed and the height follows the content, so the dialog grows with each
        // fact and with the warning.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(24, 18, 24, 8) };

        panel.Children.Add(new TextBlock
        {
            Text = intro,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // A null or empty fact list adds no grid at all.
        if (facts is { Count: > 0 })
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // The labels get a fixed 190-pixel column and the wrapped values get the rest; each
            // fact adds one auto-height row, so fact i sits in row i.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < facts.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = facts[i].Item1,
                    Margin = new Thickness(0, 3, 8, 3)
                };
                label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                var value = new TextBlock
                {
                    Text = facts[i].Item2,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 3)
                };
                Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
                grid.Children.Add(label); grid.Children.Add(value);
            }
            panel.Children.Add(grid);
        }

        // Null or empty warning text adds no warning box.
        if (!string.IsNullOrEmpty(warning))
        {
            var warnText = new TextBlock
            {
                Text = warning,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            };
            warnText.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            var warn = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 12),
                Child = warnText
            };
            warn.SetResourceReference(Border.BackgroundProperty, "DangerSoftBrush");
            panel.Children.Add(warn);
        }

        // An empty understandText still shows a checkbox; only null leaves it out.
        if (understandText != null)
        {
            _understand = new CheckBox
            {
                Content = new TextBlock { Text = understandText, TextWrapping = TextWrapping.Wrap },
                Margin = new Thickness(0, 0, 0, 12)
            };
            _understand.Checked += (_, _) => Update();
            _understand.Unchecked += (_, _) => Update();
            panel.Children.Add(_understand);
        }

        var passLabel = new TextBlock
        {
            Text = "ADMIN PASSWORD",
            Margin = new Thickness(2, 0, 0, 4)
        };
        passLabel.SetResourceReference(StyleProperty, "FieldLabel");
        panel.Children.Add(passLabel);
        _password.PasswordChanged += (_, _) => Update();
        panel.Children.Add(_password);

        // Stays disabled until Update sees a non-empty password and, when the checkbox exists, a
        // tick.
        _ok = new Button { Content = okText, MinWidth = 150, IsEnabled = false };
        _ok.SetResourceReference(StyleProperty, danger ? "DangerButton" : "PrimaryButton");
        _ok.Click += (_, _) => DialogResult = DialogResult.OK;
        // Cancel is both the default and the cancel button, so Enter and Escape both close the
        // dialog without confirming.
        var cancel = new Button { Content = "Cancel", MinWidth = 100, Margin = new Thickness(8, 0, 0, 0), IsCancel = true, IsDefault = true };

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(24, 12, 24, 20)
        };
        buttons.Children.Add(_ok);
        buttons.Children.Add(cancel);

        var root = new StackPanel();
        root.Children.Add(panel);
        root.Children.Add(buttons);
        Content = root;

        // Focus moves to the password box once the window has loaded.
        Loaded += (_, _) => _password.Focus();
    }

    void Update()
    {
        // Example: password "x" with no checkbox enables OK, but the same password with an
        // unticked checkbox keeps it disabled.
        _ok.IsEnabled = _password.Password.Length > 0 && (_understand == null || _understand.IsChecked == true);
    }

    internal bool CanConfirm => _ok.IsEnabled;
}
