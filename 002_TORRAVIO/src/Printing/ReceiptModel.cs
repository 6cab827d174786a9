/*
 * Builds one read-only snapshot of a finished bill and turns it into either a filled report or
 * ESC/POS text. Load is the only factory: it reads the bill master row, company info, item lines,
 * modifier and combo parts, payments, split shares, the customer's credit balance and the UPI
 * amount. Graphic and Text both read only these fields, so a receipt looks the same on screen and
 * on the thermal printer. They share the tax and payment rows: TaxLines feeds the graphic tax
 * subreport, and PaymentLines feeds both layouts.
 */
using TORRAVIO.Reporting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Inventory;

namespace TORRAVIO.Printing
{
    /// Everything a receipt needs, loaded once, used by both the graphic and ESC/POS paths.
    public sealed class ReceiptModel
    {
        /// <summary>
        /// Invariant culture keeps the points and grand total strings using a dot decimal whatever
        /// the machine's locale is.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public int TranId;
        public int TranType;
        public string BillNo = "", DocKind = "", OrderType = "";
        public DateTime When;
        /// <summary>Company letter heading.</summary>
        public string Company = "", Address = "", City = "", Phone = "", Gstin = "", VatTin = "", Fssai = "";
        public string Table = "", Waiter = "", Customer = "", Mobile = "";
        public int CustomerId;
        /// <summary>
        /// Tendered and Change are totals over every cash payment row on the bill, not the values
        /// of a single row.
        /// </summary>
        public decimal Points, PointsValue, Service, Grand, Tendered, Change;
        public List<BillLine> Lines = new();
        public string PayMode = "";
        /// <summary>(name, amount, method, reference, status) - every payment on the bill.</summary>
        public List<(string Name, decimal Amount, string Method, string Reference, string Status)> Payments = new();
        public List<(string Name, decimal Amount)> Shares = new();
        /// <summary>
        /// Keyed by the bill line's detail ID, and holds either its modifiers or its combo contents
        /// as name and quantity pairs, which are printed indented under that line.
        /// </summary>
        public Dictionary<int, List<(string, decimal)>> ComboParts = new();
        public decimal UpiAmount;
        public string UpiLink = "";
        public string Footer1 = "", Footer2 = "";
        /// <summary>
        /// Both are null unless Load found credit on a bill with a customer and the owed note is
        /// turned on; when one is set, the other is set too.
        /// </summary>
        public decimal? OnCredit, OwedNow;
        public bool Complimentary => TranType == 4;
        public bool Vat => DocKind == "VAT";

        /// <summary>
        /// Zero amounts are skipped, so a charge that does not apply never becomes a row; other
        /// amounts go through Sales.R2 first.
        /// </summary>
        static void AddLine(string name, decimal amt, ref List<(string, decimal)> list) { if (amt != 0) list.Add((name, Sales.R2(amt))); }
        public decimal Taxable => Lines.Sum(l => l.Taxable);
        public decimal Discount => Lines.Sum(l => l.Discount);
        /// <summary>
        /// The gap between the stored grand total and the recomputed one, for example a grand of
        /// 500 against lines of 499.60 with no service or points gives 0.40.
        /// </summary>
        public decimal RoundOff => Sales.R2(Grand - (Lines.Sum(l => l.Total) + Service - PointsValue));

