/*
 * Holds one shift as read from storage and a summary of a shift's takings by payment method.
 * ShiftTotals derives the cash due in the drawer from its own fields. A float of 1000, cash sales
 * of 5000, receipts of 200, refunds of 100, cash in of 0 and cash out of 300 give 1000 + 5000 +
 * 200 − 100 + 0 − 300 = 5800.
 */
using System;

namespace TORRAVIO.Inventory;

/// <summary>A shift at the counter.</summary>
public sealed class ShiftInfo
{
    public int Id { get; set; }
    public DateTime OpenedAt { get; set; }
    public decimal OpeningFloat { get; set; }
    public DateTime? ClosedAt { get; set; }
    public decimal Expected { get; set; }
    public decimal Counted { get; set; }
    /// <summary>
    /// Shifts.Close stores counted less expected here, so a shortage is negative.
    /// </summary>
    public decimal Difference { get; set; }
    public decimal LeftInDrawer { get; set; }
    public decimal AcceptedAmount { get; set; }
    public string Terminal { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Status { get; set; } = "";
    public string Denominations { get; set; } = "";
    public string AcceptedBy { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>Totals of a shift by payment method.</summary>
public sealed record ShiftTotals(
    int Bills,
    decimal Sales,
    decimal Cash,
    decimal Upi,
    decimal Card,
    decimal Credit,
    decimal Other,
    decimal CashIn,
    decimal CashOut,
    decimal CashReceipts,
    decimal CashRefunds,
    decimal OpeningFloat)
{
    /// <summary>Opening float + cash sales + CashReceipts − CashRefunds + CashIn − CashOut.</summary>
    public decimal ExpectedCash => OpeningFloat + Cash + CashReceipts - CashRefunds + CashIn - CashOut;
}
