using System;
using System.Globalization;
using System.Data;
using System.Linq;

namespace TORRAVIO.Inventory
{
    /// <summary>Combo sales, item-wise margin, and production and wastage of finished items.</summary>
    public static class Reports30
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Exclusive upper bound, midnight after the last day, so every entry on that day counts
        /// whatever its time. For example, to = 05/03 14:30 gives 06/03 00:00, and queries use
        /// "&lt; T(to)".
        /// </summary>
        private static DateTime T(DateTime to) => to.Date.AddDays(1);
        /// <summary>
        /// A single date is shown when both ends fall on the same day.
        /// </summary>
        private static string Period(DateTime f, DateTime t) => f.Date == t.Date ? f.ToString("dd/MM/yyyy") : $"{f:dd/MM/yyyy} - {t:dd/MM/yyyy}";
        /// <summary>Columns are named "Name" or "Name:n" (number) or ":i" (integer).</summary>
        private static DataTable Table(params string[] columns)
        {
            var t = new DataTable();
            foreach (var h in columns)
            {
                var p = h.Split(':');
                // Any suffix other than "n" or "i" gives a string column.
                t.Columns.Add(p[0], p.Length > 1 && p[1] == "n" ? typeof(decimal) : p.Length > 1 && p[1] == "i" ? typeof(int) : typeof(string));
            }
            return t;
        }
        private static void Need()
        {
            // Called first, so nothing reads the combo tables on a database that lacks them.
            if (!Combos.Available) throw new InventoryException("The database has not been updated yet (update 12). Restart the EvnoRix Dine service.");
        }

        /// <summary>What combos sold, and the cost of the components taken from stock. The revenue is split between the lines in the
        /// ratio of their standard (list) prices - the till price of a combo often bundles drinks that already have their own price,
        /// so giving their whole price to the item busiest that day would be misleading.</summary>
        public static Report ComboSales(DateTime from, DateTime to)
        {
            Need();
            // Brings sold items onto the ledger and combo tables before they are read.
            BillStock.SyncQuietly();
            var lines = Db.Read("SELECT D.ID, D.ItemID, I.ItemName, D.Qty, D.Rate, D.DiscountAmount FROM (tblTranDetail D INNER JOIN tblTranMaster M ON D.TranID=M.ID) INNER JOIN tblItem I ON D.ItemID=I.ID " +
                "WHERE I.ItemKind='COMBO' AND M.TranType IN (2,3,4) AND M.BillDate>=? AND M.BillDate<?", from.Date, T(to)).Rows.Cast<DataRow>().ToList();
            // DetailID>0 keeps only component rows tied to a bill line, so each can be matched to
            // the combo lines by ID.
            var parts = Db.Read("SELECT B.DetailID, B.ComboItemID, B.ComponentItemID, I.ItemName, B.Qty, B.Revenue, B.Cost, B.Model FROM (tblBillCombo B INNER JOIN tblTranMaster M ON B.TranID=M.ID) INNER JOIN tblItem I ON B.ComponentItemID=I.ID " +
                "WHERE B.DetailID>0 AND M.BillDate>=? AND M.BillDate<?", from.Date, T(to)).Rows.Cast<DataRow>().ToList();

            var combos = Table("Combo", "Sold:n", "Revenue (before tax):n", "Cost:n", "Margin:n", "Margin %");
            foreach (var g in lines.GroupBy(l => Db.Str(l["ItemName"])).OrderBy(g => g.Key))
            {
                var ids = g.Select(l => Db.Int(l["ID"])).ToHashSet();
                // Line revenue is quantity times rate less the line discount, before tax.
                var rev = g.Sum(l => Db.Dec(l["Qty"]) * Db.Dec(l["Rate"]) - Db.Dec(l["DiscountAmount"]));
                // Cost is summed from components whose DetailID is one of this combo's bill lines.
                var cost = parts.Where(p => ids.Contains(Db.Int(p["DetailID"]))).Sum(p => Db.Dec(p["Cost"]));
                combos.Rows.Add(g.Key, g.Sum(l => Db.Dec(l["Qty"])), Sales.R2(rev), Sales.R2(cost), Sales.R2(rev - cost),
                    rev == 0 ? "" : ((rev - cost) / rev).ToString("P1", Inv));
            }

            var detail = Table("Combo", "Component", "Taken from", "Qty:n", "Revenue share:n", "Cost:n");
            var comboNames = lines.GroupBy(l => Db.Int(l["ItemID"])).ToDictionary(g => g.Key, g => Db.Str(g.First()["ItemName"]));
            foreach (var g in parts.GroupBy(p => (Combo: Db.Int(p["ComboItemID"]), Name: Db.Str(p["ItemName"]), Model: Db.Str(p["Model"]))).OrderBy(g => g.Key.Combo).ThenBy(g => g.Key.Name))
                detail.Rows.Add(comboNames.TryGetValue(g.Key.Combo, out var n) ? n : g.Key.Combo.ToString(Inv), g.Key.Name,
                    g.Key.Model == "RECIPE" ? "recipe" : g.Key.Model == "FINISHED" ? "finished stock" : "own stock",
                    g.Sum(p => Db.Dec(p["Qty"])), g.Sum(p => Db.Dec(p["Revenue"])), g.Sum(p => Db.Dec(p["Cost"])));

            var r = new Report { Title = "Combo sales " + Period(from, to) };
            r.Add("Combos sold", lines.Sum(l => Db.Dec(l["Qty"])).ToString("0.##", Inv));
            // The totals add the already rounded rows, so they match the table exactly.
            r.Add("Combo revenue (before tax)", combos.Rows.Cast<DataRow>().Sum(x => (decimal)x["Revenue (before tax)"]));
            r.Add("Cost of the components", combos.Rows.Cast<DataRow>().Sum(x => (decimal)x["Cost"]));
            r.Add("Margin", combos.Rows.Cast<DataRow>().Sum(x => (decimal)x["Margin"]));
            r.Tables.Add(("By combo", combos));
            r.Tables.Add(("Components (revenue split by standard price)", detail));
            return r;
        }

