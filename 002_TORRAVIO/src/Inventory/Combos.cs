/*
 * Plain data shapes for combo offers: ComboDef holds a bundle's price, schedule and components,
 * ComboComponent describes one part with its choice group and upgrade, and ComboPick records a
 * chosen component and its quantity.
 */
namespace TORRAVIO.Inventory;

/// <summary>A combo offer: a priced bundle of components.</summary>
public sealed class ComboDef
{
    public string Name = "";
    public int ItemId;
    public decimal Price;
    public string Days = "1111111";
    public string TimeFrom = "", TimeTo = "";
    public DateTime? From, To;
    public List<ComboComponent> Components = [];
    /// <summary>
    /// True when at least one component is optional or belongs to a choice group above zero.
    /// </summary>
    public bool HasChoices => Components.Any(c => c.Optional || c.ChoiceGroup > 0);
}
public sealed record ComboComponent(int ComponentItemId, string Name, decimal Qty, bool Optional,
    int ChoiceGroup, int UpgradeItemId, decimal StdPrice)
{
    public string UpgradeName { get; init; } = "";
    public decimal UpgradePrice { get; init; }
}
public sealed record ComboPick(int ComponentItemId, decimal Qty);
