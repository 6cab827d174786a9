using System;

namespace TORRAVIO.Inventory;

// =====================================================================
// Par level — an item's stock on hand against its minimum (the floor)
// and the reorder quantity to put on a purchase order from its supplier.
// =====================================================================
public sealed record ParLevel(int ItemId, string Item, string Unit, decimal OnHand, decimal Min,
    decimal Reorder, int SupplierId, string Supplier)
{
    /// <summary>A floor is set and we're under it. Min = 0 means no floor at all.</summary>
    public bool Below => Min > 0 && OnHand < Min;

    /// <summary>What to put on the P.O. — the reorder quantity, or the gap to the floor if larger; else nothing.</summary>
    public decimal ToOrder => Below ? Math.Max(Reorder, Min - OnHand) : 0m;
}
