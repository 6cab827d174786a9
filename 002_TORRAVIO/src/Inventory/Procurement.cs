using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRAVIO.Inventory;

// =====================================================================
// Purchase order — a supplier, a date and lines of items × qty × rate,
// each line tracking how much has been received and how much is left.
// =====================================================================
public sealed class PurchaseOrder
{
    public int Id { get; set; }
    public string PoNo { get; set; } = "";
    public int SupplierId { get; set; }
    public string Supplier { get; set; } = "";
    public DateTime OrderDate { get; set; } = DateTime.Today;
    public DateTime? Expected { get; set; }
    public string Status { get; set; } = "DRAFT";
    public string Notes { get; set; } = "";
    public List<PoLine> Lines { get; set; } = new();
    /// <summary>
    /// Each line is rounded to 2 places with tax before summing, so the total matches the printed
    /// lines; e.g. 3 × 10.005 at 5% is 31.52 per line, not re-rounded afterwards.
    /// </summary>
    public decimal Total => Lines.Sum(l => Math.Round(l.Qty * l.Rate * (1 + l.TaxPercent / 100), 2,
        MidpointRounding.AwayFromZero));
}

public sealed class PoLine
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public string Item { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>
    /// Qty, Rate and TaxPercent feed the order total, with TaxPercent as a whole percentage such as
    /// 5 for 5%.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal Received { get; set; }
    /// <summary>
    /// Clamped at zero so over-receiving a line never shows a negative balance; 12 ordered and 15
    /// received leaves 0.
    /// </summary>
    public decimal Left => Math.Max(0, Qty - Received);
}

public sealed record PoReceipt(int LineId, decimal Qty, string Batch = "", DateTime? Expiry = null);

/// <summary>
/// One received lot read back for the receiving board — the item, its batch,
/// the quantity received and left, its value, and the life left in it derived
/// from the expiry date against today.
/// </summary>
public sealed record BatchRow(int Id, int ItemId, string Item, string Unit,
    string? Batch, DateTime? Expiry, decimal Received, decimal Left, decimal Value, DateTime ReceivedAt)
{
    /// <summary>
    /// Days this lot has left (negative = past expiry); null when it has no
    /// expiry date.
    /// </summary>
    public int? DaysLeft => Expiry is { } e ? (e.Date - DateTime.Today).Days : null;
}
