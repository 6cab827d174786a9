/*
 * An editor for option groups: each group has a name, a choose-at-least/at-most rule, an in-use
 * flag, its options and the dishes that ask it. OnLoad reads every item once into _items, which
 * fills both pick lists and turns chosen names into ids and prices. Edits pile up in memory in
 * _lines and _asked and are redrawn by ShowLines; the database is written only in Save. Save
 * stores the group, then adds or removes its id on just those dishes whose membership changed. The
 * internal methods drive the same steps as the buttons, so a caller can fill and save a group in
 * code.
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

/// <summary>
/// Options a guest chooses with a dish - cheese, size of fries, spice level - each option
/// free or carrying an add-on item's own price and recipe. Pick those add-on items from
/// MASTER > ITEM MASTER (with their tax), not retyped.
/// </summary>
public sealed class AddonsWindow : InvWindow
{
    private readonly TextBox _name = new() { MaxLength = 60 };
    private readonly TextBox _min = new() { Text = "0", Width = 80 };
    private readonly TextBox _max = new() { Text = "1", Width = 80 };
    private readonly TextBox _optName = new() { MaxLength = 60 };
    private readonly TypeAssistBox _addon = new();
    private readonly TypeAssistBox _dish = new();
    private readonly CheckBox _default = new() { Content = "Chosen at first (default)", Margin = new Thickness(0, 8, 0, 0) };
    private readonly CheckBox _active = new() { Content = "In use", IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly DataGrid _opts = Grid(true);
    private readonly DataGrid _list = Grid(true);
    private readonly DataGrid _dishes = Grid(true);
    /// <summary>
    /// Options of the group being edited, in grid order. The _opts row index is used directly as an
    /// index into this list for selection and removal.
    /// </summary>
    private readonly List<ModOption> _lines = new();
    /// <summary>
    /// Dishes (item id, name) that should ask this group; they reach the database only on Save.
    /// </summary>
    private readonly List<(int Id, string Name)> _asked = new();
    /// <summary>
    /// 0 means a group not saved yet; Save replaces it with the id the group was stored under.
    /// </summary>
    private int _groupId;

    /// <summary>
    /// Every item, filled in OnLoad. Lookups use FirstOrDefault on this tuple list, so a miss
    /// yields a default tuple with Id 0, which callers treat as not found.
    /// </summary>
    private List<(int Id, string Name, decimal Rate, bool Raw, string Kind)> _items = new();

    public AddonsWindow() : base("ADD-ONS", "Options a guest chooses with a dish: cheese, size of fries, spice level - free or priced", "",
        1240, 800)
    {
        var file = new StackPanel
        {
            Children =
            {
                H2("Group"),
                Label("GROUP NAME (for example Cheese)"), _name,
                Label("CHOOSE AT LEAST / AT MOST (at least 1 = the guest must choose)"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { _min, new TextBlock { Text = "  to  ", VerticalAlignment = VerticalAlignment.Center }, _max }
                },
                _active,

                Section("Option"),
                Label("OPTION (for example Double cheese, No onion)"), _optName,
                Label("PRICED BY THIS ADD-ON ITEM (empty = free; the item's price, tax and recipe are used)"), _addon,
                _default,
                Bar([
                    Btn("_Add option", AddOption, null, 140),
                    Btn("_Remove option", RemoveOption, null, 150),
                ]),

                Section("Dishes that ask this group"),
                Label("DISH"), _dish,
                Bar([Btn("Add _dish", AddDish, null, 130), Btn("Remove d_ish", RemoveDish, null, 140)]),

                Bar([Btn("_Save group", Save, "PrimaryButton", 140), Btn("_New group", New, null, 130), Btn("_Close", Close, null, 110)]),
            }
        };

        var lists = new DockPanel();
        var optsHead = H2("Options of this group");
        DockPanel.SetDock(optsHead, Dock.Top);
        lists.Children.Add(optsHead);
        DockPanel.SetDock(_opts, Dock.Top);
        _opts.MinHeight = 150;
        lists.Children.Add(_opts);

        var dishesHead = H2("Dishes that ask it");
        dishesHead.Margin = new Thickness(0, 12, 0, 8);
        DockPanel.SetDock(dishesHead, Dock.Top);
        lists.Children.Add(dishesHead);
        DockPanel.SetDock(_dishes, Dock.Top);
        _dishes.MinHeight = 110;
        lists.Children.Add(_dishes);

        var groupsHead = H2("Groups");
        groupsHead.Margin = new Thickness(0, 12, 0, 8);
        DockPanel.SetDock(groupsHead, Dock.Top);
        lists.Children.Add(groupsHead);
        // Added last and without a dock, so the groups grid takes the space left below the other
        // two.
        lists.Children.Add(_list);

        // These values replace the MinHeights set above and are the ones in effect.
        _opts.MinHeight = 120;
        _dishes.MinHeight = 80;
        _list.MinHeight = 120;
        Layout(file, Card(new ScrollViewer { Content = lists, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }), 470);

        _list.SelectionChanged += (_, _) =>
        {
            // Loading a group replaces any unsaved options and dishes in the form.
            if (_list.SelectedItem is DataRowView v) Show(Db.Int(v["ID"]));
        };
        _opts.SelectionChanged += (_, _) =>
        {
            // Rebuilding the grid in ShowLines can leave no selection (-1), so the index is
            // checked first.
            if (_opts.SelectedIndex < 0 || _opts.SelectedIndex >= _lines.Count) return;
            var o = _lines[_opts.SelectedIndex];
            _optName.Text = o.Name;
            // For a free option the add-on name is empty, which clears the picker.
            _addon.ChooseText(o.AddonItemName);
            _default.IsChecked = o.IsDefault;
        };
    }

    protected override void OnLoad()
    {
        if (!Modifiers.Available)
            throw new InventoryException("The database has not been updated yet (update 14). Restart the RetailKey Dine service.");
        _items = Db.Read("SELECT ID, ItemName, Rate, RawMaterial, ItemKind FROM tblItem ORDER BY ItemName")
            .Rows.Cast<DataRow>()
            .Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Dec(r["Rate"]), Db.Int(r["RawMaterial"]) == 1,
                Db.Str(r["ItemKind"])))
            .ToList();
        // Add-ons exclude raw materials and combos; dishes also exclude ADDON items, so an add-on
        // item is not offered as a dish that asks a group.
        _addon.SetItems(_items.Where(i => !i.Raw && i.Kind != "COMBO").Select(i => i.Name), null);
        _dish.SetItems(_items.Where(i => !i.Raw && i.Kind != "COMBO" && i.Kind != "ADDON").Select(i => i.Name), null);
        ReloadList();
        ShowLines();
    }

    private void ReloadList()
    {
        var t = new DataTable();
        t.Columns.Add("ID", typeof(int));
        t.Columns.Add("Group"); t.Columns.Add("Choose"); t.Columns.Add("Options");
        t.Columns.Add("Dishes", typeof(int)); t.Columns.Add("In use");
        // The Options column shows priced options with their price: "Single" free and "Double" at
        // 40.00 give "Single, Double +40", since 0.## drops trailing zeros.
        foreach (var g in Modifiers.Groups(false))
            t.Rows.Add(g.Id, g.Name, g.Rule,
                string.Join(", ", g.Options.Select(o => o.Name + (o.Price > 0 ? $" +{o.Price:0.##}" : ""))),
                Modifiers.ItemsOf(g.Id).Count, g.Active ? "yes" : "no");
        _list.ItemsSource = t.DefaultView;
    }

    private void Show(int id)
    {
        var g = Modifiers.Load(id);
        // An unknown id leaves the form as it was.
        if (g == null) return;
        _groupId = g.Id;
        _name.Text = g.Name;
        _min.Text = g.Min.ToString(CultureInfo.InvariantCulture);
        _max.Text = g.Max.ToString(CultureInfo.InvariantCulture);
        _active.IsChecked = g.Active;
        _lines.Clear(); _lines.AddRange(g.Options);
        _asked.Clear(); _asked.AddRange(Modifiers.ItemsOf(g.Id));
        ShowLines();
    }

    private void New()
    {
        _groupId = 0;
        _name.Text = "";
        _min.Text = "0";
        _max.Text = "1";
        _active.IsChecked = true;
        _lines.Clear();
        _asked.Clear();
        ShowLines();
    }

    private void ShowLines()
    {
        var o = new DataTable();
        o.Columns.Add("Option");
        o.Columns.Add("Add-on item");
        o.Columns.Add("Price", typeof(decimal));
        o.Columns.Add("At first");
        foreach (var l in _lines)
            o.Rows.Add(l.Name, l.AddonItemId == 0 ? "(free)" : l.AddonItemName, l.Price, l.IsDefault ? "yes" : "");
        _opts.ItemsSource = o.DefaultView;

        var ds = new DataTable();
        ds.Columns.Add("Dish");
        foreach (var (_, name) in _asked) ds.Rows.Add(name);
        _dishes.ItemsSource = ds.DefaultView;
    }

    private void AddOption()
    {
        var name = (_optName.Text ?? "").Trim();
        if (name == "") { MessageBox.Show(this, "Type the option (for example Double cheese).", Title); return; }

        int addon = 0;
        string addonName = "";
        if (!string.IsNullOrWhiteSpace(_addon.ChosenText))
        {
            // Exact, case-sensitive match against the loaded item names; text that matches no item
            // is refused below.
            var it = _items.FirstOrDefault(i => i.Name == _addon.ChosenText);
            if (it.Id == 0)
            {
                MessageBox.Show(this, "Choose the add-on item from the list (MASTER > ITEM MASTER first, with its price and tax).", Title);
                return;
            }
            addon = it.Id;
            addonName = it.Name;
        }

        var line = new ModOption
        {
            Name = name,
            AddonItemId = addon,
            AddonItemName = addonName,
            Price = addon == 0 ? 0 : _items.First(i => i.Id == addon).Rate,
            IsDefault = _default.IsChecked == true,
        };
        // Option names are unique regardless of case: adding "double cheese" when "Double Cheese"
        // exists replaces that line in its current position.
        int ex = _lines.FindIndex(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (ex >= 0) _lines[ex] = line; else _lines.Add(line);

        // The inputs are reset so the next option starts empty and not default.
        _optName.Text = "";
        _addon.ChooseText("");
        _default.IsChecked = false;
        ShowLines();
    }

    private void RemoveOption()
    {
        if (_opts.SelectedIndex < 0 || _opts.SelectedIndex >= _lines.Count)
        { MessageBox.Show(this, "Select the option to remove.", Title); return; }
        // Valid because ShowLines builds the grid rows in the same order as _lines.
        _lines.RemoveAt(_opts.SelectedIndex);
        ShowLines();
    }

    private void AddDish()
    {
        var it = _items.FirstOrDefault(i => i.Name == _dish.ChosenText);
        if (it.Id == 0) { MessageBox.Show(this, "Choose the dish from the list.", Title); return; }
        // A dish already in the list is not added twice.
        if (!_asked.Any(x => x.Id == it.Id)) _asked.Add((it.Id, it.Name));
        _dish.ChooseText("");
        ShowLines();
    }

    private void RemoveDish()
    {
        if (_dishes.SelectedIndex < 0 || _dishes.SelectedIndex >= _asked.Count)
        { MessageBox.Show(this, "Select the dish to remove.", Title); return; }
        _asked.RemoveAt(_dishes.SelectedIndex);
        ShowLines();
    }

    private void Save()
    {
        // Both limits must parse as whole numbers after trimming, so " 2 " is accepted.
        if (!int.TryParse(_min.Text.Trim(), out var min) || !int.TryParse(_max.Text.Trim(), out var max))
        { MessageBox.Show(this, "Choose at least / at most: whole numbers.", Title); return; }
        if (Run(() =>
        {
            // The stored dish list is read before saving, so the changes are worked out against
            // the database and not against the form.
            var wasAsked = _groupId == 0 ? new List<(int Id, string Name)>() : Modifiers.ItemsOf(_groupId);
            var id = Modifiers.SaveGroup(new ModGroup
            {
                Id = _groupId,
                Name = _name.Text,
                Min = min,
                Max = max,
                Active = _active.IsChecked == true,
                Options = _lines.ToList(),
            });
            // Example: stored dishes {A, B}, form {B, C}. C gets the group id appended to its
            // groups, A has it removed, and B is not written.
            foreach (var (item, _) in _asked.Where(a => wasAsked.All(b => b.Id != a.Id)))
                Modifiers.SetItemGroups(item, Modifiers.ForItemAll(item).Append(id).ToList());
            foreach (var (item, _) in wasAsked.Where(b => _asked.All(a => a.Id != b.Id)))
                Modifiers.SetItemGroups(item, Modifiers.ForItemAll(item).Where(x => x != id).ToList());
            // Keeps the id of a new group so later saves update it.
            _groupId = id;
        }, "Saved."))
        { ReloadList(); Show(_groupId); }
    }

    /// <summary>
    /// Opens the group with this exact name, or starts a new group carrying that name.
    /// </summary>
    internal void Edit(string group)
    {
        var g = Modifiers.Groups(false).FirstOrDefault(x => x.Name == group);
        if (g != null) { Show(g.Id); return; }
        New();
        _name.Text = group;
    }

    /// <summary>
    /// Sets only the two text boxes; they are parsed when Save runs.
    /// </summary>
    internal void Rules(int min, int max)
    {
        _min.Text = min.ToString(CultureInfo.InvariantCulture);
        _max.Text = max.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Goes through AddOption, so the same checks and replace-by-name rule apply. An add-on item
    /// name that is not in the list shows a message and adds nothing.
    /// </summary>
    internal void Option(string name, string addonItem = "", bool isDefault = false)
    {
        _optName.Text = name;
        _addon.ChooseText(addonItem);
        _default.IsChecked = isDefault;
        AddOption();
    }

    internal void ClearOptions() { _lines.Clear(); ShowLines(); }

    /// <summary>
    /// Same as the dish buttons: an unknown name shows a message, and a duplicate is ignored.
    /// </summary>
    internal void Dish(string name) { _dish.ChooseText(name); AddDish(); }
    internal void NoDishes() { _asked.Clear(); ShowLines(); }
    /// <summary>
    /// Saves with the same parsing and dish-diff steps as the Save button.
    /// </summary>
    internal void SaveNow() => Save();
}
