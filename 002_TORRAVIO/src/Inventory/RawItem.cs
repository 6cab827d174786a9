namespace TORRAVIO.Inventory
{
    /// <summary>A raw material with the name of its unit.</summary>
    public sealed record RawItem(int Id, string Name, string UnitName);
}
