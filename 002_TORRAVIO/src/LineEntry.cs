using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TORRAVIO.Controls;

namespace TORRAVIO;

/// <summary>The line entry pane: one aligned row of inputs, then a list of the lines added
/// so far.
///
/// Keys: Enter moves to the next field; on the last field (Tax, or Unit for a recipe) it adds
/// the line. After Add the inputs clear and the cursor returns to the item field.
/// In the list, Delete removes the selected line; F2 / Enter / a double-click puts it back
/// into the inputs.</summary>
public sealed class LineEntry : StackPanel
{
    public readonly DataGrid List;
    public readonly ObservableCollection<EditLine> Lines;
    public readonly TypeAssistBox Item = new() { MinWidth = 220 };
    public readonly TextBox Qty = new(), Rate = new(), Tax = new() { Text = "0" };
    public readonly TypeAssistBox Unit = new() { MinWidth = 90 };
    private readonly bool _purchase;
    private readonly Func<string, string> _stockUnitOf;
    private readonly Button _add;
    private bool _readOnly;

    public LineEntry(ObservableCollection<EditLine> lines, IEnumerable<string> items,
                     IEnumerable<string> units, Func<string, string> stockUnitOf,
                     bool purchase)
    {
        Lines = lines;
        _purchase = purchase;
        _stockUnitOf = stockUnitOf;
        Item.SetItems(items);
        Unit.SetItems(units);
        // When an item is chosen and no unit is set yet, its stock unit is put in the field
        // ready to go.
        Item.Committed += (_, _) =>
        {
            var u = _stockUnitOf(Item.ChosenText);
            if (!string.IsNullOrEmpty(u) && (Unit.Chosen is null || Unit.ChosenText == ""))
                Unit.ChooseText(u);
        };
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        void Cell(string label, Control c, double w)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition
            { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
            var p = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var l = new TextBlock { Text = label, Margin = new Thickness(2, 0, 0, 4) };
            l.SetResourceReference(StyleProperty, "FieldLabel");
            p.Children.Add(l);
            p.Children.Add(c);
            Grid.SetColumn(p, row.ColumnDefinitions.Count - 1);
            row.Children.Add(p);
        }
        Cell(purchase ? "RAW MATERIAL (type to search)" : "INGREDIENT (type to search)", Item, 0);
        Cell(purchase ? "QTY" : "QTY PER SERVING", Qty, 110);
        Cell("UNIT", Unit, 100);
        if (purchase) { Cell("RATE PER UNIT", Rate, 110); Cell("TAX %", Tax, 70); }
        _add = new Button { Content = "_Add  ↵", MinHeight = 40, MinWidth = 90,
            VerticalAlignment = VerticalAlignment.Bottom };
        _add.SetResourceReference(StyleProperty, "InfoButton");
        _add.Click += (_, _) => AddLine();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_add, row.ColumnDefinitions.Count - 1);
        row.Children.Add(_add);
        Children.Add(row);
        Control last = purchase ? Tax : Unit;

        foreach (var t in new[] { Qty, Rate, Tax })
            t.PreviewKeyDown += (o, e) =>
            {
                // Enter is always swallowed so a text box never sees it; the last field adds the
                // line and the others move focus on. For a recipe, Tax is the shared last field,
                // but it is never shown, so in practice Qty and Rate only ever move focus.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                // last is Tax for a purchase and Unit for a recipe; Unit is not in this loop, so
                // on a recipe this test never holds and the add comes from the Unit handler below.
                if (ReferenceEquals(o, last)) AddLine();
                else ((Control)o!).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            };
        if (!purchase)
            Unit.AddHandler(PreviewKeyDownEvent, new KeyEventHandler((_, e) =>
            {
                // Enter with nothing chosen in the unit box is left to the box, so a half-typed
                // unit is not added as a line.
                if (e.Key != Key.Enter || Unit.Chosen is null) return;
                // The line is added after the current dispatch pass, once the unit box has
                // finished with the key.
                Dispatcher.BeginInvoke(() => AddLine());
            }), true);

