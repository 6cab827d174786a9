/*
 * An on-screen keyboard that builds rows of non-focusable buttons from the chosen layout and sends
 * each press into whatever text field the window has focused. A click goes to Key_Click, which
 * either flips the shift state and relabels the keys, or raises UserKeyPressed and then passes the
 * key to Type, aimed at the element chosen by Target(). Type edits TextBox and PasswordBox
 * directly. Characters are first offered to PreviewTextInput handlers, while Enter and Tab are
 * sent as synthesized key events through RaiseKey. ShowOnMasterScreens reads and writes the
 * persisted keyboard preference.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using TORRAVIO.Data;

namespace TORRAVIO.Controls;

/// <summary>
/// Holds the string the keyboard emits: either a character, upper-cased when shift is on, or a
/// brace token such as "{ENTER}".
/// </summary>
public class TouchKeyEventArgs : EventArgs
{
    public TouchKeyEventArgs(string key) => KeyboardKeyPressed = key;
    public string KeyboardKeyPressed { get; }
}

/// <summary>
/// On-screen touch keyboard. Keys never take focus, so typing goes to the window's focused element.
/// </summary>
public class TouchKeyboard : Border
{
    /// <summary>
    /// Any change to Layout rebuilds every key.
    /// </summary>
    public static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(nameof(Layout), typeof(TouchKeyboardLayout), typeof(TouchKeyboard),
            new PropertyMetadata(TouchKeyboardLayout.Full, (d, e) => ((TouchKeyboard)d).Build()));

    /// <summary>
    /// Changing KeyHeight also triggers a rebuild; 0 keeps the per-layout default sizes.
    /// </summary>
    public static readonly DependencyProperty KeyHeightProperty =
        DependencyProperty.Register(nameof(KeyHeight), typeof(double), typeof(TouchKeyboard),
            new PropertyMetadata(0.0, (d, e) => ((TouchKeyboard)d).Build()));

    public TouchKeyboardLayout Layout { get => (TouchKeyboardLayout)GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }
    /// <summary>Optional key-height override (0 = auto). Used to size keypads to fit without scrolling.</summary>
    public double KeyHeight { get => (double)GetValue(KeyHeightProperty); set => SetValue(KeyHeightProperty, value); }
    /// <summary>
    /// Handlers are invoked before the key is applied to the target, so they see the key ahead of
    /// the text change.
    /// </summary>
    public event EventHandler<TouchKeyEventArgs>? UserKeyPressed;

    /// <summary>The touch keyboard toggle (persisted in client settings). On, Off or Auto (= Windows-reported touch screen).</summary>
    public static bool ShowOnMasterScreens
    {
        get
        {
            // A missing setting counts as Auto, and any value other than On or Off
            // (case-insensitive) also falls back to touch detection.
            string pref = GatewayClient.Settings.TouchKeyboard ?? "Auto";
            if (pref.Equals("On", StringComparison.OrdinalIgnoreCase)) return true;
            if (pref.Equals("Off", StringComparison.OrdinalIgnoreCase)) return false;
            return HasTouchScreen();
        }
        set
        {
            var s = GatewayClient.Settings;
            s.TouchKeyboard = value ? "On" : "Off";
            // Under E2E or silent mode the value changes only in memory, and a failed save is
            // swallowed.
            if (E2E.Active || MessageBox.Silent) return;
            try { s.Save(); } catch { }
        }
    }

    private static bool HasTouchScreen()
    {
        foreach (var d in Tablet.TabletDevices)
            if (((TabletDevice)d).Type == TabletDeviceType.Touch) return true;
        return false;
    }

    private readonly UniformGrid[] _rows = Array.Empty<UniformGrid>();
    private bool _shift;

    public TouchKeyboard()
    {
        SetResourceReference(BackgroundProperty, "KeyboardBgBrush");
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(6);
        // The keyboard must not take focus, otherwise Target would find the keyboard instead of
        // the text box.
        Focusable = false;
        Build();
    }

    private void Build()
    {
        var root = new StackPanel();
        // Brace tokens are command keys and everything else is inserted literally; the full
        // layout's last row holds Clear, Space and Tab.
        var rowKeys = Layout == TouchKeyboardLayout.Numeric
            ? new[] { new[] { "7", "8", "9" }, new[] { "4", "5", "6" }, new[] { "1", "2", "3" }, new[] { ".", "0", "{BKSP}" }, new[] { "{CLR}", "{ENTER}" } }
            : new[] { new[] { "1","2","3","4","5","6","7","8","9","0","{BKSP}" },
                      new[] { "q","w","e","r","t","y","u","i","o","p","@" },
                      new[] { "a","s","d","f","g","h","j","k","l",".","{ENTER}" },
                      new[] { "{SHIFT}","z","x","c","v","b","n","m",",","-","/" },
                      new[] { "{CLR}"," ","{TAB}" } };

        for (int r = 0; r < rowKeys.Length; r++)
        {
            var row = new Grid();
            var keys = rowKeys[r];
            for (int c = 0; c < keys.Length; c++)
            {
                // Star widths are Space 6, command keys 1.5 and others 1. For example, the row
                // {CLR}, " ", {TAB} totals 9 stars, so Space takes 6/9 of the width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(keys[c] == " " ? 6 : keys[c].StartsWith("{") ? 1.5 : 1, GridUnitType.Star) });
                // With a KeyHeight override the font scales with it, e.g. 60 gives
                // Math.Round(20.4) = 20.
                var b = new Button { Content = Caption(keys[c]), Tag = keys[c], Focusable = false, MinWidth = 0, IsTabStop = false,
                    FontSize = KeyHeight > 0 ? Math.Round(KeyHeight * 0.34) : Layout == TouchKeyboardLayout.Numeric ? 20 : 15,
                    MinHeight = KeyHeight > 0 ? KeyHeight : Layout == TouchKeyboardLayout.Numeric ? 52 : 44, Margin = new Thickness(3) };
                b.SetResourceReference(StyleProperty, "KeypadButton");
                if (keys[c].StartsWith("{")) b.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
                b.Click += Key_Click;
                Grid.SetColumn(b, c);
                row.Children.Add(b);
            }
            root.Children.Add(row);
        }
        Child = root;
    }

    private string Caption(string key) => key switch
    {
        "{BKSP}" => "⌫", "{ENTER}" => "Enter", "{SHIFT}" => "⇧", "{CLR}" => "Clear", "{TAB}" => "Tab",
        " " => "Space", _ => _shift ? key.ToUpperInvariant() : key
    };

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        var key = (string)((Button)sender).Tag;
        if (key == "{SHIFT}")
        {
            // Shift relabels the existing buttons in place rather than rebuilding. This relies on
            // Child being the StackPanel of Grids that Build creates.
            _shift = !_shift;
            foreach (var grid in ((StackPanel)Child).Children.OfType<Grid>())
                foreach (var b in grid.Children.OfType<Button>())
                    b.Content = Caption((string)b.Tag);
            return;
        }
        // Shift stays on until pressed again; command tokens are never case-changed.
        var typed = key.StartsWith("{") ? key : _shift ? key.ToUpperInvariant() : key;
        UserKeyPressed?.Invoke(this, new TouchKeyEventArgs(typed));
        Type(typed, Target());
    }

    /// <summary>
    /// The element that receives typed keys: the keyboard-focused element when it belongs to this
    /// keyboard's window, otherwise the window's logical focus (or the keyboard focus when the
    /// keyboard is not in a window).
    /// </summary>
    public IInputElement Target()
    {
        var window = Window.GetWindow(this);
        // The keyboard-focused element wins when it is in this window. Otherwise the window's
        // logical focus is used, so a text box still receives keys after keyboard focus has moved
        // elsewhere.
        if (Keyboard.FocusedElement is DependencyObject d && window is not null && Window.GetWindow(d) == window)
            return Keyboard.FocusedElement;
        return window is null ? Keyboard.FocusedElement : FocusManager.GetFocusedElement(window);
    }

    /// <summary>Injects a character or edit key into the target (or focused) text box / password box; characters pass through PreviewTextInput first.</summary>
    public static void Type(string key, IInputElement? target = null)
    {
        var focus = target ?? Keyboard.FocusedElement;
        switch (focus)
        {
            case TextBox t when !t.IsReadOnly:
                switch (key)
                {
                    case "{BKSP}":
                        // Backspace removes the selection if there is one, otherwise the character
                        // before the caret; at caret 0 nothing happens.
                        if (t.SelectionLength > 0) { t.SelectedText = ""; break; }
                        // Setting Text moves the caret, so it is restored by hand. For example,
                        // "abc" with caret 2 becomes "ac" with caret 1.
                        if (t.CaretIndex > 0) { int i = t.CaretIndex; t.Text = t.Text.Remove(i - 1, 1); t.CaretIndex = i - 1; }
                        break;
                    case "{CLR}": t.Clear(); break;
                    case "{ENTER}":
                        RaiseKey(t, Key.Enter);
                        break;
                    case "{TAB}":
                        RaiseKey(t, Key.Tab);
                        // Tab raises the key events and then moves focus itself.
                        t.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                        break;
                    default:
                        // Route through the same preview chain hardware typing uses: autocapitalize,
                        // input validation and PreviewTextInput handlers all hook here.
                        var ev = new TextCompositionEventArgs(InputManager.Current.PrimaryKeyboardDevice, new TextComposition(InputManager.Current, t, key))
                        { RoutedEvent = UIElement.PreviewTextInputEvent };
                        // A handler that marks the event Handled cancels the insertion.
                        t.RaiseEvent(ev);
                        if (ev.Handled) break;
                        // The key replaces any selection, then the caret moves past it: "ab" with
                        // "b" selected and key "x" gives "ax" with caret 2.
                        t.SelectedText = key;
                        t.CaretIndex = t.SelectionStart + t.SelectionLength;
                        t.SelectionLength = 0;
                        break;
                }
                break;
            case PasswordBox pb:
                // PasswordBox exposes no caret here, so backspace drops the last character, and
                // Tab and Shift are ignored.
                if (key == "{BKSP}") { if (pb.Password.Length > 0) pb.Password = pb.Password[..^1]; }
                else if (key == "{CLR}") pb.Clear();
                else if (key == "{ENTER}") RaiseKey(pb, Key.Enter);
                else if (!key.StartsWith("{")) pb.Password += key;
                break;
            // Other elements only receive Enter; all other keys do nothing.
            case UIElement u when key == "{ENTER}":
                RaiseKey(u, Key.Enter);
                break;
        }
    }

    /// <summary>Fires PreviewKeyDown and KeyDown for the given key on the target.</summary>
    private static void RaiseKey(UIElement target, Key key)
    {
        var src = PresentationSource.FromVisual(target) as PresentationSource;
        // Without a presentation source, for example when the target is not shown, no key events
        // are raised.
        if (src is null) return;
        // PreviewKeyDown is raised before KeyDown, and KeyDown is still raised even if the preview
        // was handled.
        target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, key) { RoutedEvent = UIElement.PreviewKeyDownEvent });
        target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, key) { RoutedEvent = UIElement.KeyDownEvent });
    }
}
