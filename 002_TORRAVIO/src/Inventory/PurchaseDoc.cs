using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRAVIO.Inventory;

// =====================================================================
// Purchase invoice — a supplier's invoice of raw materials, a draft
// until it is posted to stock (Status 0 draft, 1 posted, 2 cancelled).
// =====================================================================
public sealed class PurchaseDoc
{
    public int Id { get; set; }
    public int SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime InvoiceDate { get; set; } = DateTime.Today;
    /// <summary>Bought on credit (the default) or paid in cash with the invoice.</summary>
    public bool Credit { get; set; } = true;
    public decimal OtherCharges { get; set; }
    public string Notes { get; set; } = "";
    public int Status { get; set; }
    public List<PurchaseLine> Lines { get; } = new();

    public string StatusText => Status == 0 ? "Draft" : Status == 1 ? "Posted" : "Cancelled";
    public decimal SubTotal => Lines.Sum(l => l.Amount);
    public decimal Tax => Lines.Sum(l => l.TaxAmount);
    public decimal Total => SubTotal + Tax + OtherCharges;
}

public sealed class PurchaseLine
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    /// <summary>The quantity in Unit, as it is on the supplier's invoice.</summary>
    public decimal Qty { get; set; }
    public string Unit { get; set; } = "";
    public decimal Rate { get; set; }
    public decimal TaxPercent { get; set; }
    /// <summary>Each line is rounded to 2 places, so the totals add up to the printed lines.</summary>
    public decimal Amount => Math.Round(Qty * Rate, 2, MidpointRounding.AwayFromZero);
    public decimal TaxAmount => Math.Round(Amount * TaxPercent / 100, 2, MidpointRounding.AwayFromZero);
}
