/*
 * Runs the cash-drawer shift cycle for the PC named by PrinterStore.Terminal. Opening inserts an
 * OPEN row, and closing writes the drawer count and marks it CLOSED. Accepting the handover marks
 * it HANDED and starts a new OPEN row that records the old id in FromShiftID. Totals gathers the
 * bills stamped with a shift, its cash moves, and the cash receipts and refunds dated inside its
 * time span; Close, Slip, Print and ShiftReport all build on it. OnBillSaved runs on a caller's
 * connection and transaction to stamp a newly saved bill with the open shift.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;
using TORRAVIO.Printing;

namespace TORRAVIO.Inventory;

/// <summary>
/// Shifts (update 17): one cashier at one PC over one cash drawer, opened with a float and closed by
/// counting the drawer; the cash left is handed over to the next cashier, who accepts it to open the
/// next shift. Status OPEN, then CLOSED (waiting for the handover), then HANDED.
/// </summary>
public static class Shifts
{
    /// <summary>
    /// Amounts and counts are formatted with the invariant culture, so separators do not follow the
    /// PC's regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The notes and coins counted at the close, largest first.</summary>
    public static readonly int[] Denoms = { 500, 200, 100, 50, 20, 10, 5, 2, 1 };

    public static bool Available
    {
        get
        {
            // Queries the database on every read. It is true only when the highest recorded schema
            // version is at least 17; any exception while reading it yields false, so shift
            // features switch off instead of failing.
            try { return Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 17; }
            catch { return false; }
        }
    }

    /// <summary>Whether a PC may bill only while a shift is open on it.</summary>
    public static bool Required => Available && PrinterStore.Setting("ShiftRequired", "0") == "1";

    public static void SetRequired(bool on)
    {
        // Only the administrator may change the setting. It is saved as "1" or "0", which Required
        // compares against "1", and the audit entry is written afterwards in its own Db.Run.
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator decides whether a shift must be open.");
        PrinterStore.SaveSetting("ShiftRequired", on ? "1" : "0");
        Db.Run(db => Stock.Audit(db, "SHIFT SETTING", "SETTING", 0, on ? "a shift must be open to bill" : "billing without a shift allowed"));
    }

    /// <summary>
    /// An empty string stands in when no user name is set, so inserts and audit text never receive
    /// null.
    /// </summary>
    private static string User => ClsUtility.UserName ?? "";

    /// <summary>
    /// Maps one tblShift row. ClosedAt stays null unless the column holds a DateTime. Note is
    /// filled from CloseNote; the opening note written by Start goes to a separate [Note] column
    /// and is not read back.
    /// </summary>
    private static ShiftInfo Read(DataRow r) => new()
    {
        Id = Db.Int(r["ID"]),
        OpenedAt = Convert.ToDateTime(r["OpenedAt"]),
        OpeningFloat = Db.Dec(r["OpeningFloat"]),
        ClosedAt = r["ClosedAt"] is DateTime c ? c : null,
        Expected = Db.Dec(r["ExpectedCash"]),
        Counted = Db.Dec(r["CountedCash"]),
        Difference = Db.Dec(r["Difference"]),
        LeftInDrawer = Db.Dec(r["LeftInDrawer"]),
        AcceptedAmount = Db.Dec(r["AcceptedAmount"]),
        Terminal = Db.Str(r["Terminal"]),
        UserName = Db.Str(r["UserName"]),
        Status = Db.Str(r["Status"]),
        Denominations = Db.Str(r["Denominations"]),
        AcceptedBy = Db.Str(r["AcceptedBy"]),
        Note = Db.Str(r["CloseNote"]),
    };

    /// <summary>
    /// Returns null for an empty result, otherwise the first row; callers order their queries so
    /// the first row is the newest.
    /// </summary>
    private static ShiftInfo? First(DataTable t) => t.Rows.Count == 0 ? null : Read(t.Rows[0]);

    /// <summary>
    /// Unlike Current and PendingHandover, an unknown id throws instead of returning null.
    /// </summary>
    public static ShiftInfo Load(int id) =>
        First(Db.Read("SELECT * FROM tblShift WHERE ID=?", id)) ?? throw new InventoryException("The shift was not found.");

    /// <summary>The shift open on this PC, or null.</summary>
    public static ShiftInfo? Current() => Available
        ? First(Db.Read("SELECT TOP 1 * FROM tblShift WHERE Terminal=? AND Status='OPEN' ORDER BY ID DESC", PrinterStore.Terminal))
        : null;

    /// <summary>The last shift closed on this PC whose cash nobody has taken over yet, or null.</summary>
    public static ShiftInfo? PendingHandover() => Available
        ? First(Db.Read("SELECT TOP 1 * FROM tblShift WHERE Terminal=? AND Status='CLOSED' ORDER BY ID DESC", PrinterStore.Terminal))
        : null;

    public static void Open(decimal openingFloat, string note)
    {
        if (!Available) throw new InventoryException("The database has not been updated yet (update 17).");
        if (openingFloat < 0) throw new InventoryException("The opening cash cannot be below 0.");
        // A fresh shift passes 0 as fromShift, so Start also checks for a drawer still waiting for
        // its handover.
        Db.Run(db => Start(db, openingFloat, 0, note));
    }

    /// <summary>
    /// Runs on the caller's Db so that the checks, the insert and the audit entry share one Db.Run
    /// with the caller's own work. It returns the new shift id.
    /// </summary>
    private static int Start(Db db, decimal openingFloat, int fromShift, string note)
    {
        DataRow open = db.Query("SELECT TOP 1 UserName FROM tblShift WHERE Terminal=? AND Status='OPEN'", PrinterStore.Terminal).Rows.Cast<DataRow>().FirstOrDefault();
        // Only one OPEN shift may exist per terminal; the message names the cashier who holds it.
        if (open != null) throw new InventoryException($"A shift is already open on {PrinterStore.Terminal} ({Db.Str(open["UserName"])}).");
        // When fromShift is 0, any CLOSED shift on this terminal blocks a fresh start, leaving
        // AcceptHandover as the only way forward. AcceptHandover passes the pending id and so
        // skips this check.
        if (fromShift == 0 && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblShift WHERE Terminal=? AND Status='CLOSED'", PrinterStore.Terminal)) > 0)
            throw new InventoryException("The last cashier's drawer is waiting: count it and accept the handover to start your shift.");
        // OpenedAt keeps the full timestamp that Totals uses as the start of its time window.
        // BusinessDate keeps only today's date, which ShiftReport filters on. The note is trimmed,
        // and null becomes empty.
        db.Exec("INSERT INTO tblShift (Terminal, UserID, UserName, OpenedAt, BusinessDate, OpeningFloat, Status, FromShiftID, [Note]) VALUES (?, ?, ?, ?, ?, ?, 'OPEN', ?, ?)",
            PrinterStore.Terminal, ClsUtility.LoginAutoID, User, DateTime.Now, DateTime.Today, openingFloat, fromShift, (note ?? "").Trim());
        // The id is read on the same Db straight after the insert so that it belongs to this row.
        int id = db.LastId();
        Stock.Audit(db, "SHIFT OPENED", "SHIFT", id, $"{PrinterStore.Terminal}: float {Stock.Money(openingFloat)}");
        return id;
    }

    /// <summary>The next cashier counts what the last one left and starts a shift with it.</summary>
    public static void AcceptHandover(decimal found, string note)
    {
        // The pending shift is the newest CLOSED one on this terminal.
        var pending = PendingHandover() ?? throw new InventoryException("There is no handover waiting on this PC.");
        if (found < 0) throw new InventoryException("The cash found cannot be below 0.");
        // Any mismatch needs a note: if 2000 was left and 1950 is found, an empty note is refused,
        // while an exact match needs none.
        if (found != pending.LeftInDrawer && string.IsNullOrWhiteSpace(note))
            throw new InventoryException($"{pending.UserName} left Rs {pending.LeftInDrawer:0.00}; you found Rs {found:0.00}: write a note.");
        Db.Run(db =>
        {
            // The update is guarded by Status='CLOSED' and must touch exactly one row. If the
            // handover was already accepted, zero rows change and the exception stops Start from
            // opening a second shift on the same cash.
            if (db.Exec("UPDATE tblShift SET Status='HANDED', AcceptedBy=?, AcceptedAt=?, AcceptedAmount=?, AcceptNote=? WHERE ID=? AND Status='CLOSED'",
                    User, DateTime.Now, found, (note ?? "").Trim(), pending.Id) != 1)
                throw new InventoryException("The handover was already accepted.");
            // The new shift's opening float is the amount found, not the amount the last cashier
            // said was left.
            Start(db, found, pending.Id, note);
        });
    }

    public static void CashMove(string kind, decimal amount, string reason)
    {
        // Cash can only be moved while a shift is open here, and the move is tied to that shift's
        // id.
        var cur = Current() ?? throw new InventoryException("No shift is open on " + PrinterStore.Terminal + ".");
        if (amount <= 0) throw new InventoryException("Enter the amount.");
        // The kind is stored as given, but Totals sums only "IN" and "OUT", so any other kind is
        // recorded without changing the expected cash.
        if (string.IsNullOrWhiteSpace(reason)) throw new InventoryException("Give the reason for the cash " + (kind == "IN" ? "in" : "out") + ".");
        Db.Run(db =>
        {
            db.Exec("INSERT INTO tblShiftCash (ShiftID, Kind, Amount, Reason, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?)",
                cur.Id, kind, amount, reason.Trim(), DateTime.Now, User);
            Stock.Audit(db, "SHIFT CASH " + kind, "SHIFT", cur.Id, $"{Stock.Money(amount)}: {reason.Trim()}");
        });
    }

    /// <summary>What the shift took, by method, and the cash that should be in the drawer.</summary>
    public static ShiftTotals Totals(int shiftId)
    {
        var s = Load(shiftId);
        // Only bills of TranType 2 or 3 that carry this shift's id count; OnBillSaved stamps the
        // id.
        var bills = Db.Read("SELECT ID, GrandTotal, PaymentMode FROM tblTranMaster WHERE ShiftID=? AND TranType IN (2,3)", shiftId);
        var modes = Reports.ModeTotals(bills);
        // A payment mode missing from the totals counts as 0.
        decimal M(string m) => modes.TryGetValue(m, out var v) ? v : 0;
        decimal sales = bills.Rows.Cast<DataRow>().Sum(b => Db.Dec(b["GrandTotal"]));
        decimal Moved(string kind) => Db.Dec(Db.ReadScalar("SELECT SUM(Amount) FROM tblShiftCash WHERE ShiftID=? AND Kind=?", shiftId, kind));
        // Cash collected from credit customers and cash paid back on refunds while the shift was open;
        // with update 11 only the parts given back (done or confirmed) count.
        DateTime until = s.ClosedAt ?? DateTime.Now.AddDays(1);
        // Cash receipts are matched by time alone, from OpenedAt up to ClosedAt. For an open shift
        // the window runs a day ahead, taking in everything so far. The query has no terminal
        // filter.
        decimal receipts = Db.Dec(Db.ReadScalar("SELECT SUM(Credit) FROM tblCustomerLedger WHERE Kind='RECEIPT' AND UCASE(PayMode)='CASH' AND CreatedAt>=? AND CreatedAt<?", s.OpenedAt, until));
        // Refunds count only when Sales.Available28 holds. With Sales.Available30 they count only
        // in status DONE or CONFIRMED; otherwise every cash refund part in the window counts.
        decimal refunds = Sales.Available28
            ? Db.Dec(Db.ReadScalar("SELECT SUM(Amount) FROM tblRefundPart WHERE UCASE(PayMode)='CASH' AND CreatedAt>=? AND CreatedAt<?"
                + (Sales.Available30 ? " AND Status IN ('DONE','CONFIRMED')" : ""), s.OpenedAt, until))
            : 0;
        decimal cash = M("Cash"), upi = M("UPI"), card = M("Card"), credit = M("Credit");
        // Other is whatever the four named modes leave: sales 10000 with cash 6000, UPI 2500, card
        // 1000 and credit 0 gives 500.
        return new ShiftTotals(bills.Rows.Count, sales, cash, upi, card, credit, sales - cash - upi - card - credit,
            Moved("IN"), Moved("OUT"), receipts, refunds, s.OpeningFloat);
    }

    /// <summary>Closes the shift open on this PC with the drawer count; the cash left waits for the next cashier.</summary>
    public static ShiftInfo Close(Dictionary<int, int> counts, decimal leftInDrawer, string note)
    {
        var cur = Current() ?? throw new InventoryException("No shift is open on " + PrinterStore.Terminal + ".");
        // Negative counts are refused before any sum is taken.
        if (counts.Values.Any(n => n < 0)) throw new InventoryException("A count cannot be below 0.");
        // Each key is taken at face value times its count: {500:3, 100:4, 10:7} gives 1500 + 400 +
        // 70 = 1970. Keys are not checked against Denoms.
        decimal counted = counts.Sum(c => (decimal)c.Key * c.Value);
        // The cash left behind for the next cashier must lie between 0 and the amount counted.
        if (leftInDrawer < 0 || leftInDrawer > counted) throw new InventoryException($"The cash left must be between 0 and the Rs {counted:0.00} counted.");
        // The expected cash is computed now, from the totals at the moment of closing, and is
        // stored so that later reports do not change.
        decimal expected = Totals(cur.Id).ExpectedCash, difference = counted - expected;
        if (difference != 0 && string.IsNullOrWhiteSpace(note))
            throw new InventoryException($"Expected Rs {expected:0.00}, counted Rs {counted:0.00} ({difference:+0.00;-0.00}): write a note.");
        // Zero counts are dropped and the largest note comes first, as in "500x3, 100x4, 10x7";
        // Slip splits this text back into lines.
        string denoms = string.Join(", ", counts.Where(c => c.Value > 0).OrderByDescending(c => c.Key).Select(c => $"{c.Key}x{c.Value}"));
        Db.Run(db =>
        {
            // The update is guarded by Status='OPEN' with a one-row check, so closing twice throws
            // instead of overwriting the first count.
            if (db.Exec("UPDATE tblShift SET Status='CLOSED', ClosedAt=?, ClosedBy=?, ExpectedCash=?, CountedCash=?, Difference=?, LeftInDrawer=?, "
                    + "Denominations=?, CloseNote=? WHERE ID=? AND Status='OPEN'",
                    DateTime.Now, User, expected, counted, difference, leftInDrawer, denoms, (note ?? "").Trim(), cur.Id) != 1)
                throw new InventoryException("The shift is already closed.");
            Stock.Audit(db, "SHIFT CLOSED", "SHIFT", cur.Id, $"expected {Stock.Money(expected)}, counted {Stock.Money(counted)}, difference {Stock.Money(difference)}, left {Stock.Money(leftInDrawer)}");
        });
        // The row is read back so the caller receives the values as stored.
        return Load(cur.Id);
    }

    /// <summary>Stamps a bill with the shift open on this PC; with shifts required, no open shift stops the save.</summary>
    public static void OnBillSaved(OleDbConnection con, OleDbTransaction tran, int tranId)
    {
        // Without update 17 the bill is saved unstamped and unchecked.
        if (!Available) return;
        // The query uses the caller's connection and transaction, so the stamp commits or rolls
        // back with the bill itself.
        var find = new OleDbCommand("SELECT TOP 1 ID FROM tblShift WHERE Terminal=? AND Status='OPEN' ORDER BY ID DESC", con, tran);
        find.Parameters.AddWithValue("p0", PrinterStore.Terminal);
        int shift = Db.Int(find.ExecuteScalar());
        // A result of 0 is taken to mean no shift is open here.
        if (shift == 0)
        {
            // Throwing inside the caller's transaction stops the bill from being saved.
            if (Required) throw new InventoryException("No shift is open on " + PrinterStore.Terminal + ": open one in TRANSACTION > SHIFT before billing.");
            return;
        }
        var stamp = new OleDbCommand("UPDATE tblTranMaster SET ShiftID=? WHERE ID=?", con, tran);
        stamp.Parameters.AddWithValue("p0", shift);
        stamp.Parameters.AddWithValue("p1", tranId);
        stamp.ExecuteNonQuery();
    }

    /// <summary>
    /// Pads the label to 22 characters and right-aligns the amount in 12, for 34 characters in all:
    /// L("Cash", 1234.5) gives "Cash", 18 spaces, then "    1,234.50".
    /// </summary>
    private static string L(string label, decimal amount) => label.PadRight(22) + amount.ToString("#,##0.00", Inv).PadLeft(12);

    /// <summary>The handover slip: the shift's sales and cash, and for a closed shift its count.</summary>
    public static List<string> Slip(int shiftId)
    {
        var s = Load(shiftId);
        var t = Totals(shiftId);
        var lines = new List<string>
        {
            $"Shift {s.Id} on {s.Terminal}",
            $"Cashier {s.UserName}, opened {s.OpenedAt:dd/MM/yyyy HH:mm}" + (s.ClosedAt is DateTime c ? $", closed {c:HH:mm}" : ""),
            "Bills".PadRight(22) + t.Bills.ToString(Inv).PadLeft(12),
            L("Sales", t.Sales), L("Cash sales", t.Cash), L("UPI", t.Upi), L("Card", t.Card), L("Credit", t.Credit), L("Other", t.Other),
            L("Opening float", t.OpeningFloat), L("Cash in", t.CashIn), L("Cash out", t.CashOut),
            L("Receipts in cash", t.CashReceipts), L("Refunds in cash", t.CashRefunds),
            L("Expected in drawer", s.Status == "OPEN" ? t.ExpectedCash : s.Expected),
        };
        // The count, the difference and the handover lines appear only once the shift is CLOSED or
        // HANDED.
        if (s.Status != "OPEN")
        {
            lines.Add(L("Counted", s.Counted));
            // Each stored pair such as "500x3" is printed as "  500 x 3".
            foreach (var d in s.Denominations.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                lines.Add("  " + d.Replace("x", " x "));
            lines.Add(L("Difference", s.Difference));
            lines.Add(L("Left in drawer", s.LeftInDrawer));
            if (s.Note != "") lines.Add("Note: " + s.Note);
            // This line appears only after a handover, showing who took over and how much they
            // found.
            if (s.AcceptedBy != "") lines.Add(L("Taken over by " + s.AcceptedBy, s.AcceptedAmount));
        }
        return lines;
    }

    /// <summary>Prints the handover slip on the receipt printer of this PC.</summary>
    public static PrintOutcome Print(int shiftId)
    {
        // The lines are built once and handed to PrintCenter.Send through two renderers: a
        // TextReport and an ESC/POS sequence that centres a bold heading, prints each line, feeds
        // three lines and cuts.
        var lines = Slip(shiftId);
        return PrintCenter.Send(PrinterStore.DefaultFor(false), "SHIFT", 0, "Shift " + shiftId, 0,
            w => new TextReport("Shift handover", lines, w),
            cols =>
            {
                EscPos e = new EscPos(cols).Center(true).Bold(true).Line("SHIFT HANDOVER").Bold(false).Center(false);
                foreach (string l in lines) e.Line(l);
                return e.Feed(3).Cut();
            });
    }

    /// <summary>Every shift of the period with its cashier, sales, expected and counted cash.</summary>
    public static Report ShiftReport(DateTime from, DateTime to)
    {
        var t = new DataTable();
        foreach (var c in new[] { "Shift", "PC", "Cashier", "Opened", "Closed", "Status" }) t.Columns.Add(c);
        // Only the four money columns are typed as decimal; the rest hold text.
        foreach (var c in new[] { "Sales", "Expected", "Counted", "Difference" }) t.Columns.Add(c, typeof(decimal));
        // BusinessDate is matched from the start of the first day up to, but not including, the
        // day after the last, so the whole last day is included. Without update 17 the report is
        // empty.
        var shifts = Available
            ? Db.Read("SELECT * FROM tblShift WHERE BusinessDate>=? AND BusinessDate<? ORDER BY ID", from.Date, to.Date.AddDays(1)).Rows.Cast<DataRow>().Select(Read).ToList()
            : new List<ShiftInfo>();
        foreach (var s in shifts)
        {
            // Totals runs its own queries for every shift in the period.
            var tot = Totals(s.Id);
            bool open = s.Status == "OPEN";
            // As in Slip, an open shift reports live expected cash and a closed one reports the
            // stored figure.
            t.Rows.Add(s.Id.ToString(Inv), s.Terminal, s.UserName, s.OpenedAt.ToString("dd/MM HH:mm"), s.ClosedAt?.ToString("dd/MM HH:mm") ?? "", s.Status,
                tot.Sales, open ? tot.ExpectedCash : s.Expected, s.Counted, s.Difference);
        }
        // A single-day period shows one date in the title, and a longer one shows the range.
        var r = new Report { Title = "Shifts " + (from.Date == to.Date ? from.ToString("dd/MM/yyyy") : $"{from:dd/MM/yyyy} - {to:dd/MM/yyyy}") };
        r.Add("Shifts", shifts.Count.ToString(Inv));
        r.Add("Open now", shifts.Count(s => s.Status == "OPEN").ToString(Inv));
        // The summary adds the stored Difference of every listed shift, open ones included.
        r.Add("Differences (counted less expected)", shifts.Sum(s => s.Difference));
        r.Tables.Add(("Shifts", t));
        return r;
    }
}
