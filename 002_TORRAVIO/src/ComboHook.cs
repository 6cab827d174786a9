using System.Windows;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Picks a combo's components when one is added to an open order: asks only for a combo
/// with a real choice, checks the stock is there, and keeps the picks for when the order is saved.</summary>
public static class ComboHook
{
    /// <summary>The bool says whether to add the dish row at all; the list is the upgrade-item ids the
    /// chosen components charge extra for (empty for a plain combo).</summary>
    public static (bool add, List<int> upgrades) OnAdd(Window owner, int itemId,
        IDictionary<int, List<List<ComboPick>>> pending)
    {
        var none = new List<int>();
        // A combo missing from the data, or an older dataset, adds the dish as a plain item.
        try { if (!Combos.Available || !Combos.IsCombo(itemId)) return (true, none); }
        catch { return (true, none); }    // dataset not updated yet: behave exactly as before
        var why = Combos.WhyNotOffered(itemId, DateTime.Now);
        if (why != null)
        {
            MessageBox.Show(owner, why, "Combo");
            // False tells the caller not to add the dish row at all.
            return (false, none);
        }
        var def = Combos.Load(itemId);
        // Defaults are used as they are when there is nothing to choose, and no dialog is shown.
        var picks = Combos.Defaults(def);
        var upgrades = none;
        if (def.HasChoices)
        {
            var win = new ComboPickWindow(def) { Owner = owner };
            // Closing or cancelling the dialog drops the whole dish, not only its picks.
            if (win.ShowDialog() != DialogResult.OK) return (false, none);
            picks = win.Picks;
            upgrades = win.Upgrades;
        }
        // What this cart already uses of the same ingredients counts against the same stock.
        var have = pending.Values.SelectMany(u => u)
            .SelectMany(s => s).GroupBy(p => p.ComponentItemId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Qty));
        // Quantities already pending for other combos in this order are passed in so two combos
        // can't both count the same units on hand.
        var shortfall = Combos.Shortages(picks, have);
        if (shortfall.Count > 0)
            if (MessageBox.Show(owner, $"Short in stock for this {def.Name}:\n" + string.Join("\n", shortfall)
                + "\n\nSell it anyway? (Stock goes below zero and shows in red.)", "Combo",
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                return (false, none);
        // Each added combo keeps its own pick list, so adding the same dish twice gives two
        // entries under one item id.
        if (!pending.TryGetValue(itemId, out var set)) pending[itemId] = set = new();
        set.Add(picks);
        return (true, upgrades);
    }
}
