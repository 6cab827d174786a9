using System.Collections.Generic;
using System.Linq;

namespace TORRAVIO.Inventory
{
    /// <summary>One un-billed line of a table's open order, as a split bill takes it.</summary>
    public sealed class SplitItem
    {
        public int DetailId { get; set; }
        public int KotTranId { get; set; }
        public string KotNo { get; set; } = "";
        public int ItemId { get; set; }
        public string Name { get; set; } = "";
        public int Qty { get; set; }
        public double Rate { get; set; }
        public double DiscPer { get; set; }
        public double Cgst { get; set; }
        public double Sgst { get; set; }
        public double Vat { get; set; }
        public double OtherPer { get; set; }
        public double OtherUnit { get; set; }
        public string OtherName { get; set; } = "";

        /// <summary>The tax category a tax split bills the line under: VAT, GST or NO TAX.</summary>
        public string Category => Vat > 0 ? "VAT" : Cgst + Sgst > 0 ? "GST" : "NO TAX";
    }

    /// <summary>A quantity of one order line on one bill, with its amounts worked out as the sale screens do.</summary>
    public sealed class SplitLine
    {
        public SplitLine(SplitItem item, int qty)
        {
            Item = item;
            Qty = qty;
        }

        public SplitItem Item { get; }
        public int Qty { get; }

        public double Gross => Qty * Item.Rate;
        public double Discount => Gross * Item.DiscPer / 100;
        public double Taxable => Gross - Discount;
        public double CgstAmt => Taxable * Item.Cgst / 100;
        public double SgstAmt => Taxable * Item.Sgst / 100;
        public double VatAmt => Taxable * Item.Vat / 100;
        /// <summary>The per-unit charge is added on top of the percentage.</summary>
        public double OtherAmt => Taxable * Item.OtherPer / 100 + Qty * Item.OtherUnit;
        public double Total => Taxable + CgstAmt + SgstAmt + VatAmt + OtherAmt;
    }

    /// <summary>One bill (or one share of an equal split) with its loyalty points and payment.</summary>
    public sealed class SplitBill
    {
        public int No { get; set; }
        public List<SplitLine> Lines { get; } = new();
        public LoyaltyPlan Loyalty { get; set; }
        /// <summary>Null: paid in full by mode 0.</summary>
        public List<PayPart> Payments { get; set; }
        public decimal Tendered { get; set; }
        public decimal Change { get; set; }
        public Customer Customer { get; set; }
        /// <summary>The customer a credit part is booked to, when it is not the bill's own customer.</summary>
        public Customer CreditCustomer { get; set; }

        public decimal BeforeTax => (decimal)Lines.Sum(l => l.Taxable);
        /// <summary>The bill total to the paisa, before rounding and points.</summary>
        public decimal Exact => Sales.R2((decimal)Lines.Sum(l => l.Total));
        public decimal PointsValue => Loyalty?.Value ?? 0;
        public decimal Payable => Inventory.Loyalty.Payable(Exact, PointsValue);
    }
}
