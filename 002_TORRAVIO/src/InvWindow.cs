using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// The base of the windows built in code: a themed form with a title, a subtitle and a glyph,
/// and the small builders they lay themselves out with (labels, buttons, grids, cards).
/// OnLoad runs once the window is shown; a rule it breaks is told and the window closes.
/// </summary>
public abstract class InvWindow : FormWindow
{
    protected InvWindow(string title, string subtitle, string icon = "", double width = 1100, double height = 720)
    {
        Title = title;
        Subtitle = subtitle;
        if (!string.IsNullOrEmpty(icon)) Glyph = icon;
        Width = width;
        Height = height;
        Loaded += (_, _) =>
        {
            try { OnLoad(); }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
            }
        };
    }

    /// <summary>A window whose content is a plain stack the subclass fills in.</summary>
    protected InvWindow() : this("", "", "", 820, 640)
    {
        SizeToContent = SizeToContent.Height;
        Content = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
    }

    /// <summary>Fills the window with its data; runs after the window is shown.</summary>
    protected virtual void OnLoad() { }

    /// <summary>
    /// Runs an action of the user; a failure is shown and gives false, success shows the message
    /// if there is one.
    /// </summary>
    protected bool Run(Action work, string done = null)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!string.IsNullOrEmpty(done)) MessageBox.Show(this, done, Title);
        return true;
    }

    /// <summary>
    /// Run for work that may need the administrator: when it asks for approval, the administrator
    /// (or a manager's PIN) is asked and, once given, the work runs again as approved.
    /// </summary>
    protected bool RunApproved(Action work, string done = null)
    {
        try
        {
            work();
        }
        catch (Finished.NeedsApproval need)
        {
            if (!Users.Approve(this, need.Message, "STOCK")) return false;
            Sales.ApprovedThisAction = true;
            try { return Run(work, done); }
            finally { Sales.ApprovedThisAction = false; }
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!string.IsNullOrEmpty(done)) MessageBox.Show(this, done, Title);
        return true;
    }

    /// <summary>Ctrl and the key run the action (Ctrl+S saves).</summary>
    protected void KeyGesture(Key key, Action action)
    {
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != key || Keyboard.Modifiers != ModifierKeys.Control) return;
            e.Handled = true;
            action();
        };
    }

    /// <summary>The box takes an amount only: digits and one point with at most two decimals.</summary>
    protected static void AmountOnly(TextBox box) => box.KeyPress((s, e) => KeyFilter.DecimalAllowOnlyTwoDigitAfterDigit(e, s));
    private static readonly ClsUtility KeyFilter = new();

    protected bool Confirm(string question) =>
        MessageBox.Show(this, question, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>The form on the left at the given width, the rest to the right.</summary>
    protected void Layout(UIElement left, UIElement right, double leftWidth = 420)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(20, 12, 20, 20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (left is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(0, 0, 16, 0);
        System.Windows.Controls.Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        Content = grid;
    }

    /// <summary>The number in a box; an empty or unreadable one is refused by name.</summary>
    public static decimal Num(TextBox box, string what)
    {
        var text = (box.Text ?? "").Trim();
        if (text == "") return 0;
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var v)
            && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out v))
            throw new InventoryException(what + ": enter a number.");
        return v;
    }

    public static string Fmt(decimal v) => v.ToString("0.###", CultureInfo.CurrentCulture);

    public static TextBlock Label(string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(2, 10, 0, 4) };
        t.SetResourceReference(StyleProperty, "FieldLabel");
        return t;
    }

    public static TextBlock Caption(string text)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 0, 8) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return t;
    }

    public static TextBlock H2(string text)
    {
        var t = new TextBlock { Text = text, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return t;
    }

    public static TextBlock Section(string text)
    {
        var t = new TextBlock { Text = text.ToUpperInvariant(), FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 18, 0, 2) };
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentDarkBrush");
        return t;
    }

    /// <summary>A button; the style is a resource key (the plain look when none is given).</summary>
    public static Button Btn(string text, Action click, string style = null, double width = 0)
    {
        var b = new Button { Content = text, MinHeight = 38, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 0, 12, 0) };
        if (width > 0) b.Width = width;
        b.SetResourceReference(StyleProperty, style ?? "GhostButton");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Buttons (or anything else) in a row.</summary>
    public static WrapPanel Bar(params UIElement[] items)
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var item in items) bar.Children.Add(item);
        return bar;
    }

    public static DataGrid Grid(bool readOnly = false, bool canSort = true, bool flex = false, bool freezeFirst = false)
    {
        var g = new DataGrid
        {
            IsReadOnly = readOnly,
            CanUserSortColumns = canSort,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            AutoGenerateColumns = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            FrozenColumnCount = freezeFirst ? 1 : 0,
            ColumnWidth = flex ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
        };
        g.SetResourceReference(StyleProperty, "LegacyGridStyle");
        return g;
    }

    /// <summary>Content on a card: the surface, border and rounded corners of the skin.</summary>
    public static Border Card(UIElement content, Thickness? margin = null)
    {
        var card = new Border { Child = content, Padding = new Thickness(14), BorderThickness = new Thickness(1), Margin = margin ?? new Thickness(0) };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        card.SetResourceReference(Border.CornerRadiusProperty, "RadiusCard");
        return card;
    }

    public static ComboBox Combo(params string[] items) => Combo(items.Cast<object>());

    /// <summary>A drop-down list of the items, showing the named member when one is given.</summary>
    public static ComboBox Combo(IEnumerable<object> items, string display = null)
    {
        var c = new ComboBox { MinHeight = 38, ItemsSource = items.ToList(), DisplayMemberPath = display };
        c.SetResourceReference(StyleProperty, typeof(ComboBox));
        return c;
    }
}