        /// <summary>
        /// Throws InventoryException if the ID has no bill or if it is a KOT; the checks after it
        /// rely on the master row being read first.
        /// </summary>
        public static ReceiptModel Load(int tranId)
        {
            var dt = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId);
            // Col returns an empty string for a column the table lacks, so older schemas without
            // DocKind or customer columns still load.
            if (dt.Rows.Count == 0) throw new InventoryException("The bill does not exist."); string Col(string c) => dt.Rows[0].Table.Columns.Contains(c) ? Db.Str(dt.Rows[0][c]) : "";
            var r = dt.Rows[0];
            var m = new ReceiptModel
            {
                TranId = tranId, TranType = Db.Int(r["TranType"]), BillNo = Db.Str(r["BillNo"]), DocKind = Col("DocKind"),
                Customer = Col("customer_name"), Mobile = Col("customer_no"), CustomerId = r.Table.Columns.Contains("CustomerID") ? Db.Int(r["CustomerID"]) : 0,
                Points = Db.Dec(r["PointsApplied"]), PointsValue = Db.Dec(r["pointamt"]),
                Service = r.Table.Columns.Contains("serv") ? Db.Dec(r["serv"]) : 0,
                Grand = Db.Dec(r["GrandTotal"]), PayMode = Db.Str(r["PaymentMode"])
            };
            // Checked after the object is built because TranType comes from the row inside the
            // initializer.
            if (m.TranType == 1) throw new InventoryException("This is a KOT, not a bill.");
            var bd = r["BillDate"];
            DateTime d = bd is DateTime dd ? dd.Date : DateTime.Today;
            // OpenedAt is preferred when present; otherwise the bill date's day part is used, and
            // today when that is not a date.
            m.When = r.Table.Columns.Contains("OpenedAt") && r["OpenedAt"] is DateTime oa ? oa : d;
            m.Table = Db.Str(Db.ReadScalar("SELECT TOP 1 TableName FROM tblTableName WHERE ID=?", Db.Int(r["TableIDNo"])));
            m.Waiter = Db.Str(Db.ReadScalar("SELECT TOP 1 WaiterName FROM tblWaiter WHERE ID=?", Db.Int(r["WaiterID"])));
            var otype = Col("OrderType");
            // For example, TranType 3 with no OrderType column and table "T4" gives Dine-in, while
            // the same bill with no table gives Take-away.
            m.OrderType = m.TranType == 4 ? "Complimentary" : m.TranType == 2 ? "Counter"
                : otype == "TakeAway" || Col("TakeAway") == "1" ? "Take-away" : m.Table != "" || otype == "DineIn" ? "Dine-in" : "Take-away";

            var ci = Db.Read("SELECT TOP 1 * FROM tblCompanyInfo");
            if (ci.Rows.Count > 0)
            {
                var c = ci.Rows[0]; string C(string n) => c.Table.Columns.Contains(n) ? Db.Str(c[n]) : "";
                m.Company = C("CompanyName"); m.Address = C("Address"); m.City = (C("CityName") + " " + C("Pincode")).Trim();
                m.Phone = C("PhoneNo"); m.Gstin = C("Website"); m.Footer1 = C("gline1"); m.Footer2 = C("gline2");
            }
            m.VatTin = RedesignHooks.VatTin(); m.Fssai = PrinterStore.Setting("Fssai", "");
            m.Lines = Sales.Lines(tranId);

