/*
 * Edits combo meals. OnLoad reads the item catalogue into _items, fills the three pick boxes from
 * it and builds the combo list. Choosing a combo, by name or by a list row, goes through Show,
 * which copies the stored components into _lines and the offer dates, days and times into the
 * controls. Adding and removing components changes only _lines and redraws the parts grid. Nothing
 * is stored until Save builds a ComboDef from the controls and _lines, after which the list is
 * rebuilt; the internal helpers let other code drive these same steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Combo meals: the component lines (Bill of Materials with choice groups and upgrade
/// items), the combo's own price, and when the combo is offered. Needs update 12.</summary>
public sealed class ComboWindow : InvWindow
{
    readonly TypeAssistBox _combo = new(), _comp = new(), _upgrade = new();
    readonly DatePicker _from = new() { MinHeight = 40 }, _to = new() { MinHeight = 40 };
    /// <summary>
    /// One checkbox per weekday, Monday first; index d matches character d of the seven-character
    /// day mask read and written elsewhere, e.g. "1111100" leaves Sat and Sun unchecked.
    /// </summary>
    readonly CheckBox[] _days = "Mon Tue Wed Thu Fri Sat Sun".Split(' ')
        .Select(d => new CheckBox { Content = d, IsChecked = true, Margin = new Thickness(0, 4, 12, 4) }).ToArray();
    readonly TextBox _timeFrom = new() { Width = 90, MaxLength = 5 }, _timeTo = new() { Width = 90, MaxLength = 5 };
    readonly TextBox _qty = new() { Text = "1" }, _group = new() { Text = "0" }, _std = new();
    readonly CheckBox _optional = new() { Content = "Optional (the guest may leave it out)", Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// _parts shows _lines in the same order, so RemoveLine uses its SelectedIndex directly as an
    /// index into _lines.
    /// </summary>
    readonly DataGrid _parts = Grid(true), _list = Grid(true);
    /// <summary>
    /// Working copy of the current combo's components; changes here are not stored until Save.
    /// </summary>
    readonly List<ComboComponent> _lines = [];

    /// <summary>
    /// Catalogue snapshot from OnLoad; IsPart is true where RawMaterial is 1, and such items are
    /// offered only as components, never as combo or upgrade items. Name lookups take the first
    /// match, and an unknown name yields the default tuple with Id 0.
    /// </summary>
    List<(int Id, string Name, decimal Rate, bool IsPart)> _items = [];

    public ComboWindow() : base("COMBOS", "Combo meals: components, choices, upgrades and when they are offered", "", 1240, 780)
    {
        // A name not in _items gives Id 0, which Show treats as a new, empty combo.
        _combo.Committed += (_, _) => Show(ItemId(_combo.ChosenText));
        _comp.Committed += (_, _) =>
        {
            var found = _items.FirstOrDefault(i => i.Name == _comp.ChosenText);
            // Pre-fills the standard price with the chosen item's rate in invariant format with at
            // most two decimals, e.g. 4.50 shows as 4.5; an unknown name leaves the box as it was.
            if (found.Id != 0) _std.Text = found.Rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        };
        _list.SelectionChanged += (_, _) =>
        {
            // Picking a row mirrors its name into the combo box and loads it, keeping editor and
            // list in step.
            if (_list.SelectedItem is DataRowView v) { _combo.ChooseText(Db.Str(v["Combo"])); Show(ItemId(Db.Str(v["Combo"]))); }
        };

        var stack = new StackPanel();
        stack.Children.Add(H2("Combo"));
        stack.Children.Add(Label("COMBO ITEM (a menu item - its price and tax are the combo's)"));
        stack.Children.Add(_combo);
        stack.Children.Add(Label("OFFERED FROM / UNTIL (empty = always)"));
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _from, new TextBlock { Width = 10 }, _to } });
        stack.Children.Add(Label("ON THESE DAYS"));
        var days = new WrapPanel();
        foreach (var d in _days) days.Children.Add(d);
        stack.Children.Add(days);
        stack.Children.Add(Label("BETWEEN (HH:mm, empty = all day)"));
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _timeFrom, new TextBlock { Text = "  and  ", VerticalAlignment = VerticalAlignment.Center }, _timeTo }
        });

        stack.Children.Add(H2("Component"));
        stack.Children.Add(Label("ITEM (a dish, a finished item or a packaged raw item)"));
        stack.Children.Add(_comp);
        stack.Children.Add(Label("QUANTITY IN ONE COMBO"));
        stack.Children.Add(_qty);
        stack.Children.Add(Label("CHOICE GROUP (0 = always in the combo; the same number = alternatives, the first is the default)"));
        stack.Children.Add(_group);
        stack.Children.Add(Label("UPGRADE ITEM billed when this alternative is chosen (optional)"));
        stack.Children.Add(_upgrade);
        stack.Children.Add(Label("STANDARD PRICE for the revenue split (empty = the item's price)"));
        stack.Children.Add(_std);
        stack.Children.Add(_optional);
        stack.Children.Add(Bar(Btn("_Add component", AddLine, width: 150), Btn("_Remove component", RemoveLine, width: 170)));
        stack.Children.Add(Bar(Btn("_Save combo", Save, "PrimaryButton", 140), Btn("_Close", Close, width: 110)));

        var panel = new DockPanel();
        var partsTitle = H2("Components of this combo");
        DockPanel.SetDock(partsTitle, Dock.Top);
        panel.Children.Add(partsTitle);
        DockPanel.SetDock(_parts, Dock.Top);
        _parts.MinHeight = 200;
        panel.Children.Add(_parts);
        var listTitle = H2("Combos");
        listTitle.Margin = new Thickness(0, 16, 0, 8);
        DockPanel.SetDock(listTitle, Dock.Top);
        panel.Children.Add(listTitle);
        panel.Children.Add(_list);

        Layout(stack, Card(panel), 470);
    }

    /// <summary>
    /// Same as choosing the combo by hand, so any unsaved component lines are replaced by the
    /// stored ones.
    /// </summary>
    internal void Edit(string combo) { _combo.ChooseText(combo); Show(ItemId(combo)); }

    internal void Validity(DateTime? from, DateTime? to, string days, string timeFrom = "", string timeTo = "")
    {
        _from.SelectedDate = from; _to.SelectedDate = to;
        // days needs at least seven characters, Monday first; any character other than '1'
        // unchecks that day, and a shorter string throws.
        for (var d = 0; d < 7; d++) _days[d].IsChecked = days[d] == '1';
        _timeFrom.Text = timeFrom; _timeTo.Text = timeTo;
    }

    /// <summary>
    /// Fills the component inputs and then runs the same checks as the Add button, so a bad item or
    /// quantity fails as a click would.
    /// </summary>
    internal void Component(string item, decimal qty, bool optional = false, int group = 0, string upgrade = "", string std = "")
    {
        _comp.ChooseText(item); _qty.Text = qty.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _optional.IsChecked = optional; _group.Text = group.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _upgrade.ChooseText(upgrade); _std.Text = std;
        AddLine();
    }

    /// <summary>
    /// Empties only the component lines; the chosen combo and its offer settings stay as they are.
    /// </summary>
    internal void ClearComponents() { _lines.Clear(); ShowLines(); }

    internal void SaveNow() => Save();

    protected override void OnLoad()
    {
        // Stops loading with an error before any item query when combos are not available.
        if (!Combos.Available) throw new InventoryException("The database has not been updated yet (update 12). Restart the RetailKey Dine service.");
        // Items come sorted by name, so every pick list is alphabetical.
        _items = Db.Read("SELECT ID, ItemName, Rate, RawMaterial FROM tblItem ORDER BY ItemName")
            .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Dec(r["Rate"]), Db.Int(r["RawMaterial"]) == 1)).ToList();
        _combo.SetItems(_items.Where(i => !i.IsPart).Select(i => i.Name));
        _comp.SetItems(_items.Select(i => i.Name));
        _upgrade.SetItems(_items.Where(i => !i.IsPart).Select(i => i.Name));
        ReloadList();
    }

    /// <summary>
    /// Returns 0 for any name not in the catalogue, including empty text; callers treat 0 as no
    /// item.
    /// </summary>
    int ItemId(string name) => _items.FirstOrDefault(i => i.Name == name).Id;

    void ReloadList()
    {
        var t = new DataTable();
        foreach (var c in new[] { "Combo", "Price", "Components", "Offered" })
            t.Columns.Add(c, c == "Price" ? typeof(decimal) : typeof(string));
        foreach (var (id, name, rate) in Combos.ComboItems())
        {
            var d = Combos.Load(id);
            // Components read like "2 Fries?/1": quantity to three decimals, '?' when optional,
            // '/n' for a choice group above 0. Offered says always only when both dates are null,
            // otherwise a dd/MM/yyyy range where a missing date prints empty, then the day mask
            // unless all seven days are set, then the time window when a start time exists.
            t.Rows.Add(name, rate, string.Join(" + ", d.Components.Select(c =>
                $"{c.Qty:0.###} {c.Name}{(c.Optional ? "?" : "")}{(c.ChoiceGroup > 0 ? $"/{c.ChoiceGroup}" : "")}")),
                $"{(d.From == null && d.To == null ? "always" : $"{d.From:dd/MM/yyyy} - {d.To:dd/MM/yyyy}")}{(d.Days == "1111111" ? "" : " " + d.Days)}{(d.TimeFrom == "" ? "" : " " + d.TimeFrom + "-" + d.TimeTo)}");
        }
        _list.ItemsSource = t.DefaultView;
    }

    void Show(int itemId)
    {
        _lines.Clear();
        // For Id 0 or a non-combo item _lines ends empty, but the dates, days and times from the
        // previous selection stay in the controls.
        if (itemId != 0 && Combos.IsCombo(itemId))
        {
            var d = Combos.Load(itemId);
            _lines.AddRange(d.Components);
            _from.SelectedDate = d.From; _to.SelectedDate = d.To;
            // Assumes the stored day mask has seven characters.
            for (var i = 0; i < 7; i++) _days[i].IsChecked = d.Days[i] == '1';
            _timeFrom.Text = d.TimeFrom; _timeTo.Text = d.TimeTo;
        }
        ShowLines();
    }

    void ShowLines()
    {
        var t = new DataTable();
        foreach (var c in new[] { "Component", "Qty", "Optional", "Choice", "Upgrade", "Std price" })
            t.Columns.Add(c, c == "Qty" || c == "Std price" ? typeof(decimal) : typeof(string));
        foreach (var c in _lines)
            t.Rows.Add(c.Name, c.Qty, c.Optional ? "yes" : "", c.ChoiceGroup == 0 ? "" : c.ChoiceGroup.ToString(System.Globalization.CultureInfo.InvariantCulture),
                c.UpgradeName, c.StdPrice);
        _parts.ItemsSource = t.DefaultView;
    }

    /// <summary>
    /// Checks run in order item, quantity, group, price; the first failure throws inside Run and
    /// nothing is added.
    /// </summary>
    void AddLine() => Run(() =>
    {
        var item = _items.FirstOrDefault(i => i.Name == _comp.ChosenText);
        if (item.Id == 0) throw new InventoryException("Choose the component item.");
        var qty = Num(_qty, "Quantity");
        if (qty <= 0) throw new InventoryException("Enter the quantity in one combo.");
        // Blank means 0; negative or non-numeric text is rejected, e.g. "2" makes this line an
        // alternative in group 2, while "-1" fails.
        var group = int.TryParse(_group.Text.Trim() == "" ? "0" : _group.Text.Trim(), out var g) && g >= 0
            ? g : throw new InventoryException("The choice group is a number (0 = always in the combo).");
        // An upgrade name not in the catalogue resolves to 0, so the line is kept with no upgrade.
        var upgrade = _upgrade.ChosenText == "" ? 0 : ItemId(_upgrade.ChosenText);
        // A blank standard price falls back to the item's catalogue rate.
        var std = _std.Text.Trim() == "" ? item.Rate : Num(_std, "Standard price");
        _lines.Add(new ComboComponent(item.Id, item.Name, qty, _optional.IsChecked == true, group, upgrade, std)
        {
            UpgradeName = upgrade == 0 ? "" : _upgrade.ChosenText
        });
        ShowLines();
        // Inputs reset only after a successful add, so a rejected entry stays on screen for
        // correcting.
        _comp.ChooseText(""); _upgrade.ChooseText(""); _qty.Text = "1"; _group.Text = "0"; _std.Text = ""; _optional.IsChecked = false;
    });

    void RemoveLine()
    {
        // The range check also covers an empty grid, where SelectedIndex is -1.
        if (_parts.SelectedIndex < 0 || _parts.SelectedIndex >= _lines.Count)
        { MessageBox.Show(this, "Select a component first.", Title); return; }
        _lines.RemoveAt(_parts.SelectedIndex);
        ShowLines();
    }

    void Save()
    {
        // ItemId gives 0 for an unknown combo name and is passed on unchanged. ToList hands
        // Combos.Save its own copy of the lines. The list is rebuilt only when Run reports
        // success.
        if (Run(() => Combos.Save(new ComboDef
        {
            ItemId = ItemId(_combo.ChosenText),
            From = _from.SelectedDate, To = _to.SelectedDate,
            Days = string.Concat(_days.Select(d => d.IsChecked == true ? "1" : "0")),
            TimeFrom = _timeFrom.Text.Trim(), TimeTo = _timeTo.Text.Trim(),
            Components = _lines.ToList()
        }), "Combo saved. Bills already saved keep the composition they were sold with.")) ReloadList();
    }
}
