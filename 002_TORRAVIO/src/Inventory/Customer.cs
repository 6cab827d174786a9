namespace TORRAVIO.Inventory;

/// <summary>A customer entry.</summary>
public sealed record Customer(int Id, string Name, string Mobile, string Address, string Notes);