            // Modifiers are read first and combo contents second, so for a combo item its contents
            // replace any modifiers in ComboParts.
            foreach (var l in m.Lines)
            {
                if (Modifiers.Available)
                {
                    // A bill line may point at its KOT line; the parts are stored against that
                    // KOT's transaction, and the bill's own ID is used when there is no KOT.
                    var kot = Db.Int(Db.ReadScalar("SELECT KotID FROM tblTranDetail WHERE ID=?", l.DetailId));
                    var ttid = kot > 0 ? Db.Int(Db.ReadScalar("SELECT TranID FROM tblTranDetail WHERE ID=?", kot)) : 0;
                    var mods = Modifiers.Lines(ttid > 0 ? ttid : tranId, l.ItemId, l.Qty, false);
                    if (mods.Count > 0) m.ComboParts[l.DetailId] = mods;
                }
                if (!Combos.Available || !Combos.IsCombo(l.ItemId)) continue;
                var k = Db.Int(Db.ReadScalar("SELECT KotID FROM tblTranDetail WHERE ID=?", l.DetailId));
                var t = k > 0 ? Db.Int(Db.ReadScalar("SELECT TranID FROM tblTranDetail WHERE ID=?", k)) : 0;
                var comp = Combos.Contents(l.DetailId, t > 0 ? t : tranId, l.ItemId, l.Qty, false);
                if (comp.Count > 0) m.ComboParts[l.DetailId] = comp;
            }
            if (Sales.Available)
            {
                var methods = PaymentMethods.All(false);
                foreach (DataRow p in Db.Read("SELECT * FROM tblBillPayment WHERE TranID=? ORDER BY ID", tranId).Rows)
                {
                    string cn(string c) => p.Table.Columns.Contains(c) ? Db.Str(p[c]) : "";
                    // The catalog method name comes from MethodID, and it stays blank when the
                    // column is missing or the ID matches no method.
                    var catalog = methods.FirstOrDefault(x => x.Id == Db.Int(p.Table.Columns.Contains("MethodID") ? p["MethodID"] : 0))?.Name ?? "";
                    // A blank status reads as PAID, so only rows marked otherwise can show up as
                    // pending.
                    m.Payments.Add((Sales.PayName(Db.Str(p["PayMode"])), Db.Dec(p["Amount"]), catalog,
                        cn("Reference"), cn("Status") == "" ? "PAID" : cn("Status")));
                    if (Db.Int(p["PayMode"]) == (int)TORRAVIO.Inventory.PayMode.Cash) { m.Tendered += Db.Dec(p["Tendered"]); m.Change += Db.Dec(p["ChangeDue"]); }
                }
            }
            if (Sales.Available26)
                foreach (DataRow s in Db.Read("SELECT ShareNo, Amount, CustomerID, PayMode FROM tblBillShare WHERE TranID=? ORDER BY ShareNo", tranId).Rows)
                    m.Shares.Add(($"Share {Db.Int(s["ShareNo"])}" + (Sales.CustomerById(Db.Int(s["CustomerID"])) is { } ws ? " " + ws.Name : "") + " (" + Sales.PayName(Db.Str(s["PayMode"])) + ")", Db.Dec(s["Amount"])));

            // Credit is taken from the payment rows named Credit; a bill with none whose pay mode
            // is "2" counts its whole grand total as credit.
            var creditPaid = m.Payments.Where(p => p.Name == "Credit").Sum(p => p.Amount);
            if (creditPaid == 0 && m.PayMode == "2") creditPaid = m.Grand;
            // The credit note: what this bill left on the tab, and the running balance.
            if (creditPaid > 0 && m.CustomerId > 0 && PrinterStore.Setting("ReceiptShowOwed", "1") == "1")
            {
                // Counts only postings that have not been reversed, so a reversed post makes the
                // credit be added to the balance again.
                var posted = Sales.Available && Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblBillPost WHERE BillKey=? AND ReversedAt IS NULL", Sales.Key(tranId, m.BillNo))) > 0;
                m.OnCredit = creditPaid;
                // Read after the journal post, so the balance already includes what was just
                // charged; only a bill that never reached the ledger still needs it added on.
                m.OwedNow = Sales.Balance(m.CustomerId) + (posted ? 0 : creditPaid);
            }
            // Runs after the credit note is worked out, so hiding payments still keeps the owed
            // lines; PaymentLines then falls back to the single Paid by row.
            if (PrinterStore.Setting("ReceiptShowPayments", "1") != "1") { m.Payments.Clear(); m.Tendered = m.Change = 0; }
            m.UpiAmount = UpiQr.AmountOnBill(tranId);
            // If the link cannot be built, the amount is zeroed so neither layout prints a QR
            // code.
            if (m.UpiAmount > 0) try { m.UpiLink = UpiQr.Link(m.UpiAmount, m.BillNo); } catch { m.UpiAmount = 0; }
            return m;
        }

        /// <summary>
        /// Used only by the text layout; Graphic sets the document title itself, and only for VAT
        /// and complimentary bills.
        /// </summary>
        string Title => Complimentary ? "COMPLIMENTARY" : Vat ? "VAT INVOICE" : "TAX INVOICE";

