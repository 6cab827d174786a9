using System.Collections.Generic; using System.Data; using TORRAVIO.Data;
namespace TORRAVIO.Inventory;

/// <summary>
/// A sold line that can be returned in part or whole.
/// </summary>
public sealed record ReturnableLine(
    int DetailId, int ItemId, string Item, decimal Sold, decimal Returned, decimal Rate,
    decimal LineValue, decimal LineTax)
{   /// <summary>Units still returnable.</summary>
    /// <summary>
    /// Left goes negative if Returned ever exceeds Sold; nothing here clamps it.
    /// </summary>
    public decimal Left => Sold - Returned;
    /// <summary>Refund value for <paramref name="qty"/> units = pro-rata line value/tax.</summary>
    public decimal ValueOf(decimal qty) => Sold == 0 ? 0 : Sales.R2(LineValue * qty / Sold);
    /// <summary>
    /// Value and tax are prorated separately and each rounded by Sales.R2, so refunding a line in
    /// several parts can total a cent away from one full refund. With Sold 3, LineValue 10.00 and
    /// qty 1, ValueOf gives R2(3.333…).
    /// </summary>
    public decimal TaxOf(decimal qty) => Sold == 0 ? 0 : Sales.R2(LineTax * qty / Sold);
}

/// <summary>One line of a return request: which DailySalesDetail row, how many units, back-to-stock?</summary>
public sealed record ReturnQty(int DetailId, decimal Qty, bool BackToStock = true);

/// <summary>
/// A new refund line defaults to mode CASH with an empty reference.
/// </summary>
public sealed class RefundLine { public string Mode = "CASH"; public decimal Amount; public string Reference = ""; public bool DoneNow; }

/// <summary>One mode the sale was originally paid by (the received cap).</summary>
public sealed record RefundCap(string Mode, decimal Received, decimal Refunded) { public decimal Left => Received - Refunded; }

/// <summary>A sale's refund posture: what's still refundable now.</summary>
public sealed record RefundState(
    int TranId, string BillNo, decimal Total, decimal Returned, decimal Left,
    decimal UnpaidCredit, List<RefundCap> Caps, int CustomerId, bool FullyReversed);