        // Read-only with user add and delete turned off, so the list changes only through Lines,
        // and every change raises Changed.
        List = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true,
            CanUserAddRows = false, CanUserDeleteRows = false,
            ItemsSource = lines, MinHeight = 180,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single };
        List.Columns.Add(new DataGridTextColumn { Header = purchase ? "Raw material" : "Ingredient",
            Binding = new Binding(nameof(EditLine.Item)),
            Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        List.Columns.Add(new DataGridTextColumn { Header = purchase ? "Qty" : "Qty per serving",
            Binding = new Binding(nameof(EditLine.Qty)), Width = new DataGridLength(110) });
        List.Columns.Add(new DataGridTextColumn { Header = "Unit",
            Binding = new Binding(nameof(EditLine.Unit)), Width = new DataGridLength(80) });
        if (purchase)
        {
            List.Columns.Add(new DataGridTextColumn { Header = "Rate",
                Binding = new Binding(nameof(EditLine.Rate)), Width = new DataGridLength(90) });
            List.Columns.Add(new DataGridTextColumn { Header = "Tax %",
                Binding = new Binding(nameof(EditLine.TaxPercent)), Width = new DataGridLength(70) });
            List.Columns.Add(new DataGridTextColumn { Header = "Amount",
                Binding = new Binding(nameof(EditLine.Amount)), Width = new DataGridLength(100) });
        }

        // Delete removes the line (the whole of it); F2 / Enter / a double-click puts it
        // back into the inputs.
        List.PreviewKeyDown += (_, e) =>
        {
            if (_readOnly || List.SelectedItem is not EditLine l) return;
            if (e.Key == Key.Delete) { Remove(l); e.Handled = true; }
            else if (e.Key is Key.Enter or Key.F2) { EditBack(l); e.Handled = true; }
        };
        List.MouseDoubleClick += (_, _) =>
        {
            if (!_readOnly && List.SelectedItem is EditLine l) EditBack(l);
        };
        Children.Add(List);

        var hint = new TextBlock
        {
            Text = "Enter moves to the next field and adds the line. In the list: Delete removes a " +
                   "line, Enter or F2 changes it.",
            Margin = new Thickness(2, 6, 0, 0)
        };
        // A nullable holding Wrap, so the fallback after ?? is never taken; the hint always wraps.
        TextWrapping? tw = System.Windows.TextWrapping.Wrap;
        hint.TextWrapping = tw ?? System.Windows.TextWrapping.Wrap;
        hint.SetResourceReference(StyleProperty, "Caption");
        Children.Add(hint);
    }

    /// <summary>When on, the operator cannot build or change the document - only read it.</summary>
    public bool ReadOnly { set { _readOnly = value; foreach (var c in new Control[] { Item, Qty, Unit, Rate, Tax, _add }) c.IsEnabled = !value; } }

    /// <summary>Raised when a line is added, removed or edited - so the caller can refresh
    /// whatever the lines feed into.</summary>
    public event EventHandler? Changed;

    /// <summary>Put the cursor back in the item field, a moment after any focus changes.</summary>
    public void FocusItem() =>
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                // Focus() moves logical focus and Keyboard.Focus moves keyboard focus; both are
                // set so typing lands in the item box.
                Item.Focus();
                System.Windows.Input.Keyboard.Focus(Item);
            }));

    /// <summary>
    /// Invariant culture, so "1,234.5" reads as 1234.5 and a comma decimal such as "1,5" is not
    /// read as 1.5. Leading and trailing spaces are trimmed first.
    /// </summary>
    private static bool Num(string s, out decimal d) =>
        decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d);

    /// <summary>
    /// Returns false, leaving the inputs untouched, when any check fails. The first failing check
    /// wins, in the order item, qty, unit, rate, tax, duplicate.
    /// </summary>
    public bool AddLine()
    {
        // The item must be chosen from the list, not typed.
        var item = Item.ChosenText;
        // A recipe may not list the same item twice - the check happens at the moment of
        // adding, so the operator finds out now and not at Save time.
        string? bad = item == "" ? Item.Text.Trim() == "" ? "Type the name of the item."
                        : $"\"{Item.Text.Trim()}\" is not in the list. Type part of the name and " +
                          "choose from the list."
                : !Num(Qty.Text, out var qty) || qty <= 0 ? "Enter a quantity above 0."
                : Unit.ChosenText == "" ? "Choose the unit."
                : _purchase && (!Num(Rate.Text, out var rate) || rate < 0) ? "Enter the rate per unit."
                : _purchase && (!Num(Tax.Text.Trim() == "" ? "0" : Tax.Text, out var tax) || tax < 0 || tax > 100)
                    ? "Enter the tax % (0 - 100)."
                : !_purchase && Lines.Any(l => l.Item == item)
                    ? $"{item} is already on the recipe. Change that line (select it and press Enter)."
                : null;
        // The field to focus is picked from words in the message, so changing a message's wording
        // changes where the cursor goes. The duplicate and tax messages fall through to Tax.
        if (bad is not null)
        {
            MessageBox.Show(Window.GetWindow(this), bad, "Line");
            (item == "" ? Item : bad.Contains("quantity") ? Qty :
             bad.Contains("rate") ? Rate : bad.Contains("unit") ? Unit : (UIElement)Tax).Focus();
            return false;
        }
        // Qty and Rate are stored as the trimmed text as typed, not the parsed number; "2.50"
        // stays "2.50".
        Lines.Add(new EditLine { Item = item, Qty = Qty.Text.Trim(), Unit = Unit.ChosenText,
            Rate = Rate.Text.Trim(), TaxPercent = Tax.Text.Trim() == "" ? "0" : Tax.Text.Trim() });
        // Clearing the item and unit after the line is added means the next Item.Committed sees an
        // empty unit and fills in the stock unit again.
        Item.Choose(null); Unit.Choose(null); Qty.Text = ""; Rate.Text = ""; Tax.Text = "0";
        List.ScrollIntoView(Lines.Last());
        Changed?.Invoke(this, EventArgs.Empty);
        FocusItem();
        return true;
    }

    private void Remove(EditLine l)
    {
        // After a delete the same index stays selected, or the new last row when the last row
        // went. For example, deleting index 4 of 5 selects index 3.
        int at = Lines.IndexOf(l);
        Lines.Remove(l);
        if (Lines.Count > 0) List.SelectedIndex = Math.Min(at, Lines.Count - 1);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pull a line back into the entry fields for correction.</summary>
    public void EditBack(EditLine l)
    {
        // The line leaves the list at once, so the recipe duplicate check does not block re-adding
        // it. If the operator never re-adds it, the line is gone.
        Lines.Remove(l);
        Item.ChooseText(l.Item);
        Qty.Text = l.Qty;
        // Item is chosen before Unit. A still-empty unit would get the stock unit from
        // Item.Committed; the line's own unit is then chosen over it.
        Unit.ChooseText(l.Unit);
        Rate.Text = l.Rate;
        Tax.Text = l.TaxPercent;
        Changed?.Invoke(this, EventArgs.Empty);
        // Input priority runs after the pending focus changes from the key or double-click, so the
        // cursor ends in Qty with its text selected for overtyping.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            Qty.Focus();
            Qty.SelectAll();
        }));
    }
}