        /// <summary>The report, fully filled. Rendering is left to the caller (screen or printer).</summary>
        public ReportDocument Graphic(int copy, double width)
        {
            // TableBill is set only for table-type transactions that actually resolved a table
            // name.
            var report = new DuplicateBill { Copy = copy, TableBill = TranType == (int)TORRAVIO.Inventory.TranType.Table && Table != "", Width = width };
            var o = report.ReportDefinition.ReportObjects;
            o["txtCompanyName"].Text = Company; o["txtAddress"].Text = Address; o["txtNumber"].Text = Phone; o["GSTINNO"].Text = Gstin;
            // On VAT bills the tax ID label and value switch to the VAT TIN, replacing the GSTIN
            // that was just set.
            if (Vat) { o["txtDocTitle"].Text = "VAT INVOICE"; o["txtTaxIdLabel"].Text = "VAT TIN"; o["GSTINNO"].Text = VatTin; }
            else if (Complimentary) o["txtDocTitle"].Text = "COMPLIMENTARY";
            o["txtFssai"].Text = Fssai; o["txtBillNo"].Text = BillNo; o["txtDate"].Text = When.ToString("dd/MM/yyyy");
            o["txtTime"].Text = When.ToString("hh:mm tt"); o["txttablename"].Text = Table; o["txtwaiterName"].Text = Waiter;
            o["txtCstName"].Text = Customer; o["txtContactNo"].Text = EscPos.MaskMobile(Mobile);
            if (Points > 0) { o["txtReedem"].Text = Points.ToString("0.##", Inv); o["txtAmountPoints"].Text = PointsValue.ToString("0.00", Inv); }
            o["txtGuidLine1"].Text = Footer1; o["txtGuidLine2"].Text = Footer2;

            // The Description column has no type, so string names and the indented part rows fit
            // the same table.
            var items = new DataTable();
            items.Columns.Add("Description"); items.Columns.Add("Qty", typeof(double));
            items.Columns.Add("Rate", typeof(double)); items.Columns.Add("Amount", typeof(double));
            foreach (var l in Lines)
            {
                items.Rows.Add(l.Item, (double)l.Qty, (double)l.Rate, (double)l.Amount);
                if (ComboParts.TryGetValue(l.DetailId, out var comp))
                    foreach (var (n, q) in comp) items.Rows.Add("  + " + n, (double)q, DBNull.Value, DBNull.Value);
            }
            var tax = new DataTable();
            tax.Columns.Add("GrandTotal"); tax.Columns.Add("TaxName"); tax.Columns.Add("TaxAmount", typeof(double));
            foreach (var (name, amt) in TaxLines()) tax.Rows.Add(null, name, (double)amt);
            foreach (var (name, amt) in Shares) tax.Rows.Add(null, name, (double)amt);
            // The grand total goes last, on its own row with no tax name, after the tax lines and
            // share rows.
            tax.Rows.Add(Grand.ToString("0.00", Inv), null, DBNull.Value);

            report.SetDataSource(items);
            report.OpenSubreport("CrySubSaleTax.rpt").SetDataSource(tax);
            foreach (var p in PaymentLines()) report.AfterTotal.Add(p);
            if (UpiAmount > 0) { report.UpiQr = UpiQr.Image(UpiLink, 4); report.UpiQrCaption = $"Scan to pay Rs {UpiAmount:0.00} by UPI"; }
            return report;
        }

