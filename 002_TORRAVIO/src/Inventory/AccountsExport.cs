using System.IO;

namespace TORRAVIO.Inventory;

/// <summary>
/// Tally shipment of the books: every sale, receipt, purchase, credit note and
/// payment in the period as double-entry vouchers, written twice - as Tally ERP 9 /
/// Tally Prime vouchers XML (Tally's own importer: Gateway of Tally > Import Data >
/// Vouchers) and as a day-book CSV for a spreadsheet or another system. Every
/// ledger name comes from the one Ledgers map, and the whole point is that no value
/// is re-derived here: tax from the stored CGST/SGST/IGST, the bill from its header,
/// credit notes from the stamped return, everything trialled before a file is written.
/// </summary>
public static class AccountsExport
{
    /// <summary>
    /// The invariant culture keeps a point as the decimal separator in both files, whatever the
    /// machine's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The ledger names in Tally, in one place. Change the spelling and it
    /// changes everywhere.</summary>
    public static readonly Dictionary<string, string> Ledgers = new()
    {
        ["CASH"] = "Cash",
        ["UPI"] = "UPI Collections",
        ["CARD"] = "Card Collections",
        ["CHEQUE"] = "Cheques in Hand",
        ["OTHER"] = "Other Collections",
        ["SALES"] = "Sales",
        ["CGST"] = "Output CGST",
        ["SGST"] = "Output SGST",
        ["VAT"] = "Output VAT",
        ["CESS"] = "Output Cess",
        ["SERVICE"] = "Service Charge",
        ["POINTS"] = "Loyalty Points Redeemed",
        ["ROUND"] = "Round Off",
        ["RETURNS"] = "Sales Returns",
        ["RETURNTAX"] = "Output Tax Reversed (returns)",
        ["REFUNDDUE"] = "Refunds Payable (provider)",
        ["PURCHASE"] = "Purchases",
        ["INPUTTAX"] = "Input Tax",
        ["FREIGHT"] = "Purchase Expenses",
        ["WASTAGE"] = "Stock Wastage",
        ["STOCK"] = "Stock in Hand",
        ["CREDITORS"] = "Sundry Creditors",
        ["DEBTORS"] = "Credit Customers",
    };

    /// <summary>The collection ledger for one payment mode.</summary>
    static string Money(string mode) => (mode ?? "").ToUpperInvariant() switch
    {
        "CASH" or "0" => Ledgers["CASH"],
        "UPI" or "4" => Ledgers["UPI"],
        "CARD" or "1" => Ledgers["CARD"],
        "CHEQUE" or "3" => Ledgers["CHEQUE"],
        _ => Ledgers["OTHER"],
    };

    /// <summary>A customer's own ledger: the walk-in bucket or name + mobile.</summary>
    static string CustomerName(int id)
    {
        // Id 0 is the walk-in customer. An id that no longer resolves also goes to the shared
        // bucket rather than to a named ledger.
        if (id == 0) return Ledgers["DEBTORS"];
        var c = Sales.CustomerById(id);
        return c == null ? Ledgers["DEBTORS"] : c.Name + " (" + c.Mobile + ")";
    }

