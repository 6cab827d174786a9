namespace TORRAVIO.Inventory;

/// <summary>Course and note of a kitchen line.</summary>
public sealed record LineInfo(int Course, string? Note);
