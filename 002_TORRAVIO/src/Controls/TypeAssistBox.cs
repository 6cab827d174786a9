using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TORRAVIO.Controls;

/// <summary>
/// An editable select that filters its list as you type. Items holding the
/// typed text stay in the list, and those starting with it come first. The
/// value is the item the text names. Enter, Tab or a mouse pick settles on
/// the best match, and Esc closes the list.
/// </summary>
public class TypeAssistBox : ComboBox
{
    /// <summary>
    /// Pairs an item with its shown name. ToString returns the name because that is what the
    /// ComboBox displays and what the text is matched against.
    /// </summary>
    public sealed class Entry
    {
        public Entry(object item, string name) { Item = item; Name = name ?? ""; }
        public object Item { get; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    readonly List<Entry> _all = new();
    ListCollectionView? _view;
    TextBox? _box;
    bool _committing;

    /// <summary>
    /// Uses the ComboBox style key, so this control takes the ComboBox theme.
    /// </summary>
    static TypeAssistBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TypeAssistBox),
            new FrameworkPropertyMetadata(typeof(ComboBox)));

    public TypeAssistBox()
    {
        SetResourceReference(StyleProperty, typeof(ComboBox));
        IsEditable = true;
        IsTextSearchEnabled = false;         // the filter below does the searching
        // This keeps the view's current position from driving SelectedItem while the filter
        // reorders the view.
        IsSynchronizedWithCurrentItem = false;
        // The dropdown stays up while you edit it: typing is a filter, not an
        // excuse for the list to disappear.
        StaysOpenOnEdit = true;
        MinHeight = 40;
    }

    /// <summary>Fill the list. The shown name has to be what <c>Chosen</c>
    /// knows the item by.</summary>
    public void SetItems<T>(IEnumerable<T> items, Func<T, string>? name = null)
    {
        // The text is saved before the source is replaced. It comes back only if the new list has
        // an item of that name; otherwise the text is cleared.
        var keep = Text;
        _all.Clear();
        _all.AddRange(items.Select(i => new Entry(i!, name?.Invoke(i) ?? i?.ToString() ?? "")));
        _view = new ListCollectionView(_all);
        ItemsSource = _view;
        ChooseText(keep);
    }

    /// <summary>
    /// This is null while the text names no item, including partway through typing.
    /// </summary>
    public object? Chosen => Find(Text)?.Item;
    public string ChosenText => Find(Text)?.Name ?? "";

    /// <summary>
    /// The first entry wins. An entry whose name matches an earlier one (ignoring case and outer
    /// spaces) can never be reached by text.
    /// </summary>
    Entry? Find(string text) =>
        _all.FirstOrDefault(e => Same(e.Name, text));

    /// <summary>Put back the item you had — or nothing, if there wasn't one.</summary>
    public void Choose(object? item) =>
        Set(item == null ? null : _all.FirstOrDefault(e => object.Equals(e.Item, item)));

    public void ChooseText(string? text) => Set(Find(text));

    void Set(Entry? e)
    {
        // The flag keeps Filter and OnDropDownClosed from reacting to the writes below.
        _committing = true;
        try
        {
            if (_view != null)
            {
                _view.Filter = null;     // the whole list again, so any item
                _view.CustomSort = null; // can be selected
            }
            SelectedItem = e;
            Text = e?.Name ?? "";        // no item, no text
        }
        finally { _committing = false; }
    }

    /// <summary>
    /// For example, " Tea " and "TEA" count as the same name.
    /// </summary>
    static bool Same(string a, string b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    // ── Typing: filter as you type, but keep the value your own ───────────────

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _box = GetTemplateChild("PART_EditableTextBox") as TextBox;
        if (_box != null) _box.TextChanged += (s, e) => Filter();
    }

