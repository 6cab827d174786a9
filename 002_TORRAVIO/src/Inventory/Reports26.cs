/*
 * Builds the customer, payment, discount, numbering, loyalty and table reports, each as a Report
 * holding summary lines and one or more DataTables. Spending is the shared per-customer model. It
 * splits each bill across its share rows and totals value, discount, points, payments and refunds
 * per customer, and both CustomerSpending and RepeatCustomers read from it. Every dated query
 * keeps rows with BillDate from the start of the from day up to but not including T(to). Some
 * reports call BillStock.SyncQuietly and Sales.Sync before they read anything. Result tables are
 * typed through Table, and the later casts depend on those column types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace TORRAVIO.Inventory;

/// <summary>Who spent what: the customer analysis reports of the 26-point list.</summary>
public static class Reports26
{
    /// <summary>
    /// Gives the exclusive upper bound for a period: midnight at the start of the day after to. A
    /// to value of 14:30 on some day becomes 00:00 the next day, so every bill timed on the to day
    /// passes the check BillDate &lt; T(to).
    /// </summary>
    private static DateTime T(DateTime to) => to.Date.AddDays(1);
    /// <summary>
    /// Shows a single day once when both ends fall on the same date, and otherwise shows both days
    /// joined by a dash.
    /// </summary>
    private static string Period(DateTime f, DateTime t) =>
        f.Date == t.Date ? f.ToString("dd/MM/yyyy") : $"{f:dd/MM/yyyy} - {t:dd/MM/yyyy}";
    /// <summary>
    /// Each spec is "Name" or "Name:suffix". No suffix makes a string column, the suffix "n" makes
    /// a decimal column, and any other suffix makes an int column, so "Bills:i" is an int. Values
    /// added to a row must fit these types, because later sums cast cells straight to decimal or
    /// int.
    /// </summary>
    private static DataTable Table(params string[] cols)
    {
        var dt = new DataTable();
        foreach (string c in cols)
        {
            var p = c.Split(':');
            // Only the first two parts of a spec are read, so any further colon-separated text is
            // ignored.
            dt.Columns.Add(p[0], p.Length > 1 ? (p[1] == "n" ? typeof(decimal) : typeof(int)) : typeof(string));
        }
        return dt;
    }
    /// <summary>
    /// Counts in the summary lines are formatted with this culture, so digits do not depend on the
    /// machine's settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>What a customer spent, on what each bill earned and lost.</summary>
    internal sealed class Spend
    {
        /// <summary>
        /// Goes up by one for each share row that names this customer. A bill where the same
        /// customer holds two shares adds two.
        /// </summary>
        public int Bills;
        /// <summary>
        /// Each amount is this customer's fraction of the bill figure. For example, with a 0.6
        /// part, a gross of 1100 adds Sales.R2(660).
        /// </summary>
        public decimal Gross, Discount, Points, Net;
        /// <summary>
        /// Payment amounts are scaled by the same fraction as the value fields above. Other
        /// collects only Cheque and "Not recorded", and any other mode name is not added to any
        /// field.
        /// </summary>
        public decimal Cash, Upi, Card, Credit, Other;
        /// <summary>
        /// Refunds is money returned, in the same fraction. Refunded counts bills listed in
        /// tblRefund, and a bill with only a partial return in tblReturn adds to Refunds but not to
        /// this count.
        /// </summary>
        public decimal Refunds;
        public int Refunded;
        /// <summary>
        /// Holds the latest BillDate seen. It stays DateTime.MinValue until the first bill is
        /// added, which cannot happen for an entry that exists.
        /// </summary>
        public DateTime Last;
    }

    /// <summary>
    /// The ONE spending model, used by every customer report so the lists cannot drift apart:
    /// a bill counts for each share's customer, the WHOLE bill counting 1 per bill (never per
    /// head), with its value, its discount, its points, its refunds and its methods in parts.
    /// </summary>
    internal static Dictionary<int, Spend> Spending(DateTime from, DateTime to)
    {
        var spend = new Dictionary<int, Spend>();
        // Gets the customer's entry or creates it. The assignment expression returns the new
        // Spend, so the first bill for a customer lands in a fresh entry.
        Spend Of(int c) => spend.TryGetValue(c, out var s) ? s : spend[c] = new Spend();

        // Reads bills of TranType 2 and 3 in the period. These are the bills every amount below is
        // taken from.
        var bills = Db.Read("SELECT ID, BillNo, CustomerID, GrandTotal, pointamt, PaymentMode, BillDate " +
                            "FROM tblTranMaster WHERE TranType IN (2,3) AND BillDate >= ? AND BillDate < ?",
                            from.Date, T(to));
        // Holds every refunded TranID, with no date limit. Only bills that are also in the period
        // are ever looked up in it.
        var refunded = new HashSet<int>(
            Db.Read("SELECT TranID FROM tblRefund").Rows.Cast<DataRow>().Select(r => Db.Int(r["TranID"])));
        // Holds partial return totals per bill, and only when Sales.Available30 is true. Otherwise
        // the dictionary is empty, so a refunded bill always counts as a full refund of its
        // GrandTotal.
        var partRefunds = Sales.Available30
            ? Db.Read("SELECT TranID, SUM(Amount) AS A FROM tblReturn GROUP BY TranID").Rows
                .Cast<DataRow>().ToDictionary(r => Db.Int(r["TranID"]), r => Db.Dec(r["A"]))
            : new Dictionary<int, decimal>();
        // Fetched once for all bills in the period. A bill missing from the result falls back to
        // the mode written on its header.
        var paid = Sales.PaymentsOf(bills.Rows.Cast<DataRow>().Select(r => Db.Int(r["ID"])));

        foreach (DataRow b in bills.Rows)
        {
            int tranId = Db.Int(b["ID"]);
            // Runs one query per bill to get the line gross (Qty*Rate) and the line discount
            // total.
            var bill = Db.Read("SELECT SUM(Qty*Rate) AS G, SUM(DiscountAmount) AS D FROM tblTranDetail WHERE TranID = ?", tranId).Rows[0];
            decimal grand = Db.Dec(b["GrandTotal"]), gross = Db.Dec(bill["G"]), discount = Db.Dec(bill["D"]);
            decimal points = Db.Dec(b["pointamt"]);
            // Share rows are read only when Sales.Available26 is true. Without them every bill
            // goes whole to its header customer.
            var shares = Sales.Available26
                ? Db.Read("SELECT CustomerID, Amount, PayMode FROM tblBillShare WHERE TranID = ? ORDER BY ShareNo", tranId)
                : new DataTable();
            // a bill splits by the value each share paid; a bill without shares counts once, in full
            var parts = shares.Rows.Count == 0
                ? new List<(int, decimal)> { (Db.Int(b["CustomerID"]), 1m) }
                : shares.Rows.Cast<DataRow>().Select(s => (Db.Int(s["CustomerID"]),
                    grand == 0 ? 0 : Db.Dec(s["Amount"]) / grand)).ToList();
            // Skips parts whose customer id is zero or less, so walk-in bills add to nobody. When
            // GrandTotal is 0 every part is 0, so each customer gains a bill but no amounts. For
            // example, grand 1000 split into shares of 600 and 400 gives parts 0.6 and 0.4.
            foreach (var (customer, part) in parts.Where(w => w.Item1 > 0))
            {
                var s = Of(customer);
                s.Bills++;
                s.Gross += Sales.R2(gross * part);
                s.Discount += Sales.R2(discount * part);
                s.Points += Sales.R2(points * part);
                s.Net += Sales.R2(grand * part);
                // Checked on each part, so every customer on a split bill gets that bill's date as
                // a candidate for Last.
                var last = Convert.ToDateTime(b["BillDate"]);
                if (last > s.Last) s.Last = last;

                // how the amount was paid: what was recorded, else what the header says
                var methods = paid.TryGetValue(tranId, out var m) ? m
                    : new Dictionary<string, decimal> { [Sales.PayName(Db.Str(b["PaymentMode"]))] = grand };
                // Scales one mode's recorded amount by this customer's part. A mode the bill does
                // not have gives 0.
                decimal M(string mode) => Sales.R2((methods.TryGetValue(mode, out var v) ? v : 0) * part);
                s.Cash += M("Cash"); s.Upi += M("UPI"); s.Card += M("Card");
                s.Credit += M("Credit"); s.Other += M("Cheque") + M("Not recorded");

                // A partial return total takes priority, with the refund count raised only if
                // tblRefund also lists the bill. A bill only in tblRefund counts as a full refund.
                // For example, grand 500 with part 0.4 adds Sales.R2(200).
                if (partRefunds.TryGetValue(tranId, out decimal back))
                {
                    if (refunded.Contains(tranId)) s.Refunded++;
                    s.Refunds += Sales.R2(back * part);
                }
                else if (refunded.Contains(tranId))
                {
                    s.Refunded++;
                    s.Refunds += Sales.R2(grand * part);
                }
            }
        }
        return spend;
    }

    /// <summary>Who spent what in the period, and how they split what they spent.</summary>
    public static Report CustomerSpending(DateTime from, DateTime to)
    {
        // Both syncs run before Spending reads the bills.
        BillStock.SyncQuietly(); Sales.Sync();
        var spend = Spending(from, to);

        // Column order and types here must match the values passed to t.Rows.Add below, one for
        // one.
        var t = Table("Customer", "Mobile", "Bills:i", "Gross:n", "Discount:n", "Points used:n", "Net:n",
            "Cash:n", "UPI:n", "Card:n", "Credit:n", "Received (credit paid):n", "Owes now:n", "Refunded bills:i", "Refunded:n",
            "Points now:n", "Last visit");
        // Only customers that Sales.Customers("") returns and that have spending are listed,
        // highest Net first. The summary count uses spend.Count, which also includes any customer
        // id that list does not return.
        foreach (var c in Sales.Customers("").Where(c => spend.ContainsKey(c.Id)).OrderByDescending(c => spend[c.Id].Net))
        {
            var s = spend[c.Id];
            // Runs one query per listed customer to total the RECEIPT credits entered in the
            // period.
            decimal received = Db.Dec(Db.ReadScalar("SELECT SUM(Credit) FROM tblCustomerLedger " +
                "WHERE CustomerID = ? AND Kind = 'RECEIPT' AND EntryDate >= ? AND EntryDate < ?", c.Id, from.Date, T(to)));
            // "Owes now" and "Points now" are current balances from Sales, not limited to the
            // period. The other amounts come from the period's Spend.
            t.Rows.Add(c.Name, c.Mobile, s.Bills, s.Gross, s.Discount, s.Points, s.Net, s.Cash, s.Upi, s.Card, s.Credit,
                received, Sales.Balance(c.Id), s.Refunded, s.Refunds, Sales.Points(c.Id), s.Last.ToString("dd/MM/yyyy"));
        }
        var r = new Report { Title = "Customer-wise spending " + Period(from, to) };
        r.Add("Customers who bought", spend.Count.ToString(Inv));
        // Adds up the per-share bill counts, so a bill split between two customers counts twice
        // here.
        r.Add("Their bills (a bill split into shares counts for each share's customer)", spend.Values.Sum(v => v.Bills).ToString(Inv));
        r.Add("Net spent (bill totals)", spend.Values.Sum(v => v.Net));
        r.Add("Refunded", spend.Values.Sum(v => v.Refunds));
        r.Tables.Add(("Customers", t));
        return r;
    }

    /// <summary>Bill numbers that are gone: a KOT cancelled without a bill, or a bill deleted.</summary>
    public static Report NumberGaps()
    {
        var list = Table("Series", "Number", "Status");
        foreach (var s in BillNumbers.All)
        {
            // The pattern asks for the series prefix followed by a digit. With an empty prefix, it
            // matches bill numbers that start with a digit.
            string like = s.Prefix == "" ? "[0-9]%" : s.Prefix + "[0-9]%";
            // N comes back as a number from VAL, and it is converted through decimal to an int
            // bill number.
            int n(DataRow r) => (int)Db.Dec(r["N"]);
            // MID starts one character after the prefix, so with prefix "T" and BillNo "T42", VAL
            // reads 42. DISTINCT and the set remove repeated numbers.
            var used = new HashSet<int>(Db.Read(
                $"SELECT DISTINCT VAL(MID(BillNo, {s.Prefix.Length + 1})) AS N FROM tblTranMaster " +
                $"WHERE TranType IN ({s.TranTypes}) AND BillNo LIKE ?", like).Rows.Cast<DataRow>().Select(n));
            // The same number extraction, run on the backup table, tells which missing numbers
            // once existed.
            var deleted = new HashSet<int>(Db.Read(
                $"SELECT DISTINCT VAL(MID(BillNo, {s.Prefix.Length + 1})) AS N FROM Backup_tblTranMaster " +
                $"WHERE TranType IN ({s.TranTypes}) AND BillNo LIKE ?", like).Rows.Cast<DataRow>().Select(n));
            // Takes the larger of the highest used number and the series counter, so numbers
            // handed out after the last saved bill are still checked.
            int top = Math.Max(used.Count == 0 ? 0 : used.Max(), BillNumbers.Counter(s.Type));
            // The 5000-row cap counts rows across all series together, so later series may be cut
            // short once earlier ones fill it.
            for (int i = 1; i <= top && list.Rows.Count < 5000; i++)
            {
                if (used.Contains(i)) continue;
                // A missing number is labelled a cancelled KOT when the backup holds a TranType 1
                // row with exactly that BillNo. It is a deleted bill when it appears only as
                // another type in the backup, and a skip when the backup lacks it entirely.
                string note = deleted.Contains(i)
                    ? (Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM Backup_tblTranMaster WHERE TranType = 1 AND BillNo = ?", s.Prefix + i)) > 0 ? "KOT cancelled" : "Bill deleted (copy kept)")
                    : "Skipped (not issued; see BILL NUMBER SKIPPED / CHANGED in the audit log)";
                list.Rows.Add(s.Name, s.Prefix + i, note);
            }
        }
        var r = new Report { Title = "Bill number gaps" };
        r.Add("Missing numbers", list.Rows.Count.ToString(Inv));
        r.Tables.Add(("Numbers not on any bill or KOT", list));
        return r;
    }

    /// <summary>Bills with a discount or a complimentary value.</summary>
    public static Report DiscountsAndComplimentary(DateTime from, DateTime to)
    {
        // Joins each bill to its lines and groups one row per bill. HAVING keeps bills whose line
        // discounts add up to something other than zero, and the bracketed aliases become the
        // column headings.
        var sale = Db.Read(
            "SELECT M.BillDate AS [Date], M.BillNo AS Bill, M.disper AS [Bill discount %], " +
            "SUM(D.DiscountAmount) AS [Discount], SUM(D.Qty*D.Rate) AS [Gross], M.GrandTotal AS [Total] " +
            "FROM tblTranMaster M, tblTranDetail D WHERE D.TranID = M.ID AND M.TranType IN (2,3) " +
            "AND M.BillDate >= ? AND M.BillDate < ? GROUP BY M.ID, M.BillDate, M.BillNo, M.disper, M.GrandTotal " +
            "HAVING SUM(D.DiscountAmount) <> 0 ORDER BY M.ID", from.Date, T(to));
        // Complimentary bills are TranType 4, valued at their GrandTotal.
        var comp = Db.Read(
            "SELECT M.BillDate AS [Date], M.BillNo AS Bill, M.GrandTotal AS [Value] " +
            "FROM tblTranMaster M WHERE M.TranType = 4 AND M.BillDate >= ? AND M.BillDate < ? ORDER BY M.ID",
            from.Date, T(to));
        var r = new Report { Title = "Discounts and complimentary " + Period(from, to) };
        r.Add("Bills with a discount", sale.Rows.Count.ToString(Inv));
        r.Add("Discount given", sale.Rows.Cast<DataRow>().Sum(x => Db.Dec(x["Discount"])));
        r.Add("Complimentary bills", comp.Rows.Count.ToString(Inv));
        r.Add("Complimentary value", comp.Rows.Cast<DataRow>().Sum(x => Db.Dec(x["Value"])));
        r.Tables.Add(("Discounts", sale));
        r.Tables.Add(("Complimentary", comp));
        return r;
    }

    /// <summary>All tendered bills and returns against payment methods.</summary>
    public static Report PaymentReconciliation(DateTime from, DateTime to)
    {
        BillStock.SyncQuietly(); Sales.Sync();
        var bills = Db.Read("SELECT ID, PaymentMode, GrandTotal FROM tblTranMaster WHERE TranType IN (2,3) AND BillDate >= ? AND BillDate < ?",
            from.Date, T(to));
        // what each bill recorded as paid, in parts; a bill with no receipt counts whole, on its header's mode
        var paid = Sales.PaymentsOf(bills.Rows.Cast<DataRow>().Select(r => Db.Int(r["ID"])));
        // Holds totals per payment-mode name across all bills, including modes that get no row in
        // the table below.
        var modes = new Dictionary<string, decimal>();
        foreach (DataRow b in bills.Rows)
        {
            // Uses the recorded payment parts when they exist. Otherwise the whole GrandTotal goes
            // to the header mode's name.
            var methods = paid.TryGetValue(Db.Int(b["ID"]), out var m) ? m
                : new Dictionary<string, decimal> { [Sales.PayName(Db.Str(b["PaymentMode"]))] = Db.Dec(b["GrandTotal"]) };
            foreach (var x in methods)
                modes[x.Key] = (modes.TryGetValue(x.Key, out decimal v) ? v : 0) + x.Value;
        }
        // Refund rows for the same window, read through their PayMode and Amt columns.
        var refunds = Sales.RefundsByMode(from, T(to));
        // Sums the RECEIPT credits, meaning credit collected, taken in one stored mode during the
        // period.
        decimal R(string mode) => Db.Dec(Db.ReadScalar(
            "SELECT SUM(Credit) FROM tblCustomerLedger WHERE Kind = 'RECEIPT' AND PayMode = ? AND EntryDate >= ? AND EntryDate < ?",
            mode, from.Date, T(to)));
        // Matches the refund mode without regard to case and sums its amounts.
        decimal F(string mode) => refunds.Rows.Cast<DataRow>()
            .Where(r => string.Equals(Db.Str(r["PayMode"]), mode, StringComparison.OrdinalIgnoreCase)).Sum(r => Db.Dec(r["Amt"]));

        var t = Table("Mode", "Billed:n", "Credit collected:n", "Refunds:n", "Net received:n");
        // The label is the key used in modes, and the mode is the stored code used in the ledger
        // and refund rows. Credit has an empty code, so it gets no collections or refunds and a
        // net of 0, because credit is not money received.
        foreach (var (label, mode) in new[] { ("Cash", "CASH"), ("UPI", "UPI"), ("Card", "CARD"), ("Cheque", "CHEQUE"), ("Credit", "") })
        {
            decimal billed = modes.TryGetValue(label, out var v) ? v : 0;
            decimal collected = mode == "" ? 0 : R(mode), refund = mode == "" ? 0 : F(mode);
            // Refunds are shown negative. For example, Cash billed 10000, collected 2000 and
            // refunded 500 gives a net of 11500.
            t.Rows.Add(label, billed, collected, -refund, label == "Credit" ? 0 : billed + collected - refund);
        }
        var r = new Report { Title = "Payment reconciliation " + Period(from, to) };
        r.Add("Bills", bills.Rows.Count.ToString(Inv));
        r.Add("Billed (bill totals)", bills.Rows.Cast<DataRow>().Sum(x => Db.Dec(x["GrandTotal"])));
        // Sums every mode in modes, not just the five rows in the table, so modes such as "Not
        // recorded" are included.
        r.Add("Billed by mode (adds up to the bill totals)", modes.Values.Sum());
        r.Add("Put on customers' accounts (credit)", modes.TryGetValue("Credit", out decimal cr) ? cr : 0);
        r.Tables.Add(("By payment mode", t));

        // The per-receipt sections below run only when Sales.Available28 is true.
        if (Sales.Available28)
        {
            // Each receipt split, with the PC it was rung on and the cashier who rang it
            var rows = Db.Read(
                "SELECT P.TranID, M.BillNo, IIF(PM.MethodName IS NULL, '', PM.MethodName) AS Method, " +
                "P.PayMode, P.Amount, P.Reference, P.Status, P.Terminal, P.UserName " +
                "FROM (tblBillPayment P INNER JOIN tblTranMaster M ON P.TranID = M.ID) " +
                "LEFT JOIN tblPaymentMethod PM ON P.MethodID = PM.ID " +
                "WHERE M.TranType IN (2,3) AND M.BillDate >= ? AND M.BillDate < ? ORDER BY M.BillNo, P.[LineNo]",
                from.Date, T(to));
            var byMethod = Table("Method", "Kind", "PC", "Cashier", "Parts:i", "Amount:n", "Pending:n");
            // Groups receipt parts by method, kind, PC and cashier, then orders them by kind and
            // method. The kind is the display name from Sales.PayName.
            foreach (var g in rows.Rows.Cast<DataRow>()
                .GroupBy(r => (Method: Db.Str(r["Method"]), Kind: Sales.PayName(Db.Str(r["PayMode"])), Pc: Db.Str(r["Terminal"]), User: Db.Str(r["UserName"])))
                .OrderBy(g => g.Key.Kind).ThenBy(g => g.Key.Method))
                byMethod.Rows.Add(g.Key.Method == "" ? g.Key.Kind : g.Key.Method, g.Key.Kind, g.Key.Pc, g.Key.User,
                    g.Count(), g.Sum(r => Db.Dec(r["Amount"])), g.Where(r => Db.Str(r["Status"]) == "PENDING").Sum(r => Db.Dec(r["Amount"])));
            r.Tables.Add(("By payment method, PC and cashier", byMethod));

            // Money not yet received
            var pending = Table("Bill", "Method", "Amount:n", "Reference", "PC", "Cashier");
            foreach (DataRow row in rows.Rows)
                if (Db.Str(row["Status"]) == "PENDING")
                    pending.Rows.Add(Db.Str(row["BillNo"]), Db.Str(row["Method"]), Db.Dec(row["Amount"]),
                        Db.Str(row["Reference"]), Db.Str(row["Terminal"]), Db.Str(row["UserName"]));
            r.Add("Payments pending (not received yet)", pending.Rows.Cast<DataRow>().Sum(x => Db.Dec(x["Amount"])));
            r.Tables.Add(("Payments pending - SAVED BILLS > Payments > Mark received", pending));

            // Lists only parts that carry a non-empty reference.
            var refs = Table("Bill", "Method", "Amount:n", "Reference");
            foreach (DataRow row in rows.Rows)
                if (Db.Str(row["Reference"]) != "")
                    refs.Rows.Add(Db.Str(row["BillNo"]), Db.Str(row["Method"]), Db.Dec(row["Amount"]), Db.Str(row["Reference"]));
            r.Tables.Add(("Payment references", refs));
        }
        return r;
    }

    /// <summary>Customers with two or more bills in the period.</summary>
    public static Report RepeatCustomers(DateTime from, DateTime to)
    {
        var spend = Spending(from, to);   // the ONE model: a share counts for its paying member
        var t = Table("Customer", "Mobile", "Bills:i", "Net:n", "Average bill:n", "Last visit");
        // Requiring two or more bills also keeps the average below from dividing by zero.
        foreach (var c in Sales.Customers("").Where(c => spend.TryGetValue(c.Id, out var v) && v.Bills >= 2)
                     .OrderByDescending(c => spend[c.Id].Bills))
            t.Rows.Add(c.Name, c.Mobile, spend[c.Id].Bills, spend[c.Id].Net,
                Sales.R2(spend[c.Id].Net / spend[c.Id].Bills), spend[c.Id].Last.ToString("dd/MM/yyyy"));
        var r = new Report { Title = "Repeat customers " + Period(from, to) };
        r.Add("Customers with 2 or more bills", t.Rows.Count.ToString(Inv));
        r.Add("Of all customers who bought", spend.Count.ToString(Inv));
        r.Tables.Add(("Repeat customers", t));
        return r;
    }

    /// <summary>Everything this customer bought, bill by bill.</summary>
    public static Report CustomerHistory(int customerId, DateTime from, DateTime to)
    {
        // Throws when the id matches no customer, before any bill is read.
        var c = Sales.CustomerById(customerId) ?? throw new InventoryException("Choose the customer.");
        var t = Table("Date", "Bill", "Items", "Amount:n", "Points used:n", "Payment");
        // a bill counts for its paying member as a whole if they paid it alone, or their share if the bill was split
        var seen = new SortedSet<int>();
        foreach (DataRow r in Db.Read("SELECT ID FROM tblTranMaster WHERE TranType IN (2,3) " +
            "AND BillDate >= ? AND BillDate < ? AND CustomerID = ?", from.Date, T(to), customerId).Rows)
            seen.Add(Db.Int(r["ID"]));
        if (Sales.Available26)
            foreach (DataRow r in Db.Read("SELECT DISTINCT S.TranID FROM tblBillShare S, tblTranMaster M " +
                "WHERE S.TranID = M.ID AND S.CustomerID = ? AND M.BillDate >= ? AND M.BillDate < ?",
                customerId, from.Date, T(to)).Rows)
                seen.Add(Db.Int(r["TranID"]));
        foreach (int tranId in seen)
        {
            var m = Db.Read("SELECT * FROM tblTranMaster WHERE ID = ?", tranId).Rows[0];
            // Lists each line as quantity, with no decimals, then "x" and the item name.
            var items = string.Join(", ", Db.Read("SELECT I.ItemName, D.Qty FROM tblTranDetail D, tblItem I " +
                "WHERE D.ItemID = I.ID AND D.TranID = ?", tranId).Rows.Cast<DataRow>().Select(x => $"{Db.Dec(x["Qty"]):0} x {Db.Str(x["ItemName"])}"));
            // Reads only this customer's shares of the bill.
            var shares = Sales.Available26
                ? Db.Read("SELECT ShareNo, Amount, PayMode FROM tblBillShare WHERE TranID = ? AND CustomerID = ?", tranId, customerId)
                : new DataTable();
            // When this customer has no share row, the whole bill is shown with its points and
            // header mode. Otherwise there is one row per share, with points shown as 0.
            var whole = shares.Rows.Count == 0;
            if (whole)
                t.Rows.Add(Convert.ToDateTime(m["BillDate"]).ToString("dd/MM/yyyy"), Db.Str(m["BillNo"]), items,
                    Db.Dec(m["GrandTotal"]), Db.Dec(m["pointamt"]), Sales.PayName(Db.Str(m["PaymentMode"])));
            else foreach (DataRow s in shares.Rows)
                t.Rows.Add(Convert.ToDateTime(m["BillDate"]).ToString("dd/MM/yyyy"), Db.Str(m["BillNo"]) + $" share {Db.Int(s["ShareNo"])}", items,
                    Db.Dec(s["Amount"]), 0m, Sales.PayName(Db.Str(s["PayMode"])));
        }
        var rep = new Report { Title = $"Purchase history: {c.Name} ({c.Mobile}) {Period(from, to)}" };
        rep.Add("Bills and shares", t.Rows.Count.ToString(Inv));
        // The direct cast works because the Amount column was created as decimal.
        rep.Add("Amount", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Amount"]));
        rep.Add("Owes now", Sales.Balance(customerId));
        rep.Add("Points now", Sales.Points(customerId).ToString("0.##", Inv));
        rep.Tables.Add(("Bills", t));
        return rep;
    }

    /// <summary>Credit invoices still owed, with the collections applied to them.</summary>
    public static Report OutstandingByInvoice(DateTime from, DateTime to)
    {
        BillStock.SyncQuietly(); Sales.Sync();
        var dues = Table("Customer", "Mobile", "Bill", "Date", "Credit:n", "Collected:n", "Due:n");
        // Checks every customer's open credit bills, keeping those with a due or a paid amount.
        // This list is not limited to the period, unlike the collections below.
        foreach (var c in Sales.Customers(""))
            foreach (var b in Sales.OpenCreditBills(c.Id).Where(b => b.Due != 0 || b.Paid != 0))
                dues.Rows.Add(c.Name, c.Mobile, b.BillNo, b.Date == DateTime.MinValue ? "" : b.Date.ToString("dd/MM/yyyy"), b.Credit, b.Paid, b.Due);
        var coll = Table("Date", "Customer", "Bill", "Method", "Amount:n", "Note");
        // Ties each receipt allocation to its ledger entry through Token. The LEFT JOIN keeps
        // allocations that have no matching bill, which show a blank bill number.
        if (Sales.Available28)
            foreach (DataRow r in Db.Read(
                "SELECT L.EntryDate, C.MainName, M.BillNo, L.PayMode, A.Amount, L.Narration " +
                "FROM ((tblReceiptAlloc A INNER JOIN tblCustomerLedger L ON L.Token = A.Token) " +
                "INNER JOIN tblClient C ON A.CustomerID = C.ID) LEFT JOIN tblTranMaster M ON A.TranID = M.ID " +
                "WHERE L.Kind = 'RECEIPT' AND L.EntryDate >= ? AND L.EntryDate < ? ORDER BY L.EntryDate, A.ID",
                from.Date, T(to)).Rows)
                coll.Rows.Add(r["EntryDate"] is DateTime d ? d.ToString("dd/MM/yyyy") : "", Db.Str(r["MainName"]),
                    Db.Str(r["BillNo"]), Db.Str(r["PayMode"]), Db.Dec(r["Amount"]), Db.Str(r["Narration"]));
        var rep = new Report { Title = "Outstanding by invoice and collections " + Period(from, to) };
        // The count takes only positive dues, but the total below adds every due, including
        // negatives.
        rep.Add("Credit bills with something due", dues.Rows.Cast<DataRow>().Count(r => (decimal)r["Due"] > 0).ToString(Inv));
        rep.Add("Total due (receivable)", dues.Rows.Cast<DataRow>().Sum(r => (decimal)r["Due"]));
        rep.Add("Collected in the period", coll.Rows.Cast<DataRow>().Sum(r => (decimal)r["Amount"]));
        // Adds one summary line per collection method, taken from the rows already listed.
        foreach (var g in coll.Rows.Cast<DataRow>().GroupBy(r => (string)r["Method"]))
            rep.Add("Collected by " + g.Key, g.Sum(r => (decimal)r["Amount"]));
        rep.Tables.Add(("Credit bills (invoice by invoice)", dues));
        rep.Tables.Add(("Collections against invoices", coll));
        return rep;
    }

    /// <summary>What the point balances are worth in rupees.</summary>
    public static Report LoyaltyLiability()
    {
        BillStock.SyncQuietly(); Sales.Sync();
        var rules = Loyalty.Rules();
        var t = Table("Customer", "Mobile", "Points:n", "Worth:n");
        // Sums the loyalty points per customer, dropping zero balances, largest first. Worth is
        // points times the current point value, so 250 points at 0.5 is worth 125.
        foreach (DataRow r in Db.Read("SELECT C.ID, C.MainName, C.ContactMobile, SUM(L.Points) AS P " +
            "FROM tblClient C, tblLoyalty L WHERE L.CustomerID = C.ID GROUP BY C.ID, C.MainName, C.ContactMobile " +
            "HAVING SUM(L.Points) <> 0 ORDER BY SUM(L.Points) DESC").Rows)
            t.Rows.Add(Db.Str(r["MainName"]), Db.Str(r["ContactMobile"]), Db.Dec(r["P"]), Sales.R2(Db.Dec(r["P"]) * rules.PointValue));
        var rep = new Report { Title = "Loyalty liability" };
        // Shows the point value with up to four decimal places.
        rep.Add("Point value now", $"Rs {rules.PointValue:0.####}");
        rep.Add("Points held by customers", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Points"]).ToString("0.##", Inv));
        rep.Add("Worth (what the restaurant owes in discounts)", t.Rows.Cast<DataRow>().Sum(x => (decimal)x["Worth"]));
        rep.Tables.Add(("Customers", t));
        return rep;
    }

    /// <summary>Tables: how many bills and how much each table made.</summary>
    public static Report TableTurnover(DateTime from, DateTime to)
    {
        var t = Table("Table", "Bills:i", "Amount:n", "Average bill:n", "Average minutes (first KOT to bill)");
        // Counts and totals TranType 3 bills per table. Tables with no bills in the period do not
        // appear.
        foreach (DataRow r in Db.Read("SELECT T.ID, T.TableName, COUNT(M.ID) AS N, SUM(M.GrandTotal) AS A " +
            "FROM tblTableName T, tblTranMaster M WHERE M.TableIDNo = T.ID AND M.TranType = 3 AND M.BillDate >= ? AND M.BillDate < ? " +
            "GROUP BY T.ID, T.TableName ORDER BY COUNT(M.ID) DESC", from.Date, T(to)).Rows)
        {
            var mins = new List<double>();
            // Fetches each table bill one at a time to measure how long it stayed open.
            foreach (DataRow b in Db.Read("SELECT ID, OpenedAt FROM tblTranMaster WHERE TranType = 3 AND TableIDNo = ? AND BillDate >= ? AND BillDate < ?",
                Db.Int(r["ID"]), from.Date, T(to)).Rows)
                if (b["OpenedAt"] is DateTime billed && Db.ReadScalar(
                        "SELECT MIN(M.OpenedAt) FROM tblTranMaster M, tblTranDetail D, tblTranDetail L " +
                        "WHERE L.TranID = ? AND D.ID = L.KotID AND M.ID = D.TranID", Db.Int(b["ID"])) is DateTime sat && sat <= billed)
                    mins.Add((billed - sat).TotalMinutes);
            int n = Db.Int(r["N"]); decimal amt = Db.Dec(r["A"]);
            // The average is rounded to whole minutes. The cell is left blank when no bill could
            // be measured.
            t.Rows.Add(Db.Str(r["TableName"]), n, amt, n == 0 ? 0 : Sales.R2(amt / n), mins.Count == 0 ? "" : mins.Average().ToString("0", Inv));
        }
        var rep = new Report { Title = "Table occupancy and turnover " + Period(from, to) };
        // The int cast relies on the Bills column created with the ":i" spec.
        rep.Add("Table bills", t.Rows.Cast<DataRow>().Sum(x => (int)x["Bills"]).ToString(Inv));
        rep.Tables.Add(("Tables", t));
        return rep;
    }
}
