/*
 * Runs three end-to-end scenarios in sequence through windows, the StockPlus and UpiQr services
 * and direct SQL, recording each result as an expected pipe-joined string against an actual one
 * built in the same field order. Qa31Stock sets stock minimums, orders the low items, receives the
 * purchase order in two portions as batches CH-1 and CH-2, writes off CH-1, then reads the menu
 * engineering and sales-by-hour reports. Later steps depend on earlier ones: the purchase order
 * id, the Cheese line and the two batches carry forward, so the order of steps matters. Qa31Upi
 * validates the UPI settings and checks the QR on the payment panel and the receipt under the
 * three modes, restoring PENDING at the end. QaConcurrentSaves uses thread-pool tasks as separate
 * PCs to check that bill saves wait for a held number counter and never share a bill number.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORRAVIO.Inventory;

namespace TORRAVIO;

static partial class E2EScenarios
{
    // --- Batch 31 (2026-05), Subproject 5: alerts, purchase orders, batches, menu engineering & UPI ---

    // § 6.2 Stock movements (29) + § 6.3 Purchase orders (36) + § 6.4 Batches (30):
    // alerts (below minimum, expiring within 3 days), order the low items, a
    // supplier purchase order, receive into stock in partial portions, expiring
    // and expired batches, write off a batch at cost.
    async static Task Qa31Stock()
    {
        // The same supplier name is used for both alert rows and for ordering, so the generated
        // purchase order goes to one supplier.
        string supplier = Stock.Suppliers(true).First().Name;
        // Baseline in grams; C31-02 compares the later rise with the ordered quantity times 1000.
        // For example, 5 kg ordered should give a rise of 5000.
        decimal cheese0 = StockOf("Cheese");
        // Cheese's minimum is set to 5000 g with a suggested reorder of 2000 g;
        // Meal Bun's minimum is set to 1.
        var alerts = await E2E.Open<StockAlertsWindow>();
        await E2E.Do("ALERTS: Cheese minimum 5000 g", () => alerts.Par("Cheese", "5000", "2000", supplier));
        await E2E.Do("ALERTS: Meal Bun minimum 1", () => alerts.Par("Meal Bun", "1", "10", supplier));
        // Read before CloseAll and kept only for the detail text.
        int lowCount = alerts.LowCount;
        await E2E.Do("ALERTS: screenshot", () => E2E.Snap(alerts, "manual31_stockalerts"));
        await E2E.CloseAll();
        // Queried after the windows close, so it reflects the saved minimums rather than the open
        // window.
        var low = StockPlus.Low();
        // On a mismatch the actual banner text replaces "yes", so the failure shows what the
        // banner said.
        T("C31-01", "STOCK ALERTS: Cheese (stock below 5000 g) is low - to order at least the reorder quantity or back to the minimum; Meal Bun (minimum 1) is not; the Home banner names the low items",
            "yes|no|yes", (low.Any(p => p.Item == "Cheese" && p.ToOrder >= 2000) ? "yes" : "no") + "|" + (low.Any(p => p.Item == "Meal Bun") ? "yes" : "no") + "|"
            + (StockPlus.Alert().Contains("below the minimum stock") ? "yes" : StockPlus.Alert()),
            lowCount + " low; cheese " + S(cheese0) + " g");

        var ordering = await E2E.Open<StockAlertsWindow>();
        await E2E.Do("ALERTS: order what is low", () => ordering.OrderLow(supplier));
        // LastPo must be read before CloseAll disposes the window.
        int poId = ordering.LastPo;
        await E2E.CloseAll();
        var po = StockPlus.LoadPo(poId);
        // Captured before any receipt; its Id and Qty drive both portions and the over-receipt
        // attempt.
        PoLine cheeseLine = po.Lines.First(l => l.Item == "Cheese");
        var purchase = await E2E.Open<PurchaseOrdersWindow>();
        await E2E.Do("PO: open and send", () => { purchase.Open(poId); purchase.SendNow(); });
        string changeRefused = "";
        // Saving a sent order is expected to throw InventoryException; changeRefused stays empty
        // if it does not.
        try { StockPlus.SavePo(StockPlus.LoadPo(poId)); }
        catch (InventoryException e) { changeRefused = e.Message; }

        // CH-1 expires in 2 days, inside the 3-day expiry window that C31-03 relies on.
        await E2E.Do("PO: receive 1 kg (CH-1)", () =>
        { purchase.Open(poId); purchase.Got("Cheese", "1", "CH-1", DateTime.Today.AddDays(2)); purchase.ReceiveNow("QA31-PO-1"); });
        // Read between the two portions, when the expected status is PARTIAL.
        string afterFirst = StockPlus.LoadPo(poId).Status;
        string over = "";
        // One unit is already received, so asking for the full line quantity again exceeds what is
        // still due. The receipt number QA31-PO-X is kept out of the posted-bill count below.
        try { StockPlus.Receive(poId, [new PoReceipt(cheeseLine.Id, cheeseLine.Qty, "")], "QA31-PO-X", DateTime.Today, true); }
        catch (InventoryException e) { over = e.Message; }
        // Receives the remainder, for example 4 when Qty is 5, as CH-2 with a 10-day expiry,
        // leaving nothing due.
        await E2E.Do("PO: receive the rest (CH-2)", () =>
        { purchase.Open(poId); purchase.Got("Cheese", S(cheeseLine.Qty - 1), "CH-2", DateTime.Today.AddDays(10)); purchase.ReceiveNow("QA31-PO-2"); });
        await E2E.Do("PO: screenshot", () => E2E.Snap(purchase, "manual31_po"));
        await E2E.CloseAll();
        var after = StockPlus.LoadPo(poId);
        // Only the two real receipt numbers are counted; the expected value is 2.
        int postedBills = (int)E2E.Num(E2E.Scalar("select count(*) from tblPurchaseInv where InvoiceNo in ('QA31-PO-1','QA31-PO-2') and Status=1"));
        // The last expected field converts the ordered kilograms to grams, matching the gram-based
        // StockOf difference.
        T("C31-02", "PURCHASE ORDERS: made from the low list in the unit cheese is bought in (kg, at its last rate Rs 400); sent - changes refused; received 1 kg (PARTIAL) then the rest (RECEIVED), each a posted purchase (stock +, supplier owed); receiving more than is still due is refused",
            "kg|400|yes|PARTIAL|yes|RECEIVED|2|" + S(cheeseLine.Qty * 1000),
            cheeseLine.Unit + "|" + S(cheeseLine.Rate) + "|" + (changeRefused.Contains("Only a draft") ? "yes" : changeRefused) + "|"
            + afterFirst + "|" + (over.Contains("still due") ? "yes" : over) + "|" + after.Status + "|" + postedBills + "|" + S(StockOf("Cheese") - cheese0));

        // Taken before the write-off to record its starting Left and DaysLeft.
        BatchRow cheeseH1 = StockPlus.Batches().First(b => b.Batch == "CH-1");
        // 1000 g, expires in 2 days
        // Expiring within 3 days is a stock alert
        string alert = StockPlus.Alert();
        // Baseline for the expected change of -1000 g.
        decimal before = StockOf("Cheese");
        // The 1 kg lot expires in 2 days and is written off at cost, the rest
        // (CH-2, expiring in 10 days) is untouched.
        var wasting = await E2E.Open<StockAlertsWindow>();
        await E2E.Do("ALERTS: write off CH-1", () => wasting.WriteOffBatch("Cheese", "CH-1"));
        await E2E.CloseAll();
        // Both batches are re-read after the write-off so their Left values reflect it.
        BatchRow h1 = StockPlus.Batches().First(b => b.Batch == "CH-1");
        BatchRow h2 = StockPlus.Batches().First(b => b.Batch == "CH-2");
        // CH-2 counts as untouched when its Left equals its Received. Exactly one EXPIRED ledger
        // row noted with Batch CH-1 is expected.
        T("C31-03", "batches: CH-1 (1000 g, expires in 2 days) - the Home banner warns; written off as EXPIRED wastage at cost: stock -1000 g, nothing left of CH-1, CH-2 still has all it brought (the rest of the order)",
            "1000|2|yes|-1000|0|" + S(h2.Received) + "|1",
            S(cheeseH1.Left) + "|" + cheeseH1.DaysLeft + "|" + (alert.Contains("expiring within 3 days") ? "yes" : alert) + "|"
            + S(StockOf("Cheese") - before) + "|" + S(h1.Left) + "|" + S(h2.Left) + "|" + E2E.Num(E2E.Scalar("select count(*) from tblStockLedger where Kind='EXPIRED' and [Note] like 'Batch CH-1%'")));

        // § 6.5 Menu engineering and dayparting.
        Report me = StockPlus.MenuEngineering(DateTime.Today, DateTime.Today);
        // Tables holds tuples whose Item2 is the DataTable; the first one lists the dishes with
        // their Class.
        DataTable meTable = me.Tables[0].Item2;
        // Sums the four class counts from Summary, parsing each text value with int.Parse. A
        // missing label or non-numeric value throws here rather than failing the check.
        int totalOfCounts = new[] { "Stars", "Plowhorses", "Puzzles", "Dogs" }.
            Sum(c => int.Parse(me.Summary.First(s => s.Item1 == c).Item2));
        // The middle field expects "no": the add-on Cheese Topping must not appear as a dish.
        T("C31-04", "REPORTS > MENU ENGINEERING: each dish sold today is a Star, Plowhorse, Puzzle or Dog (popularity 70 % rule, average margin); add-on items and combos are not listed; the counts add up",
            "yes|no|yes", (meTable.Rows.Count > 0 && meTable.Rows.Cast<DataRow>().All(r => new[] { "Star", "Plowhorse", "Puzzle", "Dog" }.Contains((string)r["Class"])) ? "yes" : "no") + "|"
            + (meTable.Rows.Cast<DataRow>().Any(r => (string)r["Dish"] == "Cheese Topping") ? "yes" : "no") + "|"
            + (totalOfCounts == meTable.Rows.Count ? "yes" : totalOfCounts + " vs " + meTable.Rows.Count),
            string.Join("; ", meTable.Rows.Cast<DataRow>().Take(6).Select(r => $"{r["Dish"]} {r["Class"]}")));

        // Same one-day range as the menu engineering report above.
        Report hour = StockPlus.SalesByHour(DateTime.Today, DateTime.Today);
        // The date is formatted with the invariant culture so the #-delimited SQL date literal
        // keeps the MM/dd/yyyy order on any machine locale. Types 2 and 3 are counted as bills.
        int billsToday = (int)E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType in (2,3) and BillDate>=#{DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)}#"));
        // The chart needs one bar per row of the first table, and the second table must have
        // weekday columns such as Sat.
        T("C31-05", "REPORTS > SALES BY HOUR: today's bills by hour (a bar each, a heat map by day of the week); the bills counted are all of today's bills",
            billsToday + "|yes|yes", hour.Summary.First(s => s.Item1 == "Bills").Item2 + "|"
            + (hour.Chart.Count > 0 && hour.Chart.Count == hour.Tables[0].Item2.Rows.Count ? "yes" : "no") + "|" + (hour.Tables[1].Item2.Columns.Contains("Sat") ? "yes" : "no"),
            hour.Summary.FirstOrDefault(s => s.Item1 == "Busiest hour").Item2);
    }

    // § 6.7 UPI QR: the settings screen validates the UPI ID, the payment panel
    // carries the QR for the amount to collect (flag pending), and the printed
    // bill carries it.
    async static Task Qa31Upi()
    {
        // Inserts only the tables that are missing, so repeated runs do not add duplicate UP1 or
        // UP2 rows.
        foreach (string t in new[] { "UP1", "UP2" })
            if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='" + t + "'")) == 0)
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('" + t + "', 0, 1)");
        var upi = await E2E.Open<UpiSettingsWindow>();
        // The log count is retaken before each save, so each save's message is read relative to
        // that save's own starting count.
        int messages = MessageBox.SilentLog.Count;
        await E2E.Do("UPI: wrong UPI ID", () => { upi.Fill("qa restaurant", "QA Restaurant", "PENDING"); upi.SaveNow(); });
        string badVpa = LastMsg(messages);
        messages = MessageBox.SilentLog.Count;
        await E2E.Do("UPI: no payee", () => { upi.Fill("qa.restaurant@okicici", "", "PENDING"); upi.SaveNow(); });
        string noPayee = LastMsg(messages);
        messages = MessageBox.SilentLog.Count;
        // The valid save produces no checked message; the test QR that follows uses the saved
        // values.
        await E2E.Do("UPI: saved", () => { upi.Fill("qa.restaurant@okicici", "QA Restaurant", "PENDING"); upi.SaveNow(); });
        await E2E.Do("UPI: test QR", () => upi.TestNow());
        // The expected link encodes spaces as %20 and shows the amount with two decimals, for
        // example am=1.00.
        string test = upi.LinkShown;
        bool shown = upi.QrShown;
        await E2E.Do("UPI: screenshot", () => E2E.Snap(upi, "manual31_upi"));
        await E2E.CloseAll();
        T("UPI31-01", "SETTINGS > UPI QR: 'qa restaurant' is not a UPI ID (refused); a payee name is needed (refused); saved qa.restaurant@okicici / QA Restaurant; the test QR of Rs 1 shows the standard UPI link",
            "yes|yes|upi://pay?pa=qa.restaurant@okicici&pn=QA%20Restaurant&am=1.00&cu=INR&tn=Bill%20TEST|yes",
            (badVpa.Contains("is not a UPI ID") ? "yes" : badVpa) + "|" + (noPayee.Contains("payee name") ? "yes" : noPayee) + "|" + test + "|" + (shown ? "yes" : "no"));

        // Panel: UPI 250, saved with the flag pending, then the printed bill.
        string panelQr = "";
        // panelQr is assigned inside the callback because the panel's QR text is only available
        // while the panel is open; save: true then stores the bill.
        var (bill, _, panel) = await PanelTable("UP1", [("Thali", 1)],
            p => { p.Fill("", "250", "", ""); p.SetReference(4, "", true); panelQr = p.UpiQrText; }, save: true);
        var model = Printing.ReceiptModel.Load(bill);
        // The bill number becomes the tn=Bill%20 part of the expected link.
        string billNo = Convert.ToString(E2E.Scalar($"select BillNo from tblTranMaster where ID={bill}"));
        // The expected markup contains <QR: followed by the link, plus the UPI ID as plain text.
        string markup = model.Text(48, 0).Markup;
        Reporting.BillReport graphic = model.Graphic(0, 300) as Reporting.BillReport;
        // The as cast yields null for any other report type, so graphicQr is false unless a
        // BillReport carrying a UpiQr comes back.
        bool graphicQr = graphic != null && graphic.UpiQr != null;
        T("UPI31-02", "payment panel: UPI 250 shows the QR 'Rs 250.00 to QA Restaurant'; saved with UPI pending, the bill carries the QR of Rs 250 with its bill number - a picture on graphic receipts and the printer's own QR (GS ( k) on ESC/POS printers, with the UPI ID under it",
            "yes|250|upi://pay?pa=qa.restaurant@okicici&pn=QA%20Restaurant&am=250.00&cu=INR&tn=Bill%20" + billNo + "|yes|yes|yes",
            (panelQr.Contains("Rs 250.00 to QA Restaurant") ? "yes" : panelQr) + "|" + S(model.UpiAmount) + "|" + model.UpiLink + "|"
            + (markup.Contains("<QR:" + model.UpiLink + ">") ? "yes" : "no") + "|" + (markup.Contains("qa.restaurant@okicici") ? "yes" : "no") + "|" + (graphicQr ? "yes" : "no"), panel);

        // When the bill carries the QR: cash bill UPI 0 under the pending flag → no QR;
        // 'on every bill' → the QR of the bill total on any bill; 'never' → none at all.
        await Kot("UP2", [("Food", "Chhole Bhature", 1)]);
        // A cash bill with no UPI pending, so under the PENDING mode its UpiAmount is expected to
        // be 0.
        int cashBill = await SaveTable(await TableBill("UP2"), "btnCash");
        decimal cashAmount = Printing.ReceiptModel.Load(cashBill).UpiAmount;
        // The same cash bill is reloaded under ALL; its amount should become the bill total of
        // 140.
        Inventory.UpiQr.Save("qa.restaurant@okicici", "QA Restaurant", "ALL");
        Printing.ReceiptModel onEveryBill = Printing.ReceiptModel.Load(cashBill);
        // Under OFF, the UPI-pending bill from UP1 is reloaded and should carry no amount.
        Inventory.UpiQr.Save("qa.restaurant@okicici", "QA Restaurant", "OFF");
        decimal offAmount = Printing.ReceiptModel.Load(bill).UpiAmount;
        // Restores the mode saved earlier through the settings window.
        Inventory.UpiQr.Save("qa.restaurant@okicici", "QA Restaurant", "PENDING");
        T("UPI31-03", "when the bill carries the QR: a cash bill under 'only when UPI is pending' - no QR; 'on every bill' - the QR of the bill total (140); 'never' - no QR even with UPI pending",
            "0|140|yes|0",
            S(cashAmount) + "|" + S(onEveryBill.UpiAmount) + "|" + (onEveryBill.UpiLink.Contains("am=140.00") ? "yes" : onEveryBill.UpiLink) + "|" + S(offAmount));
    }

    // ---------- § 7.9 Concurrency: several PCs sharing the drive, at the same time ----------

    /// <summary>
    /// Two threads are two PCs: one holds the data connection across the new-number
    /// read and the save (what a bill save does), the other saves a bill meanwhile.
    /// The second must wait and then succeed - not fail with 'could not update;
    /// currently locked'. Then two PC's of counter bills saved at the same moment:
    /// every bill gets a different number, nothing already used by a KOT or a bill.
    /// </summary>
    async static Task QaConcurrentSaves()
    {
        // -- PC B saves while PC A's save holds the number counter --
        var errors = new ConcurrentBag<string>();
        // One shared clock lets the two tasks' timestamps be compared directly.
        var clock = Stopwatch.StartNew();
        // Written inside the tasks and read only after Task.WhenAll has completed both.
        long aCommitted = 0, bDone = 0;
        Task a = Task.Run(() =>
        {
            try
            {
                // A reads the counter on its shared connection, then keeps that connection open
                // while it sleeps.
                using var data = Database.OpenShared();
                Database.Exec(data, "select Bill from tblBillSeries where VocType=2");   // read the number
                Thread.Sleep(5000);                                          // PC A builds the receipt
                using var writer = Database.WriteTransaction();                     // PC A saving the bill
                // The update leaves Bill unchanged; it only has to take the write lock on the
                // counter row.
                Database.Exec(writer, "update tblBillSeries set Bill=Bill where VocType=2");
                writer.Commit();
                // Stamped after Commit, so B finishing at or after this time shows that B waited.
                aCommitted = clock.ElapsedMilliseconds;
            }
            catch (Exception x) { errors.Add("A: " + x.Message); }
        });
        // A 300 ms head start lets A read first, so B arrives during A's 5-second hold.
        await Task.Delay(300);                                               // PC A gets there first
        Task b = Task.Run(() =>
        {
            try
            {
                // Reserves from series 2, the same row A locks; it is expected to wait rather than
                // throw.
                TORRAVIO.Inventory.BillNumbers.Reserve(2);                        // first write statement: waits for A
                Database.Exec("update tblPurMaster set ChallanNo=ChallanNo where ID=2");  // ordinary retry too
                bDone = clock.ElapsedMilliseconds;
            }
            catch (Exception x) { errors.Add("B: " + x.Message); }
        });
        await Task.WhenAll(a, b);
        // bDone > 0 confirms that B actually finished; any exception from either task fails the
        // check through errors.
        TCheck("CONC-001", "PC B saves while PC A's save holds the number counter: B waits for A and succeeds (no 'could not update; currently locked')",
            errors.IsEmpty && bDone >= aCommitted && bDone > 0L,
            string.Join(" | ", errors) + $" A committed {aCommitted} ms, B done {bDone} ms");

        // -- two PC's of counter bills saved at exactly the same moment --
        int counterBefore = TORRAVIO.Inventory.BillNumbers.Counter(2);
        // A fresh bag and fresh errors keep the first check's results out of the second.
        var numbers = new ConcurrentBag<string>();
        errors = new ConcurrentBag<string>();
        // Invariant formatting keeps the #-delimited date literal in MM/dd/yyyy order.
        string day = DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Each call runs 10 saves on the thread pool. Every save reserves a number, inserts the
        // bill with it, adds a ledger row of 45, sets GrandTotal to 45 and reads back the stored
        // BillNo.
        Task Save(string who)
        {
            return Task.Run(() =>
            {
                try
                {
                    // An exception ends that PC's loop, so the saved count drops below 20 and the
                    // error is recorded.
                    for (int i = 0; i < 10; i++)
                    {
                        long number = TORRAVIO.Inventory.BillNumbers.Reserve(2);
                        using var sale = Database.Begin();
                        Database.Exec(sale, $"insert into tblTranMaster (TranType, BillDate, BillTime, BillNo, customer_name, Status) values (2, #{day}#, #{DateTime.Today:hh:mm tt}#, {number}, 'CONC TEST {who}', {TORRAVIO.Inventory.TranStatus.Active})");
                        // Run on the sale connection, so it returns the ID of the row just
                        // inserted there.
                        int id = Convert.ToInt32(Database.ExecScalar(sale, "select @@IDENTITY"));
                        Database.Exec(sale, $"insert into tblTransactions (TranID, VocType, RowType, TranDate, Debit, Credit) values ({id}, 2, 11, #{day}#, 45, 0)");
                        sale.Table("tblTranMaster").Where("ID", id).Set("GrandTotal", 45).Save();
                        numbers.Add(Convert.ToString(Database.ExecScalar($"select BillNo from tblTranMaster where ID={id}")));
                    }
                }
                catch (Exception x) { errors.Add(who + ": " + x.Message); }
            });
        }
        // Both tasks are started before awaiting, so their saves overlap.
        await Task.WhenAll(Save("PC1"), Save("PC2"));
        // Expects exactly 20, which assumes no CONC TEST rows were left behind by an earlier run.
        int counterSaved = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where customer_name like 'CONC TEST %'"));
        int distinct = numbers.Distinct().Count();
        // Counts the distinct test numbers found among types 1, 2 and 4; the duplicates query
        // below separately catches any collision with a KOT or another bill.
        int inTables = (int)E2E.Num(E2E.Scalar("select count(*) from (select distinct BillNo from tblTranMaster where TranType in (1,2,4) and BillNo in (select BillNo from tblTranMaster where customer_name like 'CONC TEST %'))"));
        // This scans the whole table, so any repeated number in types 1, 2 or 4 fails the check,
        // not only a test bill.
        int duplicates = (int)E2E.Num(E2E.Scalar("select count(*) from (select BillNo from tblTranMaster where TranType in (1,2,4) group by BillNo having count(*) > 1)"));
        // One Reserve per bill, so the counter must advance by exactly 20. The detail sorts the
        // numbers numerically, treating non-numeric values as 0.
        TCheck("CONC-002", "two PCs save 10 counter bills each at the same time: 20 bills, 20 different numbers (none already used by a KOT or bill), counter + 20, no lock error",
            errors.IsEmpty && counterSaved == 20 && distinct == 20 && inTables == 20 && duplicates == 0
            && TORRAVIO.Inventory.BillNumbers.Counter(2) == counterBefore + 20,
            "errors: " + string.Join(" | ", errors.Take(3)) + $"; saved {counterSaved}, distinct {distinct}/{inTables}, duplicate numbers in the series {duplicates}, counter {counterBefore} -> {TORRAVIO.Inventory.BillNumbers.Counter(2)}",
            string.Join(",", numbers.OrderBy(n => int.TryParse(n, out int v) ? v : 0)));
        // Removes the test bills so the saved count starts from zero on the next run.
        Exec("delete from tblTranMaster where customer_name like 'CONC TEST %'");
    }
}
