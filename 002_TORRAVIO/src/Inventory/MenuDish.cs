namespace TORRAVIO.Inventory
{
    /// <summary>A menu item that is sold (not a raw material), with its group and rate.</summary>
    public sealed record MenuDish(int Id, string Name, string Group, decimal Rate);
}
