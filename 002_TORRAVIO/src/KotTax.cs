using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// The other tax of a line (cess and the like, update 6: OtherTaxName / Per / Unit / Amt on the
    /// sale-line tables) for the table bill grids and the sale registers. Before update 6 every
    /// piece of SQL is empty, so the old queries run unchanged.
    /// </summary>
    internal static class KotTax
    {
        static readonly string[] Columns = { "OTHERNAME", "OTHERPER", "OTHERUNIT", "OTHERAMT" };

        /// <summary>The other-tax columns of the bill grid's query (TD is the detail table).</summary>
        public static string BillSelect => Taxes.HasS8
            ? ",TD.OtherTaxName AS OTHERNAME,TD.OtherTaxPer AS OTHERPER,TD.OtherTaxUnit AS OTHERUNIT,TD.OtherTaxAmt AS OTHERAMT" : "";

        /// <summary>Added inside the TOTAL expression of the bill grid's query.</summary>
        public static string BillTotalPlus => Taxes.HasS8 ? "+IIF(TD.OtherTaxAmt IS NULL,0,TD.OtherTaxAmt)" : "";

        public static void HideBillColumns(DataGridView g)
        {
            foreach (var c in Columns)
                if (g.Columns.Contains(c)) g.Columns[c].Visible = false;
        }

        /// <summary>The other tax of a grid line on the given taxable amount: the percentage plus the charge per unit.</summary>
        public static double BillOther(DataGridViewRow r, double taxable)
        {
            if (!r.Grid.Columns.Contains("OTHERPER")) return 0;
            return taxable * TableBillTax.Num(r.Cells["OTHERPER"].Value) / 100
                + TableBillTax.Num(r.Cells["Qty"].Value) * TableBillTax.Num(r.Cells["OTHERUNIT"].Value);
        }

        /// <summary>The other taxes of the chosen grid lines, one line per tax name, for the bill's tax block.</summary>
        public static List<(string, double)> BillOtherLines(DataGridView g, Func<DataGridViewRow, bool> include)
        {
            var sums = new List<(string, double)>();
            if (!g.Columns.Contains("OTHERAMT")) return sums;
            for (int i = 0; i < g.Rows.Count; i++)
            {
                var r = g.Rows[i];
                double amount = TableBillTax.Num(r.Cells["OTHERAMT"].Value);
                if (amount == 0 || !include(r)) continue;
                string name = Convert.ToString(r.Cells["OTHERNAME"].Value)?.Trim() ?? "";
                if (name == "") name = "CESS";
                int at = sums.FindIndex(s => s.Item1 == name);
                if (at < 0) sums.Add((name, amount)); else sums[at] = (name, sums[at].Item2 + amount);
            }
            return sums;
        }

        /// <summary>Writes the other tax of a grid line onto the detail row just inserted in the same transaction.</summary>
        public static void SaveOther(OleDbConnection con, OleDbTransaction tran, DataGridViewRow r, string table, string prefix)
        {
            if (!Taxes.HasS8 || !r.Grid.Columns.Contains(prefix + "AMT")) return;
            var id = new OleDbCommand("SELECT @@IDENTITY", con, tran).ExecuteScalar();
            var cmd = new OleDbCommand("UPDATE " + table + " SET OtherTaxName=?, OtherTaxPer=?, OtherTaxUnit=?, OtherTaxAmt=? WHERE ID=?", con, tran);
            cmd.Parameters.AddWithValue("p0", Convert.ToString(r.Cells[prefix + "NAME"].Value) ?? "");
            cmd.Parameters.AddWithValue("p1", TableBillTax.Num(r.Cells[prefix + "PER"].Value));
            cmd.Parameters.AddWithValue("p2", TableBillTax.Num(r.Cells[prefix + "UNIT"].Value));
            cmd.Parameters.AddWithValue("p3", TableBillTax.Num(r.Cells[prefix + "AMT"].Value));
            cmd.Parameters.AddWithValue("p4", Convert.ToInt32(id));
            cmd.ExecuteNonQuery();
        }

        /// <summary>The other-tax column of the sale registers (d is the detail table, grouped per bill).</summary>
        public static string RegisterOtherSql => Taxes.HasS8 ? ",SUM(IIF(d.OtherTaxAmt IS NULL,0,d.OtherTaxAmt)) AS [Other Tax]" : "";

        /// <summary>Added to the registers' grand total expression.</summary>
        public static string RegisterOtherPlus => Taxes.HasS8 ? "+SUM(IIF(d.OtherTaxAmt IS NULL,0,d.OtherTaxAmt))" : "";

        /// <summary>Fills the other-tax total on the register's totals row (the last row).</summary>
        public static void RegisterOtherTotal(DataTable dt)
        {
            if (!dt.Columns.Contains("Other Tax") || dt.Rows.Count < 2) return;
            var last = dt.Rows[dt.Rows.Count - 1];
            last["Other Tax"] = Math.Round(dt.Rows.Cast<DataRow>().Take(dt.Rows.Count - 1).Sum(x => TableBillTax.Num(x["Other Tax"])), 2);
        }
    }
}