    /// <summary>Narrow the list to the items holding the typed text and drop
    /// the selection, while leaving the text and the caret as typed.</summary>
    void Filter()
    {
        if (_committing || _view == null || _box == null) return;

        var typed = _box.Text;
        var q = typed.Trim();

        // What you've typed names an item exactly: that one's the value, and
        // the list stays as it is.
        if (Find(q) != null) return;

        // Taken before the text is written back, which moves the caret.
        var caret = _box.CaretIndex;

        _committing = true;   // or clearing it loops straight back in here
        try
        {
            if (SelectedItem != null) SelectedItem = null;

            // Only the items holding the text stay; those starting with it
            // come first, the rest follow in order.
            _view.Filter = q.Length == 0 ? null : o => ((Entry)o).Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            _view.CustomSort = q.Length == 0 ? null : new StartsFirst(q);
            if (_box.Text != typed) _box.Text = typed;   // clearing the selection may have wiped the text
            if (Text      != typed) Text = typed;
        }
        finally { _committing = false; }

        // Open the list while typing, when something matches and the field
        // has the keyboard.
        if (IsKeyboardFocusWithin && !IsDropDownOpen && _view.Count > 0 && !E2E.Active)
            IsDropDownOpen = true;

        // Writing the text back moves the caret; put it where it was.
        _box.SelectionLength = 0;
        // Min keeps the caret within the text if the written-back text is shorter.
        _box.CaretIndex = Math.Min(caret, _box.Text.Length);
    }

    /// <summary>The item the text names, else the highlighted one in an open
    /// list, else the first item the filter left; null when there is none.</summary>
    Entry? BestMatch()
    {
        if (Find(Text) is { } exact) return exact;   // the name's a match in itself
        var fromDrop = IsDropDownOpen ? SelectedItem as Entry : null;
        return fromDrop
            ?? _view?.Cast<Entry>().FirstOrDefault();
    }

    /// <summary>Settle on the best match. An empty text settles on nothing.</summary>
    public bool Commit()
    {
        // Whitespace-only text never settles, even when the list has items. It returns false, so
        // Enter then keeps focus here.
        var chosen = string.IsNullOrWhiteSpace(Text) ? null : BestMatch();
        if (chosen == null) return false;

        Set(chosen);
        IsDropDownOpen = false;
        Committed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>Raised when a pick is settled, by key or by mouse.</summary>
    public event EventHandler? Committed;

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:                          // settle the best match and move on
                // Enter never reaches the base ComboBox. Focus moves on only when something was
                // settled.
                if (Commit()) this.MoveFocus(new(FocusNavigationDirection.Next));
                e.Handled = true;
                return;

            case Key.Down when !IsDropDownOpen:
                IsDropDownOpen = true;
                e.Handled = true;
                return;

            // This uses break, not return, so the base still moves focus on Tab. A text that
            // already names an item needs no commit.
            case Key.Tab when Find(Text) is null:    // settle the best match, then move on as usual
                Commit();
                break;

            case Key.Escape when IsDropDownOpen:    // the list goes first
                IsDropDownOpen = false;
                e.Handled = true;
                return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnDropDownClosed(EventArgs e)
    {
        base.OnDropDownClosed(e);
        // An item picked from the list while it is filtered, or that the text doesn't name yet.
        if (!_committing && SelectedItem is Entry chose && (_view?.Filter != null || !Same(chose.Name, Text)))
        {
            Set(chose);          // a mouse pick settles it, as Tab or Enter would
            Committed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Starts-with before contains; alphabetical within each.</summary>
    sealed class StartsFirst : IComparer
    {
        readonly string _q;
        public StartsFirst(string q) => _q = q;
        public int Compare(object? x, object? y)
        {
            var a = ((Entry)x!).Name;
            var b = ((Entry)y!).Name;
            var sa = a.StartsWith(_q, StringComparison.OrdinalIgnoreCase);
            var sb = b.StartsWith(_q, StringComparison.OrdinalIgnoreCase);
            // With "ch", "Chai" sorts before "Coffee (chilled)". "Chai" and "Cheese" both start
            // with it, so they sort alphabetically.
            return sa == sb ? string.Compare(a, b, StringComparison.OrdinalIgnoreCase)
                                : sa ? -1 : 1;
        }
    }
}
