/*
 * Describes one tendered payment and one bill line whose money figures are computed on every read
 * from its quantity, rate and percentage fields. BillLine keeps each rate as a double behind a
 * decimal property. It derives gross, then discount, then taxable value. A non-counter line then
 * applies separate CGST, SGST, VAT and other rates, while a counter line applies one combined tax
 * percentage. Nothing is cached, so a changed field shows up in the next read of any total.
 */
using System.Globalization;

namespace TORRAVIO.Inventory;

/// <summary>A payment tendered at bill close.</summary>
public sealed record PayPart(int Mode, decimal Amount)
{
    public int MethodId { get; init; }
    public string Reference { get; init; } = "";
    public string Status { get; init; } = "PAID";
}

/// <summary>A bill line laid out beside its tax.</summary>
public sealed class BillLine
{
    /// Rates and percentages are held as doubles.
    internal double RateD, DiscountPerD, CgstPerD, SgstPerD, VatPerD, OtherPerD, OtherUnitD, TaxPerD;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public int DetailId { get; set; }
    public int ItemId { get; set; }
    public bool Counter { get; set; }
    public bool BillDiscount { get; set; }
    public string Item { get; set; } = "";
    public string OtherName { get; set; } = "";
    public decimal Qty { get; set; }

    /// Decimal facade over the double fields.
    public decimal Rate { get => (decimal)RateD; set => RateD = (double)value; }
    public decimal DiscountPer { get => (decimal)DiscountPerD; set => DiscountPerD = (double)value; }
    public decimal CgstPer { get => (decimal)CgstPerD; set => CgstPerD = (double)value; }
    public decimal SgstPer { get => (decimal)SgstPerD; set => SgstPerD = (double)value; }
    public decimal VatPer { get => (decimal)VatPerD; set => VatPerD = (double)value; }
    public decimal OtherPer { get => (decimal)OtherPerD; set => OtherPerD = (double)value; }
    public decimal OtherUnit { get => (decimal)OtherUnitD; set => OtherUnitD = (double)value; }
    public decimal TaxPer { get => (decimal)TaxPerD; set => TaxPerD = (double)value; }

    private double QtyD => (double)Qty;

    internal double GrossD => QtyD * RateD;
    internal double DiscountD => GrossD * DiscountPerD / 100;
    /// <summary>
    /// A non-counter line under a bill discount has its taxable value rounded to two decimals
    /// through invariant text formatting, so its taxes are computed on the rounded figure: Qty 1,
    /// Rate 100, DiscountPer 3.333 gives 96.667, stored as 96.67. Counter lines keep the unrounded
    /// value.
    /// </summary>
    internal double TaxableD => !Counter && BillDiscount ? double.Parse((GrossD - DiscountD).ToString("0.00", Inv), Inv) : GrossD - DiscountD;
    internal double CgstD => TaxableD * CgstPerD / 100;
    internal double SgstD => TaxableD * SgstPerD / 100;
    internal double VatD => TaxableD * VatPerD / 100;
    internal double OtherD => TaxableD * OtherPerD / 100 + QtyD * OtherUnitD;
    internal double TaxAmountD => TaxableD * TaxPerD / 100 + QtyD * OtherUnitD;
    /// <summary>
    /// A counter line takes TaxAmountD, which is one percentage plus the per-unit charge: Qty 2,
    /// Rate 50, TaxPer 5, OtherUnit 1 gives taxable 100, tax 5 + 2 = 7, total 107. A non-counter
    /// line adds the four separate taxes, and the per-unit charge rides in OtherD.
    /// </summary>
    internal double TotalD => !Counter ? TaxableD + CgstD + SgstD + VatD + OtherD : TaxableD + TaxAmountD;

    public decimal Amount => (decimal)GrossD;
    public decimal Discount => (decimal)DiscountD;
    public decimal Taxable => (decimal)TaxableD;
    public decimal Cgst => (decimal)CgstD;
    public decimal Sgst => (decimal)SgstD;
    public decimal Vat => (decimal)VatD;
    public decimal Other => (decimal)OtherD;
    public decimal Total => (decimal)TotalD;
}
