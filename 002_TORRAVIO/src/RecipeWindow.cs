using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>RECIPES: the ingredients of one serving of each menu item. A bill takes the
/// recipe's material once per serving sold, when the bill is saved - saving a recipe never
/// changes stock; a changed recipe is used by the bills saved after the change.
///
/// Entry goes through LineEntry: one aligned row of inputs, Enter moving through it and
/// adding the line, then the added lines listed for editing. FIND picks a menu item and
/// shows its recipe. A line still in the inputs is added when the recipe is saved.</summary>
public sealed class RecipeWindow : InvWindow
{
    private readonly ListBox _menu = new() { MinHeight = 300 };
    private readonly ObservableCollection<EditLine> _lines = [];
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _cost = Caption("");
    private LineEntry _entry = null!;
    private readonly TypeAssistBox _find = new();
    private List<MenuDish> _items = [];
    private List<RawItem> _raws = [];

    public RecipeWindow() : base("RECIPES", "Ingredients used by one serving of each menu item",
        "\uE8FD", 1150, 720)
    { }

    protected override void OnLoad()
    {
        _items = Stock.MenuItems();
        _raws = Stock.RawItems();
        foreach (var m in _items)
            _menu.Items.Add(m);
        _menu.DisplayMemberPath = nameof(MenuDish.Name);
        _menu.SelectionChanged += (_, _) => ShowRecipe();
        // The stock-unit lookup gives null for a name not among the raw materials, and LineEntry
        // then leaves the unit as it is.
        _entry = new LineEntry(_lines, _raws.Select(r => r.Name),
                               Units.All().Where(u => u.Known).Select(u => u.Name),
                               n => _raws.FirstOrDefault(r => r.Name == n)?.UnitName, purchase: false);
        _find.SetItems(_items, m => m.Name);
        _find.Committed += (_, _) =>
        {
            if (_find.Chosen is not MenuDish m) return;
            // Selecting the dish makes SelectionChanged reload the lines, which discards any
            // unsaved edits to the recipe shown before.
            _menu.SelectedItem = m; _menu.ScrollIntoView(m); _entry.FocusItem();
        };
        // The last child of each pane fills what is left: the menu list on the left, the
        // line entry on the right.
        var menuPane = new DockPanel();
        var heading = H2("Menu items");
        DockPanel.SetDock(heading, Dock.Top);
        menuPane.Children.Add(heading);
        var findLabel = Label("FIND (type part of the name, Enter)");
        DockPanel.SetDock(findLabel, Dock.Top);
        menuPane.Children.Add(findLabel);
        DockPanel.SetDock(_find, Dock.Top);
        _find.Margin = new Thickness(0, 0, 0, 8);
        menuPane.Children.Add(_find);
        // _menu goes in last, undocked, so it takes the space left under the find box.
        menuPane.Children.Add(_menu);

        var right = new DockPanel();
        DockPanel.SetDock(_title, Dock.Top);
        right.Children.Add(_title);
        var save = Bar(Btn("_Save recipe (Ctrl+S)", Save, "PrimaryButton", 180));
        DockPanel.SetDock(save, Dock.Bottom);
        right.Children.Add(save);
        var note = Caption("Quantities are for ONE serving; a bill takes them once per serving " +
                           "sold, when it is saved. Saving a recipe never changes stock; a " +
                           "changed recipe is used by bills saved after the change. The unit " +
                           "must measure the same thing as the raw material's stock unit (20 g " +
                           "of lettuce kept in kg is fine, 20 ml of it is refused).");
        DockPanel.SetDock(note, Dock.Bottom);
        right.Children.Add(note);
        DockPanel.SetDock(_cost, Dock.Bottom);
        right.Children.Add(_cost);
        // _entry is added after the docked bars so it fills the middle of the right pane.
        right.Children.Add(_entry);
        Layout(menuPane, Card(right), 300);
        KeyGesture(Key.S, Save);          // ctrl+s: save the open recipe
        // Selecting the first dish fires SelectionChanged, so a recipe is shown on open.
        if (_items.Count > 0)
            _menu.SelectedIndex = 0;
        _find.Focus();
    }

    private MenuDish? Current => _menu.SelectedItem as MenuDish;

    private void ShowRecipe()
    {
        // Cleared before the null check, so with no dish selected the list is empty, while the
        // title and cost text keep their old values.
        _lines.Clear();
        if (Current is null) return;
        _title.Text = $"{Current.Name} ({Current.Group}, {Stock.Money(Current.Rate)} before tax)";
        // Lines loaded from stock carry no Rate or Tax; a recipe never uses them.
        foreach (var l in Stock.Recipe(Current.Id))
            _lines.Add(new EditLine { Item = l.RawName, Qty = Fmt(l.Qty), Unit = l.Unit });
        _cost.Text = _lines.Count == 0 ? "No recipe: this item uses no stock." : "";
    }

    private void Save()
    {
        if (Current is null) return;
        // A line still in the inputs is added first; if it cannot be, nothing is saved.
        if (_entry.Item.Text.Trim() != "" && !_entry.AddLine()) return;
        Run(() =>
        {
            // Rows with both item and qty blank are skipped; any other row must name a known raw
            // material, or the whole save throws and nothing is stored.
            var lines = _lines.Where(l => !string.IsNullOrWhiteSpace(l.Item)
                                       || !string.IsNullOrWhiteSpace(l.Qty))
                .Select(l =>
                {
                    var r = _raws.FirstOrDefault(x => x.Name == l.Item)
                        ?? throw new InventoryException("Choose the ingredient on every line.");
                    // Qty is parsed here a second time by EditLine.Dec, with the ingredient name
                    // used in its error text.
                    return new RecipeLine(r.Id, r.Name, EditLine.Dec(l.Qty, $"{r.Name} quantity"), l.Unit);
                }).ToList();
            Stock.SaveRecipe(Current.Id, lines);
        }, $"Recipe of {Current.Name} saved. Stock has not changed.");
    }
}
