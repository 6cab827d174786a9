using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO.Inventory
{
    // Swap one table's open order onto another table, or fold it into the orders already
    // there (one bill for the table). The bill's table is rewritten too.
    public static class TableMoves
    {
        public static List<(int Id, string Name, bool Occupied, decimal Value)> Tables()
        {
            // Only open dine-in orders, meaning transaction type 1 with table status 0, count
            // towards a table's value. Several open orders on one table are added into a single
            // total.
            var open = Db.Read("SELECT M.TableIDNo AS T, SUM(D.Qty*D.Rate) AS V "
                               + "FROM tblTranMaster M INNER JOIN tblTranDetail D ON D.TranID=M.ID "
                               + "WHERE M.TranType=1 AND M.TableStatus=0 GROUP BY M.TableIDNo")
                .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["T"]), r => Db.Dec(r["V"]));
            // A visible table with no open order shows as free, with a value of 0.
            return Db.Read("SELECT ID, TableName FROM tblTableName WHERE Visibility=1 ORDER BY TableName")
                .Rows.Cast<DataRow>().Select(r => (
                    Db.Int(r["ID"]), Db.Str(r["TableName"]), open.ContainsKey(Db.Int(r["ID"])),
                    open.TryGetValue(Db.Int(r["ID"]), out var v) ? v : 0m)).ToList();
        }

        // merge = false: the target table must be empty (a move); merge = true: the target's
        // orders stay and the source's are added to them.
        public static int Move(int fromId, int toId, bool merge)
        {
            if (fromId == 0 || toId == 0) throw new InventoryException("Choose both tables.");
            if (fromId == toId) throw new InventoryException("Choose a different table.");
            return Db.Run(db =>
            {
                string Name(int id) => Db.Str(db.Scalar("SELECT TableName FROM tblTableName WHERE ID=?", id));
                var from = Name(fromId);
                var to = Name(toId);
                // A missing table reads as an empty name, so an ID that does not exist is rejected
                // here.
                if (from == "" || to == "") throw new InventoryException("That table does not exist.");
                // Both rows are touched so a dine-in save on either table sees the change.
                db.Exec("UPDATE tblTableName SET Status=Status WHERE ID=?", fromId);
                db.Exec("UPDATE tblTableName SET Status=Status WHERE ID=?", toId);
                // The orders are counted only after the table rows are touched, so the busy check
                // and the moves below work from one consistent view.
                int count = Db.Int(db.Scalar(
                    "SELECT COUNT(*) FROM tblTranMaster WHERE TableIDNo=? AND TranType=1 AND TableStatus=0", fromId));
                if (count == 0)
                    throw new InventoryException("Table " + from + " has no open order.");
                bool busy = Db.Int(db.Scalar(
                    "SELECT COUNT(*) FROM tblTranMaster WHERE TableIDNo=? AND TranType=1 AND TableStatus=0", toId)) > 0;
                if (!merge && busy)
                    throw new InventoryException("Table " + to + " has an open order: use Merge to make one bill of both.");
                if (merge && !busy)
                    throw new InventoryException("Table " + to + " is free: use Move.");
                // Every open order of the source table is moved, so a merge leaves several open
                // orders on the target that are billed together. The count returned is the number
                // of orders moved.
                db.Exec("UPDATE tblTranMaster SET TableIDNo=? WHERE TableIDNo=? AND TranType=1 AND TableStatus=0",
                        toId, fromId);
                // The source table's status is freed no matter whether the target was busy. The
                // target is marked occupied in both the move and the merge case.
                db.Exec("UPDATE tblTableName SET Status=0 WHERE ID=?", fromId);
                db.Exec("UPDATE tblTableName SET Status=1 WHERE ID=?", toId);
                // Only seated reservations follow the order; other reservations stay on the source
                // table.
                if (Reservations.Available)
                    db.Exec("UPDATE [tblReservation] SET [TableID]=? WHERE [TableID]=? AND [Status]='SEATED'",
                            toId, fromId);
                Stock.Audit(db, merge ? "TABLES MERGED" : "TABLE MOVED", "TABLE", toId, from + " -> " + to + ": " + count + " KOT(s)");
                return count;
            });
        }
    }

    // An ordered tax list — CGST 2.5 + SGST 2.5, or VAT on its own — plus the price switch.
    // Taxes hang off the item first and off the HSN only when the item has none.
    public static class Taxes
    {
        static bool _s8;
        public static bool HasS8 { get
        {
            // Only a positive result is cached. A false result, or a read that failed, is checked
            // again on the next call.
            if (_s8) return true;
            try { _s8 = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 6; }
            catch { _s8 = false; }
            return _s8;
        } }

        // Every tax a bill can carry, in charge order.
        public static readonly string[] Standard = { "CGST", "SGST", "VAT", "IGST" };
        // The ones a bill is never charged with.
        public static readonly string[] NotCharged = { "IGST" };

        // The item's tax list: its own (ordered), or — when it has none — the HSN's rates.
        // The price switch is the item's own, or the general setting when it is left at default.
        public static ItemTax For(int itemId)
        {
            var tax = new ItemTax();
            // Before schema version 6 there are no item tax rows or price switch, so the item
            // always uses the HSN rates and prices never include tax.
            if (HasS8)
            {
                int mode = Db.Int(Db.ReadScalar("SELECT TaxInclusive FROM tblItem WHERE ID=?", itemId));
                // A mode of 2 means the price includes tax, 1 means taxes are extra, and 0 follows
                // the general setting. Any other value is treated as taxes extra.
                tax.Inclusive = mode == 2 || (mode == 0 && PricesIncludeTax);
                foreach (DataRow r in Db.Read(
                    "SELECT X.TaxID, T.TaxName, X.TaxPercent, X.PerUnit "
                    + "FROM tblItemTax X, tblGSTTax T WHERE X.TaxID=T.ID AND X.ItemID=? AND T.Status=1 "
                    + "ORDER BY X.SortOrder, X.ID", itemId).Rows)
                    tax.Parts.Add(new TaxPart(Db.Int(r["TaxID"]), Db.Str(r["TaxName"]).ToUpperInvariant(),
                                              Db.Dec(r["TaxPercent"]), Db.Dec(r["PerUnit"])));
                // This count leaves out the tax Status filter on purpose, so that OwnList reflects
                // stored rows rather than the rows that loaded.
                tax.OwnList = Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblItemTax WHERE ItemID=?", itemId)) > 0;
            }
            // The HSN rates are used only when the item has no rows of its own at all, even rows
            // whose tax is inactive. An item whose own taxes are all inactive therefore gets no
            // taxes, not the HSN's.
            if (!tax.OwnList)
                foreach (DataRow r in Db.Read(
                    "SELECT T.ID, T.TaxName, R.TaxPercentage FROM tblTax_Rate R, tblGSTTax T, tblTax_HSN H, tblItem I "
                    + "WHERE T.ID=R.TaxCode AND T.Status=1 AND R.HSNCode=H.ID AND H.HSNCode=I.HSNCode AND I.ID=? "
                    + "ORDER BY R.ID", itemId).Rows)
                    tax.Parts.Add(new TaxPart(Db.Int(r["ID"]), Db.Str(r["TaxName"]).ToUpperInvariant(),
                                              Db.Dec(r["TaxPercentage"]), 0));
            // IGST is never a tax the bill charges: an HSN row naming IGST is not a tax.
            tax.Parts.RemoveAll(p => NotCharged.Contains(p.Name));
            // VAT and GST are two schedules: a VAT item (liquor) is never charged CGST/SGST.
            if (tax.IsVat) tax.Parts.RemoveAll(p => p.Name == "CGST" || p.Name == "SGST");
            return tax;
        }

        // Should an item's price include the tax its own list names?
        public static bool PricesIncludeTax
        {
            get
            {
                // A missing setting, a failed read or any value other than "1" means taxes are
                // extra.
                try { return Db.Str(Db.ReadScalar(
                    "SELECT SettingValue FROM tblSettings WHERE SettingKey='PricesIncludeTax'")) == "1"; }
                catch { return false; }
            }
        }
        public static void SavePricesIncludeTax(bool value) => Db.Run(db =>
        {
            // If no row was updated the setting does not exist yet, so it is inserted. The update
            // and the insert run in the same Db.Run.
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='PricesIncludeTax'",
                        value ? "1" : "0") == 0)
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES ('PricesIncludeTax', ?)",
                        value ? "1" : "0");
            Stock.Audit(db, "TAX SETTING", "SETTING", 0, value ? "Prices include taxes" : "Taxes extra");
        });

        // The item's OWN taxes and its price switch — HSN rates not included.
        public static (List<TaxPart> Parts, int TaxInclusive) OwnList(int itemId)
        {
            // This list is not filtered on tax Status and its names are not upper-cased, so it can
            // differ from For, which applies both.
            var rows = Db.Read(
                "SELECT X.TaxID, T.TaxName, X.TaxPercent, X.PerUnit "
                + "FROM tblItemTax X, tblGSTTax T WHERE X.TaxID=T.ID AND X.ItemID=? ORDER BY X.SortOrder, X.ID",
                itemId).Rows.Cast<DataRow>().Select(r => new TaxPart(
                Db.Int(r["TaxID"]), Db.Str(r["TaxName"]), Db.Dec(r["TaxPercent"]), Db.Dec(r["PerUnit"]))).ToList();
            int mode = Db.Int(Db.ReadScalar("SELECT TaxInclusive FROM tblItem WHERE ID=?", itemId));
            return (rows, mode);
        }

        // The HSN's own rates.
        public static List<TaxPart> HsnRates(string hsnCode) => Db.Read(
            "SELECT T.ID, T.TaxName, R.TaxPercentage FROM tblTax_Rate R, tblGSTTax T, tblTax_HSN H "
            + "WHERE T.ID=R.TaxCode AND R.HSNCode=H.ID AND H.HSNCode=? ORDER BY R.ID", hsnCode ?? "")
            .Rows.Cast<DataRow>().Select(r => new TaxPart(Db.Int(r["ID"]), Db.Str(r["TaxName"]),
                Db.Dec(r["TaxPercentage"]), 0)).ToList();

        // Every tax, with whether it is active.
        public static List<(int Id, string Name, bool Active)> AllTaxes() => Db.Read(
            "SELECT ID, TaxName, Status FROM tblGSTTax ORDER BY ID")
            .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["TaxName"]), Db.Int(r["Status"]) == 1)).ToList();

        // Replace the item's own list and switch. ownList null clears the list back to the HSN.
        public static void SaveItemTaxes(int itemId, IList<TaxPart> ownList, int priceMode)
        {
            if (ownList != null)
            {
                var allowed = AllTaxes().ToDictionary(x => x.Id, x => x.Name.ToUpperInvariant());
                // The same tax twice on one item is either a mistake or hides the real rate.
                if (ownList.Select(p => p.TaxId).Distinct().Count() != ownList.Count)
                    throw new InventoryException("A tax is on the item twice.");
                foreach (var p in ownList)
                {
                    if (!allowed.ContainsKey(p.TaxId)) throw new InventoryException("Choose the tax on every line.");
                    if (p.Percent < 0 || p.Percent > 100)
                        throw new InventoryException(allowed[p.TaxId] + ": the percentage must be between 0 and 100.");
                    if (p.PerUnit < 0)
                        throw new InventoryException(allowed[p.TaxId] + ": the amount per unit cannot be below 0.");
                    // A line must charge something, either a percentage, an amount per unit or
                    // both.
                    if (p.Percent == 0 && p.PerUnit == 0)
                        throw new InventoryException(allowed[p.TaxId] + ": enter a percentage or an amount per unit.");
                }
                var names = ownList.Select(p => allowed[p.TaxId]).ToList();
                // VAT and GST are not added together: one schedule per item.
                if (names.Contains("VAT") && (names.Contains("CGST") || names.Contains("SGST")))
                    throw new InventoryException("An item has either GST (CGST + SGST) or VAT (liquor), not both.");
                // CGST and SGST must both be present or both be absent. Their rates are not
                // compared, so 2.5 + 6 would pass.
                if (names.Contains("CGST") != names.Contains("SGST"))
                    throw new InventoryException("GST is charged as CGST and SGST together (e.g. 2.5 % + 2.5 %). Add the other half.");
            }
            Db.Run(db =>
            {
                // The old list is always deleted, including when ownList is null, so a null list
                // sends the item back to its HSN rates. SortOrder starts at 1 and follows the
                // order of the given list.
                db.Exec("DELETE FROM tblItemTax WHERE ItemID=?", itemId);
                int n = 0;
                if (ownList != null)
                    foreach (var p in ownList)
                        db.Exec("INSERT INTO tblItemTax (ItemID, TaxID, TaxPercent, PerUnit, SortOrder) VALUES (?, ?, ?, ?, ?)",
                                itemId, p.TaxId, p.Percent, p.PerUnit, ++n);
                db.Exec("UPDATE tblItem SET TaxInclusive=? WHERE ID=?", priceMode, itemId);
                Stock.Audit(db, "ITEM TAXES SAVED", "ITEM", itemId, (ownList == null ? "HSN rates"
                    : string.Join(", ", ownList.Select(p => $"{p.TaxId}:{p.Percent:0.##}%+{p.PerUnit:0.####}"))) +
                      (priceMode == 2 ? "; price includes tax" : priceMode == 1 ? "; taxes extra" : "; price as the setting"));
            });
        }
    }
    public sealed record TaxPart(int TaxId, string Name, decimal Percent, decimal PerUnit);

    // One item's taxes.
    public sealed class ItemTax
    {
        public List<TaxPart> Parts { get; } = new();
        public bool Inclusive { get; set; }
        public bool OwnList { get; set; }

        /// <summary>
        /// Names are matched exactly, so this relies on the names being upper-cased when the list
        /// is built; two rows with the same name add up.
        /// </summary>
        decimal Pct(string name) => Parts.Where(p => p.Name == name).Sum(p => p.Percent);
        public decimal Cgst => Pct("CGST");
        public decimal Sgst => Pct("SGST");
        public decimal Vat => Pct("VAT");
        public bool IsVat => Vat > 0;
        /// <summary>
        /// Any tax whose name is not one of the standard four counts as an extra tax, added on top
        /// of whichever schedule applies.
        /// </summary>
        IEnumerable<TaxPart> OtherParts => Parts.Where(p => !Taxes.Standard.Contains(p.Name));
        public decimal OtherPercent => OtherParts.Sum(p => p.Percent);
        public decimal OtherPerUnit => OtherParts.Sum(p => p.PerUnit);
        public string OtherName => string.Join("+", OtherParts.Select(p => p.Name));
        // The item's rate: the schedule the item is charged (VAT or GST), plus the rest.
        // IGST is not part of this rate.
        public decimal TotalPercent => (IsVat ? Vat : Cgst + Sgst) + OtherPercent;
        public string Describe => Parts.Count == 0 ? "no tax"
            : string.Join(" + ", Parts.Select(p => p.Name + (p.Percent != 0 ? $" {p.Percent:0.##} %" : "")
                + (p.PerUnit != 0 ? $" Rs {p.PerUnit:0.####}/unit" : "")));

        // The price before tax: an inclusive price has the per-unit amounts and the rate taken
        // out; otherwise the price as it is.
        public decimal RateBeforeTax(decimal price) => Inclusive
            ? (price - OtherPerUnit) / (1 + TotalPercent / 100) : price;
    }

    public sealed record Unit(int Id, string Name, string Base, decimal Factor)
    {
        /// <summary>
        /// A unit is usable only when it has a base unit and a factor above zero.
        /// </summary>
        public bool Known => Base != "" && Factor > 0;
        public string Kind => Base switch { "pcs" => "count", "g" => "weight", "ml" => "volume", _ => "not set" };
    }
}
