/*
 * Builds a modifier picker for a dish, then manages the picked add-ons. Groups that allow one
 * choice get radio buttons and the rest get checkboxes. On OK, the checked options become picks,
 * and Inventory.Modifiers.Check validates them. ModHook.OnAdd shows the picker for items that have
 * modifier groups and appends each accepted set of picks to a per-item pending list. OnDishRemoved
 * pops the newest sets for removed units and lowers or deletes the grid rows of their add-ons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TORRAVIO;

public sealed class ModPickWindow : InvWindow
{
    private readonly List<Inventory.ModGroup> _groups;

    /// <summary>
    /// Ties each toggle to its group and option. A null option marks the synthetic "None" radio
    /// button, which Ok, Choose, Clear and None tell apart by that null.
    /// </summary>
    private readonly List<(Inventory.ModGroup g, Inventory.ModOption o, ToggleButton box)> _boxes = new List<(Inventory.ModGroup, Inventory.ModOption, ToggleButton)>();

    /// <summary>
    /// Shows the message from a failed Ok. Any toggle's Checked or Unchecked event clears it.
    /// </summary>
    private readonly TextBlock _status = new TextBlock
    {
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Stays empty unless Ok passes validation, so a cancelled dialog yields no picks.
    /// </summary>
    public List<Inventory.ModPick> Picks { get; private set; } = new List<Inventory.ModPick>();

    public ModPickWindow(string dish, List<Inventory.ModGroup> groups)
        : base(dish.ToUpperInvariant(), "Choose the add-ons for this " + dish, "", 640.0, 620.0)
    {
        _groups = groups;
        SizeToContent = SizeToContent.Height;
        StackPanel outerBody = new StackPanel();
        outerBody.Margin = new Thickness(24.0, 16.0, 24.0, 20.0);
        StackPanel body = outerBody;
        foreach (Inventory.ModGroup group in groups)
        {
            body.Children.Add(InvWindow.Label(group.Name.ToUpperInvariant() + " - " + group.Rule.ToUpperInvariant() + (group.Required ? "" : " (optional)")));
            WrapPanel wrap = new WrapPanel();
            // With a Max of 1, the buttons share GroupName "g" plus the group Id, so WPF unchecks
            // the siblings itself.
            bool single = group.Max == 1;
            // An optional single-choice group gets a "None" radio so the choice can be undone. It
            // starts checked only when no option is a default.
            if (single && !group.Required)
            {
                RadioButton none = new RadioButton
                {
                    GroupName = "g" + group.Id,
                    Content = "None",
                    FontSize = 16.0,
                    MinHeight = 40.0,
                    Margin = new Thickness(0.0, 2.0, 18.0, 2.0),
                    IsChecked = !group.Options.Any(o => o.IsDefault)
                };
                _boxes.Add((group, null, none));
                wrap.Children.Add(none);
            }
            foreach (Inventory.ModOption option in group.Options)
            {
                // An option priced 25.50 reads "+ Rs 25.5" because of the 0.## format. A zero
                // price adds no suffix.
                string text = option.Name + ((option.Price > 0.0m) ? $"  + Rs {option.Price:0.##}" : "");
                ToggleButton toggleButton = (!single) ? (ToggleButton)new CheckBox() : new RadioButton
                {
                    GroupName = "g" + group.Id
                };
                toggleButton.Content = text;
                toggleButton.FontSize = 16.0;
                toggleButton.MinHeight = 40.0;
                toggleButton.Margin = new Thickness(0.0, 2.0, 18.0, 2.0);
                toggleButton.IsChecked = option.IsDefault;
                toggleButton.Checked += delegate
                {
                    _status.Text = "";
                };
                toggleButton.Unchecked += delegate
                {
                    _status.Text = "";
                };
                _boxes.Add((group, option, toggleButton));
                wrap.Children.Add(toggleButton);
            }
            body.Children.Add(wrap);
        }
        // A resource reference rather than a fixed brush, so the colour follows DangerBrush when
        // the resource changes.
        _status.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        body.Children.Add(_status);
        UIElement[] buttons = new UIElement[2]
        {
            InvWindow.Btn("_OK", Ok, "PrimaryButton", 120.0),
            InvWindow.Btn("_Cancel", Close, null, 110.0)
        };
        body.Children.Add(InvWindow.Bar(buttons));
        Content = body;
    }

    protected override void OnLoad()
    {
    }

    private void Ok()
    {
        // Null-option "None" entries are filtered out, so an optional group left on None
        // contributes no pick.
        List<Inventory.ModPick> list = (from b in _boxes
                                        where b.o != null && b.box.IsChecked == true
                                        select Inventory.Modifiers.Pick(b.g, b.o)).ToList();
        // A null result means the picks satisfy the group rules. Otherwise the message is shown
        // and the dialog stays open.
        string text = Inventory.Modifiers.Check(_groups, list);
        if (text != null)
        {
            _status.Text = text;
            return;
        }
        Picks = list;
        DialogResult = TORRAVIO.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Matches by option name and sets the first match. First throws InvalidOperationException when
    /// no option has that name.
    /// </summary>
    internal void Choose(string option)
    {
        (from b in _boxes
         where b.o != null && b.o.Name == option
         select b).First().box.IsChecked = true;
    }

    internal void Clear(string option)
    {
        (from b in _boxes
         where b.o != null && b.o.Name == option
         select b).First().box.IsChecked = false;
    }

    /// <summary>
    /// Only optional single-choice groups have a None entry, so any other group name makes First
    /// throw.
    /// </summary>
    internal void None(string group)
    {
        (from b in _boxes
         where b.o == null && b.g.Name == @group
         select b).First().box.IsChecked = true;
    }

    internal string Status => _status.Text;

    /// <summary>
    /// Lists every toggle as "Group:Option", with "None" for the synthetic entry.
    /// </summary>
    internal string Options => string.Join(" | ", from b in _boxes
                                                  select b.g?.Name + ":" + (b.o?.Name ?? "None"));

    internal void OkNow()
    {
        Ok();
    }
}

public static class ModHook
{
    public static List<int> OnDishRemoved(Controls.DataGridView grid, int itemId, int units, IDictionary<int, List<List<Inventory.ModPick>>> pending)
    {
        List<int> list = new List<int>();
        // With nothing pending or no units, the grid is left untouched and an empty list is
        // returned.
        if (pending == null || !pending.TryGetValue(itemId, out var value) || value.Count == 0 || units <= 0)
        {
            return list;
        }
        // Pending sets act as a stack. With 3 sets and 5 units, taken is 3, all sets go and the
        // item's key is deleted.
        int taken = Math.Min(units, value.Count);
        List<List<Inventory.ModPick>> source = value.Skip(value.Count - taken).ToList();
        value.RemoveRange(value.Count - taken, taken);
        if (value.Count == 0)
        {
            pending.Remove(itemId);
        }
        // Flattening the removed sets and grouping by add-on id gives the number of add-on units
        // to take off per id. Picks with id 0 are skipped.
        foreach (IGrouping<int, Inventory.ModPick> item in (from p in source.SelectMany((List<Inventory.ModPick> s) => s)
                                                            where p.AddonItemId != 0
                                                            select p).GroupBy((Inventory.ModPick p) => p.AddonItemId))
        {
            int remaining = item.Count();
            // Walks bottom-up so that RemoveAt does not shift rows not yet visited. Cell 3 holds
            // the item id as text and cell 5 holds the quantity.
            for (int row = grid.Rows.Count - 1; row >= 0 && remaining > 0; row--)
            {
                if (Convert.ToString(grid.Rows[row].Cells[3].Value) != item.Key.ToString())
                {
                    continue;
                }
                // An unparsable quantity counts as 0, so that row is deleted without reducing
                // remaining.
                int quantity = int.TryParse(Convert.ToString(grid.Rows[row].Cells[5].Value), out var result) ? result : 0;
                int removed = Math.Min(quantity, remaining);
                remaining -= removed;
                // With quantity 3 and remaining 2, the row keeps 1 and its index is recorded. With
                // quantity 2 and remaining 2, the row is deleted.
                if (quantity - removed <= 0)
                {
                    grid.Rows.RemoveAt(row);
                    // Deleting a row drops its index from the result and moves every recorded
                    // index below it up by one, matching the grid's new positions.
                    list = (from x in list
                            where x != row
                            select (x > row) ? (x - 1) : x).ToList();
                    continue;
                }
                int left = quantity - removed;
                grid.Rows[row].Cells[5].Value = left.ToString();
                list.Add(row);
            }
        }
        return list;
    }

    public static (bool proceed, List<int> inserted) OnAdd(Window owner, int itemId, IDictionary<int, List<List<Inventory.ModPick>>> pending)
    {
        List<int> list = new List<int>();
        List<Inventory.ModGroup> groups;
        try
        {
            // An unavailable modifier store, a thrown lookup, or an item without groups all let
            // the add proceed with no dialog.
            if (!Inventory.Modifiers.Available)
            {
                return (proceed: true, inserted: list);
            }
            groups = Inventory.Modifiers.ForItem(itemId);
        }
        catch
        {
            return (proceed: true, inserted: list);
        }
        if (groups.Count == 0)
        {
            return (proceed: true, inserted: list);
        }
        // The picker is titled with the item name read from tblItem.
        ModPickWindow modPickWindow = new ModPickWindow(Inventory.Db.Str(Inventory.Db.ReadScalar("SELECT ItemName FROM tblItem WHERE ID=?", new object[1] { itemId })), groups)
        {
            Owner = owner
        };
        // Cancelling returns proceed false so the caller skips the add, and pending stays
        // unchanged.
        if (modPickWindow.ShowDialog() != DialogResult.OK)
        {
            return (proceed: false, inserted: list);
        }
        if (!pending.TryGetValue(itemId, out var value))
        {
            pending[itemId] = value = new List<List<Inventory.ModPick>>();
        }
        // One list is added per accepted dialog, even when empty, so each added unit has one entry
        // for OnDishRemoved to pop.
        value.Add(modPickWindow.Picks);
        // Returns one add-on id per pick that has one, keeping duplicates.
        return (proceed: true, inserted: modPickWindow.Picks.Where((Inventory.ModPick p) => p.AddonItemId != 0).Select((Inventory.ModPick p) => p.AddonItemId)
            .ToList());
    }
}
