/*
 * Runs end-to-end checks of the restaurant program against its database: payment methods, split
 * and pending payments, refunds, credit collection and limits, pairing of PCs with the gateway
 * service, the unpaired grace period, and the example menu items. Qa30 is the driver: it resets
 * the shared run state (_runId, _idPrefix, PlanRows and a dialog answer rule), runs the settings
 * plan steps and fixtures, then the 3.0 checks in a fixed order. Its finally block always writes
 * PlanRows to a tab-separated results file. Each check reads figures through SQL scalars, window
 * helpers and report calls, and sets them against a pipe-separated expected value. PanelTable and
 * Due are helpers that drive one payment panel and read one bill's outstanding due.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Restaurant.Contracts;
using static TORRAVIO.E2E;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Version 3.0 pass on a clean database: the settings plan rows first, then the 3.0 checks.
    /// The results go to qa30_results.tsv even when a check throws.
    /// </summary>
    private static async Task Qa30()
    {
        // The run id is "QA30" followed by 14 digits (year through seconds, local time). The
        // invariant culture keeps the digits the same on any regional setting.
        _runId = "QA30" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        // PlanRows is shared static state, so it is cleared first to keep rows from an earlier
        // pass out of this run's results file.
        PlanRows.Clear();
        // The "not registered" rule is set to No here and set back to null in the finally block,
        // so it only lasts for this pass.
        AnswerWhen("not registered", DialogResult.No);
        try
        {
            // ENV30-001 expects a bill count of 0, which holds only on a fresh database.
            // Version?.ToString(3) gives major.minor.build, or nothing when the assembly has no
            // version.
            T("ENV30-001", "clean test database, program version and schema recorded",
                "0", S((object)Num(Scalar(CountBills))),
                $"version {typeof(E2E).Assembly.GetName().Version?.ToString(3)}, schema {Num(Scalar("select max(Version) from tblSchemaVersion"))}");

            // The plan steps run under the "SET-" prefix. It is cleared before the 3.0 checks and
            // again in finally, so no later run inherits it.
            _idPrefix = "SET-";
            await PlanTaxes();
            await PlanRestaurant();
            await PlanUnitsAndItems();
            await PlanRecipes();
            await PlanPurchase();

            _idPrefix = "";
            // Both fixture sets run before any payment check, because later checks bill against
            // the items and customers they set up.
            Qa26Fixtures();
            Qa30Fixtures();
            // When only "split" is requested, the split checks run right after the fixtures and
            // the method returns. The finally block still writes the results.
            if (_qa30Only == "split") { await Qa30SplitFixes(); return; }
            await Qa30Payments();
            await Qa30Collections();
            await Qa30Refunds();
            await Qa30Combos();
            await Qa30Production();
            await Qa30MenuWaste();
            await Qa30SplitFixes();
            await Qa30Reservations();
            await Qa30Accounts();
            // ExportGolden30 runs only when every earlier step finished without throwing.
            ExportGolden30();
        }
        finally
        {
            AnswerWhen("not registered", null);
            _idPrefix = "";
            // The results file goes into the parent folder of OutDir, not into OutDir itself.
            var path = Path.Combine(Path.GetDirectoryName(OutDir)!, "qa30_results.tsv");
            // The header row comes first. In every cell, null becomes empty and tabs and newlines
            // become spaces, so each plan row stays one tab-separated line.
            File.WriteAllLines(path, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            // Only the second column is counted for PASS and FAIL. Rows with any other result
            // count only in the total.
            Log($"  qa30 results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {path}");
        }
    }

    /// <summary>Payment methods, split payments, refunds and the credit limit (M1-01 to M1-10).</summary>
    private static async Task Qa28Payments()
    {
        // Loyalty on, 1 point per Rs 100.
        Sales.SaveLoyalty(true, 100m, 1);
        Loyalty.SaveLimits(0m, 100m, false, true, 0);
        // M1-01: Settings > Payment Methods add: PhonePe, UPI, reference required (Window: PaymentMethodsWindow)
        var pm = await Open<PaymentMethodsWindow>();
        // The third argument, true, makes a reference required for PhonePe, and "UPI" is its kind.
        // M1-07 depends on this when a PhonePe part without a reference is refused.
        await Do("PAYMENT METHODS: add PhonePe (UPI, reference required)", () => pm.Add("PhonePe", "UPI", true));
        // The list is read while the window is open, before CloseAll disposes it.
        var methods = pm.Methods;
        await CloseAll();
        T("M1-01", "payment methods: the five kinds are there (Cash, UPI, Card, Credit, Cheque) and the administrator adds PhonePe as a UPI method that needs a reference",
            "Cash,UPI,Card,Credit,Cheque,PhonePe", methods);

        // M1-02 / M1-03 / M1-04: ACCEPTANCE PHONEPE+CASH+CREDIT, customer A
        Sales.Sync();
        // These are baselines taken before the bill. Owed amounts, points and reconciliation
        // totals are later checked as differences, so earlier data in the database does not
        // matter.
        var owesA = Owes(MobA); var ptsA = PointsOf(MobA);
        var cash0 = Reconciled("Cash"); var upi0 = Reconciled("UPI"); var cr0 = Reconciled("Credit");
        // The parts are 300 cash + 400 UPI + 300 credit = 1,000. The expected part strings show
        // the mode numbers in use: 0 Cash, 4 UPI, 2 Credit. The reference is set on mode 4.
        var bill = await PayTable("N6", 5, MobA, w => { w.Fill("300", "400", "", ""); w.SetReference(4, "UTR1000ABC"); w.FillCredit("300"); });
        Sales.Sync();
        var cust = Cust(MobA);
        T("M1-02", "ACCEPTANCE Rs 1,000 = 300 cash + 400 UPI (reference UTR1000ABC) + 300 credit for customer A: three payment rows stored exactly (mode, amount, method, reference, status, line, credit customer)",
            "1000|5|0 300 Cash  PAID 1 / 4 400 UPI UTR1000ABC PAID 2 / 2 300 Credit  PAID 3 c" + cust,
            $"{S((object)Num(Scalar($"select GrandTotal from tblTranMaster where ID={bill}")))}|{Scalar($"select PaymentMode from tblTranMaster where ID={bill}")}|{Parts(bill)}");
        // Points worked through: 1 point per Rs 100 on the 700 paid now gives 7. The 300 on credit
        // earns nothing until it is collected (3 points in M1-05).
        T("M1-03", "ACCEPTANCE ledgers: CREDIT SALE 300 on A's account (owes 300 more); points earned now on the 700 paid (7), the credit part earns when collected; reconciliation cash +300, UPI +400, credit +300",
            "300|300|7|300|400|300",
            $"{S((object)CreditSale(bill, MobA))}|{S((object)(Owes(MobA) - owesA))}|{S((object)Earned(bill, MobA))}|{S((object)(Reconciled("Cash") - cash0))}|{S((object)(Reconciled("UPI") - upi0))}|{S((object)(Reconciled("Credit") - cr0))}");
        // The receipt text is rebuilt from the saved bill. The check then needs each listed
        // fragment, including the duplicate marker, to appear in it.
        var reprint = TORRAVIO.Printing.ReceiptModel.Load(bill).Text(48, 1).PlainText;
        TCheck("M1-04", "ACCEPTANCE reprint: the duplicate lists Paid Cash 300, Paid UPI 400 with Ref UTR1000ABC, Paid Credit 300, on credit 300 and what A owes; no financial row added",
            new[] { "Paid Cash", "300.00", "Paid UPI", "400.00", "Ref UTR1000ABC", "Paid Credit", "On credit (this bill)", "Owed now", "DUPLICATE - COPY 1" }
                .All(reprint.Contains), reprint.Replace("\n", " / "));

        // M1-05: collect 300 cash against A and allocate it to the bill
        var rw = await Open<CustomerReceiptWindow>(cust);
        // The 300 is tied to this bill by its bill number before saving, so the allocation lands
        // in tblReceiptAlloc for this TranID.
        await Do("CREDIT COLLECTION: 300 cash for the bill", () => { rw.Enter("300", "CASH"); rw.ChooseBill(No(bill)); rw.SaveNow(); });
        await CloseAll();
        // open is null once the bill drops out of the open credit bills. The check then shows -1,
        // which is distinct from a due of 0.
        var open = Sales.OpenCreditBills(cust).FirstOrDefault(b => b.TranId == bill);
        // The points figure subtracts the 7 earned on the bill itself, leaving only what the 300
        // collection earned: 3 at 1 per Rs 100.
        T("M1-05", "bill-wise receipt: 300 received from A for this bill - allocated to it (tblReceiptAlloc 300), its due is 0, A owes what A owed before the bill, 3 points earned on the collection",
            "300|0|0|3",
            $"{S((object)Num(Scalar($"select sum(Amount) from tblReceiptAlloc where TranID={bill}")))}|{S((object)(open?.Due ?? -1m))}|{S((object)(Owes(MobA) - owesA))}|{S((object)(PointsOf(MobA) - ptsA - Earned(bill, MobA)))}");

        // M1-06: REFUND - the cash part and the 300 collected in cash, UPI 400
        var cashBills0 = RefundedIn("Cash"); var upiBills0 = RefundedIn("UPI"); var groundBefore = Owes(MobA);
        // The refund is taken in CASH. The expected cash figure, 600, is the 300 cash part plus
        // the 300 later collected in cash. UPI gets its own 400 back, and what A owes does not
        // change.
        RefundAsAdmin(bill, "QA M1 refund of the 1,000 bill", "CASH");
        Sales.Sync();
        T("M1-06", "ACCEPTANCE refund: given back per part - cash 300 + the 300 collected in cash, UPI 400; no credit note (the receivable was already paid - never cancelled twice), A owes what A owed; points of the bill taken back",
            "600|400|0|CASH 600 / UPI 400|0",
            $"{S((object)(RefundedIn("Cash") - cashBills0))}|{S((object)(RefundedIn("UPI") - upiBills0))}|{S((object)(groundBefore - Owes(MobA)))}|"
                + string.Join(" / ", Q($"select PayMode, Amount from tblRefundPart where TranID={bill} order by PayMode").Rows.Cast<DataRow>().Select(r => $"{r[0]} {S((object)Num(r[1]))}")) + "|"
                + S((object)Num(Scalar($"select sum(Points) from tblLoyalty where TranID={bill}"))));

        // M1-07: TWO UPI PARTS: UPI 200 + PhonePe 200 on one bill. A PhonePe part without a reference
        // is refused at OK; then the bill saves with two rows, the PhonePe part pending.
        var baseline = MessageBox.SilentLog.Count;
        // Table N5 is used only to try the refused PhonePe part. Its panel is closed unsaved, and
        // the stored bill comes from N4 below.
        await Kot("N5", ("Food", "QA Plain", 2));
        var t5 = await TableBill("N5");
        await Click(t5, "btnSplit");
        var sp = Win<SplitPaymentWindow>();
        // The PhonePe line is added with an empty reference, so OK must raise the refusal message
        // that M1-07 looks for.
        await Do("PAYMENT: PhonePe without reference", () => { sp.Fill("0", "200", "", ""); sp.AddLine("PhonePe", "200", ""); sp.OkNow(); });
        // Only messages logged after the baseline count, so a message from an earlier step cannot
        // satisfy the check.
        var noRef = LastMsg(baseline);
        await Do("PAYMENT: UPI 200 ref R-1 + PhonePe 200 ref R-2 pending", () => { sp.SetReference(4, "R-1"); sp.Fill("0", "200", "", ""); });
        await CloseAll();
        bill = await PayTable("N4", 2, null, w => { w.Fill("0", "200", "", ""); w.SetReference(4, "R-1"); w.AddLine("PhonePe", "200", "R-2", true); });
        var two = bill;
        T("M1-07", "two UPI parts on one bill: UPI 200 (R-1) and PhonePe 200 (R-2, pending) stored as lines 1 and 2; a PhonePe part without its reference is refused",
            "yes|4 200 UPI R-1 PAID 1 / 4 200 PhonePe R-2 PENDING 2",
            (noRef.Contains("Enter the reference of the PhonePe payment") ? "yes" : noRef) + "|" + Parts(two));
        // The pending amount is read before the part is marked received, so it still includes the
        // 200.
        var reconPending = Reports26.PaymentReconciliation(DateTime.Today, DateTime.Today).Summary.FirstOrDefault(x => x.Item1.StartsWith("Payments pending")).Item2;
        // saved bill > Payments: the pending PhonePe line becomes PAID
        var bwpay = await Open<BillPaymentsWindow>(two);
        await Do("PAYMENTS: mark the PhonePe part received", () => bwpay.MarkNow(1, "R-2"));
        await CloseAll();
        // Stock.Money formats the expected 200 the same way the reconciliation summary shows it.
        T("M1-08", "the pending PhonePe 200 shows in the reconciliation as pending, then SAVED BILLS > Payments > Mark received makes it PAID (audited)",
            Stock.Money(200m) + "|PAID|1",
            $"{reconPending}|{Scalar($"select Status from tblBillPayment where TranID={two} and [LineNo]=2")}|{Num(Scalar($"select count(*) from tblAuditLog where Action='PAYMENT RECEIVED' and RefID={two}"))}");

        // M1-09: SINGLE CASH BILL still carries its tblBillPayment row (cash 200, method Cash, line 1)
        await Kot("N3", ("Food", "QA Plain", 1));
        var t9 = await TableBill("N3");
        var singleCash = await SaveTable(t9, "btnCash");
        T("M1-09", "a bill paid in one mode gets its payment row too (cash 200, method Cash, line 1)",
            "0 200 Cash  PAID 1", Parts(singleCash));

        // M1-10: CREDIT LIMIT: customer C, limit 100; a 200 credit bill is refused above the limit, an admin approval
        // (admin password, audited) saves it (Resolved: approval over the limit).
        Sales.SetCreditLimit(Cust(MobC), 100m);
        // The ?? "" keeps Contains from failing when there is no limit problem.
        var limitProblem = Sales.CreditLimitProblem(Cust(MobC), 200m) ?? "";
        // a cashier does not know the administrator's password: the check signs in as a separate 'qa.limit'
        // cashier account and signs back in as the administrator afterwards.
        if (Num(Scalar("select count(*) from tblUserLogin where UserName='qa.limit'")) == 0)
            Users.AddCashier("qa.limit", "limit123");
        new ClsUtility().Verifyuser("qa.limit", "limit123");
        // The count of TranType 3 bills before the refused save. The expected value repeats
        // bills0, so the refused attempt must add no bill.
        var bills0 = (int)Num(Scalar("select count(*) from tblTranMaster where TranType=3"));
        await Kot("N2", ("Food", "QA Plain", 1));
        var t10 = await TableBill("N2");
        await TableLoyalty(t10, w => { w.AddMobile(MobC); });
        await Click(t10, "CREDITB");
        var save10 = C<Button>(t10, "btnSave");
        baseline = MessageBox.SilentLog.Count;
        // The Do task is not awaited here. The code goes on to Idle and looks for the approval
        // window while the click is still being handled.
        Do("SALE: Save (credit over the limit)", () =>
            save10.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, save10)));
        await Idle(600);
        var ap = Win<AdminApprovalWindow>();
        // Cancelling the approval stands for a cashier who cannot give the admin password.
        if (ap != null) await Do("APPROVAL: cancel", () => ap.Close());
        await Idle(600);
        var refused = LastMsg(baseline);
        var bills1 = (int)Num(Scalar("select count(*) from tblTranMaster where TranType=3"));
        await CloseAll();
        // The administrator signs back in before the second attempt, so the same over-limit credit
        // bill now saves without the password prompt.
        new ClsUtility().Verifyuser("admin", KnownAdminPassword);
        await Kot("N1", ("Food", "QA Plain", 1));
        var t11 = await TableBill("N1");
        await TableLoyalty(t11, w => { w.AddMobile(MobC); });
        // The approved bill is expected to have PaymentMode 2 (credit). Exactly one CREDIT OVER
        // LIMIT audit row is expected, keyed by C's customer id.
        var approved = await SaveTable(t11, "CREDITB");
        T("M1-10", "credit limit Rs 100 for C: a 200 credit bill is above it; a cashier is asked for the admin password and without it nothing is saved; the administrator's bill is saved and audited",
            "yes|yes|yes|" + bills0 + "|2|1",
            (limitProblem.Contains("above the credit limit") ? "yes" : limitProblem) + "|" + (ap != null ? "yes" : "no approval window") + "|"
                + (refused.Contains("above the customer's limit") ? "yes" : refused) + "|" + bills1 + "|" + Scalar($"select PaymentMode from tblTranMaster where ID={approved}") + "|"
                + Num(Scalar($"select count(*) from tblAuditLog where Action='CREDIT OVER LIMIT' and RefID={Cust(MobC)}")));
    }

    private static decimal ByMode(string mode) => Reconciled(mode);

    /// <summary>
    /// Pairing checks: what a program can do with the service depends on its pairing. The raw symptoms
    /// are checked through a raw connection, not just a refusal message.
    /// </summary>
    private static async Task Qa28Access(string adminPassword)
    {
        // Task.Yield lets this async method return to its caller before the blocking gateway calls
        // run.
        await Task.Yield();
        // The main PC is expected to be paired with no grace date. A null GraceUntil prints as
        // "none".
        var acc = GatewayClient.Call(g => g.GetTerminalAccess());
        T("SEC-01", "this program on the main PC uses the service with its local key; a new installation needs pairing from the start (no grace period)",
            "True|none", $"{acc.Paired}|{(acc.GraceUntil is { } g ? g.ToString("dd/MM/yyyy") : "none")}");
        // One raw connection is used for the unkeyed calls below and is disposed when the method
        // ends.
        using var raw = new RawGateway();
        // The Try results are strings, and the checks look at their leading OK or REFUSED and at
        // the message text.
        var dataCall = raw.Try(g => g.ExecuteScalar(Guid.Empty, CountBills, null).Value);
        var infoCall = raw.Try(g => g.GetServerInfo().MachineName);
        var keyCall = new RawGateway("local:" + new string('0', 64)).Try(g => g.Fill(Guid.Empty, "select * from tblUserLogin", null));
        T("SEC-02", "a program without a key (or with a made-up key) cannot run SQL: refused with 'This PC is not paired'; the connection test (server information) still answers",
            "REFUSED|REFUSED|OK",
            $"{(dataCall.StartsWith("REFUSED") && dataCall.Contains("not paired") ? "REFUSED" : dataCall)}|{(keyCall.StartsWith("REFUSED") ? "REFUSED" : keyCall)}|{(infoCall.StartsWith("OK") ? "OK" : infoCall)}");

        // pairing with a wrong code is refused; the administrator makes a fresh 8-digit code for this PC name
        var wrong = raw.Try(g => g.PairTerminal("12345678", "QA-REMOTE").TerminalId);
        var t = await Open<TerminalsWindow>();
        var code = "";
        // The code is captured through the closure. Its length, expected 8, goes into SEC-03.
        await Do("TERMINALS: make pairing code", () => code = t.MakeCodeNow(adminPassword));
        await CloseAll();
        // paired stays null if the first pairing is refused. The key checks then report "no key"
        // instead of calling the gateway.
        PairResult paired = null!;
        var first = raw.Try(g => { paired = g.PairTerminal(code, "QA-REMOTE"); return paired.TerminalId; });
        // The same code is used again for another PC name, and this second use must be refused.
        var second = raw.Try(g => g.PairTerminal(code, "QA-OTHER").TerminalId);
        // The paired PC's credentials are passed as terminal id and key joined by a colon.
        var cashAfter = paired == null ? "no key" : new RawGateway(paired.TerminalId + ":" + paired.TerminalKey)
            .Try(g => g.ExecuteScalar(Guid.Empty, CountBills, null).Value);
        var listed = GatewayClient.Call(g => g.ListTerminals());
        T("SEC-03", "pairing: a wrong code is refused; the administrator's 8-digit code pairs the PC once (a second use is refused); the paired PC runs SQL with its key; the main PC lists it",
            "REFUSED|8|OK|REFUSED|OK|QA-REMOTE",
            $"{(wrong.StartsWith("REFUSED") && wrong.Contains("wrong or has expired") ? "REFUSED" : wrong)}|{code.Length}|{(first.StartsWith("OK") ? "OK" : first)}|{(second.StartsWith("REFUSED") ? "REFUSED" : second)}|{(cashAfter.StartsWith("OK") ? "OK" : cashAfter)}|{string.Join(",", listed.Select(t => t.Name))}");

        // without the admin password nobody can make a pairing code for this PC, and a removed PC's key stops at once
        var noPassword = new RawGateway(TerminalKey.Header()).Try(g => g.CreatePairingCode("admin", "not-the-password").Code);
        // The lambda returns 0 only because Call expects a result. An empty id is passed when
        // pairing failed.
        GatewayClient.Call(g => { g.RemoveTerminal(paired?.TerminalId ?? "", "admin", adminPassword); return 0; });
        var removed = paired == null ? "no key" : new RawGateway(paired.TerminalId + ":" + paired.TerminalKey)
            .Try(g => g.ExecuteScalar(Guid.Empty, CountBills, null).Value);
        T("SEC-04", "a pairing code needs the admin password; a removed PC's key stops working at once",
            "REFUSED|REFUSED", (noPassword.StartsWith("REFUSED") && noPassword.Contains("admin password") ? "REFUSED" : noPassword) + "|" + (removed.StartsWith("REFUSED") ? "REFUSED" : removed));

        // five wrong codes lock pairing for 10 minutes
        for (var i = 0; i < 5; i++) raw.Try(g => g.PairTerminal("0000000" + i, "QA-GUESS").TerminalId);
        var locked = raw.Try(g => g.PairTerminal("00000009", "QA-GUESS").TerminalId);
        T("SEC-05", "five wrong pairing codes lock pairing for 10 minutes (guessing the 8 digits is not possible)",
            "yes", locked.Contains("Too many wrong pairing codes") ? "yes" : locked);
    }

    /// <summary>
    /// The upgrade of a site in use: an unpaired PC still answers SQL within the 14-day grace period
    /// and is told that it is not paired and until when this lasts.
    /// </summary>
    private static async Task Qa28Grace()
    {
        await Task.Yield();
        // PlanRows is cleared here because this pass writes its own results file, separate from
        // Qa30's.
        PlanRows.Clear();
        try
        {
            using var raw = new RawGateway();
            var cash = raw.Try(g => g.ExecuteScalar(Guid.Empty, CountBills, null).Value);
            var info = raw.Try(g =>
            {
                var t = g.GetTerminalAccess();
                // A null GraceUntil formats as empty, leaving "False/" with nothing after it.
                return $"{t.Paired}/{t.GraceUntil:dd/MM/yyyy}";
            });
            // The grace end is expected exactly 14 days from today, in dd/MM/yyyy like the actual
            // value.
            T("SEC-06", "upgrade of a site in use: an unpaired PC still works (grace period of 14 days) and is told it is not paired and until when",
                "OK|OK False/" + DateTime.Today.AddDays(14).ToString("dd/MM/yyyy"),
                (cash.StartsWith("OK") ? "OK" : cash) + "|" + info);
        }
        finally
        {
            // the results file is written even when a check throws
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(OutDir)!, "qa28_grace_results.tsv"),
                new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                    .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
        }
    }

    /// <summary>FIX30-001: the owner's example items.</summary>
    private static void Qa30Fixtures()
    {
        // four example items, visible on the billing screen
        var food = (int)Num(Scalar("select ID from tblGroup where GroupName='Food'"));
        // The first item that has any tax id lends that id to the four new items.
        var anyTax = (int)Num(Scalar("select top 1 TaxID from tblItem where TaxID is not null"));
        // Each tuple is a name and a rate. Both are written straight into the SQL text.
        foreach (var (n, r) in new[] { ("Burger", "200"), ("Chowmein", "180"), ("Chhole Bhature", "140"), ("Thali", "250") })
            Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) "
                + $"values ({food}, '{n}', {anyTax}, {r}, 0, 0, 1, 'X0000', 0)");
        // Worked sum: 200 + 180 + 140 = 520. Thali is read on its own at 250.
        T("FIX30-001", "the owner's example items: Burger 200 + Chowmein 180 + Chhole Bhature 140 = 520, Thali 250, no tax",
            "520|250", S((object)Num(Scalar("select sum(Rate) from tblItem where ItemName in ('Burger','Chowmein','Chhole Bhature')"))) + "|" +
            S((object)Num(Scalar("select Rate from tblItem where ItemName='Thali'"))));
    }

    /// <summary>
    /// Fills the payment panel of a table with the given items, reads the panel figures and presses OK.
    /// The bill is saved only when asked and the panel has closed; the last message and the panel status
    /// are returned with the figures.
    /// </summary>
    private static async Task<(int tranId, string figures, string message)> PanelTable(string table,
        (string Name, int Qty)[] items, Action<SplitPaymentWindow> fill, bool save = true, string? snap = null)
    {
        // Every item is ordered from the Food group.
        await Kot(table, items.Select(i => ("Food", i.Name, i.Qty)).ToArray());
        await Click(await TableBill(table), "btnSplit");
        var w = Win<SplitPaymentWindow>()!;
        // The message baseline is taken before filling, so the message read after OK comes only
        // from this panel.
        var figs = ""; var baseline = MessageBox.SilentLog.Count;
        await Do("PAYMENT PANEL: parts", () => fill(w));
        // The seven panel figures are joined with "|" in their fixed order.
        await Do("PAYMENT PANEL: figures", () => { var f = w.Figures(); figs = $"{S(f.Item1)}|{S(f.Item2)}|{S(f.Item3)}|{S(f.Item4)}|{S(f.Item5)}|{S(f.Item6)}|{S(f.Item7)}"; });
        if (snap != null) await Do("PAYMENT PANEL: screenshot", () => Snap(w, snap));
        await Do("PAYMENT PANEL: OK", () => w.OkNow());
        var msg = LastMsg(baseline);
        var still = Win<SplitPaymentWindow>();
        // If the panel is still open after OK, its status is added after " || panel: " so a
        // refusal can be seen.
        var message = msg + (still != null ? " || panel: " + still.Status : "");
        // Id 0 is returned when saving was not asked for or OK did not close the panel.
        if (!save || Win<SplitPaymentWindow>() != null) { await CloseAll(); return (0, figs, message); }
        var t = Win<frmTableWiseSale>()!;
        // The highest bill id before saving. The new bill is the highest TranType 3 id above it.
        var last = (int)Num(Scalar("select max(ID) from tblTranMaster"));
        await Click(t, "btnSave");
        await CloseAll();
        var id = (int)Num(Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{last}"));
        return (id, figs, message);
    }

    /// <summary>Today's due of one customer bill (0 once paid).</summary>
    private static decimal Due(int tranId)
    {
        // The customer comes from the bill's credit part (PayMode 2). With no such part, customer
        // 0 is passed.
        var cid = Num(Scalar($"select CustomerID from tblBillPayment where TranID={tranId} and PayMode=2"));
        // A bill that is not among the open credit bills, whether paid or never on credit, gives a
        // due of 0.
        return Sales.OpenCreditBills(cid > 0 ? (int)cid : 0).FirstOrDefault(b => b.TranId == tranId)?.Due ?? 0m;
    }
}
