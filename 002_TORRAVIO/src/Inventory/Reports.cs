/*
 * Builds the sales, audit, purchase, stock and customer reports for a date range, and records the
 * close of one business day. Every ranged query takes rows from from.Date up to the midnight after
 * to, so both end days count whole. Table, Sum, LineTotals, BillModes, ModeTotals and
 * ReceiptsAndRefunds are shared, so CloseDay figures a day from the same line totals, payment
 * splits and receipts as DaySummary does for that day. Several queries pick tables or columns by
 * the Available, Available26, Available30 and HasS8 flags of other classes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace TORRAVIO.Inventory;

/// <summary>The sales, stock, supplier and customer reports, and the close of a business day.</summary>
public static class Reports
{
    /// <summary>
    /// Used where counts, quantities, percentages and register dates are turned into text, so they
    /// print with '.' as the decimal mark on any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>Exclusive upper bound: midnight after the last day, so every time on that day counts.</summary>
    private static DateTime T(DateTime to) => to.Date.AddDays(1);
    /// <summary>
    /// A one-day range prints a single date; otherwise it prints the first and last day joined by "
    /// - ".
    /// </summary>
    private static string Period(DateTime f, DateTime t) => f.Date == t.Date ? f.ToString("dd/MM/yyyy") : $"{f:dd/MM/yyyy} - {t:dd/MM/yyyy}";
    /// <summary>
    /// Builds an empty table from specs such as "Amount:n" (decimal column), "Bills:i" (int column)
    /// or "Date" (string column); any other suffix also gives a string column.
    /// </summary>
    private static DataTable Table(params string[] columns)
    {
        var t = new DataTable();
        foreach (var h in columns)
        {
            // Only the part before the first ':' becomes the column name, and only the second part
            // picks the type.
            var p = h.Split(':');
            t.Columns.Add(p[0], p.Length > 1 && p[1] == "n" ? typeof(decimal) : p.Length > 1 && p[1] == "i" ? typeof(int) : typeof(string));
        }
        return t;
    }
    /// <summary>
    /// Sums one column over every row of the table.
    /// </summary>
    private static decimal Sum(DataTable t, string col) => Sum(t.Rows.Cast<DataRow>(), col);
    /// <summary>
    /// Takes any set of rows, so a grouping (a cashier's or an order type's bills) can be summed on
    /// its own.
    /// </summary>
    private static decimal Sum(IEnumerable<DataRow> rows, string col) => rows.Sum(r => Db.Dec(r[col]));

    #region Sales

    /// <summary>The bills of the period: how many, what they came to, the taxes and how they were paid.</summary>
    public static Report DaySummary(DateTime from, DateTime to)
    {
        // Runs before any read below, so whatever it writes is already in the tables these queries
        // use.
        BillStock.SyncQuietly();
        // Only TranType 2 and 3 bills count as completed sales. The left joins keep bills that
        // have no table or no matching user. Rows are in date then ID order, which is the bill
        // register's order.
        var bills = Db.Read("SELECT M.ID, M.BillNo, M.BillDate, M.TranType, M.GrandTotal, M.SubTotal, M.PaymentMode, N.TableName, U.UserName "
            + "FROM (tblTranMaster M LEFT JOIN tblTableName N ON M.TableIDNo=N.ID) LEFT JOIN tblUserLogin U ON M.LoginAutoID=U.UserAutoID "
            + "WHERE M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<? ORDER BY M.BillDate, M.ID", from.Date, T(to));
        // Gross and discount come back unrounded and the taxes rounded to 2 places, all from one
        // aggregate over the same bills.
        var (gross, discount, cgst, sgst, vat, other) = LineTotals(from, to);
        // total is the sum of bill headers, while net and tax come from the lines; the gap between
        // them is shown further down.
        decimal total = Sum(bills, "GrandTotal"), net = Sales.R2(gross - discount), tax = cgst + sgst + vat + other;
        // One row per bill line, with its item and group. Unlike LineTotals this query also joins
        // items and groups, so a line with no matching item or group is absent from the tax, item
        // and category tables. The other-tax columns are selected only under Taxes.HasS8, and
        // every read of them checks that same flag.
        var lines = Db.Read("SELECT I.ItemName, G.GroupName, D.Qty, D.Qty*D.Rate AS GR, D.DiscountAmount, D.CGSTPer, D.SGSTPer, D.CGSTAmt, D.SGSTAmt, D.IGSTPer, D.IGSTAmt"
            + (Taxes.HasS8 ? ", D.OtherTaxName, D.OtherTaxAmt" : "")
            + " FROM tblTranDetail D, tblTranMaster M, tblItem I, tblGroup G WHERE D.TranID=M.ID AND D.ItemID=I.ID AND I.GroupID=G.ID "
            + "AND M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<?", from.Date, T(to)).Rows.Cast<DataRow>().ToList();
        // The ledger sum of BILL sale and sale-reversal amounts for the period is negated to give
        // the cost. Without BillStock.Available the cost is 0, and the gross margin then equals
        // net sales.
        decimal cogs = BillStock.Available ? -Db.Dec(Db.ReadScalar("SELECT SUM(Amount) FROM tblStockLedger WHERE RefType='BILL' AND Kind IN ('SALE','SALE REVERSAL') "
            + "AND EntryDate>=? AND EntryDate<?", from.Date, T(to))) : 0;
        var (received, refunded) = ReceiptsAndRefunds(from, to);
        // A mode missing from a dictionary counts as 0.
        decimal Of(Dictionary<string, decimal> d, string m) => d.TryGetValue(m, out var v) ? v : 0;

        // Maps every bill ID to its payment parts. The register and cashier lookups index it
        // directly, so every bill read above must be a key.
        var byBill = BillModes(bills);
        var modes = ModeTotals(byBill.Values);
        var pay = Table("Payment mode", "Amount:n");
        // Largest mode first. The chart is filled from these rows, so it has the same order.
        foreach (var m in modes.OrderByDescending(x => x.Value)) pay.Rows.Add(m.Key, m.Value);
        var taxes = Table("Tax type", "Taxable sales:n", "Tax:n");
        var kinds = new List<(string Type, decimal Net, decimal Tax)>();
        // A line's taxable value is Qty × Rate less its discount.
        decimal Net(DataRow l) => Db.Dec(l["GR"]) - Db.Dec(l["DiscountAmount"]);
        // One line can add up to three tax entries: GST at the combined CGST and SGST rate, VAT
        // from the IGST columns, and the other tax. A line counts as taxable once for each tax it
        // bears, so the taxable column across tax types can exceed net sales.
        foreach (var l in lines)
        {
            decimal gst = Db.Dec(l["CGSTPer"]) + Db.Dec(l["SGSTPer"]), gstAmt = Db.Dec(l["CGSTAmt"]) + Db.Dec(l["SGSTAmt"]);
            // For example, CGSTPer 2.5 and SGSTPer 2.5 give the label "GST 5 %". A line with a
            // zero rate but a tax amount is still listed.
            if (gst != 0 || gstAmt != 0) kinds.Add(("GST " + gst.ToString("0.##", Inv) + " %", Net(l), gstAmt));
            if (Db.Dec(l["IGSTPer"]) != 0 || Db.Dec(l["IGSTAmt"]) != 0) kinds.Add(("VAT " + Db.Dec(l["IGSTPer"]).ToString("0.##", Inv) + " %", Net(l), Db.Dec(l["IGSTAmt"])));
            // A blank or missing tax name is shown as "CESS".
            if (Taxes.HasS8 && Db.Dec(l["OtherTaxAmt"]) != 0) kinds.Add((Db.Str(l["OtherTaxName"]).Trim() is { Length: > 0 } o ? o : "CESS", Net(l), Db.Dec(l["OtherTaxAmt"])));
        }
        // Entries with the same label are summed first and rounded per group afterwards.
        foreach (var k in kinds.GroupBy(x => x.Type)) taxes.Rows.Add(k.Key, Sales.R2(k.Sum(x => x.Net)), Sales.R2(k.Sum(x => x.Tax)));
        var items = Table("Item", "Qty:n", "Before tax:n");
        // Items are grouped by name, so two items with the same name share a row. Rows are ordered
        // by taxable value, highest first.
        foreach (var g in lines.GroupBy(l => Db.Str(l["ItemName"])).OrderByDescending(g => g.Sum(Net)))
            items.Rows.Add(g.Key, g.Sum(l => Db.Dec(l["Qty"])), Sales.R2(g.Sum(Net)));
        var categories = Table("Category", "Before tax:n");
        foreach (var g in lines.GroupBy(l => Db.Str(l["GroupName"])).OrderByDescending(g => g.Sum(Net)))
            categories.Rows.Add(g.Key, Sales.R2(g.Sum(Net)));
        // TranType 3 is table service; the only other type read here is 2, which is shown as
        // counter.
        string OrderType(DataRow b) => Db.Int(b["TranType"]) == 3 ? "Table service" : "QSR / counter";
        var types = Table("Order type", "Bills:i", "Bill totals:n");
        foreach (var g in bills.Rows.Cast<DataRow>().GroupBy(OrderType)) types.Rows.Add(g.Key, g.Count(), Sum(g, "GrandTotal"));
        var register = Table("Bill", "Date", "Order type", "Table", "Payment", "Bill total:n");
        foreach (DataRow b in bills.Rows)
            register.Rows.Add(Db.Str(b["BillNo"]), Convert.ToDateTime(b["BillDate"]).ToString("dd/MM/yyyy", Inv), OrderType(b), Db.Str(b["TableName"]),
                string.Join(" + ", byBill[Db.Int(b["ID"])].Keys), Db.Dec(b["GrandTotal"]));
        // The total row is appended after the bills and carries the sum of the grand totals.
        register.Rows.Add("Total", "", "", "", "", total);
        var tables = Table("Table", "Bills:i", "Bill totals:n");
        // Only table-service bills count, grouped by table name.
        foreach (var g in bills.Rows.Cast<DataRow>().Where(b => Db.Int(b["TranType"]) == 3).GroupBy(b => Db.Str(b["TableName"])))
            tables.Rows.Add(g.Key, g.Count(), Sum(g, "GrandTotal"));
        var cashiers = Table("Cashier", "Bills:i", "Cash:n", "UPI:n", "Card:n", "Credit:n", "Other:n", "Total:n");
        foreach (var g in bills.Rows.Cast<DataRow>().GroupBy(b => Db.Str(b["UserName"])))
        {
            // Each cashier's bills are split by payment mode in the same way as the whole report.
            var m = ModeTotals(g.Select(b => byBill[Db.Int(b["ID"])]));
            // Modes are looked up by the names ModeTotals carries; any mode under another name
            // falls into Other.
            decimal all = Sum(g, "GrandTotal"), cash = Of(m, "Cash"), upi = Of(m, "UPI"), card = Of(m, "Card"), credit = Of(m, "Credit");
            // Other is whatever part of the grand totals is left after the four named modes. For
            // example, bills of 500 with recorded parts of Cash 300 and UPI 180 leave 20 in Other.
            cashiers.Rows.Add(g.Key, g.Count(), cash, upi, card, credit, all - cash - upi - card - credit, all);
        }

        var r = new Report { Title = "Sales summary " + Period(from, to) };
        r.Add("Completed bills", bills.Rows.Count.ToString(Inv));
        r.Add("Menu servings sold", lines.Sum(l => Db.Dec(l["Qty"])).ToString("0.###", Inv));
        r.Add("Amount billed (bill totals)", total);
        // The average is only taken when there is at least one bill, so there is no division by
        // zero.
        r.Add("Average bill value", bills.Rows.Count == 0 ? 0 : Sales.R2(total / bills.Rows.Count));
        r.Add("Items before discount", Sales.R2(gross));
        r.Add("Discount", Sales.R2(discount));
        r.Add("Sales before tax", net);
        r.Add("Tax", tax);
        r.Add("Sales including tax", net + tax);
        // For example, bill totals of 1070, net sales of 1000 and tax of 50 leave 20. The row is
        // shown only when the result is not zero.
        decimal rest = total - net - tax;
        if (rest != 0) r.Add("Service charge, points and rounding", rest);
        foreach (var m in modes.OrderByDescending(x => x.Value)) r.Add("Paid by " + m.Key, m.Value);
        r.Add("Ingredient cost of sales (COGS)", cogs);
        r.Add("Gross margin before overheads", net - cogs);
        r.Add("Credit collected (receipts)", received.Values.Sum());
        // Credit-note refunds (matched in any case) are left out, and the rest is shown as a
        // negative amount.
        r.Add("Refunds given", -refunded.Where(x => !x.Key.Equals("CREDIT NOTE", StringComparison.OrdinalIgnoreCase)).Sum(x => x.Value));
        // For example, cash bill parts of 2000, cash receipts of 300 and cash refunds of 100 put
        // 2200 in the drawer. The receipt and refund dictionaries ignore case, so "CASH" also
        // matches a "Cash" code.
        r.Add("Cash from sales in the drawer (cash bills + cash received - cash refunds)", Of(modes, "Cash") + Of(received, "CASH") - Of(refunded, "CASH"));
        // This reads tblReturn, so it runs only when Sales.Available30 is true.
        if (Sales.Available30)
            r.Add("Tax reversed by returns", Db.Dec(Db.ReadScalar("SELECT SUM(Tax) FROM tblReturn WHERE ReturnDate>=? AND ReturnDate<?", from.Date, T(to))));
        r.Tables.Add(("Payment modes", pay));
        r.Tables.Add(("Tax", taxes));
        r.Tables.Add(("Sales by item", items));
        r.Tables.Add(("Sales by category", categories));
        r.Tables.Add(("Sales by order type", types));
        r.Tables.Add(("Bill register", register));
        r.Tables.Add(("Table-wise sales", tables));
        r.Tables.Add(("Cashier report", cashiers));
        // The chart points mirror the payment-mode table, row for row.
        foreach (DataRow p in pay.Rows) r.Chart.Add((Db.Str(p["Payment mode"]), Db.Dec(p["Amount"])));
        return r;
    }

    /// <summary>The bill lines of the period: before discount, the discount and each tax, to the paisa.</summary>
    private static (decimal Gross, decimal Discount, decimal Cgst, decimal Sgst, decimal Vat, decimal Other) LineTotals(DateTime from, DateTime to)
    {
        // A single aggregate row over the same bill window as the bills query.
        var l = Db.Read("SELECT SUM(D.Qty*D.Rate) AS G, SUM(D.DiscountAmount) AS DI, SUM(D.CGSTAmt) AS C, SUM(D.SGSTAmt) AS S, SUM(D.IGSTAmt) AS V"
            + (Taxes.HasS8 ? ", SUM(D.OtherTaxAmt) AS O" : "")
            + " FROM tblTranDetail D, tblTranMaster M WHERE D.TranID=M.ID AND M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<?",
            from.Date, T(to)).Rows[0];
        // Gross and discount are kept unrounded so the caller can round once after subtracting.
        // The other tax is 0 when the column is not there.
        return (Db.Dec(l["G"]), Db.Dec(l["DI"]), Sales.R2(Db.Dec(l["C"])), Sales.R2(Db.Dec(l["S"])), Sales.R2(Db.Dec(l["V"])),
            Taxes.HasS8 ? Sales.R2(Db.Dec(l["O"])) : 0);
    }

    /// <summary>Bill totals by payment method: the recorded parts, else what the bill header says.</summary>
    internal static Dictionary<string, decimal> ModeTotals(DataTable bills) => ModeTotals(BillModes(bills).Values);

    /// <summary>
    /// Adds each bill's parts into one total per mode name. Keys are case-sensitive, so names that
    /// differ only in case stay as separate totals.
    /// </summary>
    private static Dictionary<string, decimal> ModeTotals(IEnumerable<Dictionary<string, decimal>> bills)
    {
        var modes = new Dictionary<string, decimal>();
        foreach (var parts in bills)
            foreach (var (mode, amount) in parts) modes[mode] = (modes.TryGetValue(mode, out var a) ? a : 0) + amount;
        return modes;
    }

    /// <summary>Each bill's parts by payment method: the recorded parts, else what the bill header says.</summary>
    private static Dictionary<int, Dictionary<string, decimal>> BillModes(DataTable bills)
    {
        // The recorded payments of all bills are fetched in one call. Any bill without recorded
        // parts is treated as paid in full, by its grand total, in the mode its header names.
        var paid = Sales.PaymentsOf(bills.Rows.Cast<DataRow>().Select(b => Db.Int(b["ID"])));
        return bills.Rows.Cast<DataRow>().ToDictionary(b => Db.Int(b["ID"]), b => paid.TryGetValue(Db.Int(b["ID"]), out var p) ? p
            : new Dictionary<string, decimal> { [Sales.PayName(Db.Str(b["PaymentMode"]))] = Db.Dec(b["GrandTotal"]) });
    }

    /// <summary>
    /// Money received on customers' accounts and refunds given back in the period, by the mode codes
    /// the ledger and the refunds keep (CASH, UPI, CARD …).
    /// </summary>
    private static (Dictionary<string, decimal> Received, Dictionary<string, decimal> Refunded) ReceiptsAndRefunds(DateTime from, DateTime to)
    {
        // Stays empty when Sales.Available is false. Otherwise it holds the ledger's RECEIPT
        // credits for the period, summed per mode code.
        var received = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (Sales.Available)
            foreach (DataRow x in Db.Read("SELECT PayMode, SUM(Credit) AS A FROM tblCustomerLedger WHERE Kind='RECEIPT' AND EntryDate>=? AND EntryDate<? GROUP BY PayMode",
                         from.Date, T(to)).Rows)
                received[Db.Str(x["PayMode"])] = Db.Dec(x["A"]);
        // Builds one entry per mode row, so two rows whose codes differ only in case would collide
        // under this comparer.
        var refunded = Sales.RefundsByMode(from.Date, T(to)).Rows.Cast<DataRow>()
            .ToDictionary(x => Db.Str(x["PayMode"]), x => Db.Dec(x["Amt"]), StringComparer.OrdinalIgnoreCase);
        return (received, refunded);
    }

    /// <summary>Bills deleted, voided or refunded in the period, from the audit log.</summary>
    public static Report Deleted(DateTime from, DateTime to)
    {
        // Only bill entries whose action contains DELETE, VOID, REFUND or CANCEL are read.
        var t = Db.Read("SELECT [At], UserName AS [User], [Action], Details FROM tblAuditLog WHERE [At]>=? AND [At]<? "
            + "AND RefType='BILL' AND ([Action] LIKE '%DELETE%' OR [Action] LIKE '%VOID%' OR [Action] LIKE '%REFUND%' OR [Action] LIKE '%CANCEL%') ORDER BY [At], ID",
            from.Date, T(to));
        var r = new Report { Title = "Deleted, voided and refunded " + Period(from, to) };
        r.Add("Entries", t.Rows.Count.ToString(Inv));
        r.Tables.Add(("Entries", t));
        return r;
    }

    /// <summary>Returns and refunds of the period.</summary>
    public static Report Refunds(DateTime from, DateTime to)
    {
        // Uses the returns table when Sales.Available30 is true and the older refunds table
        // otherwise. Both queries name an Amount column, so the total below works either way.
        var t = Sales.Available30
            ? Db.Read("SELECT ReturnDate AS [Date], BillNo AS [Bill], Kind, Amount, Tax, Reason, UserName AS [By] FROM tblReturn "
                + "WHERE ReturnDate>=? AND ReturnDate<? ORDER BY ReturnDate, ID", from.Date, T(to))
            : Db.Read("SELECT RefundDate AS [Date], BillNo AS [Bill], Amount, PayMode AS [Mode], Reason, UserName AS [By] FROM tblRefund "
                + "WHERE RefundDate>=? AND RefundDate<? ORDER BY RefundDate, ID", from.Date, T(to));
        var r = new Report { Title = "Refunds " + Period(from, to) };
        r.Add("Refunds", t.Rows.Count.ToString(Inv));
        r.Add("Amount refunded", Sum(t, "Amount"));
        r.Tables.Add(("Refunds", t));
        return r;
    }

    /// <summary>Saved bills changed afterwards, with the reason and who changed them.</summary>
    public static Report BillChanges(DateTime from, DateTime to)
    {
        // Every recorded change to a saved bill in the period, oldest first, with its before and
        // after values.
        var t = Db.Read("SELECT ChangedAt AS [At], BillNo AS [Bill], UserName AS [By], Reason, [Before], [After] FROM tblBillChange "
            + "WHERE ChangedAt>=? AND ChangedAt<? ORDER BY ChangedAt, ID", from.Date, T(to));
        var r = new Report { Title = "Bill changes " + Period(from, to) };
        r.Add("Changes", t.Rows.Count.ToString(Inv));
        r.Tables.Add(("Changes", t));
        return r;
    }

    /// <summary>
    /// Every audit entry of the period, of any kind, oldest first.
    /// </summary>
    public static Report AuditLog(DateTime from, DateTime to)
    {
        var t = Db.Read("SELECT [At], UserName AS [User], [Action], RefType AS [On], RefID AS [Ref], Details FROM tblAuditLog "
            + "WHERE [At]>=? AND [At]<? ORDER BY [At], ID", from.Date, T(to));
        var r = new Report { Title = "Audit log " + Period(from, to) };
        r.Add("Entries", t.Rows.Count.ToString(Inv));
        r.Tables.Add(("Audit log", t));
        return r;
    }
    #endregion

    #region Day close

    /// <summary>The close of a business day, or null when the day is still open.</summary>
    public static DataRow DayClose(DateTime day) =>
        Db.Read("SELECT * FROM tblDayClose WHERE BusinessDate=?", day.Date).Rows.Cast<DataRow>().FirstOrDefault();

    /// <summary>Closes a business day once: its totals and the cash counted against the opening cash and cash takings.</summary>
    public static void CloseDay(DateTime day, decimal openingCash, decimal countedCash, string note)
    {
        // Any shift still open with a business date up to this day, including one left open on an
        // earlier day, stops the close.
        if (Shifts.Available)
        {
            var open = Db.Read("SELECT UserName, Terminal FROM tblShift WHERE Status='OPEN' AND BusinessDate<?", T(day)).Rows.Cast<DataRow>().FirstOrDefault();
            if (open != null)
                throw new InventoryException($"The shift of {Db.Str(open["UserName"])} on {Db.Str(open["Terminal"])} is still open: close it before closing the day.");
        }
        // Only this day's completed bills are read. The totals are worked out here, before the
        // write below.
        var bills = Db.Read("SELECT ID, GrandTotal, SubTotal, PaymentMode FROM tblTranMaster WHERE TranType IN (2,3) AND BillDate>=? AND BillDate<?", day.Date, T(day));
        // Gives the same one-day line totals the sales summary shows for this day.
        var (gross, discount, cgst, sgst, vat, other) = LineTotals(day, day);
        var modes = ModeTotals(bills);
        decimal M(string m) => modes.TryGetValue(m, out var v) ? v : 0;
        // What the drawers took by method: bill parts, money received on accounts less refunds given
        // back, and for cash the shifts' cash in and out.
        var (received, refunded) = ReceiptsAndRefunds(day, day);
        // A mode's receipts less its refunds, with a missing entry counting as 0.
        decimal Back(string m) => (received.TryGetValue(m, out var r) ? r : 0) - (refunded.TryGetValue(m, out var f) ? f : 0);
        // Sums this business date's shift cash entries of one kind, IN or OUT. Without shifts it
        // is 0.
        decimal Moved(string kind) => Shifts.Available ? Db.Dec(Db.ReadScalar(
            "SELECT SUM(C.Amount) FROM tblShiftCash C, tblShift S WHERE C.ShiftID=S.ID AND S.BusinessDate=? AND C.Kind=?", day.Date, kind)) : 0;
        // For example, cash bill parts of 2000, receipts of 300, refunds of 100, 500 in and 200
        // out give cash takings of 2500. UPI and card have no shift movements.
        decimal cash = M("Cash") + Back("CASH") + Moved("IN") - Moved("OUT"), upi = M("UPI") + Back("UPI"), card = M("Card") + Back("CARD"), total = Sum(bills, "GrandTotal");
        // For example, opening cash of 1000, takings of 2500 and 3480 counted give -20, that is,
        // 20 short.
        decimal difference = countedCash - (openingCash + cash);
        Db.Run(db =>
        {
            // The already-closed check is made in the same Db.Run as the insert and just before
            // it, so a second close of the same date throws and writes nothing.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblDayClose WHERE BusinessDate=?", day.Date)) > 0)
                throw new InventoryException(day.ToString("dd/MM/yyyy") + " is already closed.");
            // OtherModes takes the bill parts only, so credit bills and any unnamed mode land
            // there. The Cash, Upi and Card columns also include receipts and refunds, and Cash
            // also includes shift movements.
            db.Exec("INSERT INTO tblDayClose (BusinessDate, ClosedAt, UserID, UserName, Bills, NetSales, Tax, Total, Cash, Upi, Card, OtherModes, "
                    + "OpeningCash, CountedCash, Difference, [Note]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                day.Date, DateTime.Now, ClsUtility.LoginAutoID, ClsUtility.UserName ?? "", bills.Rows.Count, Sales.R2(gross - discount), cgst + sgst + vat + other,
                total, cash, upi, card, total - M("Cash") - M("UPI") - M("Card"), openingCash, countedCash, difference, (note ?? "").Trim());
            // The shift count and the sum of the shift differences are written in a second
            // statement, and only when shifts exist.
            if (Shifts.Available)
                db.Exec("UPDATE tblDayClose SET Shifts=?, ShiftDifference=? WHERE BusinessDate=?",
                    Db.Int(db.Scalar("SELECT COUNT(*) FROM tblShift WHERE BusinessDate=?", day.Date)),
                    Db.Dec(db.Scalar("SELECT SUM(Difference) FROM tblShift WHERE BusinessDate=?", day.Date)), day.Date);
            // The audit entry holds the bill count, the total and the cash difference of the
            // close.
            Stock.Audit(db, "DAY CLOSED", "DAY", 0, $"{day:dd/MM/yyyy}: {bills.Rows.Count} bills, {Stock.Money(total)}, cash counted {Stock.Money(countedCash)}, difference {Stock.Money(difference)}");
        });
    }
    #endregion

    #region Purchases and suppliers

    public static Report PurchaseRegister(DateTime from, DateTime to)
    {
        // Invoices are told apart by the Status text in the list. The money figures count posted
        // invoices only; drafts and cancelled invoices are only counted.
        var t = Stock.PurchaseList(from, to);
        var posted = t.Rows.Cast<DataRow>().Where(x => Db.Str(x["Status"]) == "Posted").ToList();
        var r = new Report { Title = "Purchase register " + Period(from, to) };
        r.Add("Posted invoices", posted.Count.ToString(Inv));
        r.Add("Cancelled", t.Rows.Cast<DataRow>().Count(x => Db.Str(x["Status"]) == "Cancelled").ToString(Inv));
        r.Add("Drafts (not in stock)", t.Rows.Cast<DataRow>().Count(x => Db.Str(x["Status"]) == "Draft").ToString(Inv));
        r.Add("Posted, before tax", posted.Sum(x => Db.Dec(x["Before tax"])));
        r.Add("Posted, tax", posted.Sum(x => Db.Dec(x["Tax"])));
        r.Add("Posted, total", posted.Sum(x => Db.Dec(x["Total"])));
        r.Tables.Add(("Invoices", t));
        return r;
    }

    public static Report SupplierLedger(int supplierId, DateTime from, DateTime to)
    {
        // The supplier must be in the supplier list, or the report throws.
        var s = Stock.Suppliers().FirstOrDefault(x => x.Id == supplierId) ?? throw new InventoryException("Choose the supplier.");
        // The supplier's own opening plus the credits less the debits recorded before the period.
        // For example, 5000 + 2000 purchased − 1500 paid gives 5500 owed at the start.
        decimal opening = s.Opening + Db.Dec(Db.ReadScalar("SELECT SUM(Credit) - SUM(Debit) FROM tblSupplierLedger WHERE SupplierID=? AND EntryDate<?", supplierId, from.Date));
        var rows = Db.Read("SELECT EntryDate, Kind, RefNo, Debit, Credit, PayMode, Narration FROM tblSupplierLedger "
            + "WHERE SupplierID=? AND EntryDate>=? AND EntryDate<? ORDER BY EntryDate, ID", supplierId, from.Date, T(to));
        var t = Table("Date", "Entry", "Ref", "Paid:n", "Purchased:n", "Balance:n", "Narration");
        decimal balance = opening;
        foreach (DataRow x in rows.Rows)
        {
            // Credits (purchases) raise the amount owed and debits (payments, cancellations) lower
            // it, so the balance runs in date then ID order.
            balance += Db.Dec(x["Credit"]) - Db.Dec(x["Debit"]);
            t.Rows.Add(Convert.ToDateTime(x["EntryDate"]).ToString("dd/MM/yyyy"), Db.Str(x["Kind"]), Db.Str(x["RefNo"]), Db.Dec(x["Debit"]), Db.Dec(x["Credit"]), balance, Db.Str(x["Narration"]));
        }
        var r = new Report { Title = "Supplier ledger: " + s.Name + " " + Period(from, to) };
        r.Add("Opening balance", opening);
        r.Add("Purchases", Sum(rows, "Credit"));
        r.Add("Payments and cancellations", Sum(rows, "Debit"));
        r.Add("Balance owed at the end", balance);
        r.Tables.Add(("Entries", t));
        return r;
    }

    public static Report SupplierBalances()
    {
        var t = Table("Supplier", "Phone", "Owed:n");
        // Every supplier is listed, including those who are owed nothing.
        foreach (var s in Stock.Suppliers()) t.Rows.Add(s.Name, s.Phone, Stock.SupplierBalance(s.Id));
        var r = new Report { Title = "Supplier balances" };
        r.Add("Suppliers", t.Rows.Count.ToString(Inv));
        r.Add("Owed to suppliers", Sum(t, "Owed"));
        r.Tables.Add(("Suppliers", t));
        return r;
    }
    #endregion

    #region Stock

    /// <summary>Stock movements of one item (0: every item) in the period.</summary>
    public static Report StockLedger(int itemId, DateTime from, DateTime to)
    {
        // The item filter and its parameter are added together, so the number of ? marks always
        // matches the argument array.
        var t = Db.Read("SELECT L.EntryDate AS [Date], I.ItemName AS [Item], L.Kind, L.RefNo AS [Ref], L.QtyIn AS [In], L.QtyOut AS [Out], "
            + "L.Amount AS [Value], L.[Note] FROM tblStockLedger L, tblItem I WHERE L.ItemID=I.ID AND L.EntryDate>=? AND L.EntryDate<?"
            + (itemId != 0 ? " AND L.ItemID=?" : "") + " ORDER BY L.EntryDate, L.ID",
            itemId != 0 ? new object[] { from.Date, T(to), itemId } : new object[] { from.Date, T(to) });
        var r = new Report { Title = "Stock ledger " + Period(from, to) };
        r.Add("Entries", t.Rows.Count.ToString(Inv));
        // Entries with a positive value add to value in; those with a negative value, sign
        // flipped, add to value out.
        r.Add("Value in", t.Rows.Cast<DataRow>().Where(x => Db.Dec(x["Value"]) > 0).Sum(x => Db.Dec(x["Value"])));
        r.Add("Value out", -t.Rows.Cast<DataRow>().Where(x => Db.Dec(x["Value"]) < 0).Sum(x => Db.Dec(x["Value"])));
        r.Tables.Add(("Movements (base units)", t));
        // Each item's opening, in, out and closing in the unit it is kept in.
        var units = Units.All();
        // Total in and out per item for the period, in base units.
        var moved = Db.Read("SELECT ItemID, SUM(QtyIn) AS I, SUM(QtyOut) AS O FROM tblStockLedger WHERE EntryDate>=? AND EntryDate<? GROUP BY ItemID", from.Date, T(to))
            .Rows.Cast<DataRow>().ToDictionary(x => Db.Int(x["ItemID"]), x => (In: Db.Dec(x["I"]), Out: Db.Dec(x["O"])));
        var summary = Table("Raw material", "Unit", "Opening qty:n", "Qty in:n", "Qty out:n", "Closing qty:n");
        // With a single item, only that item is shown. Otherwise it shows every item that moved in
        // the period or ends with a nonzero quantity.
        foreach (var s in Stock.Closing(to).Where(c => itemId != 0 ? c.ItemId == itemId : moved.ContainsKey(c.ItemId) || c.Qty != 0))
        {
            // An item with no movements keeps the default (0, 0).
            moved.TryGetValue(s.ItemId, out var m);
            Unit u = Units.Find(units, s.Unit);
            // Converts base quantities to the item's own unit. For example, 2500 with a factor of
            // 1000 gives 2.5. A unit that is unknown or not found leaves the number as it is.
            decimal Own(decimal q) => u != null && u.Known ? Math.Round(q / u.Factor, 6) : q;
            // The opening is worked backwards from the closing. For example, a closing of 4 with
            // 2.5 in and 1 out gives an opening of 2.5.
            summary.Rows.Add(s.Name, s.Unit, s.Qty - Own(m.In) + Own(m.Out), Own(m.In), Own(m.Out), s.Qty);
        }
        r.Tables.Add(("Movement summary", summary));
        return r;
    }

    public static Report ClosingStock(DateTime asOf)
    {
        var t = Table("Raw material", "Unit", "Closing qty:n", "Value:n", "Note");
        // Negative closing quantities are flagged.
        foreach (var s in Stock.Closing(asOf)) t.Rows.Add(s.Name, s.Unit, s.Qty, s.Value, s.Qty < 0 ? "BELOW ZERO" : "");
        var r = new Report { Title = "Closing stock " + asOf.ToString("dd/MM/yyyy") };
        r.Add("Items", t.Rows.Count.ToString(Inv));
        r.Add("Stock value", Sum(t, "Value"));
        r.Tables.Add(("Closing stock", t));
        return r;
    }

    /// <summary>What one serving of each dish costs in raw materials at today's average rates.</summary>
    public static Report RecipeCosts()
    {
        var units = Units.All();
        var raws = Stock.RawItems().ToDictionary(x => x.Id);
        var t = Table("Dish", "Group", "Rate:n", "Cost:n", "Cost %");
        foreach (var dish in Stock.MenuItems())
        {
            var recipe = Stock.Recipe(dish.Id);
            // Dishes without a recipe are left out of the table.
            if (recipe.Count == 0) continue;
            decimal cost = Db.Run(db => recipe.Sum(l =>
            {
                // A line costs 0 when its raw item, its recipe unit or the item's stock unit is
                // missing or not Known.
                Unit stockUnit = raws.TryGetValue(l.RawItemId, out var raw) ? Units.Find(units, raw.UnitName) : null;
                Unit u = Units.Find(units, l.Unit);
                if (stockUnit == null || u == null || !stockUnit.Known || !u.Known) return 0;
                // The recipe quantity is turned into the stock unit and then into base units, and
                // multiplied by the item's average rate.
                return Units.ToBase(Units.Convert(l.Qty, u, stockUnit), stockUnit) * Stock.AverageRate(db, l.RawItemId);
            }));
            // Rounded once per dish, after all its lines are summed.
            cost = Sales.R2(cost);
            // For example, a cost of 58 on a rate of 200 shows "29". A zero rate leaves the cell
            // blank.
            t.Rows.Add(dish.Name, dish.Group, dish.Rate, cost, dish.Rate == 0 ? "" : (cost * 100 / dish.Rate).ToString("0.#", Inv));
        }
        var r = new Report { Title = "Recipe costs" };
        r.Add("Dishes with a recipe", t.Rows.Count.ToString(Inv));
        r.Tables.Add(("Dishes", t));
        return r;
    }

    /// <summary>Wastage, damage, expiry and stock counts of the period; a dish wasted after cooking is named, with each ingredient it took.</summary>
    public static Report Wastage(DateTime from, DateTime to)
    {
        // Reads ADJUST and MENUWASTE entries. For a wasted dish, the Item column shows the entry's
        // RefNo and the Ingredient column shows the raw material. Qty is out less in, so waste is
        // positive and a count that adds stock is negative. The value has its sign flipped.
        var t = Db.Read("SELECT L.EntryDate AS [Date], IIF(L.RefType='MENUWASTE', L.RefNo, I.ItemName) AS [Item], "
            + "IIF(L.RefType='MENUWASTE', 'Menu item (made to order)', IIF(I.RawMaterial=1, 'Raw material', 'Finished item')) AS [Type], "
            + "IIF(L.RefType='MENUWASTE', I.ItemName, '') AS [Ingredient], L.Kind, L.QtyOut - L.QtyIn AS [Qty], I.ItemUnit AS [Unit], -L.Amount AS [Value], L.[Note] AS [Reason] "
            + "FROM tblStockLedger L, tblItem I WHERE L.ItemID=I.ID AND L.RefType IN ('ADJUST','MENUWASTE') "
            + "AND L.EntryDate>=? AND L.EntryDate<? ORDER BY L.EntryDate, L.ID", from.Date, T(to));
        // The ledger keeps base units: the quantity is shown in the unit the item is kept in.
        var units = Units.All();
        // Quantities are changed in place to the item's unit when that unit is found and Known.
        foreach (DataRow x in t.Rows)
            if (Units.Find(units, Db.Str(x["Unit"])) is Unit u && u.Known) x["Qty"] = Math.Round(Db.Dec(x["Qty"]) / u.Factor, 6);
        var r = new Report { Title = "Wastage " + Period(from, to) };
        r.Add("Entries", t.Rows.Count.ToString(Inv));
        // Stock-count rows are listed but left out of the value written off.
        r.Add("Value written off", t.Rows.Cast<DataRow>().Where(x => Db.Str(x["Kind"]) != "STOCK COUNT").Sum(x => Db.Dec(x["Value"])));
        r.Tables.Add(("Wastage", t));
        return r;
    }
    #endregion

    #region Customers and loyalty

    public static Report CustomerLedger(int customerId, DateTime from, DateTime to)
    {
        // The customer must exist, or the report throws.
        var c = Sales.CustomerById(customerId) ?? throw new InventoryException("Choose the customer.");
        // For customers, debits (charges) raise the amount owed and credits lower it, the reverse
        // of the supplier ledger.
        decimal opening = Db.Dec(Db.ReadScalar("SELECT SUM(Debit) - SUM(Credit) FROM tblCustomerLedger WHERE CustomerID=? AND EntryDate<?", customerId, from.Date));
        var rows = Db.Read("SELECT EntryDate, Kind, RefNo, Debit, Credit, PayMode, Narration FROM tblCustomerLedger "
            + "WHERE CustomerID=? AND EntryDate>=? AND EntryDate<? ORDER BY EntryDate, ID", customerId, from.Date, T(to));
        var t = Table("Date", "Entry", "Ref", "Charged:n", "Paid:n", "Balance:n", "Mode", "Narration");
        decimal balance = opening;
        foreach (DataRow x in rows.Rows)
        {
            // The running balance follows the entry order of date, then ID.
            balance += Db.Dec(x["Debit"]) - Db.Dec(x["Credit"]);
            t.Rows.Add(Convert.ToDateTime(x["EntryDate"]).ToString("dd/MM/yyyy"), Db.Str(x["Kind"]), Db.Str(x["RefNo"]), Db.Dec(x["Debit"]), Db.Dec(x["Credit"]), balance, Db.Str(x["PayMode"]), Db.Str(x["Narration"]));
        }
        var r = new Report { Title = "Customer statement: " + c.Name + " " + Period(from, to) };
        r.Add("Opening balance", opening);
        r.Add("Credit bills", Sum(rows, "Debit"));
        r.Add("Received and cancelled", Sum(rows, "Credit"));
        r.Add("Owed at the end", balance);
        r.Tables.Add(("Entries", t));
        return r;
    }

    public static Report CustomerBalances()
    {
        // Customers whose balance is zero are left out. Negative balances are listed, but the
        // totals below add only positive ones.
        var t = Db.Read("SELECT C.MainName AS [Customer], C.ContactMobile AS [Mobile], SUM(L.Debit) - SUM(L.Credit) AS [Due] "
            + "FROM tblClient C, tblCustomerLedger L WHERE L.CustomerID=C.ID GROUP BY C.ID, C.MainName, C.ContactMobile "
            + "HAVING SUM(L.Debit) - SUM(L.Credit) <> 0 ORDER BY SUM(L.Debit) - SUM(L.Credit) DESC");
        var r = new Report { Title = "Customer balances" };
        r.Add("Customers who owe", t.Rows.Cast<DataRow>().Count(x => Db.Dec(x["Due"]) > 0).ToString(Inv));
        r.Add("Owed by customers", t.Rows.Cast<DataRow>().Where(x => Db.Dec(x["Due"]) > 0).Sum(x => Db.Dec(x["Due"])));
        r.Tables.Add(("Customers", t));
        return r;
    }

    /// <summary>Per customer: bills, the amount spent and the last bill date; DateTime.MinValue to MaxValue is all time.</summary>
    public static Dictionary<int, (int Bills, decimal Amount, DateTime Last)> CustomerSpending(DateTime from, DateTime to)
    {
        // The bounds are kept inside the dates the database takes, and the day after 'to' must exist.
        if (from < new DateTime(1900, 1, 1)) from = new DateTime(1900, 1, 1);
        // Pulls the end back one day so the midnight after it can still be formed.
        if (to.Date >= DateTime.MaxValue.Date) to = DateTime.MaxValue.Date.AddDays(-1);
        // Amount carries the Net figure of each customer's spending.
        return Reports26.Spending(from, to).ToDictionary(s => s.Key, s => (s.Value.Bills, s.Value.Net, s.Value.Last));
    }

    /// <summary>Customer-wise spending on a database before update 8: the bills of each customer, from the bills alone.</summary>
    public static Report CustomerSpendingReport(DateTime from, DateTime to)
    {
        // When Sales.Available26 is true, this delegates to Reports26. Otherwise it counts only
        // bills that are linked to a customer, using their grand totals.
        if (Sales.Available26) return Reports26.CustomerSpending(from, to);
        var t = Db.Read("SELECT C.MainName AS [Customer], C.ContactMobile AS [Mobile], COUNT(*) AS [Bills], SUM(M.GrandTotal) AS [Spent], MAX(M.BillDate) AS [Last bill] "
            + "FROM tblTranMaster M, tblClient C WHERE M.CustomerID=C.ID AND M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<? "
            + "GROUP BY C.ID, C.MainName, C.ContactMobile ORDER BY SUM(M.GrandTotal) DESC", from.Date, T(to));
        var r = new Report { Title = "Customer-wise spending " + Period(from, to) };
        r.Add("Customers who bought", t.Rows.Count.ToString(Inv));
        r.Add("Net spent (bill totals)", Sum(t, "Spent"));
        r.Tables.Add(("Customers", t));
        return r;
    }

    public static Report LoyaltyReport(DateTime from, DateTime to)
    {
        var t = Db.Read("SELECT L.EntryDate AS [Date], C.MainName AS [Customer], L.Kind, L.RefNo AS [Bill], L.Points, L.Amount, L.Narration "
            + "FROM tblLoyalty L, tblClient C WHERE L.CustomerID=C.ID AND L.EntryDate>=? AND L.EntryDate<? ORDER BY L.EntryDate, L.ID", from.Date, T(to));
        // Sums the points of the rows that match the given test.
        decimal Points(Func<DataRow, bool> which) => t.Rows.Cast<DataRow>().Where(which).Sum(x => Db.Dec(x["Points"]));
        var r = new Report { Title = "Loyalty points " + Period(from, to) };
        // Earned counts only positive EARN rows.
        r.Add("Points earned", Points(x => Db.Str(x["Kind"]) == "EARN" && Db.Dec(x["Points"]) > 0).ToString("0.##", Inv));
        // Used is REDEEM rows with the sign flipped. Taken back is negative rows of any other
        // kind, also flipped.
        r.Add("Points used", (-Points(x => Db.Str(x["Kind"]) == "REDEEM")).ToString("0.##", Inv));
        r.Add("Points taken back (refunds, expiry)", (-Points(x => Db.Str(x["Kind"]) != "REDEEM" && Db.Dec(x["Points"]) < 0)).ToString("0.##", Inv));
        // Points held is the all-time sum of points, not limited to the period.
        r.Add("Points held by customers now", Db.Dec(Db.ReadScalar("SELECT SUM(Points) FROM tblLoyalty")).ToString("0.##", Inv));
        r.Tables.Add(("Entries", t));
        return r;
    }
    #endregion
}
