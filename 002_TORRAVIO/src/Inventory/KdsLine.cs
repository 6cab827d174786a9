using System;

namespace TORRAVIO.Inventory;

/// <summary>One kitchen-line row shown on the kitchen display: ticket, table,
/// item, course, station and status with its timestamps.</summary>
public sealed record KdsLine(
    int Id, int KotTranId, string KotNo,
    string? Table, string? Waiter,
    string Item, decimal Qty, int Course, string? Note,
    string Station, string Status,
    DateTime CreatedAt, DateTime? FiredAt, DateTime? ReadyAt)
{
    /// <summary>Minutes elapsed since fired (or ordered when not fired), up to ready
    /// (or now); 0 while the line is HELD.</summary>
    public int Minutes => Status != "HELD"
        ? (int)Math.Max(0, ((ReadyAt ?? DateTime.Now) - (FiredAt ?? CreatedAt)).TotalMinutes)
        : 0;
}