        /// <summary>Tax and charge lines the way the bill shows them. Zero rates are dropped.</summary>
        IEnumerable<(string, decimal)> TaxLines()
        {
            // Rows come out in a fixed order: discount, CGST, SGST, VAT, other charges, service
            // and then points, with points and discount made negative.
            var list = new List<(string, decimal)>();
            if (Discount != 0) AddLine("Discount", -Discount, ref list);
            // Lines are grouped by rate, so two lines at 2.5% with taxable 100 and 200 become one
            // row "CGST @ 2.5% on 300.00" with their tax summed.
            foreach (var g in Lines.Where(l => l.CgstPer != 0).GroupBy(l => l.CgstPer))
                AddLine($"CGST @ {g.Key:0.##}% on {g.Sum(l => l.Taxable):0.00}", g.Sum(l => l.Cgst), ref list);
            foreach (var g in Lines.Where(l => l.SgstPer != 0).GroupBy(l => l.SgstPer))
                AddLine($"SGST @ {g.Key:0.##}% on {g.Sum(l => l.Taxable):0.00}", g.Sum(l => l.Sgst), ref list);
            foreach (var g in Lines.Where(l => l.VatPer != 0).GroupBy(l => l.VatPer))
                AddLine($"VAT @ {g.Key:0.##}% on {g.Sum(l => l.Taxable):0.00}", g.Sum(l => l.Vat), ref list);
            // Other charges are grouped by name, and a blank name is shown as CESS.
            foreach (var g in Lines.Where(l => l.Other != 0).GroupBy(l => l.OtherName == "" ? "CESS" : l.OtherName))
                AddLine(g.Key, g.Sum(l => l.Other), ref list);
            AddLine("Service charge", Service, ref list);
            AddLine("Points used", -PointsValue, ref list);
            return list;
        }

        /// <summary>The payment rows, the same both ways.</summary>
        IEnumerable<(string, string)> PaymentLines()
        {
            if (Payments.Count > 0)
                foreach (var (name, amt, method, reference, status) in Payments)
                {
                    // The catalog method is shown in brackets only when it adds something beyond
                    // the pay name.
                    yield return ("Paid " + name + (method != "" && method != name ? " (" + method + ")" : "")
                        + (status == "PENDING" ? " - PENDING" : ""), EscPos.Money(amt));
                    if (reference != "") yield return ("  Ref " + reference, "");
                }
            else if (!Complimentary)
                yield return ("Paid by", Sales.PayName(PayMode));
            if (Tendered > 0)
            {
                yield return ("Cash given", EscPos.Money(Tendered)); yield return ("Change", EscPos.Money(Change));
            }
            if (OnCredit.HasValue)
            {
                yield return ("On credit (this bill)", EscPos.Money(OnCredit.Value));
                // The null-forgiving read relies on Load setting OwedNow whenever it sets
                // OnCredit.
                yield return ("Owed now", EscPos.Money(OwedNow!.Value));
            }
        }

