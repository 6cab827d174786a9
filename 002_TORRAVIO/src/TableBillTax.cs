/*
 * Computes bill lines in a grid. Each row's item discount is compounded with a bill-wide
 * percentage, and taxes and charges are derived from the discounted net and written back to the
 * row. The totals then go to text boxes. Keep must run on the loaded table before Apply, because
 * Apply overwrites DiscountPer with the combined rate while ItemDiscount retains the item rate.
 * Show then formats the Sums that Apply returns.
 */
using System;
using System.Data;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    internal static class TableBillTax
    {
        public const string ItemDiscount = "ItemDisPer";
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads a value as a number in the current culture; null, DBNull or unparsable text gives
        /// 0, and Cell also gives 0 when the column is absent.
        /// </summary>
        public static double Num(object v) =>
            v != null && v != DBNull.Value && double.TryParse(Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var d) ? d : 0;
        static double Cell(DataGridViewRow r, string col) => r.Grid.Columns.Contains(col) ? Num(r.Cells[col].Value) : 0;

        public static void Keep(DataTable lines)
        {
            if (lines == null || !lines.Columns.Contains("DiscountPer")) return;
            if (!lines.Columns.Contains(ItemDiscount)) lines.Columns.Add(ItemDiscount, typeof(double));
            foreach (DataRow r in lines.Rows) r[ItemDiscount] = Num(r["DiscountPer"]);
        }

        public static void Hide(DataGridView g)
        {
            if (g.Columns.Contains(ItemDiscount)) g.Columns[ItemDiscount].Visible = false;
        }

        /// <summary>
        /// True when any row carries a nonzero item discount.
        /// </summary>
        public static bool Active(DataGridView g)
        {
            if (g == null || !g.Columns.Contains(ItemDiscount)) return false;
            for (int i = 0; i < g.Rows.Count; i++) if (Cell(g.Rows[i], ItemDiscount) != 0) return true;
            return false;
        }

        public static double BillPer(System.Windows.Controls.TextBox t)
        {
            double p = double.TryParse((t?.Text ?? "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var d) ? d : 0;
            // Only a bill percentage strictly between 0 and 100 is used; 100, negatives or bad
            // text give 0.
            return p > 0 && p < 100 ? p : 0;
        }

        public struct Sums { public double Gross, Base, Discount, Gst, Vat, Other, Total; public int Lines; }
        public static Sums Apply(DataGridView g, double billPer, Func<DataGridViewRow, bool> include = null)
        {
            var s = new Sums();
            for (int i = 0; i < g.Rows.Count; i++)
            {
                var r = g.Rows[i];
                void Set(string col, object v) { if (g.Columns.Contains(col)) r.Cells[col].Value = v; }
                // Excluded rows are neither rewritten nor counted in the sums.
                if (include != null && !include(r)) continue;
                double q = Cell(r, "Qty"), gross = q * Cell(r, "Rate");
                double itemPer = Cell(r, ItemDiscount);
                // Compounds both discounts: item 10 and bill 5 give 10 + 5 - 0.5 = 14.5, so a
                // gross of 200 leaves a net of 171.
                double per = itemPer + billPer - itemPer * billPer / 100;
                double amt = gross * per / 100, net = gross - amt;
                // With a bill discount, the net is rounded to two decimals before taxes are taken
                // from it.
                if (billPer != 0) net = double.Parse(net.ToString("0.00", Inv), Inv);
                double gst = net * Cell(r, "CGSTPer") / 100, sgst = net * Cell(r, "SGSTPer") / 100, vat = net * Cell(r, "VATPER") / 100;
                // Other charges combine a percentage of net with a fixed amount per unit of
                // quantity.
                double other = net * Cell(r, "OTHERPER") / 100 + q * Cell(r, "OTHERUNIT");
                Set("DiscountPer", per); Set("DiscountAmount", amt); Set("AfterDiscount", net);
                Set("CGSTAmt", gst); Set("SGSTAmt", sgst); Set("VATAMT", vat); Set("OTHERAMT", other);
                Set("TOTAL", net + gst + sgst + vat + other);
                s.Gross += gross; s.Base += net; s.Discount += amt; s.Gst += gst + sgst; s.Vat += vat; s.Other += other;
                s.Total += net + gst + sgst + vat + other; s.Lines++;
            }
            return s;
        }

        public static void Show(Sums s, bool keepPaise, System.Windows.Controls.TextBox sub, System.Windows.Controls.TextBox amt, System.Windows.Controls.TextBox gst, System.Windows.Controls.TextBox vat, System.Windows.Controls.TextBox disamt, System.Windows.Controls.TextBox points)
        {
            double ptd = 0;
            // Entered points are multiplied by the scalar read from tblRoyalityPoint, and the
            // result is taken off the displayed total.
            if (points != null && points.Text.Trim() != "" && double.TryParse(points.Text.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var pp))
                ptd = pp * Num(Inventory.Db.ReadScalar("SELECT NUMBER_OF_POINT FROM tblRoyalityPoint WHERE ID=1"));
            // Without keepPaise, the subtotal is rounded to a whole number with halves going away
            // from zero, then shown with two zero decimals: 12.5 becomes 13.00.
            if (sub != null) sub.Text = keepPaise ? s.Base.ToString(System.Globalization.CultureInfo.CurrentCulture) : Math.Round(s.Base, MidpointRounding.AwayFromZero).ToString("0.00");
            if (gst != null) gst.Text = Math.Round(s.Gst, MidpointRounding.AwayFromZero).ToString("0.00");
            if (vat != null) vat.Text = Math.Round(s.Vat, MidpointRounding.AwayFromZero).ToString("0.00");
            // The discount is shown unrounded.
            if (disamt != null) disamt.Text = s.Discount.ToString(System.Globalization.CultureInfo.CurrentCulture);
            if (amt != null) amt.Text = Math.Round(s.Total - ptd, MidpointRounding.AwayFromZero).ToString("0.00");
        }

        public static double Base(DataGridViewRow r) => Cell(r, "AfterDiscount");
    }
}