        /// <summary>Net sales, cost and margin of every item sold. The cost of an item is the average cost recorded on the stock ledger,
        /// scaled from the ledger's quantity to one of the item's own unit (tblItem.ItemUnit). A recipe is costed as the sum of its lines,
        /// each converted with Units the same way; a combo's cost is what was booked on its bill lines.</summary>
        public static Report ItemMargin(DateTime from, DateTime to)
        {
            decimal Avg(int item)
            {
                // Stock on hand and the money it cost, therefore the stock's own average cost - not the last purchase's price,
                // which is only used when there is no stock left to average.
                var onHand = Db.Read("SELECT SUM(QtyIn) - SUM(QtyOut) AS Q, SUM(Amount) AS V FROM tblStockLedger WHERE ItemID=?", item).Rows[0];
                decimal q = Db.Dec(onHand["Q"]), v = Db.Dec(onHand["V"]);
                // Falls back to the latest purchase or production rate when the quantity or value
                // on hand is zero or negative. This avoids dividing by zero and avoids a negative
                // average.
                return q > 0 && v > 0 ? v / q : Db.Dec(Db.ReadScalar("SELECT TOP 1 Rate FROM tblStockLedger WHERE ItemID=? AND Kind IN ('PURCHASE','PRODUCED') ORDER BY EntryDate DESC, ID DESC", item));
            }
            BillStock.SyncQuietly(); // everything sold up to now must be on the stock ledger before its cost can be read
            var units = Units.All();
            // Cost of one of ItemUnit of an item - a finished item, a raw material, or a recipe built out of other stock.
            decimal UnitCost(int item)
            {
                var it = Db.Read("SELECT * FROM tblItem WHERE ID=?", item).Rows.Cast<DataRow>().FirstOrDefault();
                if (it == null) return 0m;
                // RawMaterial items and FINISHED-mode items are costed from their own ledger, not
                // a recipe. StockMode is checked only if the column exists, so databases without
                // it still work.
                bool finished = Db.Int(it["RawMaterial"]) == 1 || (it.Table.Columns.Contains("StockMode") && Db.Str(it["StockMode"]) == "FINISHED");
                if (finished)
                {
                    var u = Units.Find(units, Db.Str(it["ItemUnit"]));
                    // Avg is per base unit of the ledger, so it is scaled up to one ItemUnit.
                    return (u != null && u.Known ? u.Factor : 1) * Avg(item);
                }
                decimal cost = 0;
                foreach (var l in Stock.Recipe(item))
                {
                    // Convert between the two known units by value (e.g. 50g of paneer out of an item stocked per kg).
                    var iu = Units.Find(units, Db.Str(Db.ReadScalar("SELECT ItemUnit FROM tblItem WHERE ID=?", l.RawItemId)));
                    var pu = Units.Find(units, l.Unit);
                    // Lines whose units are unknown are skipped, so they add nothing to the recipe
                    // cost.
                    if (iu == null || !iu.Known || pu == null || !pu.Known) continue;
                    // Converts the recipe quantity into the stock item's unit, then to the base
                    // unit, so it matches Avg's per-base-unit cost.
                    cost += Units.ToBase(Units.Convert(l.Qty, pu, iu), iu) * Avg(l.RawItemId);
                }
                return cost;
            }
            var lines = Db.Read("SELECT D.ID, D.ItemID, I.ItemName, D.Qty, D.Rate, D.DiscountAmount" + (Combos.Available ? ", I.ItemKind" : "") +
                " FROM (tblTranDetail D INNER JOIN tblTranMaster M ON D.TranID=M.ID) INNER JOIN tblItem I ON D.ItemID=I.ID WHERE M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<?", from.Date, T(to)).Rows.Cast<DataRow>().ToList();
            var t = Table("Item", "Sold:n", "Net sales:n", "Cost:n", "Margin:n", "Margin %");
            foreach (var g in lines.GroupBy(l => (Id: Db.Int(l["ItemID"]), Name: Db.Str(l["ItemName"]))).OrderBy(g => g.Key.Name))
            {
                decimal qty = g.Sum(l => Db.Dec(l["Qty"]));
                decimal net = Sales.R2(g.Sum(l => Db.Dec(l["Qty"]) * Db.Dec(l["Rate"]) - Db.Dec(l["DiscountAmount"])));
                // A combo's cost is taken off its bill lines, which is what was actually booked.
                decimal cost = Combos.Available && Db.Str(g.First()["ItemKind"]) == "COMBO"
                    ? Db.Dec(Db.ReadScalar("SELECT SUM(Cost) FROM tblBillCombo WHERE DetailID IN (" + string.Join(",", g.Select(l => Db.Int(l["ID"]))) + ")"))
                    : Sales.R2(UnitCost(g.Key.Id) * qty);
                t.Rows.Add(g.Key.Name, qty, net, Sales.R2(cost), Sales.R2(net - cost), net == 0 ? "" : ((net - cost) / net).ToString("P1", Inv));
            }
            var r = new Report { Title = "Item-wise margin " + Period(from, to) };
            r.Add("Net sales", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Net sales"]));
            r.Add("Cost (recipes at today's average cost)", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Cost"]));
            r.Add("Margin", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Margin"]));
            r.Tables.Add(("By item", t));
            return r;
        }

        /// <summary>The finished items module, reconciled for the period: every item's stock is opening + produced - sold + returned
        /// - wasted +/- corrections = closing, counted out of the stock ledger directly (QtyIn - QtyOut).
        /// Also shows what was produced (the value is the cost of the ingredients used - Finished.Produce's own valuation), the
        /// cancellations, and the wastage posted for the period with its reasons, and the approval limit set for wastage.</summary>
        public static Report ProductionVsSales(DateTime from, DateTime to)
        {
            Need();
            BillStock.SyncQuietly();
            var units = Units.All();
            var t = Table("Item", "Unit", "Opening:n", "Produced:n", "Sold:n", "Returned:n", "Wasted:n", "Count correction:n", "Cancelled:n", "Closing:n", "Closing value:n", "Check");
            foreach (var it in Finished.Items())
            {
                var u = Units.Find(units, it.UnitName);
                decimal f = u != null && u.Known ? u.Factor : 1;
                // The ledger is kept in the base unit, so quantities are added up there and converted to the item's own unit only when they are read out.
                decimal Q(string filter, params object[] args) => Db.Dec(Db.ReadScalar(
                    "SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=? AND " + filter, new object[] { it.Id }.Concat(args).ToArray()));
                decimal opening = Q("EntryDate<?", from.Date);
                decimal produced = Q("Kind='PRODUCED' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                // Sales are outflows, so the net is negative. Negating it shows sold as a positive
                // quantity that the check subtracts.
                decimal sold = -Q("Kind='SALE' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                decimal returned = Q("Kind='SALE REVERSAL' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                // Every ADJUST entry except a stock count is treated as wastage and negated to a
                // positive outflow. Stock counts go to "counted" and keep their sign, since they
                // can go either way.
                decimal wasted = -Q("RefType='ADJUST' AND Kind<>'STOCK COUNT' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                decimal counted = Q("RefType='ADJUST' AND Kind='STOCK COUNT' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                // Kept signed and added as it is, so a cancellation that takes stock back out
                // lowers the total.
                decimal cancelled = Q("Kind='PRODUCTION CANCEL' AND EntryDate>=? AND EntryDate<?", from.Date, T(to));
                decimal closing = Q("EntryDate<?", T(to));
                decimal closingValue = Db.Dec(Db.ReadScalar("SELECT SUM(Amount) FROM tblStockLedger WHERE ItemID=? AND EntryDate<?", it.Id, T(to)));
                // Each movement is a signed net QtyIn - QtyOut, so the sum equals closing only if
                // every ledger kind in the period falls into one of these columns. Any other kind
                // moves opening and closing but no column, which shows as DIFFERENCE.
                bool ok = opening + produced - sold + returned - wasted + counted + cancelled == closing;
                t.Rows.Add(it.Name, it.UnitName, opening / f, produced / f, sold / f, returned / f, wasted / f, counted / f, cancelled / f, closing / f, Sales.R2(closingValue), ok ? "adds up" : "DIFFERENCE");
            }
            // Every production can be posted or still a draft - the list covers both, and only posted ones count towards the value produced.
            var prod = Finished.Productions(from, to);
            // The wastage and corrections behind the Wasted and Count correction columns, line by line.
            var wastage = Db.Read(
                "SELECT L.EntryDate AS [Date], IIF(L.RefType='MENUWASTE', L.RefNo & ' (' & I.ItemName & ')', I.ItemName) AS [Item], " +
                    "IIF(L.RefType='MENUWASTE', 'Menu item (made to order)', IIF(I.RawMaterial=1, 'Raw material', 'Finished item')) AS [Type], " +
                    "L.Kind AS [Reason kind], L.QtyOut - L.QtyIn AS [Qty (base unit)], -L.Amount AS [Value], L.[Note] AS [Reason], L.CreatedAt AS [Entered at] " +
                "FROM tblStockLedger L INNER JOIN tblItem I ON L.ItemID=I.ID " +
                "WHERE L.RefType IN ('ADJUST','MENUWASTE') AND L.EntryDate>=? AND L.EntryDate<? " +
                "ORDER BY L.EntryDate, L.ID", from.Date, T(to));
            var byKind = Table("Type", "Reason kind", "Entries:i", "Value:n");
            // Ordering by the tuple sorts by Type, then by reason kind.
            foreach (var g in wastage.Rows.Cast<DataRow>().GroupBy(r => (Type: Db.Str(r["Type"]), Kind: Db.Str(r["Reason kind"]))).OrderBy(g => g.Key))
                byKind.Rows.Add(g.Key.Type, g.Key.Kind, g.Count(), g.Sum(r => Db.Dec(r["Value"])));
            var r = new Report { Title = "Production, sales and wastage of finished items " + Period(from, to) };
            r.Add("Productions", prod.Rows.Count.ToString(Inv));
            // The count includes drafts, but only POSTED productions add to the value.
            r.Add("Value produced (ingredient cost)", prod.Rows.Cast<DataRow>().Where(x => Db.Str(x["Status"]) == "POSTED").Sum(x => Db.Dec(x["Value"])));
            // Stock counts are corrections, not wastage, so they are left out of the wastage
            // values.
            r.Add("Finished-item wastage (value)", wastage.Rows.Cast<DataRow>().Where(x => Db.Str(x["Type"]) == "Finished item" && Db.Str(x["Reason kind"]) != "STOCK COUNT").Sum(x => Db.Dec(x["Value"])));
            r.Add("Made-to-order dishes wasted (value, their recipe)", wastage.Rows.Cast<DataRow>().Where(x => Db.Str(x["Type"]) == "Menu item (made to order)").Sum(x => Db.Dec(x["Value"])));
            r.Add("Raw-material wastage (value)", wastage.Rows.Cast<DataRow>().Where(x => Db.Str(x["Type"]) == "Raw material" && Db.Str(x["Reason kind"]) != "STOCK COUNT").Sum(x => Db.Dec(x["Value"])));
            r.Add("Approval needed above", Finished.ApprovalAbove());
            r.Tables.Add(("Finished items: opening + produced - sold + returned - wasted +/- count = closing", t));
            r.Tables.Add(("Production", prod));
            r.Tables.Add(("Wastage and corrections by type and reason", byKind));
            r.Tables.Add(("Wastage and corrections (raw and finished, by date)", wastage));
            return r;
        }
    }
}