    /// <summary>Every voucher in the period, in Tally terms: sales (with tax and their
    /// receipts), receipts (credit collected), credit notes, payments (refund or supplier),
    /// purchases, cancelled purchases and stock journals.</summary>
    public static List<Voucher> Vouchers(DateTime from, DateTime to)
    {
        BillStock.SyncQuietly();
        // The upper bound is the day after the end date and the comparison is exclusive, so
        // entries with any time on the last day are included. Both ends drop their time of day.
        var f = from.Date; var t = to.Date.AddDays(1);
        var list = new List<Voucher>();
        bool s8 = Taxes.HasS8;

        // -- every bill of type 2 or 3
        var bills = Db.Read(
            "SELECT * FROM tblTranMaster WHERE TranType IN (2,3) AND BillDate>=? AND BillDate<? ORDER BY BillDate, ID",
            f, t);
        // The payment splits are fetched once for every bill in the period, not one query per
        // bill.
        var splits = Sales.PaymentsOf(bills.Rows.Cast<System.Data.DataRow>().Select(r => Db.Int(r["ID"])));
        foreach (System.Data.DataRow b in bills.Rows)
        {
            int tranId = Db.Int(b["ID"]);
            var v = new Voucher { Type = "Sales", No = Db.Str(b["BillNo"]),
                Date = Convert.ToDateTime(b["BillDate"]), Narration = "Bill " + Db.Str(b["BillNo"]) };
            // the lines, straight from the stored amounts and the stored split
            var lines = Db.Read(
                "SELECT SUM(Qty*Rate-DiscountAmount) AS N, SUM(CGSTAmt) AS C, SUM(SGSTAmt) AS S, SUM(IGSTAmt) AS V"
                + (s8 ? ", SUM(OtherTaxAmt) AS O" : "") + " FROM tblTranDetail WHERE TranID=?", tranId).Rows[0];
            decimal net = Db.Dec(lines["N"]), c = Db.Dec(lines["C"]), sg = Db.Dec(lines["S"]),
                iv = Db.Dec(lines["V"]), cess = s8 ? Db.Dec(lines["O"]) : 0;
            decimal total = Db.Dec(b["GrandTotal"]), pts = Db.Dec(b["pointamt"]);
            // Service charge is optional in the bill table, and a bill without the column
            // contributes 0.
            decimal service = b.Table.Columns.Contains("serv") ? Db.Dec(b["serv"]) : 0;
            // receipts: the recorded split, or the bill's own mode when none was recorded
            var paid = splits.TryGetValue(tranId, out var ps) ? ps
                : new Dictionary<string, decimal> { [Sales.PayName(Db.Str(b["PaymentMode"]))] = total };
            foreach (var (name, amount) in paid)
            {
                if (name == "Credit")
                {
                    // a credit bill is a debit against the customer's own account
                    int cu = Db.Int(Db.ReadScalar("SELECT TOP 1 CustomerID FROM tblBillPayment WHERE TranID=? AND PayMode=2 AND CustomerID>0", tranId));
                    // This uses the customer recorded on the credit payment, or the bill's own
                    // customer when none was recorded. Customer 0 lands in the shared Credit
                    // Customers ledger.
                    if (cu == 0) cu = Db.Int(b["CustomerID"]);
                    v.Add(CustomerName(cu), amount, 0); v.Party = CustomerName(cu);
                }
                else
                    v.Add(Money(name == "Card" ? "CARD" : name == "UPI" ? "UPI" : name == "Cheque" ? "CHEQUE"
                        : name == "Cash" ? "CASH" : "OTHER"), amount, 0);
            }
            // Points redeemed are a debit. They stand in for money the customer did not pay, so
            // together with the receipts they match the sales and tax credits.
            v.Add(Ledgers["POINTS"], pts, 0);
            v.Add(Ledgers["SALES"], 0, net).Add(Ledgers["CGST"], 0, c).Add(Ledgers["SGST"], 0, sg)
             .Add(Ledgers["VAT"], 0, iv).Add(Ledgers["CESS"], 0, cess).Add(Ledgers["SERVICE"], 0, service);
            // the bill's own rounding, so the voucher balances to the paisa
            decimal rounding = Sales.R2(v.Dr - v.Cr);
            // A positive difference means the debits exceed the credits, so the difference is
            // credited to Round Off, and a negative one is debited. For example, if receipts are
            // 119.00 and the credits sum to 118.60, then 0.40 is credited and both sides come to
            // 119.00.
            if (rounding != 0) v.Add(Ledgers["ROUND"], rounding < 0 ? -rounding : 0, rounding > 0 ? rounding : 0);
            // A bill with no credit portion is a cash-party voucher for Tally, whatever modes it
            // was actually paid in.
            if (v.Party == "") v.Party = Money("CASH");
            list.Add(v);
        }

        // -- every receipt against a credit bill or an account
        foreach (System.Data.DataRow r in Db.Read(
            "SELECT ID, CustomerID, EntryDate, Credit, PayMode, Narration FROM tblCustomerLedger WHERE Kind='RECEIPT' AND EntryDate>=? AND EntryDate<? ORDER BY EntryDate, ID",
            f, t).Rows)
        {
            string name = CustomerName(Db.Int(r["CustomerID"]));
            list.Add(new Voucher { Type = "Receipt", No = "RC" + Db.Int(r["ID"]), Date = Convert.ToDateTime(r["EntryDate"]),
                Party = name, Narration = "Credit collected " + Db.Str(r["Narration"]) }
                .Add(Money(Db.Str(r["PayMode"])), Db.Dec(r["Credit"]), 0).Add(name, 0, Db.Dec(r["Credit"])));
        }

        if (Sales.Available30)
        {
            // -- every return, as the credit note the ledger holds (where 3.0 moved the tax this is the stamped amounts)
            foreach (System.Data.DataRow r in Db.Read(
                "SELECT * FROM tblReturn WHERE ReturnDate>=? AND ReturnDate<? ORDER BY ReturnDate, ID", f, t).Rows)
            {
                int rid = Db.Int(r["ID"]); int tranId = Db.Int(r["TranID"]);
                var v = new Voucher { Type = "Credit Note", No = $"{Db.Str(r["BillNo"])}/R{Db.Int(r["Seq"])}",
                    Date = Convert.ToDateTime(r["ReturnDate"]), Narration = "Refund of bill " + Db.Str(r["BillNo"]) + ": " + Db.Str(r["Reason"]) };
                // The stored Amount includes the tax, so Returns takes the net figure and the tax
                // is reversed on its own line. Together they debit the full Amount.
                v.Add(Ledgers["RETURNS"], Db.Dec(r["Amount"]) - Db.Dec(r["Tax"]), 0).Add(Ledgers["RETURNTAX"], Db.Dec(r["Tax"]), 0);
                int custId = Db.Int(Db.ReadScalar("SELECT TOP 1 CustomerID FROM tblCustomerLedger WHERE TranID=? AND Kind='CREDIT SALE'", tranId));
                foreach (System.Data.DataRow p in Db.Read("SELECT PayMode, Amount, Status, DoneDate FROM tblRefundPart WHERE ReturnID=? ORDER BY [LineNo]", rid).Rows)
                {
                    string mode = Db.Str(p["PayMode"]); string status = Db.Str(p["Status"]);
                    // A replaced part has been superseded by another part, so it is not counted.
                    if (status == "REPLACED") continue;
                    // Refunds to a credit note or an account go to the customer's ledger. An
                    // ACCOUNT refund with no credit-sale customer falls back to the bill's own
                    // customer. Provider refunds not done on the return's day sit in Refunds Payable, and
                    // everything else leaves the money ledger of its mode.
                    string against = mode == "CREDIT NOTE" || mode == "ACCOUNT" ? CustomerName(mode == "ACCOUNT" && custId == 0
                            ? Db.Int(Db.ReadScalar("SELECT CustomerID FROM tblTranMaster WHERE ID=?", tranId)) : custId)
                        : status == "REQUESTED" || status == "FAILED"
                            || (status == "CONFIRMED" && p["DoneDate"] is DateTime dd && dd != Convert.ToDateTime(r["ReturnDate"])) ? Ledgers["REFUNDDUE"]
                        : Money(mode);
                    v.Add(against, 0, Db.Dec(p["Amount"]));
                }
                decimal rounding = Sales.R2(v.Dr - v.Cr);
                if (rounding != 0) v.Add(Ledgers["ROUND"], rounding < 0 ? -rounding : 0, rounding > 0 ? rounding : 0);
                // The first two lines are always Returns and Tax Reversed. The party is whatever
                // was credited next, which is the first refund part that was not skipped, or Round
                // Off when none remains.
                v.Party = v.Lines.Skip(2).Select(x => x.Ledger).FirstOrDefault() ?? "";
                list.Add(v);
            }
            // -- every confirmed provider refund, on the day it confirmed (when not the same day as the return)
            foreach (System.Data.DataRow p in Db.Read(
                "SELECT P.ID, P.PayMode, P.Amount, P.DoneDate, P.Reference, R.BillNo FROM tblRefundPart P INNER JOIN tblReturn R ON P.ReturnID=R.ID WHERE P.Status='CONFIRMED' AND P.DoneDate>=? AND P.DoneDate<? AND P.DoneDate<>R.ReturnDate", f, t).Rows)
                list.Add(new Voucher { Type = "Payment", No = "RF" + Db.Int(p["ID"]), Date = Convert.ToDateTime(p["DoneDate"]),
                    Party = Ledgers["REFUNDDUE"], Narration = "Refund of bill " + Db.Str(p["BillNo"]) + " confirmed " + Db.Str(p["Reference"]) }
                    .Add(Ledgers["REFUNDDUE"], Db.Dec(p["Amount"]), 0).Add(Money(Db.Str(p["PayMode"])), 0, Db.Dec(p["Amount"])));
        }

        // -- the purchase invoices the owner entered by hand: purchase + input tax (+ expenses) to the supplier
        foreach (System.Data.DataRow p in Db.Read(
            "SELECT P.*, S.SupplierName FROM tblPurchaseInv P LEFT JOIN tblSupplier S ON P.SupplierID=S.ID WHERE P.Status IN (1,2) AND P.InvoiceDate>=? AND P.InvoiceDate<? ORDER BY P.InvoiceDate, P.ID",
            f, t).Rows)
        {
            // An invoice without a supplier name posts to Sundry Creditors.
            string party = Db.Str(p["SupplierName"]) is { Length: > 0 } sn ? sn : Ledgers["CREDITORS"];
            list.Add(new Voucher { Type = "Purchase", No = Db.Str(p["InvoiceNo"]), Date = Convert.ToDateTime(p["InvoiceDate"]),
                    Party = party, Narration = "Purchase invoice " + Db.Str(p["InvoiceNo"]) }
                .Add(Ledgers["PURCHASE"], Db.Dec(p["SubTotal"]), 0).Add(Ledgers["INPUTTAX"], Db.Dec(p["TaxAmount"]), 0)
                .Add(Ledgers["FREIGHT"], Db.Dec(p["OtherCharges"]), 0).Add(party, 0, Db.Dec(p["Total"])));
        }
        // -- every cancelled purchase invoice, reversed on the day it was cancelled
        foreach (System.Data.DataRow p in Db.Read(
            "SELECT P.*, S.SupplierName FROM tblPurchaseInv P LEFT JOIN tblSupplier S ON P.SupplierID=S.ID WHERE P.Status=2 AND P.CancelledAt>=? AND P.CancelledAt<? ORDER BY P.CancelledAt",
            f, t).Rows)
        {
            string party = Db.Str(p["SupplierName"]) is { Length: > 0 } sn ? sn : Ledgers["CREDITORS"];
            // The cancellation timestamp is cut to its date, so the voucher carries the day only.
            list.Add(new Voucher { Type = "Journal", No = "CAN-" + Db.Str(p["InvoiceNo"]), Date = Convert.ToDateTime(p["CancelledAt"]).Date,
                    Party = party, Narration = "Purchase invoice cancelled: " + Db.Str(p["CancelReason"]) }
                .Add(party, Db.Dec(p["Total"]), 0).Add(Ledgers["PURCHASE"], 0, Db.Dec(p["SubTotal"]))
                .Add(Ledgers["INPUTTAX"], 0, Db.Dec(p["TaxAmount"])).Add(Ledgers["FREIGHT"], 0, Db.Dec(p["OtherCharges"])));
        }

        // -- every payment made to a supplier and every refund a supplier paid back
        foreach (System.Data.DataRow l in Db.Read(
            "SELECT L.*, S.SupplierName FROM tblSupplierLedger L LEFT JOIN tblSupplier S ON L.SupplierID=S.ID WHERE L.Kind IN ('PAYMENT','REFUND') AND L.EntryDate>=? AND L.EntryDate<? ORDER BY L.EntryDate, L.ID",
            f, t).Rows)
        {
            string party = Db.Str(l["SupplierName"]) is { Length: > 0 } sn ? sn : Ledgers["CREDITORS"];
            bool refund = Db.Str(l["Kind"]) == "REFUND";
            decimal amount = refund ? Db.Dec(l["Credit"]) : Db.Dec(l["Debit"]);
            var trv = new Voucher { Type = refund ? "Receipt" : "Payment", No = (refund ? "SR" : "SP") + Db.Int(l["ID"]),
                Date = Convert.ToDateTime(l["EntryDate"]), Party = party, Narration = Db.Str(l["Narration"]) };
            // A supplier refund brings money in against the supplier, and a payment sends it out,
            // so the two sides swap.
            if (refund) trv.Add(Money(Db.Str(l["PayMode"])), amount, 0).Add(party, 0, amount);
            else trv.Add(party, amount, 0).Add(Money(Db.Str(l["PayMode"])), 0, amount);
            list.Add(trv);
        }

        // -- owner-entered stock movements: only the wastage and other rows that carry a value
        foreach (System.Data.DataRow k in Db.Read(
            "SELECT L.ID, L.EntryDate, L.Kind, L.Amount, L.[Note], I.ItemName FROM tblStockLedger L INNER JOIN tblItem I ON L.ItemID=I.ID WHERE L.RefType IN ('ADJUST','MENUWASTE') AND L.EntryDate>=? AND L.EntryDate<? ORDER BY L.EntryDate, L.ID",
            f, t).Rows)
        {
            decimal amount = Db.Dec(k["Amount"]);
            // Movements carrying no value are left out, since they would give an empty journal.
            if (amount == 0) continue;
            var v = new Voucher { Type = "Journal", No = "ST" + Db.Int(k["ID"]), Date = Convert.ToDateTime(k["EntryDate"]),
                Party = "", Narration = $"{Db.Str(k["Kind"])} {Db.Str(k["ItemName"])}: {Db.Str(k["Note"])}" };
            // A negative amount is stock lost, so it is debited to Wastage out of Stock. A
            // positive amount puts value back into Stock.
            if (amount < 0) v.Add(Ledgers["WASTAGE"], -amount, 0).Add(Ledgers["STOCK"], 0, -amount);
            else v.Add(Ledgers["STOCK"], amount, 0).Add(Ledgers["WASTAGE"], 0, amount);
            list.Add(v);
        }

        return list;
    }

