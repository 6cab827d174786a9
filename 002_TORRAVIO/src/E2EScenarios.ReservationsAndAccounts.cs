/*
 * Runs end-to-end QA scenarios for table reservations, the accounts export and reports, and
 * split-bill payments. Each scenario drives real windows through the E2E helpers, calls the
 * Inventory layer directly, then checks the database. Expected and actual values are built as
 * pipe-joined strings and passed to T with an id and a description. Messages are captured by
 * noting MessageBox.SilentLog.Count before an action and reading LastMsg from that mark
 * afterwards. The steps inside a scenario depend on order: later checks rely on bookings, bills
 * and customers made by earlier steps.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    // QA-30: table reservations (floor plan + bookings window).
    private static async Task Qa30Reservations()
    {
        // Asha books P1 for 4 guests in an hour - the slot ends in 90 minutes.
        DateTime soon = DateTime.Now.AddMinutes(60);
        // Drops the seconds and milliseconds so the start falls on a whole minute (14:37:42.500
        // becomes 14:37:00.000), and every time derived from it (+30, +90 minutes) is whole-minute
        // too.
        soon = soon.AddSeconds(-soon.Second).AddMilliseconds(-soon.Millisecond);
        ReservationsWindow w = await E2E.Open<ReservationsWindow>();
        // This mark is not reset before the overlap booking, so LastMsg returns the latest message
        // after both bookings, which is the refusal if one was shown.
        int l0 = MessageBox.SilentLog.Count;
        await E2E.Do("RESERVATIONS: Asha, P1, 4 guests in an hour", () => { w.Fill(soon, "P1", 4, "Asha Rao", Asha); w.BookNow(); }, 60000);
        // soon+30 falls inside Asha's slot (soon to soon+90), so a refusal whose text contains "is
        // booked" is expected.
        await E2E.Do("RESERVATIONS: P1 again 30 min later (overlap)", () => { w.Fill(soon.AddMinutes(30), "P1", 2, "Asha Two", "9876543211"); w.BookNow(); }, 60000);
        string overlap = LastMsg(l0);
        l0 = MessageBox.SilentLog.Count;
        // A party of 6 is more than P2's 4 seats; the refusal is recognised by the text "seats 4".
        await E2E.Do("RESERVATIONS: 6 guests on P2 (4 seats)", () => { w.Fill(soon, "P2", 6, "Asha Six", "9876543212"); w.BookNow(); }, 60000);
        string seats = LastMsg(l0);
        l0 = MessageBox.SilentLog.Count;
        await E2E.Do("RESERVATIONS: Bina on P2 instead", () => { w.Fill(soon, "P2", 4, "Bina Shah", "9876543213"); w.BookNow(); }, 60000);
        // soon+90 is exactly where Asha's slot ends, and BOOKED is expected, so a slot that starts
        // when another ends must not count as an overlap.
        await E2E.Do("RESERVATIONS: Dev on P1 right after Asha's slot", () => { w.Fill(soon.AddMinutes(90), "P1", 2, "Dev Mehta", "9876543214"); w.BookNow(); }, 60000);
        await E2E.Do("RESERVATIONS: screenshot", () => E2E.Snap(w, "30_Reservations_window"), 60000);
        await E2E.CloseAll();
        // Only the first two words of ReservedFor are compared, so anything after the guest's name
        // does not affect the check.
        FloorTable p1 = new FloorPlanData().Tables().First(t => t.Name == "P1");
        T("RSV30-01", "bookings: Asha on P1 for 4 in an hour is BOOKED (90 min slot) and the floor plan shows P1 reserved for her; a second booking of P1 inside her slot is refused; 6 guests on a 4-seat table are refused; Bina on P2 and Dev on P1 right after Asha's slot are booked",
            "BOOKED|90|Reserved Asha Rao|refused|refused|BOOKED|BOOKED",
            $"{BookingStatus("Asha Rao")}|{E2E.Num(E2E.Scalar("select Minutes from tblReservation where GuestName='Asha Rao'"))}|{p1.State} {p1.ReservedFor.Split(' ').Take(2).Aggregate((a, b) => a + " " + b)}|{(overlap.Contains("is booked") ? "refused" : overlap)}|{(seats.Contains("seats 4") ? "refused" : seats)}|{BookingStatus("Bina Shah")}|{BookingStatus("Dev Mehta")}", "");

        // Check-in seats the booking; the KOT and the bill of the table follow.
        w = await E2E.Open<ReservationsWindow>();
        // Day loads the bookings of that date, Pick selects Asha's booking, and SeatNow checks her
        // in.
        await E2E.Do("RESERVATIONS: seat Asha", () => { w.Day(soon.Date); w.Pick("Asha Rao"); w.SeatNow(); }, 60000);
        await E2E.CloseAll();
        // Read before the KOT and the bill, so the SEATED state is captured before the saved bill
        // moves it to COMPLETED.
        string seated = BookingStatus("Asha Rao");
        await Kot("P1", ("Food", "Thali", 2));
        // The returned transaction id is what the booking's BillTranID must equal in the check
        // below.
        int tran = await SaveTable(await TableBill("P1"), "btnCash");
        TORRAVIO.Inventory.Sales.Sync();
        T("RSV30-02", "check-in seats Asha (SEATED); the KOT and the bill of P1 follow; the saved bill completes the booking (COMPLETED, the bill kept with it) and frees the table",
            $"SEATED|COMPLETED|{tran}|Available",
            $"{seated}|{BookingStatus("Asha Rao")}|{E2E.Num(E2E.Scalar("select BillTranID from tblReservation where GuestName='Asha Rao'"))}|{new FloorPlanData().Tables().First(t => t.Name == "P1").State}", "");

        // Walk-ins and cancellations.
        w = await E2E.Open<ReservationsWindow>();
        // One mark covers both walk-ins; the message read afterwards is the last one, from the P2
        // attempt.
        l0 = MessageBox.SilentLog.Count;
        await E2E.Do("RESERVATIONS: walk-in on P3", () => { w.Fill(DateTime.Now, "P3", 2, "Walk-in Esha", "9876543215"); w.WalkInNow(); }, 60000);
        // A walk-in starts now and runs a full slot, which covers Bina's booking about an hour
        // ahead, so a refusal is expected.
        await E2E.Do("RESERVATIONS: walk-in on P2 (Bina booked in 90 min)", () => { w.Fill(DateTime.Now, "P2", 2, "Walk-in Esha2", "9876543216"); w.WalkInNow(); }, 60000);
        string walk = LastMsg(l0);
        await E2E.Do("RESERVATIONS: list", () => w.Day(soon.Date), 60000);
        await E2E.CloseAll();
        int did = (int)E2E.Num(E2E.Scalar("select ID from tblReservation where GuestName='Dev Mehta'"));
        string noReason = "";
        // An empty reason must be rejected with an InventoryException whose message mentions
        // "reason"; catching it records the message instead of ending the scenario.
        try { TORRAVIO.Inventory.Reservations.Cancel(did, ""); } catch (TORRAVIO.Inventory.InventoryException ex) { noReason = ex.Message; }
        TORRAVIO.Inventory.Reservations.Cancel(did, "QA: guest called to cancel");
        int target = 0;
        int p1Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='P1'"));
        // Starts at soon plus one slot length, the time Dev's cancelled booking held; a positive
        // id counts as success and the status is then read back.
        int again = TORRAVIO.Inventory.Reservations.Book(target, p1Id, soon.AddMinutes(TORRAVIO.Inventory.Reservations.SlotMinutes), 0, 2, "Gita Again", "", "PHONE", "", Guid.NewGuid().ToString("N"));
        T("RSV30-03", "walk-in on a free table: SEATED at once (source WALK-IN); a walk-in on a table booked within the slot is refused; a cancellation needs a reason, is kept with it, and frees the slot (booked again)",
            "SEATED WALK-IN|refused|asked|CANCELLED QA: guest called to cancel|BOOKED",
            $"{BookingStatus("Walk-in Esha")} {E2E.Scalar("select Source from tblReservation where GuestName='Walk-in Esha'")}|{(walk.Contains("is booked") ? "refused" : walk)}|{(noReason.Contains("reason") ? "asked" : noReason)}|{BookingStatus("Dev Mehta")} {E2E.Scalar($"select CancelReason from tblReservation where ID={did}")}|{(again > 0 ? BookingStatus("Gita Again") : "")}", "");

        // No-shows: automatic (15 minute grace) and marked by hand; and the report.
        int p4 = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='P4'"));
        // Inserted straight into the table with an Access date literal, starting 30 minutes ago,
        // past the 15-minute grace, so MarkNoShows has a late booking to catch. The token gets a
        // fresh Guid so reruns do not repeat it.
        Exec($"insert into tblReservation ([StartAt], [Minutes], [Party], [TableID], [GuestName], [Mobile], [Status], [Source], [Notes], [CreatedAt], [CreatedBy], [Token]) values " +
            $"(#{DateTime.Now.AddMinutes(-30):MM/dd/yyyy HH:mm:ss}#, 90, 2, {p4}, 'Hari Late', '', 'BOOKED', 'PHONE', 'QA fixture: booked before the grace', Now(), 'qa', 'QA-LATE-{Guid.NewGuid():N}')");
        // Expected to return 1: Hari is the only BOOKED guest already past grace; Bina starts
        // about an hour ahead and Gita later still.
        int auto = TORRAVIO.Inventory.Reservations.MarkNoShows();
        TORRAVIO.Inventory.Reservations.NoShow((int)E2E.Num(E2E.Scalar("select ID from tblReservation where GuestName='Bina Shah'")));
        // Worked expectation: bookings Asha, Bina, Dev, Esha, Gita, Hari = 6; BOOKED Gita = 1;
        // SEATED Esha = 1; COMPLETED Asha = 1; NO-SHOW Hari and Bina = 2; walk-ins Esha = 1;
        // covers Asha 4 + Esha 2 = 6. Refused attempts were never stored.
        var rep = TORRAVIO.Inventory.Reservations.Report(DateTime.Today, DateTime.Today.AddDays(1));
        T("RSV30-04", "no-show: a guest 30 minutes late (grace 15 minutes) becomes NO-SHOW automatically (audited), Bina is marked by hand; the reservations report counts bookings by status, walk-ins, covers (seated + completed guests) and the no-show rate",
            "1|NO_SHOW|NO_SHOW|6|1|1|1|2|1|6",
            $"{auto}|{BookingStatus("Hari Late")}|{BookingStatus("Bina Shah")}|{SummaryValue(rep, "Bookings")}|{SummaryValue(rep, "BOOKED")}|{SummaryValue(rep, "SEATED")}|{SummaryValue(rep, "COMPLETED")}|{SummaryValue(rep, "NO-SHOW")}|{SummaryValue(rep, "Walk-ins")}|{SummaryValue(rep, "Covers")}", "");
    }

    // QA-30: accounts export, reports and the item-wise margin report.
    private static async Task Qa30Accounts()
    {
        await Task.CompletedTask;
        // GetDirectoryName gives the parent of OutDir, so the export folder "accounts" sits next
        // to OutDir rather than inside it.
        string dir = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "accounts");
        var (xml, csv, rep) = TORRAVIO.Inventory.AccountsExport.Export(DateTime.Today, DateTime.Today, dir);
        var vouchers = TORRAVIO.Inventory.AccountsExport.Vouchers(DateTime.Today, DateTime.Today);
        var xdoc = System.Xml.Linq.XDocument.Load(xml).Descendants("VOUCHER").ToList();
        // Each VOUCHER's AMOUNT values are parsed with the invariant culture; debits and credits
        // carry opposite signs, so a balanced voucher sums to exactly 0.
        bool balanced = xdoc.All(v => v.Descendants("AMOUNT").Sum(a => decimal.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture)) == 0);
        decimal sales = (decimal)E2E.Num(E2E.Scalar("select sum(GrandTotal) from tblTranMaster where TranType in (2,3) and BillDate=Date()"));
        decimal crn = (decimal)E2E.Num(E2E.Scalar("select sum(Credit) from tblCustomerLedger where Kind='RECEIPT' and EntryDate=Date()"));
        decimal cn = (decimal)E2E.Num(E2E.Scalar("select sum(Amount) from tblReturn where ReturnDate=Date()"));
        // For each sales voucher, the debit minus its ROUND and POINTS ledger lines gives the bill
        // total; e.g. Dr 500 with round-off 0.40 and points 20 gives 479.60, to match the summed
        // GrandTotal.
        decimal exported = vouchers.Where(v => v.Type == "Sales").Sum(v => v.Dr - v.Lines.Where(l => l.Item1 == TORRAVIO.Inventory.AccountsExport.Ledgers["ROUND"]).Sum(l => l.Item2) - v.Lines.Where(l => l.Item1 == TORRAVIO.Inventory.AccountsExport.Ledgers["POINTS"]).Sum(l => l.Item2));
        // The expected CSV length is the total of all ledger lines plus one, allowing for a header
        // row.
        T("ACC30-01", "accounts export for the accountant / Tally: every voucher balances (debit = credit; in the XML the amounts of each voucher add up to 0); one sales voucher per bill whose payments add up to the bills (less points and round off); receipts = credit collected; credit notes = returns and refunds; purchases, supplier payments and wastage included; the day book CSV has one row per ledger line",
            "yes|yes|" + xdoc.Count + "|" + E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType in (2,3) and BillDate=Date()")) + "|" + S(sales) + "|" + S(crn) + "|" + S(cn) + "|yes|yes|" + (vouchers.Sum(v => v.Lines.Count) + 1),
            (vouchers.All(v => v.Balanced) ? "yes" : "no") + "|" + (balanced ? "yes" : "no") + "|" + vouchers.Count + "|" + vouchers.Count(v => v.Type == "Sales") + "|" + S(exported) + "|" + S(vouchers.Where(v => v.Type == "Receipt" && v.No.StartsWith("RC")).Sum(v => v.Dr)) + "|" + S(vouchers.Where(v => v.Type == "Credit Note").Sum(v => v.Dr)) + "|" + (vouchers.Any(v => v.Type == "Purchase") && vouchers.Any(v => v.Type == "Journal") ? "yes" : "no") + "|" + (File.Exists(csv) ? "yes" : "no") + "|" + File.ReadAllLines(csv).Length,
            string.Join("; ", rep.Summary.Select(s => s.Item1 + " " + s.Item2)));

        (InventoryReportsWindow.Kind, string)[] win =
        [
            (InventoryReportsWindow.Kind.Outstanding, "outstanding"), (InventoryReportsWindow.Kind.Refunds, "refunds"),
            (InventoryReportsWindow.Kind.ComboSales, "combo_sales"), (InventoryReportsWindow.Kind.Production, "production_report"),
            (InventoryReportsWindow.Kind.Reservations, "reservations_report"), (InventoryReportsWindow.Kind.ItemMargin, "item_margin")
        ];
        // Opens each report window in turn, waits 600 ms so it can load and render, and saves a
        // screenshot named after it.
        foreach ((var kind, string name) in win)
        {
            InventoryReportsWindow w = await E2E.Open<InventoryReportsWindow>(kind, 0);
            await E2E.Idle(600);
            await E2E.Do("REPORT: screenshot " + name, () => E2E.Snap(w, "manual30_" + name), 60000);
            await E2E.CloseAll();
        }
        // Takes the first table of the result (its DataTable is Item2) and the Samosa row; First
        // throws if no Samosa was sold today.
        System.Data.DataRow m = TORRAVIO.Inventory.Reports30.ItemMargin(DateTime.Today, DateTime.Today).Tables[0].Item2.Rows.Cast<System.Data.DataRow>().First(r => (string)r["Item"] == "Samosa");
        // 40 sold at 20 each gives 800; cost 40 x 7 = 280; margin 800 - 280 = 520.
        T("ACC30-02", "item-wise margin: Samosa 40 sold = 800, cost 40 x Rs 7 (its production cost) = 280, margin 520",
            "40|800|280|520", $"{S((decimal)m["Sold"])}|{S((decimal)m["Net sales"])}|{S((decimal)m["Cost"])}|{S((decimal)m["Margin"])}", "");
    }

    /// <summary>
    /// Invokes a private parameterless instance method by reflection; if the name is not found the
    /// null-forgiving call throws, and an exception inside the method is rethrown wrapped in a
    /// TargetInvocationException.
    /// </summary>
    private static void CallPrivate(object w, string method)
        => w.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(w, null);

    // The BILL / PAYMENT / BILLING DETAILS panel a chosen share opens (QA-31).
    private static async Task<string> SplitPay(TORRAVIO.SplitBillWindow w, int index, Action<TORRAVIO.SplitPaymentWindow> fill)
    {
        // Selects the share in the private _bills grid, then runs the window's private Payment
        // handler, as the button would.
        await E2E.Do($"SPLIT: select row {index + 1}", () => E2E.Field<DataGrid>(w, "_bills").SelectedIndex = index);
        await E2E.Do("SPLIT: Payment", () => CallPrivate(w, "Payment"));
        var p = E2E.Win<TORRAVIO.SplitPaymentWindow>();
        // Returns a marker text instead of throwing, so the check records the failure and the
        // scenario goes on.
        if (p == null) return "no payment panel";
        await E2E.Do("PAYMENT: fill", () => fill(p));
        // Read after filling and before OK, so it holds the panel's own view of the entered
        // amounts.
        string status = p.Status;
        await E2E.Do("PAYMENT: OK", () => p.OkNow());
        // If the panel is still open after OK, the payment was not accepted; its status is
        // reported instead, and it is closed so later steps are not blocked.
        var still = E2E.Win<TORRAVIO.SplitPaymentWindow>();
        if (still != null)
        {
            status = "still open: " + still.Status;
            await E2E.Do("PAYMENT: close", () => still.Close());
        }
        return status;
    }

    // QA-31: a credit share resolves inside its payment panel; letters typed into an amount box are ignored.
    private static async Task Qa30SplitFixes()
    {
        // Creates the test tables only when missing, so reruns do not add duplicates.
        foreach (string name in new[] { "SC1", "SC2" })
            if (E2E.Num(E2E.Scalar($"select count(*) from tblTableName where TableName='{name}'")) == 0)
                Exec($"insert into tblTableName (TableName, Status, Visibility) values ('{name}', 0, 1)");
        // Equal split in two, with a cash share and a credit share.
        await Kot("SC1", ("Food", "Burger", 1), ("Food", "Chowmein", 1), ("Food", "Chhole Bhature", 1));
        SplitBillWindow w = await E2E.Open<SplitBillWindow>();
        await E2E.Do("SPLIT: SC1 equal 2", () => { w.Choose("SC1"); w.Mode("EQUAL", 2); });
        // Shares of 260 each: share 1 in cash, share 2 on credit, with the customer named only
        // inside its panel.
        string s1 = await SplitPay(w, 0, p => p.Fill("260", "", "", ""));
        string s2 = await SplitPay(w, 1, p => { p.Fill("", "", "", ""); p.FillCredit("260"); p.Customer("9888800031", "Split Credit"); });
        int l0 = MessageBox.SilentLog.Count;
        await E2E.Do("SPLIT: FINALISE", () => CallPrivate(w, "Finalise"));
        // A null Saved list becomes empty, so the count reports 0 instead of throwing.
        List<int> saved = w.Saved?.ToList() ?? new List<int>();
        string msg = LastMsg(l0);
        await E2E.CloseAll();
        int tran = saved.FirstOrDefault();
        // -1 marks a customer who was never created, so the expected 260 fails visibly.
        decimal balance = E2E.Num(E2E.Scalar("select count(*) from tblClient where ContactMobile='9888800031'")) > 0
            ? TORRAVIO.Inventory.Sales.Balance(Cust("9888800031")) : -1;
        // Payments are listed in share order; PayMode 2 is shown as credit, 0 as cash, and any
        // other value as "mode N".
        T("SPL31-01", "SPLIT BILL equal 2 x 260: share 2 on credit with the customer chosen only in its payment panel - FINALISE saves one invoice; the 260 is owed by that customer (before 3.0.1: refused, 'A credit bill is not split')",
            $"1|cash 260 + credit 260|260",
            $"{saved.Count}|{(tran == 0 ? "-" : string.Join(" + ", E2E.Q($"select PayMode, Amount from tblBillPayment where TranID={tran} order by ShareNo, ID").Rows.Cast<DataRow>().Select(r => (E2E.Num(r["PayMode"]) == 2 ? "credit " : E2E.Num(r["PayMode"]) == 0 ? "cash " : "mode " + r["PayMode"] + " ") + S(E2E.Num(r["Amount"])))))}|{S(balance)}", $"{msg} || panels: {s1} / {s2}");

        // Customers / points on a bill whose amounts are unchanged keeps what its panel recorded (QA-31).
        await Kot("SC2", ("Food", "Burger", 1), ("Food", "Chowmein", 1));
        if (E2E.Num(E2E.Scalar("select count(*) from tblClient where ContactMobile='9888800032'")) == 0)
        {
            var c = await E2E.Open<CustomersWindow>();
            await E2E.Do("CUSTOMERS: new customer", () => { c.Fill("9888800032", "Split Guest"); c.SaveNow(); });
            await E2E.CloseAll();
        }
        w = await E2E.Open<SplitBillWindow>();
        await E2E.Do("SPLIT: SC2 item-wise 2", () => { w.Choose("SC2"); w.Mode("ITEM", 2); w.Allocate("Burger", 1, 1); w.Allocate("Chowmein", 2, 1); w.MakeNow(); });
        await SplitPay(w, 0, p => p.Fill("200", "", "", ""));
        // The second share is paid 180 by UPI, with a reference number attached.
        await SplitPay(w, 1, p => { p.Fill("", "180", "", ""); p.SetReference(4, "430200031", false); });
        await E2E.Do("SPLIT: select row 1", () => E2E.Field<DataGrid>(w, "_bills").SelectedIndex = 0);
        await E2E.Do("SPLIT: Customers / points", () => CallPrivate(w, "Customers"));
        var lw = E2E.Win<LoyaltyWindow>();
        if (lw != null)
        {
            await E2E.Do("CUSTOMERS AND POINTS: add by mobile", () => lw.AddMobile("9888800032"));
            await E2E.Do("CUSTOMERS AND POINTS: OK", () => lw.OkNow());
        }
        var still = E2E.Win<LoyaltyWindow>();
        if (still != null) await E2E.Do("CUSTOMERS AND POINTS: close", () => still.Close());
        // A null Payments list on a bill means its recorded payment was cleared; both are expected
        // kept because the amounts did not change.
        string kept = (w.Bill(1).Payments == null ? "cleared" : "kept") + "|" + (w.Bill(2).Payments == null ? "cleared" : "kept");
        l0 = MessageBox.SilentLog.Count;
        await E2E.Do("SPLIT: FINALISE", () => w.FinaliseNow());
        int n = w.Saved?.Count ?? 0;
        msg = LastMsg(l0);
        await E2E.CloseAll();
        T("SPL31-02", "SPLIT BILL item-wise 200 | 180, both paid (cash, UPI); then Customers / points adds a customer to bill 1 without using points: the amounts do not change, so both payments are kept and FINALISE saves 2 bills (before 3.0.1: every payment cleared)",
            "kept|kept|2", $"{kept}|{n}", msg);

        // QA-31: the amount boxes take digits only - letters typed anywhere are dropped.
        var pw = await E2E.Open<SplitPaymentWindow>(new decimal(100));
        // The first TextBox found in the _lines panel is taken as the Cash box.
        var cash = FindVisual<TextBox>(E2E.Field<StackPanel>(pw, "_lines")).First();
        string before = cash.Text;
        string afterLetters = "", afterZero = "", status = "";
        await E2E.Do("PAYMENT: type 'ow 0' into Cash", () =>
        {
            cash.Focus();
            cash.SelectAll();
            // Sends "ow 0" as one composition, then each letter on its own; both go through WPF
            // text input, so the box must drop them and keep its original text.
            TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, cash, "ow 0"));
            foreach (char ch in "ow") TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, cash, ch.ToString()));
            afterLetters = cash.Text;
        });
        await E2E.Do("PAYMENT: type '0' into Cash", () =>
        {
            cash.SelectAll();
            // With all text selected, a typed "0" replaces the contents; the expected result is
            // "0" and no "not a number" status.
            TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, cash, "0"));
            afterZero = cash.Text;
            status = pw.Status;
        });
        await E2E.CloseAll();
        T("SPL31-03", "payment panel: letters typed into an amount box are ignored - it keeps what it had (no \"ow 0\"); typing 0 gives 0 and no 'is not a number' message",
            before + "|0|no error", $"{afterLetters}|{afterZero}|{(status.Contains("not a number") ? status : "no error")}", status);
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding every descendant of type T in
    /// pre-order; the root itself is never returned, and only elements already in the visual tree
    /// are found.
    /// </summary>
    private static IEnumerable<T> FindVisual<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var d in FindVisual<T>(child)) yield return d;
        }
    }
}