        /// <summary>The same layout as plain text, for the thermal printer. Width in characters.</summary>
        public EscPos Text(int columns, int copy)
        {
            // Every chained call writes into this one buffer, so the order of calls is the print
            // order.
            var r = new EscPos(columns);
            r.Center().Bold().Size(17).Line(Company).Size(0).Bold(false);
            // Multi-line addresses are printed one line each, with carriage returns removed and
            // blank lines dropped.
            foreach (var a in Address.Replace("\r", "").Split('\n').Where(s => s.Trim() != ""))
                r.Line(a.Trim());
            if (City != "") r.Line(City);
            if (Phone != "") r.Line("Ph: " + Phone);
            // A VAT bill never prints the GSTIN, even when the VAT TIN is blank.
            if (Vat) { if (VatTin != "") r.Line("VAT/TIN: " + VatTin); }
            else if (Gstin != "") r.Line("GSTIN: " + Gstin);
            if (Fssai != "") r.Line("FSSAI: " + Fssai);
            r.Bold().Line(Title).Bold(false);
            if (copy > 0) r.Line($"*** DUPLICATE - COPY {copy} ***");

            r.Center(false).Rule();
            // The time here is 24-hour and culture-fixed, unlike the graphic layout's 12-hour
            // time.
            r.LR("Bill: " + BillNo, When.ToString("dd/MM/yyyy HH:mm", Inv));
            // When there is no table, the order type takes the left side of the row.
            r.LR(Table != "" ? "Table: " + Table : OrderType, Waiter != "" ? "Waiter: " + Waiter : "");
            if (OrderType == "Take-away") r.Line("TAKE-AWAY");
            r.Rule();
            foreach (var l in Lines)
            {
                r.Line(l.Item);
                // The amount printed is net of the line discount, and the discount percent appears
                // only when it is positive.
                r.LR("  " + EscPos.Qty(l.Qty) + " x " + EscPos.Money(l.Rate)
                     + (l.DiscountPer > 0 ? " -" + EscPos.Pct(l.DiscountPer) + "%" : ""), EscPos.Money(l.Amount - l.Discount));
                if (ComboParts.TryGetValue(l.DetailId, out var comp))
                    foreach (var (n, q) in comp) r.Line("    + " + EscPos.Qty(q) + " " + n);
            }
            r.Rule();
            r.LR("Taxable amount", EscPos.Money(Taxable));
            // Shown for information only, because the line amounts above are already net of it.
            if (Discount > 0) r.LR("Discount included", EscPos.Money(Discount));
            // Groups by the full set of rates, so lines with the same CGST but a different VAT
            // rate print as separate rows, unlike TaxLines.
            foreach (var g in Lines.GroupBy(l => (l.CgstPer, l.SgstPer, l.VatPer)))
            {
                if (g.Key.VatPer > 0) r.LR("VAT " + EscPos.Pct(g.Key.VatPer) + "%", EscPos.Money(g.Sum(l => l.Vat)));
                if (g.Key.CgstPer > 0) r.LR("CGST " + EscPos.Pct(g.Key.CgstPer) + "%", EscPos.Money(g.Sum(l => l.Cgst)));
                if (g.Key.SgstPer > 0) r.LR("SGST " + EscPos.Pct(g.Key.SgstPer) + "%", EscPos.Money(g.Sum(l => l.Sgst)));
            }
            foreach (var g in Lines.Where(l => l.Other != 0).GroupBy(l => l.OtherName == "" ? "CESS" : l.OtherName))
                r.LR(g.Key, EscPos.Money(g.Sum(l => l.Other)));
            if (Service != 0) r.LR("Service charge", EscPos.Money(Service));
            if (PointsValue > 0) r.LR("Points used (" + EscPos.Qty(Points) + ")", "-" + EscPos.Money(PointsValue));
            // Printed only when the recomputed total and the stored grand total differ.
            if (RoundOff != 0) r.LR("Round off", EscPos.Money(RoundOff));
            r.Bold().Size(1).LR("TOTAL", "Rs " + EscPos.Money(Grand)).Size(0).Bold(false);
            r.Rule();

            // The share rows repeat what the tax subreport shows in the graphic layout, under a
            // heading with their count.
            if (Shares.Count > 0)
            {
                r.Line($"SPLIT INTO {Shares.Count} SHARES");
                foreach (var (name, amt) in Shares) r.LR("  " + name, EscPos.Money(amt));
                r.Rule();
            }
            foreach (var (label, val) in PaymentLines()) r.LR(label, val);
            if (Customer != "") r.LR("Customer", Customer);
            if (Mobile != "") r.LR("Mobile", EscPos.MaskMobile(Mobile));

            // The pay-by-UPI code: only when something is still owed on the bill.
            r.Center();
            if (UpiAmount > 0) { r.Bold().Line("Scan to pay Rs " + EscPos.Money(UpiAmount) + " by UPI").Bold(false); r.Qr(UpiLink); r.Line(UpiQr.Vpa); r.Rule(); }
            if (Footer1 != "") r.Line(Footer1);
            if (Footer2 != "") r.Line(Footer2);
            // The default thank-you line is added only when neither footer already contains
            // "thank" in any case.
            if ((Footer1 + Footer2).IndexOf("thank", StringComparison.OrdinalIgnoreCase) < 0) r.Line("Thank You! Visit Again");
            // Three blank lines are fed before cutting.
            r.Center(false).Feed(3).Cut();
            return r;
        }
    }
}