    /// <summary>
    /// Writes both deliverables for the period and returns the files and the trial
    /// summary the dialog shows. Every voucher is trialled first: nothing that does
    /// not balance to the paisa is written.
    /// </summary>
    public static (string tallyXml, string dayBookCsv, Report summary) Export(DateTime from, DateTime to, string folder)
    {
        var vouchers = Vouchers(from, to);
        var off = vouchers.Where(v => !v.Balanced).ToList();
        // The balance check runs before the folder or any file is touched. One voucher out by a
        // paisa means neither file is written.
        if (off.Count > 0) throw new InventoryException($"{off.Count} voucher(s) do not balance (first: {off[0].Type} {off[0].No}); nothing exported.");
        Directory.CreateDirectory(folder);
        string stamp = $"{from:yyyyMMdd}-{to:yyyyMMdd}";
        string xmlPath = Path.Combine(folder, "RetailKeyDine-Tally-" + stamp + ".xml");
        string csvPath = Path.Combine(folder, "RetailKeyDine-DayBook-" + stamp + ".csv");

        static string E(string s) => System.Security.SecurityElement.Escape(s ?? "");
        // CSV fields containing a comma, a quote or a newline are quoted, with any inner quotes
        // doubled.
        static string Q(string s) => (s ?? "").IndexOfAny([',', '"', '\n']) < 0 ? s ?? "" : "\"" + s!.Replace("\"", "\"\"") + "\"";

        // -- Tally's own import format: one VOUCHER per entry, debits positive in its amount namespace
        var xml = new System.Text.StringBuilder();
        xml.AppendLine("<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME></REQUESTDESC><REQUESTDATA>");
        foreach (var v in vouchers)
        {
            xml.Append($"<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><VOUCHER VCHTYPE=\"{E(v.Type)}\" ACTION=\"Create\"><DATE>{v.Date:yyyyMMdd}</DATE><VOUCHERTYPENAME>{E(v.Type)}</VOUCHERTYPENAME>");
            xml.Append($"<VOUCHERNUMBER>{E(v.No)}</VOUCHERNUMBER><PARTYLEDGERNAME>{E(v.Party)}</PARTYLEDGERNAME><NARRATION>{E(v.Narration)}</NARRATION>");
            foreach (var (name, dr, cr) in v.Lines)
            {
                // Tally reads a debit as a negative amount flagged deemed-positive, and a credit
                // as a plain positive amount. For example, Dr 118.00 is written as Yes and
                // -118.00, and Cr 100.00 as No and 100.00. A line with both sides zero comes out
                // as No and 0.00.
                xml.Append($"<ALLLEDGERENTRIES.LIST><LEDGERNAME>{E(name)}</LEDGERNAME><ISDEEMEDPOSITIVE>{(dr > 0 ? "Yes" : "No")}</ISDEEMEDPOSITIVE><AMOUNT>{(dr > 0 ? -dr : cr).ToString("0.00", Inv)}</AMOUNT></ALLLEDGERENTRIES.LIST>");
            }
            xml.AppendLine("</VOUCHER></TALLYMESSAGE>");
        }
        xml.AppendLine("</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>");
        // The XML is written without a byte-order mark. The CSV below is written with one, so
        // spreadsheet programs read it as UTF-8.
        File.WriteAllText(xmlPath, xml.ToString(), new System.Text.UTF8Encoding(false));

        // -- the same books as a flat table for a spreadsheet (one row per ledger entry)
        var csv = new System.Text.StringBuilder("Date,Type,No,Party,Ledger,Debit,Credit,Narration\r\n");
        foreach (var v in vouchers)
            foreach (var (name, dr, cr) in v.Lines)
                csv.Append($"{v.Date:dd/MM/yyyy},{Q(v.Type)},{Q(v.No)},{Q(v.Party)},{Q(name)},{dr.ToString("0.00", Inv)},{cr.ToString("0.00", Inv)},{Q(v.Narration)}\r\n");
        // Rows end in CRLF, with the header row included.
        File.WriteAllText(csvPath, csv.ToString(), new System.Text.UTF8Encoding(true));

        // -- the trial of the whole export, by ledger and by voucher type
        var summary = new Report { Title = $"Accounts export {from:dd/MM/yyyy} - {to:dd/MM/yyyy}" };
        summary.Add("Vouchers", vouchers.Count.ToString(Inv));
        foreach (var g in vouchers.GroupBy(v => v.Type))
            summary.Add($"{g.Key} vouchers ({g.Count()})", g.Sum(v => v.Dr));
        // This is only reached once the check above has passed, so the literal holds for every
        // summary that is returned.
        summary.Add("All vouchers balance (debit = credit)", "yes");
        var byLedger = new System.Data.DataTable();
        foreach (string col in new[] { "Ledger", "Debit", "Credit" }) byLedger.Columns.Add(col, col == "Ledger" ? typeof(string) : typeof(decimal));
        // Lines are grouped by ledger name, so every line posted to a ledger name adds into one
        // row. The rows are in name order.
        foreach (var g in vouchers.SelectMany(v => v.Lines).GroupBy(l => l.Ledger).OrderBy(g => g.Key))
            byLedger.Rows.Add(g.Key, g.Sum(l => l.Dr), g.Sum(l => l.Cr));
        summary.Tables.Add(("Totals by ledger (trial of the export)", byLedger));
        summary.Add("Files", Path.GetFileName(xmlPath) + ", " + Path.GetFileName(csvPath));
        return (xmlPath, csvPath, summary);
    }
}
