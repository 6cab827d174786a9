/*
 * A WPF panel that edits how one item is taxed: whether its price follows the settings, has taxes
 * extra or includes them, and whether its taxes come from its HSN code or from a list of its own.
 * The constructor builds the controls and wires the keyboard path: the tax choice commits to
 * Percent, Enter goes to PerUnit, then Enter adds the line, and keys in the list delete a line or
 * put it back for editing. Load stores the page's HSN-code supplier, fetches all taxes, fills
 * Lines from the item's own taxes and sets both radio groups. AddLine checks the entry row against
 * the fetched taxes and the current lines. Save first adds any pending entry, then turns Lines
 * into TaxPart values and writes them with a regime number, or passes null so the HSN rates apply.
 */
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
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// The taxes of a single item: as in its HSN code (the default), or taxes of its own, helped along by
/// what the HSN code already says.
/// </summary>
public sealed class ItemTaxEditor : StackPanel
{
    /// <summary>
    /// The "itemprice" group maps to regime 0 (as in settings), 1 (extra) and 2 (inclusive) in Load
    /// and Save; the "itemtaxsrc" group chooses between the HSN rates and the item's own lines.
    /// </summary>
    public readonly RadioButton AsSetting = new() { Content = "As in Settings", IsChecked = true, GroupName = "itemprice", Margin = new(0, 0, 18, 0) }, Extra = new() { Content = "Taxes extra", GroupName = "itemprice", Margin = new(0, 0, 18, 0) },
        Inclusive = new() { Content = "Price includes taxes (MRP)", GroupName = "itemprice" }, UseHsn = new() { Content = "Use the rates of the HSN code", IsChecked = true, GroupName = "itemtaxsrc", Margin = new(0, 0, 18, 0) },
        Own = new() { Content = "This item has its own taxes", GroupName = "itemtaxsrc" };
    public readonly TypeAssistBox Tax = new() { MinWidth = 150 };
    public readonly TextBox Percent = new(), PerUnit = new();
    public readonly DataGrid List = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, MinHeight = 90, MaxHeight = 170 };
    /// <summary>
    /// Rates are kept as the entered text; Save parses them, and an empty field counts as zero.
    /// </summary>
    public readonly ObservableCollection<Line> Lines = new();
    private readonly TextBlock _hsnInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new(2, 6, 0, 0) };
    private readonly StackPanel _own = new() { Margin = new(0, 6, 0, 0) };
    /// <summary>
    /// Empty until Load fills it, so AddLine recognises no tax before then; names are matched
    /// without regard to case.
    /// </summary>
    private List<(int Id, string Name, bool AsSetting)> _taxes = new();
    /// <summary>
    /// Returns an empty code until Load replaces it, so the info line asks for an HSN code.
    /// </summary>
    private Func<string> _hsnCode = () => ""; // supplied by the page: the item's HSN code

    /// <summary>One tax line: its name and its rates.</summary>
    public sealed class Line
    {
        public int TaxId { get; set; }
        public string Tax { get; set; } = "";
        public string Percent { get; set; } = "";
        public string PerUnit { get; set; } = "";
    }

    /// <summary>
    /// Passed by ref to AddField so each call appends its column to the same grid.
    /// </summary>
    private struct FieldRow
    {
        public Grid row;
    }

    public ItemTaxEditor()
    {
        Children.Add(Label("PRICE IS"));
        WrapPanel wpj = new();
        wpj.Children.Add(AsSetting);
        wpj.Children.Add(Extra);
        wpj.Children.Add(Inclusive);

        Children.Add(wpj);
        Children.Add(Label("TAXES OF THIS ITEM"));
        WrapPanel wpk = new();
        wpk.Children.Add(UseHsn);
        wpk.Children.Add(Own);

        Children.Add(wpk);
        _hsnInfo.SetResourceReference(StyleProperty, "Caption");
        Children.Add(_hsnInfo);
        FieldRow fields = new() { row = new() };
        AddField("TAX (type to search)", Tax, 0, ref fields);
        AddField("%", Percent, 70, ref fields);
        AddField("RS PER UNIT", PerUnit, 90, ref fields);
        Button button = new() { Content = "Add ↵", MinHeight = 40, VerticalAlignment = VerticalAlignment.Bottom };
        button.Click += (o, e) => AddLine();
        // Three AddField calls filled columns 0 to 2, so the button takes the fourth column, index
        // 3.
        fields.row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(button, 3);
        fields.row.Children.Add(button);

        _own.Children.Add(fields.row);
        List.ItemsSource = Lines;
        List.Columns.Add(new DataGridTextColumn { Header = "Tax", Binding = new Binding("Tax"), Width = new(1, DataGridLengthUnitType.Star) });
        List.Columns.Add(new DataGridTextColumn { Header = "%", Binding = new Binding("Percent"), Width = new(70) });
        List.Columns.Add(new DataGridTextColumn { Header = "Rs per unit", Binding = new Binding("PerUnit"), Width = new(90) });
        List.Margin = new(0, 6, 0, 0);
        _own.Children.Add(List);
        TextBlock textBlock = new()
        {
            Text = "Enter adds the tax; in the list Delete removes and Enter changes it. GST = CGST and SGST together (2.5 + 2.5); a CESS can be a %, an amount per unit, or both.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new(2, 4, 0, 0)
        };
        textBlock.SetResourceReference(StyleProperty, "Caption");

        _own.Children.Add(textBlock);
        Children.Add(_own);

        // As in the cells: Enter moves on to the next field.
        Percent.PreviewKeyDown += (o, e) => { if (e.Key == Key.Enter) { e.Handled = true; PerUnit.Focus(); } };
        PerUnit.PreviewKeyDown += (o, e) => { if (e.Key == Key.Enter) { e.Handled = true; AddLine(); } };
        Tax.Committed += (o, e) => Percent.Focus();
        // Enter / F2 on a line puts it back in the entry; Delete removes it.
        List.PreviewKeyDown += (o, e) =>
        {
            if (List.SelectedItem is not Line line) return;
            if (e.Key == Key.Delete) { Lines.Remove(line); e.Handled = true; return; }
            if (e.Key == Key.Enter || e.Key == Key.F2)
            {
                // The line is removed before its values go back into the entry, so adding it again
                // does not fail the "already in the list" check.
                Lines.Remove(line);
                Tax.ChooseText(line.Tax);
                Percent.Text = line.Percent;
                PerUnit.Text = line.PerUnit;
                Percent.Focus();
                e.Handled = true;
            }
        };
        UseHsn.Checked += (o, e) => ShowMode();
        Own.Checked += (o, e) =>
        {
            // Prefills only an empty list, taking the HSN rates but skipping names in
            // Taxes.NotCharged (compared upper-case); per-unit amounts start empty.
            if (Lines.Count == 0) // start from what the HSN code charges
                foreach (TaxPart rate in Taxes.HsnRates(_hsnCode()).Where(r => !Taxes.NotCharged.Contains(r.Name.ToUpperInvariant())))
                    Lines.Add(new Line { TaxId = rate.TaxId, Tax = rate.Name, Percent = Fmt(rate.Percent), PerUnit = "" });
            ShowMode();
        };
        ShowMode();
    }

    private static TextBlock Label(string text)
    {
        TextBlock label = new() { Text = text, Margin = new(2, 10, 0, 4) };
        label.SetResourceReference(StyleProperty, "FieldLabel");
        return label;
    }

    private static void AddField(string label, Control control, double width, ref FieldRow fields)
    {
        fields.row.ColumnDefinitions.Add(new() { Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star) });
        StackPanel cell = new() { Margin = new(0, 0, 6, 0) };
        cell.Children.Add(Label(label));
        cell.Children.Add(control);
        Grid.SetColumn(cell, fields.row.ColumnDefinitions.Count - 1);
        fields.row.Children.Add(cell);
    }

    /// <summary>
    /// Up to four decimals without trailing zeros, invariant culture: 2.50 gives "2.5" and 12.0000
    /// gives "12".
    /// </summary>
    private static string Fmt(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private void ShowMode()
    {
        // Only the Checked events call this; checking one radio button unchecks the other, so both
        // states are covered.
        _own.Visibility = Own.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        _hsnInfo.Visibility = Own.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        RefreshHsnInfo();
    }

    /// <summary>What the current HSN code charges, printed under the choice.</summary>
    public void RefreshHsnInfo()
    {
        string code = _hsnCode();
        if (string.IsNullOrWhiteSpace(code))
        {
            _hsnInfo.Text = "Choose the HSN code above.";
            return;
        }

        List<TaxPart> rates = Taxes.HsnRates(code);
        // With two rates of 2.5 each this reads "HSN code: name 2.5 % + name 2.5 %", marking any
        // name in NotCharged.
        _hsnInfo.Text = rates.Count == 0
            ? $"HSN {code} has no rates yet (MASTER > RATE): no tax would be charged."
            : $"HSN {code}: " + string.Join(" + ", rates.Select(r => $"{r.Name} {Fmt(r.Percent)} %" + (Taxes.NotCharged.Contains(r.Name.ToUpperInvariant()) ? " (not charged on bills)" : "")));
    }

    /// <summary>Loads the item: its own taxes and price regime, or (for a new item) the settings' one.</summary>
    public void Load(int itemId, Func<string> hsnCode)
    {
        _hsnCode = hsnCode;
        _taxes = Taxes.AllTaxes();
        // Suggestions list only taxes whose AsSetting flag is set, while AddLine accepts any tax
        // name in _taxes.
        Tax.SetItems(_taxes.Where(t => t.AsSetting).Select(t => t.Name));
        Lines.Clear();
        // A new item (id 0 or less) keeps regime 0, "As in Settings".
        int type = 0;
        if (itemId > 0)
        {
            (List<TaxPart> own, type) = Taxes.OwnList(itemId);
            // Zero rates are shown as empty fields, which Num reads back as zero.
            foreach (TaxPart p in own)
                Lines.Add(new Line { TaxId = p.TaxId, Tax = p.Name, Percent = p.Percent == 0 ? "" : Fmt(p.Percent), PerUnit = p.PerUnit == 0 ? "" : Fmt(p.PerUnit) });
        }

        AsSetting.IsChecked = type == 0;
        Extra.IsChecked = type == 1;
        Inclusive.IsChecked = type == 2;
        AsSetting.Content = $"As in Settings ({(Taxes.PricesIncludeTax ? "price includes taxes" : "taxes extra")})";
        // Lines are filled before Own is checked, so the Own.Checked handler sees a non-empty list
        // and does not prefill from the HSN code.
        Own.IsChecked = Lines.Count > 0;
        UseHsn.IsChecked = Lines.Count == 0;
        ShowMode();
    }

    /// <summary>Puts the tax found in the choice field into the list. True if a tax was recognised.</summary>
    public bool AddLine()
    {
        (int Id, string Name, bool) tax = _taxes.FirstOrDefault(t => string.Equals(t.Name, Tax.ChosenText, StringComparison.OrdinalIgnoreCase));
        // Checks run in order: unknown tax, duplicate tax, percentage outside 0 to 100, negative
        // amount, then both zero. For example "5" and "" pass, giving 5 % and no amount per unit.
        string error = tax.Name == null
            ? "Choose the tax from the list (type part of its name)."
            : Lines.Any(l => l.TaxId == tax.Id) ? $"{tax.Name} is already in the list."
            : !Num(Percent.Text, out decimal percent) || percent < 0 || percent > 100 ? "Enter the percentage (0 - 100), or leave it empty."
            : !Num(PerUnit.Text, out decimal perUnit) || perUnit < 0 ? "Enter the amount per unit, or leave it empty."
            : percent == 0 && perUnit == 0 ? "Enter a percentage or an amount per unit."
            : null;
        if (error != null) { MessageBox.Show(Window.GetWindow(this), error, "Item taxes"); return false; }

        // Stores the trimmed text, not the parsed number, so "05" stays "05" in the list.
        Lines.Add(new Line { TaxId = tax.Id, Tax = tax.Name, Percent = Percent.Text.Trim(), PerUnit = PerUnit.Text.Trim() });
        Tax.Choose(null);
        Percent.Text = "";
        PerUnit.Text = "";
        Dispatcher.BeginInvoke(() => Tax.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        return true;
    }

    private static bool Num(string s, out decimal v)
    {
        s = (s ?? "").Trim();
        // An empty field succeeds with v = 0; otherwise NumberStyles.Number also accepts a sign
        // and thousands separators, so "1,000" gives 1000 and "-2" parses but is rejected by
        // AddLine.
        return s == "" ? (v = 0) == 0 : decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>Saves the item: chosen taxes (and the regime), or none at all to follow its HSN code.</summary>
    public void Save(int itemId)
    {
        // Text left in the tax field is treated as a pending line; if AddLine rejects it, its
        // message has already been shown before this throws.
        if (Tax.Text.Trim() != "" && !AddLine()) throw new InventoryException("Complete or clear the tax line first.");
        List<TaxPart> own = null;
        if (Own.IsChecked == true)
        {
            own = Lines.Select(l =>
            {
                // The results are not checked here, because the text in Lines came from AddLine's
                // checks or from Load's formatting.
                Num(l.Percent, out decimal p);
                Num(l.PerUnit, out decimal u);
                return new TaxPart(l.TaxId, l.Tax, p, u);
            }).ToList();
            // Choosing own taxes with no lines is refused rather than saved as an empty list.
            if (own.Count == 0) throw new InventoryException("Add the taxes of the item, or choose \"Use the rates of the HSN code\".");
        }

        // A null list means the item follows its HSN code; the regime is 2 for inclusive, 1 for
        // extra, else 0.
        Taxes.SaveItemTaxes(itemId, own, Inclusive.IsChecked == true ? 2 : Extra.IsChecked == true ? 1 : 0);
    }
}
