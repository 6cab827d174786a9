using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Printing;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Kitchen orders (KOTs): what the waiter has sent before it is billed, for a
    /// table or for take-away. Open means: not yet part of any bill.
    /// 
    /// Reprint prints the KOT again (on the KOT printer if set up, otherwise as a report).
    /// Cancel is a real edit: choose per line how many to take off. If every line goes
    /// off, the KOT is backed up and deleted and its table is freed; otherwise the
    /// quantities and totals are reduced. Both are written to the audit log.
    /// </summary>
    public static class Kots
    {
        /// <summary>
        /// A KOT counts as open when it is take-away or its table is still occupied (status 0), and
        /// no detail line is billed. WhyNotOpen repeats the same rule row by row, so the two must
        /// change together.
        /// </summary>
        const string OpenWhere = "M.TranType=1 AND (M.TakeAway=1 OR (M.TableIDNo>0 AND M.TableStatus=0)) "
                               + "AND NOT EXISTS (SELECT 1 FROM tblTranDetail B WHERE B.TranID=M.ID AND B.isbilled<>0)";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Null and DBNull read as 0, so a missing rate, percent or amount adds nothing to the
        /// recomputed totals.
        /// </summary>
        static double D(object? v) => v is null || v is DBNull ? 0 : Convert.ToDouble(v, Inv);

        /// <summary>The open KOTs — who, what table (or take-away), how many items.</summary>
        public static DataTable Open()
        {
            var t = new DataTable();
            t.Columns.Add("_id", typeof(int));
            t.Columns.Add("KOT no");
            t.Columns.Add("Table");
            t.Columns.Add("Waiter");
            t.Columns.Add("Time");
            t.Columns.Add("Items");
            t.Columns.Add("Total", typeof(decimal));
            foreach (DataRow r in Db.Read(
                // "Open" = unbilled: not part of any bill — also in take-away, which never occupies a table
                "SELECT M.ID, M.BillNo, M.TableIDNo, M.WaiterID, M.BillDate, M.OpenedAt, M.GrandTotal, M.TakeAway "
              + $"FROM tblTranMaster M WHERE {OpenWhere} "
              + "ORDER BY M.ID DESC").Rows)
            {
                int id = Db.Int(r["ID"]);
                // This runs one query per KOT, plus one each for the waiter and the table name, so
                // the listing grows with the number of open KOTs.
                var items = string.Join(", ", Lines(id).Select(l => $"{l.Qty} x {l.Item}"));
                t.Rows.Add(id, Db.Str(r["BillNo"]), Where(r),
                    Db.Str(Db.ReadScalar("SELECT TOP 1 WaiterName FROM tblWaiter WHERE ID=?", Db.Int(r["WaiterID"]))),
                    (r["OpenedAt"] is DateTime opened ? opened : Convert.ToDateTime(r["BillDate"])).ToString("dd/MM HH:mm"),
                    items, Db.Dec(r["GrandTotal"]));
            }
            return t;
        }

        static string Where(DataRow m) => Db.Int(m["TakeAway"]) == 1
            ? "Take-away"
            : Db.Str(Db.ReadScalar("SELECT TOP 1 TableName FROM tblTableName WHERE ID=?", Db.Int(m["TableIDNo"])));

        /// <summary>
        /// The KOT's lines — the detail ID is the same thing that waits in the kitchen
        /// (kitchen orders live in tblTranDetail).
        /// </summary>
        public static List<KotLine> Lines(int tranId) =>
            Db.Read("SELECT D.ID, I.ItemName, D.Qty FROM tblTranDetail D, tblItem I "
                  + "WHERE D.ItemID=I.ID AND D.TranID=? ORDER BY D.ID", tranId)
                .Rows.Cast<DataRow>()
                .Select(r => new KotLine { DetailId = Db.Int(r["ID"]),
                                           Item = Db.Str(r["ItemName"]), Qty = Db.Int(r["Qty"]) })
                .ToList();

        /// <summary>Why the KOT can't be opened (nothing or billed) — null if it can be.</summary>
        public static string? WhyNotOpen(int tranId) => WhyNotOpen(null, tranId);

        /// <summary>Checks on the connection the operation actually runs on.</summary>
        static string? WhyNotOpen(Db? db, int tranId)
        {
            // With no connection the check reads on its own; with one it reads inside the caller's
            // operation, so the answer matches the state that operation then changes.
            DataTable Q(string sql) => db is null ? Db.Read(sql, tranId) : db.Query(sql, tranId);
            var m = Q("SELECT ID, BillNo, TranType, TableIDNo, TableStatus, TakeAway "
                    + "FROM tblTranMaster WHERE ID=?");
            if (m.Rows.Count == 0) return "The KOT does not exist (it may have been cancelled).";

            var h = m.Rows[0];
            if (Db.Int(h["TranType"]) != 1) return "This is not a KOT.";
            // a table KOT is open only while its table status is 0
            if (Db.Int(h["TakeAway"]) != 1 && !(Db.Int(h["TableIDNo"]) > 0 && Db.Int(h["TableStatus"]) == 0))
                return $"KOT {Db.Str(h["BillNo"])} is already billed; it cannot be changed.";
            // Any billed detail line blocks the KOT, even when the master still looks open.
            if (Db.Int(Q("SELECT COUNT(*) AS N FROM tblTranDetail WHERE TranID=? AND isbilled<>0").Rows[0][0]) > 0)
                return $"Part of KOT {Db.Str(h["BillNo"])} is already billed; it cannot be changed.";
            return null;
        }

        /// <summary>
        /// Print the KOT again — for instance when the slip has been lost on the way
        /// to the kitchen. The slip is marked as a reprint so the copy is told apart
        /// from the original. The reprint is written to the audit log.
        /// </summary>
        public static void Reprint(int tranId)
        {
            var why = WhyNotOpen(tranId);
            if (why is not null) throw new InventoryException(why);

            // Rows[0] relies on the check above; a KOT deleted between the two reads would throw
            // here.
            var m = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId).Rows[0];
            var lines = Lines(tranId);
            Slip(m, "KOT - REPRINT", lines.Select(l => (l.Item, l.Qty)));

            Db.Run(db =>
            {
                Stock.Audit(db, "KOT REPRINTED", "KOT", tranId,
                    $"KOT {Db.Str(m["BillNo"])} {Where(m)}: "
                    + string.Join(", ", lines.Select(l => $"{l.Qty} x {l.Item}")));
            });
        }

        /// <summary>
        /// Cancel (some of) a KOT's lines — the waiter took something off the order: the
        /// dish is never made, the table is billed for only what is left. Cancelling
        /// every line removes the KOT (after a backup) and frees its table; cancelling
        /// only some reduces the quantities and the KOT's total.
        /// Returns true when the whole KOT was cancelled.
        /// </summary>
        public static bool Cancel(int tranId, IList<KotLine> cancel, string reason)
        {
            reason = (reason ?? "").Trim();
            if (reason.Length < 3)
                throw new InventoryException("Give the reason for the cancellation (at least 3 characters).");

            var lines = Lines(tranId);
            // ToDictionary throws on a repeated DetailId, and lines with Cancel 0 are dropped
            // before the range check.
            var want = cancel.Where(c => c.Cancel != 0).ToDictionary(c => c.DetailId, c => c.Cancel);
            // the limit is the quantity that was ordered
            foreach (var (id, q) in want)
            {
                var l = lines.FirstOrDefault(x => x.DetailId == id)
                        ?? throw new InventoryException("A line of the KOT has changed; open the KOT again.");
                if (q < 0 || q > l.Qty)
                    throw new InventoryException($"{l.Item}: cancel between 0 and {l.Qty}.");
            }
            // This test comes after the per-line checks, so a line that vanished is reported
            // before an empty request.
            if (want.Count == 0) throw new InventoryException("Enter the quantity to cancel.");

            // The KOT is whole only when every line is cancelled in full. A request naming only
            // some lines, each in full, still takes the partial path and deletes just those lines.
            var whole = lines.All(l => want.TryGetValue(l.DetailId, out var c) && c == l.Qty);
            DataRow? master = null;
            // for the slip: what was cancelled and how much
            var slip = lines.Where(l => want.ContainsKey(l.DetailId))
                            .Select(l => (l.Item, Left: want[l.DetailId])).ToList();
            Db.Run(db =>
            {
                // inside the operation, against the same state as the lines — an outside
                // check would be a TOCTOU hole
                var why = WhyNotOpen(db, tranId);
                if (why is not null) throw new InventoryException(why);
                // The master row is captured before any delete, so the audit text and the slip
                // after the operation can still use BillNo, table and waiter.
                master = db.Query("SELECT * FROM tblTranMaster WHERE ID=?", tranId).Rows[0];
                var slipNo = Db.Str(master["BillNo"]);
                var cancelled = string.Join(", ", slip.Select(s => $"{s.Left} x {s.Item}"));
                if (whole)
                {
                    // The backup inserts run before the deletes; reversing them would back up
                    // nothing.
                    db.Exec("INSERT INTO Backup_tblTranMaster SELECT * FROM tblTranMaster WHERE ID=?", tranId);
                    db.Exec("INSERT INTO Backup_tblTranDetail SELECT * FROM tblTranDetail WHERE TranID=?", tranId);
                    db.Exec("DELETE FROM tblTranDetail WHERE TranID=?", tranId);
                    db.Exec("DELETE FROM tblTranMaster WHERE ID=?", tranId);
                    // and the table is free again
                    var tableId = Db.Int(master["TableIDNo"]);
                    // The table is freed only when no other open table KOT still points at it,
                    // because the KOT just deleted no longer counts.
                    if (Db.Int(master["TakeAway"]) != 1 && tableId > 0
                        && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblTranMaster WHERE TranType=1 AND TableStatus=0 AND TableIDNo=?", tableId)) == 0)
                        db.Exec("UPDATE tblTableName SET Status=0 WHERE ID=?", tableId);
                    Stock.Audit(db, "KOT CANCELLED", "KOT", tranId,
                        $"KOT {slipNo} {Where(master!)} cancelled ({cancelled}); reason: {reason}");
                    return;
                }
                // only a part of it: the same lines stay, just smaller, and the totals drop
                foreach (DataRow d in db.Query("SELECT * FROM tblTranDetail WHERE TranID=?", tranId).Rows)
                {
                    var key = Db.Int(d["ID"]);
                    if (!want.TryGetValue(key, out var c)) continue;
                    // The range check ran on lines read before the operation, so a quantity
                    // changed since then is checked again here.
                    var left = Db.Int(d["Qty"]) - c;
                    if (left < 0)
                        throw new InventoryException("A line of the KOT has changed; open the KOT again.");
                    if (left == 0)
                    {
                        db.Exec("DELETE FROM tblTranDetail WHERE ID=?", key);
                        continue;
                    }
                    // The discount is a percent of the new amount, and each tax is a percent of
                    // the amount after discount. Example: 2 left at rate 100 with 10% discount
                    // gives amount 200, disc 20, taxable 180, and 5% CGST gives 9.
                    var amount = left * D(d["Rate"]);
                    var disc = amount * D(d["DiscountPer"]) / 100;
                    var taxable = amount - disc;
                    db.Exec("UPDATE tblTranDetail SET Qty=?, Amount=?, DiscountAmount=?, "
                        + "CGSTAmt=?, SGSTAmt=?, IGSTAmt=? WHERE ID=?",
                        left, amount, disc,
                        taxable * D(d["CGSTPer"]) / 100,
                        taxable * D(d["SGSTPer"]) / 100,
                        taxable * D(d["IGSTPer"]) / 100,
                        key);
                    // OtherTaxAmt is written only when that column is in use: a percent of taxable
                    // plus a fixed amount per unit left.
                    if (Taxes.HasS8)
                        db.Exec("UPDATE tblTranDetail SET OtherTaxAmt=? WHERE ID=?",
                                taxable * D(d["OtherTaxPer"]) / 100
                                    + left * D(d["OtherTaxUnit"]), key);
                }
                double total = 0;
                // The total is re-read from every remaining line, not adjusted by a difference, so
                // lines cancelled in this call are already gone or reduced.
                foreach (DataRow d in db.Query("SELECT * FROM tblTranDetail WHERE TranID=?", tranId).Rows)
                    total += D(d["Amount"]) - D(d["DiscountAmount"]) + D(d["CGSTAmt"]) + D(d["SGSTAmt"])
                           + D(d["IGSTAmt"]) + (Taxes.HasS8 ? D(d["OtherTaxAmt"]) : 0);
                // The total is rounded to whole units, half away from zero, so 1234.5 becomes
                // 1235. SubTotal is set to the same value.
                total = Math.Round(total, MidpointRounding.AwayFromZero);
                db.Exec("UPDATE tblTranMaster SET SubTotal=?, GrandTotal=? WHERE ID=?",
                        total, total, tranId);
                Stock.Audit(db, "KOT CHANGED", "KOT", tranId,
                    $"KOT {slipNo} {Where(master!)}: cancelled {cancelled}; reason: {reason}");
            });

            // the kitchen gets a slip with the cancelled quantities
            Slip(master!, "KOT (CANCEL)", slip);
            return whole;
        }

        /// <summary>
        /// KOT slip on the KOT printer (if set up), otherwise printed through the
        /// sale report with the company header, waiter and table.
        /// </summary>
        static void Slip(DataRow m, string title, IEnumerable<(string Item, int Qty)> lines)
        {
            if (KotPrint.Enabled)
            {
                // The title string drives both the ticket title and the Reprint flag; any title
                // other than the reprint one goes out as a cancel slip.
                var ticket = KotTicket.From(m, title == "KOT - REPRINT" ? "KOT" : title);
                if (title == "KOT - REPRINT") ticket.Reprint = true;
                KotPrint.Run(null, "KOT " + ticket.KotNo,
                             new List<(KotTicket, string, List<KotItem>)> { (ticket, title == "KOT - REPRINT" ? "KOT-REPRINT" : "KOT-CANCEL",
                                      lines.Select(l => KotPrint.ByName(l.Item, l.Qty)).ToList()) });
                return;
            }
            var rpt = new Reporting.CrySale();
            var o = rpt.ReportDefinition.ReportObjects;
            // The company header is left unset when tblCompanyInfo has no row.
            var comp = Db.Read("SELECT TOP 1 CompanyName, Address, PhoneNo FROM tblCompanyInfo");
            if (comp.Rows.Count > 0)
            {
                o["txtCompanyName"].Text = Db.Str(comp.Rows[0]["CompanyName"]);
                o["txtAddress"].Text = Db.Str(comp.Rows[0]["Address"]);
                o["txtNumber"].Text = Db.Str(comp.Rows[0]["PhoneNo"]);
            }
            o["Text1"].Text = title;
            o["txtBillNo"].Text = Db.Str(m["BillNo"]);
            o["txtwaiterName"].Text = Db.Str(
                Db.ReadScalar("SELECT TOP 1 WaiterName FROM tblWaiter WHERE ID=?", Db.Int(m["WaiterID"])));
            o["txttableNo"].Text = "Table No";
            o["txtWaiter"].Text = "Waiter";
            o["txttablename"].Text = Where(m);
            var t = new DataTable();
            t.Columns.Add("Description");
            t.Columns.Add("Qty", typeof(int));
            foreach (var (Item, Qty) in lines) t.Rows.Add(Item, Qty);
            rpt.SetDataSource(t);
            // PrintToPrinter is called with one copy, no collation and pages 0 to 10.
            rpt.PrintToPrinter(1, false, 0, 10);
        }
    }
}
