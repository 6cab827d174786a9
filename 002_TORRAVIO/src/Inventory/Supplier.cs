namespace TORRAVIO.Inventory
{
    /// <summary>A supplier with its opening balance (what was owed before the first purchase here).</summary>
    public sealed record Supplier(int Id, string Name, string Phone, string Address, string Gstin, decimal Opening, bool Active);
}
