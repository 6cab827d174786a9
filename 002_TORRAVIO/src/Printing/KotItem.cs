namespace TORRAVIO.Printing;

/// <summary>One kitchen ticket item: item id, name, group id and quantity.</summary>
public readonly record struct KotItem(int ItemId, string Name, int GroupId, decimal Qty);
