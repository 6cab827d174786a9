using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public sealed class DashboardData
    {
        /// <summary>
        /// Shared by every Query call in this instance; the adapter's Fill opens and closes it when
        /// it is closed.
        /// </summary>
        private readonly OleDbConnection _con = new ClsUtility().CON;

        public sealed class Summary
        {
            public DateTime From, To;
            public int Bills, Orders;
            public double Sales, Discount, Gst, Vat, Other;
            public int TableBills, DirectBills;
            public double TableSales, DirectSales;
            public int RunningTables, OpenKots;
            public double RunningAmount;
            /// <summary>
            /// Divides by Orders, not Bills, so split bills of one order count once: Sales 1000
            /// over 4 orders gives 250, and zero orders gives 0.
            /// </summary>
            public double AverageBill => Orders == 0 ? 0 : Sales / Orders;
            public List<(string Mode, int Count, double Amount)> Payments = new List<(string, int, double)>();
            public List<(DateTime Day, double Amount, int Bills)> Days = new List<(DateTime, double, int)>();
            public List<(string Name, double Qty, double Amount)> TopItems = new List<(string, double, double)>();
            public List<(string Name, int Bills, double Amount)> Waiters = new List<(string, int, double)>();
        }

        /// <summary>
        /// Any code other than "0" to "4", including the empty string passed for a null mode, maps
        /// to "Not recorded".
        /// </summary>
        public static string Mode(string code) => code switch
        {
            "0" => "Cash",
            "1" => "Card",
            "2" => "Credit",
            "3" => "Cheque",
            "4" => "UPI",
            _ => "Not recorded"
        };

        // Jet date literal in MM/dd/yyyy form
        internal static string Jet(DateTime d) => "#" + d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#";

        public Summary Load(DateTime from, DateTime to)
        {
            // Drops the time parts so both bounds are whole calendar dates in the Jet literals.
            from = from.Date;
            to = to.Date;
            // Limits the range to TranType 2 and 3; Load counts 2 as direct and every other row as
            // a table bill.
            string cond = $"BillDate >= {Jet(from)} and BillDate <= {Jet(to)} and TranType in (2,3)";
            var s = new Summary { From = from, To = to };

            // ParentOrderID is selected only when RedesignHooks.S2Available, so later code checks
            // that the column exists before reading it.
            var bills = Query("select ID, BillDate, GrandTotal, TranType, PaymentMode, WaiterID, serv" +
                              (RedesignHooks.S2Available ? ", ParentOrderID" : "") +
                              " from tblTranMaster where " + cond);
            foreach (DataRow row in bills.Rows)
            {
                double amt = D(row["GrandTotal"]);
                s.Bills++;
                s.Sales += amt;
                if (I(row["TranType"]) == 2) { s.DirectBills++; s.DirectSales += amt; }
                else { s.TableBills++; s.TableSales += amt; }
            }

            s.Payments = bills.Rows.Cast<DataRow>()
                .GroupBy(r => Mode(Convert.ToString(r["PaymentMode"]) ?? ""))
                .Select(g => (Mode: g.Key, Count: g.Count(), Amount: g.Sum(r => D(r["GrandTotal"])))).OrderByDescending(p => p.Amount).ToList();

            // one query, bucketed in C# — gap days stay at zero so the chart is continuous
            var byDay = bills.Rows.Cast<DataRow>().GroupBy(r => Convert.ToDateTime(r["BillDate"]).Date)
                .ToDictionary(g => g.Key, g => (amt: g.Sum(r => D(r["GrandTotal"])), n: g.Count()));
            // Caps the series at 62 entries, so a 90-day range charts only its first 62 days while
            // the totals still include every bill.
            for (var day = from; day <= to && s.Days.Count < 62; day = day.AddDays(1))
                s.Days.Add((day, byDay.TryGetValue(day, out var v) ? v.amt : 0, byDay.TryGetValue(day, out v) ? v.n : 0));

            // Adds 5 percent of each bill's serv value, for example serv 200 adds 10, and this sum
            // is folded into Gst below.
            double dinein = bills.Rows.Cast<DataRow>().Sum(r => D(r["serv"]) * 5 / 100);
            // Bills with a positive ParentOrderID collapse to the negated parent id, so it cannot
            // clash with a plain bill ID. For example, bills 7 and 8 with parent 3 plus bill 9
            // give keys -3, -3 and 9, which is 2 orders.
            s.Orders = bills.Rows.Cast<DataRow>().Select(r => bills.Columns.Contains("ParentOrderID") && r["ParentOrderID"] != DBNull.Value && I(r["ParentOrderID"]) > 0 ? -I(r["ParentOrderID"]) : I(r["ID"])).Distinct().Count();

            // The Oth column exists only when Inventory.Taxes.HasS8, which is why the column is
            // checked before reading it.
            var tax = Query("select sum(d.DiscountAmount) as Dis, sum(d.CGSTAmt + d.SGSTAmt) as Gst, sum(d.IGSTAmt) as Vat" + (Inventory.Taxes.HasS8 ? ", sum(IIF(d.OtherTaxAmt IS NULL,0,d.OtherTaxAmt)) as Oth" : "") + " from tblTranMaster t, tblTranDetail d where t.ID = d.TranID and " + Prefix(cond, "t."));
            // An ungrouped aggregate yields one row even when nothing matches; its null sums
            // become 0 through D.
            if (tax.Rows.Count > 0)
            {
                s.Discount = D(tax.Rows[0]["Dis"]);
                s.Gst = D(tax.Rows[0]["Gst"]) + dinein;
                s.Vat = D(tax.Rows[0]["Vat"]);
                if (tax.Columns.Contains("Oth")) s.Other = D(tax.Rows[0]["Oth"]);
            }

            // Groups by item name, so items that share a name merge. Keeps the 8 largest by
            // amount.
            s.TopItems = Query("select i.ItemName, sum(d.Qty) as Q, sum(d.Amount) as A from tblTranMaster t, tblTranDetail d, tblItem i where t.ID = d.TranID and d.ItemID = i.ID and " + Prefix(cond, "t.") + " group by i.ItemName").Rows.Cast<DataRow>()
                .Select(r => (Name: Convert.ToString(r["ItemName"]) ?? "", Qty: D(r["Q"]), Amount: D(r["A"])))
                .OrderByDescending(x => x.Amount).Take(8).ToList();

            var waiterNames = Query("select ID, WaiterName from tblWaiter").Rows.Cast<DataRow>().ToDictionary(r => I(r["ID"]), r => Convert.ToString(r["WaiterName"]) ?? "");
            // Ranks only table bills (TranType 3) and keeps the top 6. An unknown or blank waiter
            // name falls back to "Waiter" plus the id.
            s.Waiters = bills.Rows.Cast<DataRow>().Where(r => I(r["TranType"]) == 3)
                .GroupBy(r => I(r["WaiterID"]))
                .Select(g => (Name: waiterNames.TryGetValue(g.Key, out var n) && n.Length > 0 ? n : "Waiter " + g.Key, Bills: g.Count(), Amount: g.Sum(r => D(r["GrandTotal"]))))
                .OrderByDescending(x => x.Amount).Take(6).ToList();

            // Not filtered by date: gives one row per open table with the sum of its unbilled
            // detail lines.
            var running = Query("select T.TableIDNo, sum(TD.Amount) as Amt from tblTranMaster as T, tblTranDetail as TD where TD.TranID=T.ID and T.TranType=1 and T.TableStatus=0 and TD.isbilled=0 group by T.TableIDNo");
            s.RunningTables = running.Rows.Count;
            s.RunningAmount = running.Rows.Cast<DataRow>().Sum(r => D(r["Amt"]));
            // count(*) always returns one row, so Rows[0] exists even when no open masters match.
            s.OpenKots = I(Query("select count(*) as N from tblTranMaster where TranType=1 and TableStatus=0").Rows[0]["N"]);
            return s;
        }

        // joined queries want the table prefix on the date and type columns
        private static string Prefix(string condition, string alias) =>
            condition.Replace("BillDate", alias + "BillDate").Replace("TranType", alias + "TranType");

        private DataTable Query(string sql)
        {
            var dt = new DataTable();
            new OleDbDataAdapter(sql, _con).Fill(dt);
            return dt;
        }

        /// <summary>
        /// Parses with the invariant culture, so a string value must use a dot decimal separator.
        /// </summary>
        private static double D(object v) => v == null || v == DBNull.Value || Convert.ToString(v) == "" ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        private static int I(object v) => v == null || v == DBNull.Value || Convert.ToString(v) == "" ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
    }
}
