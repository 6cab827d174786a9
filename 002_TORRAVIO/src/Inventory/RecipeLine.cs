namespace TORRAVIO.Inventory
{
    /// <summary>One raw material of a recipe: the quantity one serving takes, in Unit.</summary>
    public sealed record RecipeLine(int RawItemId, string RawName, decimal Qty, string Unit);
}
