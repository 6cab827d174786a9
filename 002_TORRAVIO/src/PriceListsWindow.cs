/*
 * Edits price lists in a WPF window: a name, optional date range, weekdays, time window, priority,
 * an in-use flag and per-item prices. OnLoad reads the sellable items into _items and fills the
 * list grid. Picking a row calls Show, which copies the stored list into the form and into _lines.
 * Add and Remove change only _lines, and ShowLines redraws the item grid from it. Save builds a
 * PriceList from the form, keeps the returned id, then reloads the grid and shows the list again.
 * The internal members at the end run these same steps from code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Price lists: prices for an occasion or a time of day. Diwali, happy hour, weekends.</summary>
public sealed class PriceListsWindow : InvWindow
{
    private readonly TextBox _name, _priority;
    private readonly DatePicker _from, _to;
    private readonly CheckBox[] _days;
    private readonly TextBox _timeFrom, _timeTo;
    private readonly CheckBox _active;
    private readonly TypeAssistBox _item;
    private readonly TextBox _price;
    private readonly TextBlock _now;
    private readonly DataGrid _prices, _list;
    /// <summary>
    /// Item ID to price in this list, held in memory until Save. Keying by ID means adding an item
    /// twice replaces its price.
    /// </summary>
    private readonly Dictionary<int, decimal> _lines = new();
    /// <summary>
    /// Filled in OnLoad. Lookups match by exact name and take the first hit. A miss yields the
    /// default tuple, whose Id of 0 the code reads as "no such item".
    /// </summary>
    private List<(int Id, string Name, decimal Rate)> _items = new();
    /// <summary>
    /// 0 means a list not yet saved. Show, New and Save set it.
    /// </summary>
    private int _id;

    public PriceListsWindow() : base("PRICE LISTS",
        "Prices for an occasion or a time of day: Diwali, happy hour, weekends", "", 1240, 800)
    {
        _name = new TextBox { MaxLength = 60 };
        _priority = new TextBox { Text = "1", Width = 80 };
        _from = new DatePicker { MinHeight = 40 };
        _to = new DatePicker { MinHeight = 40 };
        // Seven boxes in Mon..Sun order, so box i matches character i of the Days string.
        _days = "Mon Tue Wed Thu Fri Sat Sun".Split(' ').Select(d =>
        {
            var c = new CheckBox { Content = d, IsChecked = true, Margin = new Thickness(0, 4, 12, 4) };
            return c;
        }).ToArray();
        _timeFrom = new TextBox { MaxLength = 5, Width = 90 };
        _timeTo = new TextBox { MaxLength = 5, Width = 90 };
        _active = new CheckBox { Content = "In use", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };

        _item = new TypeAssistBox();
        _price = new TextBox();
        _now = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
        _prices = Grid(true);
        _list = Grid(true);

        var left = new StackPanel();
        left.Children.Add(H2("Price list"));
        left.Children.Add(Label("NAME (for example Diwali, Happy hour)"));
        left.Children.Add(_name);
        left.Children.Add(Label("FROM / UNTIL (empty = every date)"));
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _from,
            new TextBlock { Width = 10 }, _to } });
        left.Children.Add(Label("ON THESE DAYS"));
        var days = new WrapPanel();
        foreach (var d in _days) days.Children.Add(d);
        left.Children.Add(days);
        left.Children.Add(Label("BETWEEN (HH:mm, empty = all day; 22:00 to 02:00 passes midnight)"));
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _timeFrom,
            new TextBlock { Text = "  and  ", VerticalAlignment = VerticalAlignment.Center }, _timeTo } });
        left.Children.Add(Label("PRIORITY (when two lists price the same item at the same time, the higher wins)"));
        left.Children.Add(_priority);
        left.Children.Add(_active);
        left.Children.Add(Section("Item and its price in this list"));
        left.Children.Add(Label("ITEM")); left.Children.Add(_item);
        left.Children.Add(Label("PRICE (Rs)")); left.Children.Add(_price);
        left.Children.Add(Bar(Btn("_Add item", AddLine, width: 130), Btn("_Remove item", RemoveLine, width: 140)));
        left.Children.Add(Bar(
            Btn("_Save list", Save, "PrimaryButton", 130),
            Btn("_New list", New, width: 120),
            Btn("_Close", Close, width: 110)));

        var right = new DockPanel();
        var h = H2("Items of this list"); DockPanel.SetDock(h, Dock.Top); right.Children.Add(h);
        DockPanel.SetDock(_prices, Dock.Top); _prices.MinHeight = 200; right.Children.Add(_prices);
        var lh = H2("Price lists"); lh.Margin = new Thickness(0, 14, 0, 4);
        DockPanel.SetDock(lh, Dock.Top); right.Children.Add(lh);
        DockPanel.SetDock(_now, Dock.Top); right.Children.Add(_now);
        right.Children.Add(_list);

        Layout(left, Card(right), 480);

        _list.SelectionChanged += (_, _) =>
        { if (_list.SelectedItem is DataRowView r) Show(Db.Int(r["ID"])); };
        _item.Committed += (_, _) =>
        {
            // Fills in the list's current price if the item is already in _lines, else the master
            // rate. "0.##" turns 120.50 into "120.5".
            var i = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
            if (i.Id != 0) _price.Text = (_lines.TryGetValue(i.Id, out var v) ? v : i.Rate).ToString("0.##", CultureInfo.InvariantCulture);
        };
    }

    protected override void OnLoad()
    {
        // Checked before anything is read, so the window stops here on an older database.
        if (!PriceLists.Available) throw new InventoryException(
            "The database has not been updated yet (update 16). Restart the RetailKey Dine service.");
        // Only items whose RawMaterial is 0 or null, sorted by name. This is the list the item box
        // offers.
        _items = Db.Read("SELECT ID, ItemName, Rate FROM tblItem WHERE (RawMaterial=0 OR RawMaterial IS NULL) ORDER BY ItemName")
            .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Dec(r["Rate"]))).ToList();
        _item.SetItems(_items.Select(i => i.Name));
        ReloadList();
        ShowLines();
    }

    private void ReloadList()
    {
        var all = PriceLists.All();
        var t = new DataTable();
        t.Columns.Add("ID", typeof(int)); t.Columns.Add("Price list"); t.Columns.Add("When");
        t.Columns.Add("Priority", typeof(int)); t.Columns.Add("Items", typeof(int)); t.Columns.Add("Now");
        foreach (var l in all)
            t.Rows.Add(l.Id, l.Name, l.When, l.Priority, l.Prices.Count,
                !l.Active ? "off" : PriceLists.AppliesAt(l, DateTime.Now) ? "applies" : "");
        _list.ItemsSource = t.DefaultView;

        var now = all.Where(l => PriceLists.AppliesAt(l, DateTime.Now)).Select(l => l.Name).ToList();
        // With two lists applying, this reads "Now: Diwali, Happy hour.".
        _now.Text = now.Count == 0 ? "Now: item master prices." : "Now: " + string.Join(", ", now) + ".";
    }

    private void Show(int id)
    {
        var l = PriceLists.Load(id);
        // An unknown id leaves the form as it was.
        if (l == null) return;
        _id = l.Id;
        _name.Text = l.Name;
        _from.SelectedDate = l.From; _to.SelectedDate = l.To;
        _priority.Text = l.Priority.ToString(CultureInfo.InvariantCulture);
        // A Days value that is not exactly seven characters unchecks every day.
        for (var i = 0; i < 7; i++) _days[i].IsChecked = l.Days.Length == 7 && l.Days[i] == '1';
        _timeFrom.Text = l.TimeFrom; _timeTo.Text = l.TimeTo;
        _active.IsChecked = l.Active;
        _lines.Clear();
        foreach (var p in l.Prices) _lines[p.Key] = p.Value;
        ShowLines();
    }

    private void New()
    {
        _id = 0;
        _name.Text = "";
        _from.SelectedDate = null; _to.SelectedDate = null;
        _priority.Text = "1";
        foreach (var d in _days) d.IsChecked = true;
        _timeFrom.Text = _timeTo.Text = "";
        _active.IsChecked = true;
        _lines.Clear();
        ShowLines();
    }

    private void ShowLines()
    {
        var t = new DataTable();
        t.Columns.Add("Item"); t.Columns.Add("Item master price", typeof(decimal));
        t.Columns.Add("Price in this list", typeof(decimal));
        // Each line is joined to its item by ID and sorted by item name. An ID missing from _items
        // gets a blank name and a zero rate.
        foreach (var x in _lines.Select(p => (i: _items.FirstOrDefault(i => i.Id == p.Key), p.Value))
                                .OrderBy(x => x.i.Name))
            t.Rows.Add(x.i.Name, x.i.Rate, x.Value);
        _prices.ItemsSource = t.DefaultView;
    }

    private void AddLine()
    {
        var i = _items.FirstOrDefault(x => x.Name == _item.ChosenText);
        // ChosenText must equal an item name exactly.
        if (i.Id == 0) { MessageBox.Show(this, "Choose the item from the list.", Title); return; }
        decimal p;
        try { p = Num(_price, "Price"); }
        catch (InventoryException e) { MessageBox.Show(this, e.Message, Title); return; }
        // Zero and negative prices are refused.
        if (p <= 0) { MessageBox.Show(this, "Enter the price in this list.", Title); return; }
        _lines[i.Id] = p;
        _item.ChooseText("");
        _price.Text = "";
        ShowLines();
    }

    private void RemoveLine()
    {
        if (_prices.SelectedItem is not DataRowView r) { MessageBox.Show(this, "Select the item to remove.", Title); return; }
        // The grid holds only the name, so the ID is found again by name lookup.
        var i = _items.FirstOrDefault(x => x.Name == Db.Str(r["Item"]));
        _lines.Remove(i.Id);
        ShowLines();
    }

    private void Save()
    {
        // Parsed before anything is sent. "2" passes, while "1.5" or an empty box stops here.
        if (!int.TryParse(_priority.Text.Trim(), out var priority))
        { MessageBox.Show(this, "The priority is a whole number.", Title); return; }
        // Mon to Fri checked becomes "1111100". The dictionary is copied, so later edits to _lines
        // do not touch the object passed in. Storing the returned id makes the next Save update
        // this list rather than add another.
        if (Run(() => _id = PriceLists.Save(new PriceList
        {
            Id = _id, Name = _name.Text, From = _from.SelectedDate, To = _to.SelectedDate,
            Days = string.Concat(_days.Select(d => d.IsChecked == true ? '1' : '0')),
            TimeFrom = _timeFrom.Text, TimeTo = _timeTo.Text, Priority = priority,
            Active = _active.IsChecked == true, Prices = new Dictionary<int, decimal>(_lines),
        }), "Saved."))
        { ReloadList(); Show(_id); }
    }

    internal void Edit(string name)
    {
        // Opens the first list with this exact name. Otherwise it starts a new list with the name
        // filled in.
        var l = PriceLists.All().FirstOrDefault(x => x.Name == name);
        if (l != null) Show(l.Id);
        else { New(); _name.Text = name; }
    }

    /// <summary>
    /// Sets only the schedule fields. Id, name and prices are left alone. days needs at least seven
    /// characters.
    /// </summary>
    internal void When(DateTime? from, DateTime? to, string days = "1111111", string timeFrom = "", string timeTo = "",
        int priority = 1, bool active = true)
    {
        _from.SelectedDate = from; _to.SelectedDate = to;
        for (var i = 0; i < 7; i++) _days[i].IsChecked = days[i] == '1';
        _timeFrom.Text = timeFrom; _timeTo.Text = timeTo;
        _priority.Text = priority.ToString(CultureInfo.InvariantCulture);
        _active.IsChecked = active;
    }

    internal void Price(string item, string price)
    { _item.ChooseText(item); _price.Text = price; AddLine(); }

    /// <summary>
    /// Empties the lines in memory only. The stored list changes on the next Save.
    /// </summary>
    internal void ClearPrices() { _lines.Clear(); ShowLines(); }

    /// <summary>
    /// Same path as the Save button, including its messages.
    /// </summary>
    internal void SaveNow() => Save();
    /// <summary>
    /// The status line last written by ReloadList.
    /// </summary>
    internal string Now => _now.Text;
}
