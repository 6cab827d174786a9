namespace TORRAVIO.Inventory
{
    /// <summary>The closing stock of one item in its own unit, its value and its average cost per base unit.</summary>
    public sealed record StockRow(int ItemId, string Name, string Unit, decimal Qty, decimal Value, decimal AvgRate);
}
