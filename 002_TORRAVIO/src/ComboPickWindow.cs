/*
 * Builds a modal picker from a combo definition and turns the ticked controls into the component
 * list and upgrade charges the caller reads after an OK result. The constructor shows fixed
 * components as plain text, each choice group as radio buttons and optional sides as checkboxes.
 * It records every radio button and checkbox with its component in _boxes, and Ok reads that list
 * back. Picks and Upgrades stay empty unless Ok runs.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Choose what goes into a combo dish: one of each choice group, optional sides on or off
/// (pre-ticked).</summary>
public sealed class ComboPickWindow : InvWindow
{
    /// <summary>
    /// Both lists stay empty until Ok runs, so a cancelled dialog leaves nothing to read.
    /// </summary>
    public List<ComboPick> Picks { get; private set; } = new();
    public List<int> Upgrades { get; private set; } = new();
    private readonly ComboDef _def;
    /// <summary>
    /// Holds only the radio buttons and checkboxes, never the fixed components, which is why Ok
    /// adds those from the definition separately.
    /// </summary>
    private readonly List<(ComboComponent Comp, System.Windows.Controls.Primitives.ToggleButton Box)> _boxes = new();

    public ComboPickWindow(ComboDef def)
        : base($"COMBO: {def.Name.ToUpperInvariant()}", "Choose what goes into this combo", "", 640, 560)
    {
        _def = def;
        SizeToContent = SizeToContent.Height;
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        // The always-included components, in listed order.
        string Stock(ComboComponent c)
        {
            var have = Combos.OnHand(c.ComponentItemId);
            // A null stock figure adds no suffix; otherwise 2.5 on hand reads as "  (2.5 in
            // stock)".
            return have == null ? "" : $"  ({have:0.###} in stock)";
        }
        foreach (var c in def.Components.Where(c => c.ChoiceGroup == 0 && !c.Optional))
            body.Children.Add(new TextBlock { Text = $"{c.Qty:0.###} x {c.Name}{Stock(c)}", FontSize = 16, Margin = new Thickness(0, 3, 0, 3) });
        // Exactly one of each choice group.
        foreach (var g in def.Components.Where(c => c.ChoiceGroup > 0).GroupBy(c => c.ChoiceGroup))
        {
            body.Children.Add(Label("CHOOSE ONE"));
            bool first = true;
            foreach (var c in g)
            {
                // The group name "g" plus the group number keeps each group's radios separate from
                // other groups. Only the first button in a group starts ticked, so a group of two
                // choices opens with its first one chosen.
                var b = new System.Windows.Controls.RadioButton { GroupName = "g" + g.Key, IsChecked = first,
                    Content = $"{c.Qty:0.###} x {c.Name}" + (c.UpgradeItemId != 0 ? $"  (+ {c.UpgradeName} Rs {c.UpgradePrice:0.##})" : "") + Stock(c),
                    FontSize = 16, Margin = new Thickness(0, 3, 0, 3) };
                first = false;
                _boxes.Add((c, b));
                body.Children.Add(b);
            }
        }
        // Optional sides, pre-ticked.
        var optional = def.Components.Where(c => c.Optional && c.ChoiceGroup == 0).ToList();
        if (optional.Count > 0) body.Children.Add(Label("INCLUDED (untick to leave out)"));
        foreach (var c in optional)
        {
            var b = new System.Windows.Controls.CheckBox { IsChecked = true, Content = $"{c.Qty:0.###} x {c.Name}{Stock(c)}", FontSize = 16, Margin = new Thickness(0, 3, 0, 3) };
            _boxes.Add((c, b));
            body.Children.Add(b);
        }
        // Cancel closes without setting the dialog result, so the caller's OK check fails.
        body.Children.Add(Bar(Btn("_OK", Ok, "PrimaryButton", 120), Btn("_Cancel", Close, null, 110)));
        Content = body;
    }

    protected override void OnLoad() {}

    private void Ok()
    {
        // Fixed components plus the chosen one of each group plus the ticked optional ones.
        Picks = _def.Components.Where(c => c.ChoiceGroup == 0 && !c.Optional)
            .Select(c => new ComboPick(c.ComponentItemId, c.Qty))
            .Concat(_boxes.Where(b => b.Box.IsChecked == true).Select(b => new ComboPick(b.Comp.ComponentItemId, b.Comp.Qty)))
            .ToList();
        // Chosen components with an upgrade charge add on top of the bill.
        Upgrades = _boxes.Where(b => b.Box.IsChecked == true && b.Comp.UpgradeItemId != 0)
            .Select(b => b.Comp.UpgradeItemId).ToList();
        // The result is set before closing so the caller sees OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    // The test seams.
    internal void Choose(string component) =>
        _boxes.First(b => b.Comp.Name == component && b.Box is System.Windows.Controls.RadioButton).Box.IsChecked = true;
    /// <summary>
    /// Like Choose, this throws if no checkbox carries that component name.
    /// </summary>
    internal void Leave(string component) =>
        _boxes.First(b => b.Comp.Name == component && b.Box is System.Windows.Controls.CheckBox).Box.IsChecked = false;
    internal void OkNow() => Ok();
}
