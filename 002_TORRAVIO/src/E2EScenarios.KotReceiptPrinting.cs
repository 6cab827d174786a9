/*
 * End-to-end printer scenarios that drive the till's screens and store calls against fake network
 * printers, then check what each fake received. PrintersKot sets department routes and sends table
 * KOTs, changes, a cancel, a reprint, routing fallbacks and a QSR counter sale to Kitchen, Bar and
 * Counter. PrintersReceipts checks customer receipts after several payment kinds, a split bill, a
 * changed bill, a dead printer, an unreachable host, a moved address and a Windows queue. Each
 * check reads the fakes with Take and passes T a pipe-joined expected string and a matching actual
 * string. Printer records and routes changed for a check are put back afterwards, so later checks
 * see the usual setup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TORRAVIO;

static partial class E2EScenarios
{
    // ---------------- network printers: KOT routing on the three fakes ----------------
    static async System.Threading.Tasks.Task PrintersKot(FakePrinter kitchen, FakePrinter bar, FakePrinter counter)
    {
        // Two departments with their own printers: Food prints on Kitchen, Beverages on Bar.
        TORRAVIO.Inventory.PrinterStore.SetRoute(GroupId("Food"), _kitchenId);
        // Food goes to Kitchen and Beverages to Bar. Counter gets no route, so it should stay
        // silent for table KOTs.
        TORRAVIO.Inventory.PrinterStore.SetRoute(GroupId("Beverages"), _barId);

        // ---- PRN-01 / PRN-06: one table KOT prints on Kitchen AND Bar, each its own slips ----
        kitchen.Take(0, 200); bar.Take(0, 200); counter.Take(0, 200);
        // The first Take calls clear jobs left over from earlier steps, so the counts below only
        // see this KOT. Each tuple is (group, item, quantity).
        await Kot("S1", ("Food", "Veg Burger", 2), ("Beverages", "Cold Coffee", 1));
        int kot = LastKot("S1");
        // The KOT number is the KOT row's BillNo. The slips print it after "KOT: ", and the later
        // change, cancel and reprint slips must show the same number.
        string kotNo = Convert.ToString(E2E.Scalar($"select BillNo from tblTranMaster where ID={kot}"));
        var kj = kitchen.Take(1); var bj = bar.Take(1);
        // The middle field falls back to "no: " plus the slip's lines, so a mismatch shows what
        // really printed. The last field flags any line with "Rs " or ".00" as a price.
        T("PRN-01", "network KOT printer: the new table KOT prints automatically on Kitchen (title KOT, KOT number, " +
            "Table S1, items with quantities, no prices)", "1|yes|no", $"{kj.Count}|{(Shows(kj.FirstOrDefault(),
                "KOT", "KOT: " + kotNo, "Table: S1", "Veg Burger", "x2") ? "yes" : "no: " + string.Join(" / ", Body(kj.FirstOrDefault() ?? "")))}|{
            (Body(kj.FirstOrDefault() ?? "").Any(l => l.Contains("Rs ") || l.Contains(".00")) ? "prices" : "no")}");
        // The last two fields cross-check that no item leaked onto the other department's printer.
        // Both must read "no".
        T("PRN-06", "routing by menu category: Veg Burger (Food) only on Kitchen, Cold Coffee (Beverages) only on Bar; slips 1 of 2 / 2 of 2; no item on both", "1|1|yes|yes|no|no",
            $"{kj.Count}|{bj.Count}|{(Shows(kj.FirstOrDefault(), "Kitchen - slip 1 of 2") ? "yes" : "no")}|" +
            $"{(Shows(bj.FirstOrDefault(), "Cold Coffee", "x1", "Bar - slip 2 of 2") ? "yes" : "no: " + string.Join(" / ", Body(bj.FirstOrDefault() ?? "")))}|" +
            $"{(Shows(kj.FirstOrDefault(), "Cold Coffee") ? "yes" : "no")}|{(Shows(bj.FirstOrDefault(), "Veg Burger") ? "yes" : "no")}");

        // ---- PRN-08: existing KOT changed (+1 burger, +1 fries): only the added items on both routed printers ----
        var k = await ModifyKot("S1");
        // Two more Food items are added to the open KOT. Kitchen should get only this difference,
        // and Bar should get nothing.
        await KotAddItem(k, "Food", "Veg Burger", 1);
        await KotAddItem(k, "Food", "French Fries", 1);
        await E2E.Click(k, "btnSave");
        await E2E.CloseAll();
        // Bar is read with a zero count and a longer second argument, because here the check is
        // that nothing arrives.
        kj = kitchen.Take(1); bj = bar.Take(0, 800);
        string kotCont = string.Join(" / ", Body(kj.FirstOrDefault() ?? ""));
        // 2 burgers were already sent and 1 was added. A burger line ending "x1" is the correct
        // delta, while one ending "x3" means the whole KOT was printed again.
        T("PRN-08", "KOT changed (1 more Veg Burger, 1 French Fries): Kitchen gets KOT - ADDED with only " +
            "Veg Burger x1 and French Fries x1 (not the 2 already sent), same KOT number; Bar gets nothing", "1|yes|no|0",
            $"{kj.Count}|{(Shows(kj.FirstOrDefault(), "KOT - ADDED", "KOT: " + kotNo, "French Fries") && Body(kj.FirstOrDefault() ?? "").Any(l => l.Contains("Veg Burger") && l.EndsWith("x1")) ? "yes" : "no: " + kotCont)}|{
            (Body(kj.FirstOrDefault() ?? "").Any(l => l.Contains("Veg Burger") && l.EndsWith("x3")) ? "whole KOT again" : "no")}|{bj.Count}", kotCont);

        // ---- PRN-10: before cancelling from the KOT screen: the kitchen must know ----
        k = await ModifyKot("S1");
        var grid = E2E.C<TORRAVIO.Controls.DataGridView>(k, "dgvPurchase");
        // Rows are matched on the item name in cell 4, and each matching row gets Qty 2. Lowering
        // the quantity from 3 to 2 counts as a cancel of 1.
        await E2E.Do("KOT: Veg Burger 3 -> 2", () => { for (int j = 0; j < grid.Rows.Count; j++) if (Convert.ToString(grid.Rows[j].Cells[4].Value) == "Veg Burger") grid.Rows[j].Cells["Qty"].Value = 2; });
        var save = E2E.C<System.Windows.Controls.Button>(k, "btnSave");
        // The click is raised on the button directly. The idle wait then gives the reason window
        // time to open, and if it never opens, the check reports "no reason window".
        E2E.Do("KOT: Update", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(600);
        var why = E2E.Win<ReasonWindow>();
        if (why != null) await E2E.Do("KOT: reason", () => why.Submit("QA guest changed the order"));
        await E2E.Idle(600);
        await E2E.CloseAll();
        kj = kitchen.Take(1);
        // After 3 -> 2, the cancel slip should show x1. The saved detail rows for the burger
        // should sum to 2, and there should be one KOT CHANGED audit row whose details carry the
        // reason.
        T("PRN-10", "Veg Burger 3 -> 2 on the KOT screen: reason asked, KOT (CANCEL) with Veg Burger x1 on Kitchen " +
            "only, KOT now holds 2, audit KOT CHANGED with the reason", "yes|1|yes|2|1", $"{(why != null ? "yes" : "no reason window")}|{kj.Count}|" +
            $"{(Shows(kj.FirstOrDefault(), "KOT (CANCEL)", "Veg Burger", "x1") ? "yes" : "no: " + string.Join(" / ", Body(kj.FirstOrDefault() ?? "")))}|" +
            $"{E2E.Num(E2E.Scalar($"select sum(D.Qty) from tblTranDetail D, tblItem I where D.ItemID=I.ID and I.ItemName='Veg Burger' and D.TranID={kot}"))}|" +
            $"{E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where Action='KOT CHANGED' and RefID={kot} and Details like '%QA guest changed the order%'"))}");

        // ---- PRN-10b: open KOT: reprint ----
        string counts = Counts();
        // Counts is taken before the reprint and compared after it, so a reprint that writes any
        // row fails the last field.
        TORRAVIO.Inventory.Kots.Reprint(kot);
        kj = kitchen.Take(1); bj = bar.Take(1);
        T("PRN-10b", "OPEN KOTs reprint: Kitchen and Bar each get their items again marked *** REPRINT *** with KOT number " +
            "and table; no row changes", "1|1|yes|yes|" + counts,
            $"{kj.Count}|{bj.Count}|{(Shows(kj.FirstOrDefault(), "*** REPRINT ***", "KOT: " + kotNo, "Table: S1", "Veg Burger") ? "yes" : "no")}|" +
            $"{(Shows(bj.FirstOrDefault(), "*** REPRINT ***", "Cold Coffee") ? "yes" : "no")}|{Counts()}");

        // ---- PRN-09 / PRN-09b: a category with no printer falls to the default KOT printer, and with none fails loudly ----
        TORRAVIO.Inventory.PrinterStore.SetRoute(GroupId("Beverages"), "");
        // Warnings are reset so the missing-route warning fires again in this run. m0 marks the
        // message log so LastMsg only reads messages raised after this point.
        TORRAVIO.Printing.KotPrint.ResetWarnings();
        int m0 = MessageBox.SilentLog.Count;
        await Kot("S2", ("Beverages", "Cold Coffee", 1));   // Beverages has no printer: default KOT printer Kitchen, warned
        kj = kitchen.Take(1); bj = bar.Take(0, 800);
        string warn = LastMsg(m0);
        var kRec = TORRAVIO.Inventory.PrinterStore.Find(_kitchenId);
        // With Kitchen no longer the default KOT printer, the Beverages item for S3 has no printer
        // at all.
        kRec.IsDefaultKot = false; TORRAVIO.Inventory.PrinterStore.Save(kRec);
        int m1 = MessageBox.SilentLog.Count;
        await Kot("S3", ("Beverages", "Cold Coffee", 2));   // no default either: fails, says why, logged
        string failMsg = LastMsg(m1);
        int kot3 = LastKot("S3");
        var kAfter = kitchen.Take(0, 800); var bAfter = bar.Take(0, 800);
        // The default flag and the Beverages route are restored before the check, so the QSR sale
        // below routes normally.
        kRec = TORRAVIO.Inventory.PrinterStore.Find(_kitchenId); kRec.IsDefaultKot = true; TORRAVIO.Inventory.PrinterStore.Save(kRec);
        TORRAVIO.Inventory.PrinterStore.SetRoute(GroupId("Beverages"), _barId);
        // Expected fields: 1 job on Kitchen, 0 on Bar, the warning names the group and the default
        // printer, the failure message names the missing kitchen printer, the S3 KOT was saved,
        // nothing printed anywhere, and the last print job row is FAILED.
        T("PRN-09", "Beverages without a printer: its item goes to the default KOT printer (Kitchen) with a warning; with no default either, the KOT is saved, nothing prints, the cashier is told why and it is logged", "1|0|yes|yes|1|0|0|FAILED",
            $"{kj.Count}|{bj.Count}|{(warn.Contains("Beverages") && warn.Contains("default KOT printer") ? "yes" : "no: " + warn)}|{(failMsg.Contains("no kitchen printer") ? "yes" : "no: " + failMsg)}|{(kot3 > 0 ? 1 : 0)}|{kAfter.Count}|{bAfter.Count}|{E2E.Scalar($"select top 1 Status from tblPrintJob where TranID={kot3} order by ID desc")}", failMsg);

        // ---- PRN-07: QSR counter sale - receipt to the cashier printer, KOT split by route, '***COUNTER***' ----
        var q = await E2E.Open<frmQsrSale>();
        await E2E.Idle(200);
        var p4 = E2E.C<Panel>(q, "panel4"); var p5 = E2E.C<Panel>(q, "panel5");
        // Each item tile is reached by first picking its group tile in panel4, which fills panel5
        // with that group's items.
        await E2E.Click((ButtonBase)Tile(p4, "Food"), "QSR: group Food");
        await E2E.Click((ButtonBase)Tile(p5, "Veg Burger"), "QSR: Veg Burger");
        await E2E.Click((ButtonBase)Tile(p4, "Beverages"), "QSR: group Beverages");
        await E2E.Click((ButtonBase)Tile(p5, "Cold Coffee"), "QSR: Cold Coffee");
        save = E2E.C<System.Windows.Controls.Button>(q, "btnSave");
        await E2E.Do("QSR: Save", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(400);
        await E2E.CloseAll();
        // The newest TranType 2 row is taken as the counter sale just saved. Its id feeds No and
        // Total for the receipt check.
        int cQsr = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=2"));
        var jc = counter.Take(1); kj = kitchen.Take(1); bj = bar.Take(1);
        // The counter gets one receipt with the bill number and total. The kitchen order is split
        // by route, and the Kitchen slip must carry COUNTER and the bill number but not the Bar
        // item.
        T("PRN-07", "QSR counter sale: receipt once on the receipt printer; kitchen order routed - Veg Burger on Kitchen, " +
            "Cold Coffee on Bar - marked COUNTER with the bill number", "1|1|1|yes|yes|yes",
            $"{jc.Count}|{kj.Count}|{bj.Count}|{(Shows(jc.FirstOrDefault(), "Bill: " + No(cQsr), Total(cQsr)) ? "yes" : "no")}|" +
            $"{(Shows(kj.FirstOrDefault(), "COUNTER", No(cQsr), "Veg Burger") && !Shows(kj.FirstOrDefault(), "Cold Coffee") ? "yes" : "no: " + string.Join(" / ", Body(kj.FirstOrDefault() ?? "")))}|" +
            $"{(Shows(bj.FirstOrDefault(), "Cold Coffee") ? "yes" : "no")}");
    }

    /// <summary>
    /// A check passes only if every part appears on some line of the job body, and the parts may
    /// sit on different lines. A null job is read as empty, so any non-empty part fails.
    /// </summary>
    static bool Shows(string job, params string[] parts) => parts.All(p => Body(job ?? "").Any(l => l.Contains(p)));
    /// <summary>
    /// The total is formatted with the same money routine the slips use, so the text matches the
    /// printed receipt.
    /// </summary>
    static string Total(int id) => "Rs " + TORRAVIO.Printing.EscPos.Money((decimal)E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={id}")));
    static string No(int id) => Convert.ToString(E2E.Scalar($"select BillNo from tblTranMaster where ID={id}"));

    // ---------------- network printers: the customer receipt saves ----------------
    static async System.Threading.Tasks.Task PrintersReceipts(FakePrinter counter, FakePrinter bar)
    {
        // Old counter jobs are cleared first, so each Take(1) below sees only the receipt from its
        // own save.
        counter.Take(0, 200);

        // ---- PRN-02: a cash table bill prints once, automatically, with the bill number and items ----
        await Kot("L2", ("Food", "Veg Burger", 1));
        var s = await TableBill("L2");
        // SaveTable presses the named payment button and returns the id of the saved bill. Later
        // checks use it for No and Total.
        int cash = await SaveTable(s, "btnCash");
        var jobs = counter.Take(1);
        T("PRN-02", "network receipt printer: a cash table bill prints once, automatically after the save, from the " +
            "saved bill (number, items, total)", "1|yes", $"{jobs.Count}|{(Shows(jobs.FirstOrDefault(),
                "Bill: " + No(cash), "Veg Burger", Total(cash), "Paid Cash") ? "yes" : "no: " + string.Join(" / ", Body(jobs.FirstOrDefault() ?? "")))}");

        // ---- PRN-11: after a UPI sale; a split sale (cash part, cash given, change); points; credit ----
        await Kot("L3", ("Food", "Veg Burger", 1));
        s = await TableBill("L3");
        int upi = await SaveTable(s, "btnUpi");
        var jUpi = counter.Take(1);
        await Kot("L4", ("Food", "Veg Burger", 2));
        s = await TableBill("L4");
        await E2E.Click(s, "btnSplit");
        var spw = E2E.Win<SplitPaymentWindow>();
        // The due amount is read from the bill screen. If it were 400, the UPI part would be
        // 200.00; with cash given 500 against a cash part of 200, the receipt must show change
        // 300.00.
        decimal due = (decimal)E2E.Num(E2E.GetText(s, "txtamt"));
        await E2E.Do("SPLIT: cash 200 + UPI rest, cash given 500", () => spw.Fill("200", (due - 200m).ToString("0.00", CultureInfo.InvariantCulture), "", "500"));
        await E2E.Do("SPLIT: OK", () => spw.OkNow());
        s = E2E.Win<frmTableWiseSale>();
        // The highest id before the save is recorded, so the query after it picks only a table
        // bill (TranType 3) created by this save.
        int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        await E2E.Click(s, "btnSave");
        await E2E.CloseAll();
        int mixed = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{last}"));
        var jMixed = counter.Take(1);

        await Kot("L5", ("Food", "QA Plain", 1));
        s = await TableBill("L5");
        // Customer A's mobile is attached and 10 points are used, so the receipt must show "Points
        // used (10)" and -10.00.
        await TableLoyalty(s, w => { w.AddMobile(MobA); w.Use(MobA, 10m); });
        int points = await SaveTable(s, "btnCash");
        var jPoints = counter.Take(1);

        await Kot("L6", ("Food", "QA Plain", 1));
        s = await TableBill("L6");
        await TableLoyalty(s, w => w.AddMobile(MobC));
        int credit = await SaveTable(s, "CREDITB");
        var jCredit = counter.Take(1);
        // The credit total is compared without the "Rs " prefix, so it matches the amount wherever
        // it appears.
        T("PRN-11", "receipts after UPI, mixed (cash 200 + UPI, cash given 500 -> change 300), points (10 points of A) and credit (C, owed now shown): each once, saved totals", "1|1|1|1|yes|yes|yes|yes",
            $"{jUpi.Count}|{jMixed.Count}|{jPoints.Count}|{jCredit.Count}|" +
            $"{(Shows(jUpi.FirstOrDefault(), Total(upi), "UPI") ? "yes" : "no")}|" +
            $"{(Shows(jMixed.FirstOrDefault(), Total(mixed), "Paid Cash", "200.00", "Paid UPI", "Cash given", "500.00", "Change", "300.00") ? "yes" : "no: " + string.Join(" / ", Body(jMixed.FirstOrDefault() ?? "")))}|" +
            $"{(Shows(jPoints.FirstOrDefault(), "Points used (10)", "-10.00", Total(points)) ? "yes" : "no: " + string.Join(" / ", Body(jPoints.FirstOrDefault() ?? "")))}|" +
            $"{(Shows(jCredit.FirstOrDefault(), "On credit (this bill)", "Owed now", Total(credit).Replace("Rs ", "")) ? "yes" : "no: " + string.Join(" / ", Body(jCredit.FirstOrDefault() ?? "")))}");

        // ---- PRN-17: a split bill into 2 equal parts, share 1 paid part cash part UPI: one receipt, share lines and the split mode ----
        await Kot("L7", ("Food", "QA Plain", 2));
        var sh = await Split("L7", "EQUAL", 2, w =>
        {
            // Share 1 is paid in two parts of 100 and share 2 in one part of 200, which makes the
            // 400 the receipt must show.
            w.SetPayment(1, new TORRAVIO.Inventory.PayPart(0, 100m), new TORRAVIO.Inventory.PayPart(4, 100m));
            w.SetPayment(2, new TORRAVIO.Inventory.PayPart(0, 200m));
        }, finalise: true);
        var jSplit = counter.Take(1);
        // Item1 holds the saved bill ids and Item2 the share number. The share number is passed to
        // T as extra detail.
        int sBill = sh.Item1.FirstOrDefault();
        string shareNo = sh.Item2;
        T("PRN-17", "split bill (2 equal shares, share 1 cash 100 + UPI 100): one receipt listing SPLIT INTO 2 SHARES, both shares and the cash / UPI payments, total 400", "1|yes",
            $"{jSplit.Count}|{(Shows(jSplit.FirstOrDefault(), "SPLIT INTO 2 SHARES", "Share 1", "Share 2", "Paid Cash", "Paid UPI", "Rs 400.00") ? "yes" : "no: " + string.Join(" / ", Body(jSplit.FirstOrDefault() ?? "")))}", shareNo);

        // ---- PRN-11b: after a permitted bill change the duplicate prints the saved bill as it stands now ----
        var bill = TORRAVIO.Inventory.Sales.Lines(cash);
        // The first line goes from 1 to 3 and the bill is saved through Modify with a reason.
        // Total(cash) then reads the new grand total, which the duplicate must show.
        bill[0].Qty = 3;
        TORRAVIO.Inventory.Sales.Modify(cash, bill, "0", "", "", "QA printer test change");
        var dup = TORRAVIO.Printing.PrintCenter.Receipt(cash, true, null, 1);
        var jChanged = counter.Take(1);
        T("PRN-11b", "after a permitted bill change (Veg Burger 1 -> 3) the duplicate prints the changed saved bill (qty 3, new total), marked DUPLICATE", "True|yes",
            $"{dup.Ok}|{(Shows(jChanged.FirstOrDefault(), "DUPLICATE - COPY", "3 x", Total(cash)) ? "yes" : "no: " + string.Join(" / ", Body(jChanged.FirstOrDefault() ?? "")))}", dup.Message);

        // ---- PRN-13: printer down at settlement: bill saved, 'not saved. printing failed', retry = original ----
        var rec = TORRAVIO.Inventory.PrinterStore.Find(_counterId);
        int goodPort = rec.Port;
        // A fresh fake is created only to get a port and then stopped, so connections to that port
        // are refused. The counter record is pointed at it.
        var down = new FakePrinter("DOWN");
        int downPort = down.Port;
        down.Stop();
        rec.Port = downPort; TORRAVIO.Inventory.PrinterStore.Save(rec);
        await Kot("L8", ("Food", "Veg Burger", 1));
        s = await TableBill("L8");
        int bills0 = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3"));
        int m2 = MessageBox.SilentLog.Count;
        E2E.AnswerWhen("Print it again now", DialogResult.No);  // cashier answers No: no printout now
        int b13 = await SaveTable(s, "btnCash");                // no programmed print outcome: the printer is really down
        E2E.AnswerWhen("Print it again now", null);
        string msgDown = LastMsg(m2);
        // Exactly one FAILED print job row should exist for the new bill.
        string failRow = $"{E2E.Num(E2E.Scalar($"select count(*) from tblPrintJob where TranID={b13} and Status='FAILED'"))}";
        string afterDown = Counts();
        rec.Port = goodPort; TORRAVIO.Inventory.PrinterStore.Save(rec);
        // The counter port is restored first. The first retry must print the original with no
        // DUPLICATE mark, and the second must print "DUPLICATE - COPY 1".
        var retry = TORRAVIO.Printing.PrintCenter.RetryReceipt(b13);
        var jRetry = counter.Take(1);
        TORRAVIO.Printing.PrintCenter.RetryReceipt(b13);
        var jRetry2 = counter.Take(1);
        // The bill count must grow by exactly one, and Counts must match the snapshot taken just
        // after the failed print, so retries add no financial rows.
        T("PRN-13", "printer down at settlement: bill saved once (one more table bill), 'is SAVED. Printing failed' with the reason, FAILED logged; retry prints the ORIGINAL (no DUPLICATE mark) once, a later retry is a DUPLICATE; nothing financial added", $"{bills0 + 1}|yes|yes|1|True|1|no mark|DUPLICATE|{afterDown}",
            $"{E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3"))}|{(msgDown.Contains("is SAVED") && msgDown.Contains("Printing failed") ? "yes" : "no")}|{(msgDown.Contains("refused") ? "yes" : "no")}|{failRow}|{retry.Ok}|{jRetry.Count}|{(Shows(jRetry.FirstOrDefault(), "DUPLICATE") ? "DUPLICATE" : "no mark")}|{(Shows(jRetry2.FirstOrDefault(), "DUPLICATE - COPY 1") ? "DUPLICATE" : "none")}|{Counts()}", msgDown);

        // ---- PRN-14: the printer that never answers: the print fails within the timeouts, nothing financial added ----
        var blackhole = new TORRAVIO.Inventory.PrinterInfo { Name = "Unreachable", Purpose = "RECEIPT", ConnType = "NETWORK", Host = "192.0.2.1", Port = 9100 };
        string beforeBlack = Counts();
        var t = DateTime.Now;
        // The record is passed through Validate and printed to an address that never answers.
        // Wall-clock time is measured around the call, with 15 seconds as the limit.
        var black = TORRAVIO.Printing.PrintCenter.Receipt(cash, true, TORRAVIO.Inventory.PrinterStore.Validate(blackhole), 1);
        double secs = (DateTime.Now - t).TotalSeconds;
        T("PRN-14", "printer that never answers: the print fails within the timeouts (2 x 3 s connect; at most 15 s " +
            "with the bill loading on a busy PC), with a plain message; no bill, payment, points or stock row added, no copy counted", "False|<=15s|yes|" + beforeBlack,
            $"{black.Ok}|{(secs <= 15 ? "<=15s" : secs.ToString("0.0") + "s")}|{(black.Message.Contains("192.0.2.1") ? "yes" : "no")}|{Counts()}", black.Message);

        // ---- PRN-16: changing the counter printer's address takes effect at once (saved record read fresh each print) ----
        rec = TORRAVIO.Inventory.PrinterStore.Find(_counterId);
        // The counter record's port is set to Bar's fake. The print must land on Bar (1) and not
        // on Counter (0), which shows the record is read again at print time.
        rec.Port = bar.Port; TORRAVIO.Inventory.PrinterStore.Save(rec);
        var moved = TORRAVIO.Printing.PrintCenter.Receipt(cash, true, null, 1);
        int toBar = bar.Take(1).Count, stillCounter = counter.Take(0, 500).Count;
        rec.Port = goodPort; TORRAVIO.Inventory.PrinterStore.Save(rec);
        T("PRN-16", "the receipt printer's address changed in the settings: the next print goes to the new address at once (Bar fake printer), not the old one", "True|1|0",
            $"{moved.Ok}|{toBar}|{stillCounter}", moved.Message);

        // ---- PRN-03: a Windows printer: the bill goes through the spooler path to that share ----
        _spooled.Clear();
        // Save returns the new record's id. _spooled collects (Printer, Text) for jobs sent down
        // the spooler path, so the queue name and bill number are checked there.
        string w3 = TORRAVIO.Inventory.PrinterStore.Save(new TORRAVIO.Inventory.PrinterInfo { Name = "Shared receipt", Purpose = "RECEIPT", ConnType = "WINDOWS", QueueName = "\\\\QA-SERVER\\Receipt" });
        var wr = TORRAVIO.Printing.PrintCenter.Receipt(cash, true, TORRAVIO.Inventory.PrinterStore.Find(w3), 1);
        T("PRN-03", "Windows shared printer \\\\QA-SERVER\\Receipt: the bill goes through the Windows spooler path to that share (two physical PCs: PRN-H3)", "True|\\\\QA-SERVER\\Receipt|yes",
            $"{wr.Ok}|{_spooled.FirstOrDefault().Printer}|{((_spooled.FirstOrDefault().Text ?? "").Contains(No(cash)) ? "yes" : "no")}", wr.Message);
        // The test printer record is deleted, so later scenarios keep only the usual printers.
        TORRAVIO.Inventory.PrinterStore.Delete(w3);
    }
}
