/*
 * Drives the billing, loyalty, credit, split-payment, reprint, bill-change, permission, refund and
 * wastage screens through the E2E helper, then reads the database to check what the gestures left
 * behind. Each T call compares a pipe-joined expected string with the same fields read back. Each
 * TCheck records a pass/fail condition plus a detail string. A refusal is caught by noting
 * MessageBox.SilentLog.Count before the gesture and reading LastMsg from that point. The scenarios
 * depend on each other: the bill IDs stored in _q1, _q3, _q4 and _q5 and the bill numbers CA7, CA8
 * and CD4 are reused later, so they must run in their order, with the cashier scenario after the
 * bill change.
 */
using System.Data;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;
using TORRAVIO.Reporting;

namespace TORRAVIO;

/// <summary>
/// The UI scenarios of the test plan, each driven by the gestures a person at the
/// screen would use and checked against the screen and the database.
/// </summary>
internal static partial class E2EScenarios
{
    /// <summary>
    /// Sets the loyalty rule, then saves three table bills: Q1 (cash, Asha), Q2 (UPI, Asha, with
    /// points redeemed) and Q5 (cash, a new customer). It checks points earned and spent, and ends
    /// by checking how the cash bill number recovers from a reset counter.
    /// </summary>
    private static async Task QaLoyaltyAndCustomerBills()
    {
        var ls = await E2E.Open<LoyaltySettingsWindow>();
        // The fields are the enabled flag, rupees spent per point, and rupees per point; the check
        // below expects both the settings keys and the legacy tblRoyalityPoint row ID 1 to follow.
        await E2E.Do("LOYALTY: Rs 100 = 1 point, 1 point = Rs 1", () => ls.Fill(true, "100", "1"));
        await E2E.Do("LOYALTY: save", () => ls.SaveNow());
        await E2E.CloseAll();
        T("LOY-001a", "owner-set rule saved: Rs 100 spent = 1 point, 1 point = Rs 1 (legacy redeem box follows: 1 / 0.01)",
            "100|1|1|0.01",
            $"{E2E.Scalar("select SettingValue from tblSettings where SettingKey='LoyaltySpendPerPoint'")}|{E2E.Scalar("select SettingValue from tblSettings where SettingKey='LoyaltyPointValue'")}|{S(E2E.Num(E2E.Scalar("select NUMBER_OF_POINT from tblRoyalityPoint where ID=1")))}|{S(E2E.Num(E2E.Scalar("select NUMBER_OF_RUPEE from tblRoyalityPoint where ID=1")))}");

        // Four Chicken Burgers at 280 each give 1,120 plus 5 % tax of 56, so 1,176; later checks
        // on CA7 rely on this total.
        await Kot("Table 1", ("Food", "Chicken Burger", 4));
        var sale = await OpenTableBill("Table 1");
        // Typing the name and mobile before SAVE is what links the bill to the customer, and so
        // what makes it earn points.
        E2E.SetText(sale, "customername", "Asha Test");
        E2E.SetText(sale, "mobileno", Asha);
        await E2E.Click(sale, "btnCash");
        await E2E.Click(sale, "btnSave");
        await E2E.CloseAll();
        // The shared TableId lookup is used because the bill is found by its table, and the newest
        // bill there is Q1.
        var q1 = LastBill(3, TableId("Table 1"));
        var cust = (int)E2E.Num(E2E.Scalar($"select ID from tblClient where ContactMobile='{Asha}'"));
        // CustomerID must equal the tblClient ID found by Asha's mobile, which shows the bill was
        // linked rather than saved anonymously.
        T("BILL-005a", "Q1 saved with the customer: number CA7 (after the jump to 6), total 1,176, linked to Asha",
            $"CA7|1176|{cust}", $"{q1["BillNo"]}|{S(E2E.Num(q1["GrandTotal"]))}|{S(E2E.Num(q1["CustomerID"]))}");
        // Points are checked in two places, the tblLoyalty ledger sum and the RedemPoint column,
        // so both stores must agree at 11.
        T("LOY-001b", "Q1 earns floor(1,176 / 100) = 11 points; balance 11 (also on the legacy customer record)",
            "11|11",
            $"{S(E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where CustomerID={cust}")))}|{S(E2E.Num(E2E.Scalar($"select RedemPoint from tblClient where ID={cust}")))}");

        await Kot("Table 2", ("Food", "Veg Burger", 1));
        sale = await OpenTableBill("Table 2");
        // The redeem controls look the customer up by mobile first, so the balance they test
        // against is Asha's 11 points.
        await E2E.Click(sale, "btnReddem");
        E2E.SetText(sale, "txtMobileNumber", Asha);
        await E2E.Click(sale, "btnSearch");
        E2E.SetText(sale, "txtAmountofPoints", "50");
        // Only messages logged after this count are read by LastMsg, so older refusals cannot
        // satisfy the check.
        var before = MessageBox.SilentLog.Count;
        await E2E.Click(sale, "btnSelect");
        // A refusal must both show the 'Valid Range' message and leave txtRedemPoint empty, so no
        // points are held on the bill.
        TCheck("LOY-001c", "using 50 points when the customer has 11 is refused",
            LastMsg(before).Contains("Valid Range") && E2E.GetText(sale, "txtRedemPoint") == "", LastMsg(before));
        // At 1 point = Rs 1, 5 points take Rs 5 off the 210 bill, giving 205.
        E2E.SetText(sale, "txtAmountofPoints", "5");
        await E2E.Click(sale, "btnSelect");
        T("LOY-001d", "5 points used: Rs 5 off, bill 210 -> 205 on screen",
            "205|5", $"{S(E2E.Num(E2E.GetText(sale, "txtamt")))}|{S(E2E.Num(E2E.GetText(sale, "txtPointsAmount")))}");
        // The customer is entered again so Q2 is linked to Asha and its points land on her
        // balance.
        E2E.SetText(sale, "customername", "Asha Test");
        E2E.SetText(sale, "mobileno", Asha);
        await E2E.Click(sale, "btnUpi");
        await E2E.Click(sale, "btnSave");
        await E2E.CloseAll();
        var q2 = LastBill(3, TableId("Table 2"));
        // PaymentMode 4 is UPI. Points are earned on the 205 paid after redemption: floor(205 /
        // 100) = 2, so 11 - 5 + 2 = 8.
        T("LOY-001e", "Q2 saved: 205 by UPI, 5 points used, earns floor(205 / 100) = 2; balance 11 - 5 + 2 = 8",
            "205|4|5|8",
            $"{S(E2E.Num(q2["GrandTotal"]))}|{q2["PaymentMode"]}|{S(E2E.Num(q2["PointsApplied"]))}|{S(E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where CustomerID={cust}")))}");

        // a new mobile: the 'not registered - add?' prompt is answered Yes, so the
        // customer is created and the sale still goes through on SAVE
        E2E.AnswerWhen("not registered", DialogResult.Yes);
        await Kot("Table 1", ("Food", "French Fries", 1));
        sale = await OpenTableBill("Table 1");
        E2E.SetText(sale, "customername", "Meena New");
        E2E.SetText(sale, "mobileno", "9000000002");
        await E2E.Click(sale, "btnCash");
        // Taken just before SAVE so the 'not registered' prompt raised by SAVE is the one LastMsg
        // finds.
        before = MessageBox.SilentLog.Count;
        await E2E.Click(sale, "btnSave");
        await E2E.CloseAll();
        // Put back to No so any later prompt with this text is not silently accepted.
        E2E.AnswerWhen("not registered", DialogResult.No);
        var q5 = LastBill(3, TableId("Table 1"));
        var newId = (int)E2E.Num(E2E.Scalar("select ID from tblClient where ContactMobile='9000000002'"));
        // The new customer's ID is read by mobile after the save, so a match proves the prompt
        // created the customer and the bill used it.
        T("BILL-005b", "Q5 (French Fries 126, cash): 'not registered - add?' asked, customer Meena created and linked to the bill",
            $"yes|{newId}|126", $"{(LastMsg(before).Contains("not registered") ? "yes" : "no")}|{S(E2E.Num(q5["CustomerID"]))}|{S(E2E.Num(q5["GrandTotal"]))}");
        // Q1's ID is reused by the duplicate-copy and bill-change scenarios; the IDs are kept in
        // shared fields for the later scenarios.
        _q5 = (int)E2E.Num(q5["ID"]); _q1 = (int)E2E.Num(q1["ID"]);

        // cash counter set back to 0: the next number still follows the last bill
        Exec("update tblBillNo set BillNo=0 where Type=1");
        // With the counter at 0, the check expects Next(1) to give CA9 while Counter(1) reads 8,
        // plus at least one 'BILL NUMBER SKIPPED' audit row.
        var next = BillNumbers.Next(1);
        TCheck("BILL-002d", "cash counter set back to 0 (owner's 'both bill numbers are same'): the next number is CA9, " +
            "never CA1 or a skipped CA2..CA5; audited",
            next == "CA9" && BillNumbers.Counter(1) == 8 &&
                E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action]='BILL NUMBER SKIPPED'")) >= 1,
            next + " counter " + BillNumbers.Counter(1));
    }

    /// <summary>
    /// Saves Q3 on credit for Ravi after a refused attempt without a mobile, then collects it in
    /// two receipts and checks the balance, points and ledger.
    /// </summary>
    private static async Task QaCreditSale()
    {
        // credit needs the customer's mobile
        await Kot("Table 1", ("Food", "French Fries", 2));
        var sale = await OpenTableBill("Table 1");
        // CREDITB picks credit, which is PaymentMode '2' in the check below; without a customer
        // mobile the SAVE must fail.
        await E2E.Click(sale, "CREDITB");
        var before = MessageBox.SilentLog.Count;
        await E2E.Click(sale, "btnSave");
        // No TranType 3 bill with PaymentMode '2' may exist yet, so the refused attempt wrote
        // nothing.
        TCheck("PAY-002a", "a credit bill without the customer's mobile is refused (nothing saved)",
            LastMsg(before).Contains("Credit bill") &&
                E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3 and PaymentMode='2'")) == 0, LastMsg(before));
        // the refusal asks for the mobile; the bill screen is open again
        sale = E2E.Win<frmTableWiseSale>();
        // Tile finds the Table 1 button inside pnlTableButtons, and clicking it reloads that
        // table's pending order into the reopened screen.
        await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(sale, "pnlTableButtons"), "Table 1"),
            "SALE: Table 1 (the screen reopened after the refusal)");
        E2E.SetText(sale, "customername", "Ravi Credit");
        E2E.SetText(sale, "mobileno", Ravi);
        await E2E.Click(sale, "CREDITB");
        await E2E.Click(sale, "btnSave");
        await E2E.CloseAll();
        var q3 = LastBill(3, TableId("Table 1"));
        _q3 = (int)E2E.Num(q3["ID"]);
        var ravi = (int)E2E.Num(E2E.Scalar($"select ID from tblClient where ContactMobile='{Ravi}'"));
        // Two French Fries at 126 make 252. A credit bill goes to the CD series, Ravi owes the
        // full 252, and he has 0 points because points come only with payment.
        T("PAY-002b", "Q3 saved on credit: 252, CD series, customer Ravi created, owes 252, no points until paid",
            "252|2|CD3|252|0", $"{S(E2E.Num(q3["GrandTotal"]))}|{q3["PaymentMode"]}|{q3["BillNo"]}|{S(Sales.Balance(ravi))}|{S(Sales.Points(ravi))}");

        // collect it, in two parts, both methods, with the duplicate-save shield on
        var receipt = await E2E.Open<CustomerReceiptWindow>(ravi);
        // The first part is 100 cash, leaving 152 owed.
        await E2E.Do("CREDIT COLLECTION: 100 cash", () => receipt.Enter("100", "CASH"));
        await E2E.Do("CREDIT COLLECTION: save", () => receipt.SaveNow());
        before = MessageBox.SilentLog.Count;
        // A second save of the same receipt must be recognised as a repeat: exactly one RECEIPT
        // ledger row and an 'already been saved' message.
        await E2E.Do("CREDIT COLLECTION: save again (double click / retry)", () => receipt.SaveNow());
        TCheck("PAY-003a", "the same receipt saved twice is recorded once",
            E2E.Num(E2E.Scalar($"select count(*) from tblCustomerLedger where CustomerID={ravi} and Kind='RECEIPT'")) == 1 &&
                LastMsg(before).Contains("already been saved"), LastMsg(before));
        // A new token is needed so the next save counts as a different receipt and not as the
        // duplicate just refused.
        await E2E.Do("CREDIT COLLECTION: new receipt", () => receipt.NewToken());
        before = MessageBox.SilentLog.Count;
        // 200 is more than the 252 - 100 = 152 still owed, so it must be refused.
        await E2E.Do("CREDIT COLLECTION: 200 (more than owed)", () => receipt.Enter("200", "UPI"));
        await E2E.Do("CREDIT COLLECTION: save", () => receipt.SaveNow());
        TCheck("REC-005b", "a receipt of 200 when 152 is owed is refused",
            LastMsg(before).Contains("cannot be more"), LastMsg(before));
        await E2E.Do("CREDIT COLLECTION: 152 UPI", () => receipt.Enter("152", "UPI"));
        await E2E.Do("CREDIT COLLECTION: save", () => receipt.SaveNow());
        await E2E.CloseAll();
        // Each receipt earns its own points, floor(100 / 100) = 1 and floor(152 / 100) = 1, giving
        // 2.
        T("PAY-002c", "collected 100 cash + 152 UPI: owes 0; points 1 + 1 = 2 (earned when paid); bill still a credit bill, not cash or UPI",
            "0|2|2", $"{S(Sales.Balance(ravi))}|{S(Sales.Points(ravi))}|{q3["PaymentMode"]}");
        // The statement covers only today, so it holds just this scenario's bill and receipts;
        // Money reads the amount beside each label.
        var statement = Reports.CustomerLedger(ravi, DateTime.Today, DateTime.Today);
        T("PAY-002d", "customer ledger: credit bill 252, received 252, owed at the end 0",
            "252|252|0", $"{Money(statement, "Credit bills")}|{Money(statement, "Received and cancelled")}|{Money(statement, "Owed at the end")}");
    }

    /// <summary>
    /// Saves Q4 with a split payment after a split that does not match the total is refused, then
    /// checks the per-method payment rows.
    /// </summary>
    private static async Task QaSplitPayment()
    {
        await Kot("Table 2", ("Beverages", "Cold Coffee", 2));
        var sale = await OpenTableBill("Table 2");
        // Two Cold Coffees at 150 make 300, and 18 % tax of 54 brings it to 354.
        T("PAY-001a", "Q4 on screen: Cold Coffee x2 = 300 + 18 % = 354", "354", S(E2E.Num(E2E.GetText(sale, "txtamt"))));
        await E2E.Click(sale, "btnSplit");
        var window = E2E.Win<SplitPaymentWindow>();
        var before = MessageBox.SilentLog.Count;
        // The four fields are cash, UPI, a third method and cash given; 100 alone does not reach
        // 354.
        await E2E.Do("SPLIT: cash 100 only", () => window.Fill("100", "", "", ""));
        await E2E.Do("SPLIT: OK", () => window.OkNow());
        TCheck("REC-005c", "a split that does not add up to the bill is refused", LastMsg(before).Contains("add up to"), LastMsg(before));
        // 200 + 154 = 354 matches the bill, and 500 given against 200 cash leaves 300 change.
        await E2E.Do("SPLIT: cash 200 + UPI 154, cash given 500", () => window.Fill("200", "154", "", "500"));
        before = MessageBox.SilentLog.Count;
        await E2E.Do("SPLIT: OK", () => window.OkNow());
        // The bill screen is fetched again after the split dialog closes, so SAVE goes to the open
        // sale window.
        sale = E2E.Win<frmTableWiseSale>();
        TCheck("PAY-001b", "change to give for cash 500 - 200 = 300 is shown", LastMsg(before).Contains("Rs 300.00"), LastMsg(before));
        await E2E.Click(sale, "btnSave");
        await E2E.CloseAll();
        var q4 = LastBill(3, TableId("Table 2"));
        _q4 = (int)E2E.Num(q4["ID"]);
        // Sorted by PayMode, so cash (0) comes before UPI (4) in the expected string.
        var rows = E2E.Q($"select PayMode, Amount, Tendered, ChangeDue from tblBillPayment where TranID={_q4} order by PayMode");
        // Mode 5 marks a split bill. Each row reads mode:amount:tendered:change, so only the cash
        // part carries 500 given and 300 change.
        T("PAY-001c", "Q4 saved as split (mode 5, CD series): payments cash 200 (given 500, change 300) + UPI 154 = 354",
            "5|CD4|0:200:500:300|4:154:0:0",
            $"{q4["PaymentMode"]}|{q4["BillNo"]}|" + string.Join("|", rows.Rows.Cast<DataRow>().Select(r => $"{r[0]}:{S(E2E.Num(r[1]))}:{S(E2E.Num(r[2]))}:{S(E2E.Num(r[3]))}")));
    }

    /// <summary>
    /// Reprints CA7 twice as a duplicate and checks the second copy's text, the print count, and
    /// that no bill, payment or stock row was added.
    /// </summary>
    private static async Task QaDuplicateCopy()
    {
        // The counts are taken before printing so the check can prove the reprint added no rows.
        var countBills = (int)E2E.Num(E2E.Scalar(CountBills));
        var stockRows = (int)E2E.Num(E2E.Scalar("select count(*) from tblStockLedger"));
        var payRows = (int)E2E.Num(E2E.Scalar("select count(*) from tblBillPayment"));
        var printed = new List<string>();
        // The hook collects the rendered text in the list instead of printing, so the copy can be
        // inspected.
        ReportPrinter.RenderOnlyText = t => printed.Add(t);
        var saved = await E2E.Open<SavedBillsWindow>();
        await E2E.Do("SAVED BILLS: find CA7", () => saved.Select("CA7"));
        await Press(saved, "_Duplicate copy");
        // The second press must produce copy 2, matching PrintCount 2 on Q1.
        await Press(saved, "_Duplicate copy");
        await E2E.CloseAll();
        // Cleared so later printing is not captured into this list.
        ReportPrinter.RenderOnlyText = null;
        // An empty string when nothing printed lets the Contains checks fail instead of throwing.
        var last = printed.LastOrDefault() ?? "";
        // Either 1,176.00 or 1176.00 is accepted, so the check does not depend on the thousands
        // separator.
        TCheck("BILL-004", "duplicate copy of CA7: marked DUPLICATE - COPY 2, same number and total 1,176, Chicken Burger x4; no new bill, payment or stock row",
            last.Contains("DUPLICATE - COPY 2") && last.Contains("CA7") && (last.Contains("1,176.00") || last.Contains("1176.00")) &&
                last.Contains("Chicken Burger") && E2E.Num(E2E.Scalar($"select PrintCount from tblTranMaster where ID={_q1}")) == 2 &&
                E2E.Num(E2E.Scalar(CountBills)) == countBills &&
                E2E.Num(E2E.Scalar("select count(*) from tblStockLedger")) == stockRows &&
                E2E.Num(E2E.Scalar("select count(*) from tblBillPayment")) == payRows,
            last.Replace("\r", " ").Replace("\n", " "));
    }

    /// <summary>
    /// Changes CA7 from four burgers to three, first without a reason (refused), then with one, and
    /// checks the new total, the history, the stock and Asha's points.
    /// </summary>
    private static async Task QaBillChange()
    {
        // The stock and customer are read first so the corrections can be measured against them.
        var pattyBefore = StockOf("Chicken patty");
        var cust = (int)E2E.Num(E2E.Scalar($"select ID from tblClient where ContactMobile='{Asha}'"));
        var saved = await E2E.Open<SavedBillsWindow>();
        await E2E.Do("SAVED BILLS: find CA7", () => saved.Select("CA7"));
        await Press(saved, "_Change bill");
        var change = E2E.Win<BillChangeWindow>();
        await E2E.Do("CHANGE: Chicken Burger 4 -> 3", () => change.SetQty("Chicken Burger", 3));
        var before = MessageBox.SilentLog.Count;
        await E2E.Do("CHANGE: save without a reason", () =>
        {
            change.Fill(0, Asha, "Asha Test", "");
            change.SaveNow();
        });
        // The refusal must also leave Q1's total at 1,176, so nothing was half-saved.
        TCheck("BILL-003a", "a change without a reason is refused",
            LastMsg(before).Contains("reason") && E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_q1}")) == 1176, LastMsg(before));
        await E2E.Do("CHANGE: reason, save", () =>
        {
            change.Fill(0, Asha, "Asha Test", "QA: guest returned one burger");
            change.SaveNow();
        });
        await E2E.CloseAll();
        var changed = E2E.Q($"select BillNo, GrandTotal, PaymentMode, ModifiedBy from tblTranMaster where ID={_q1}").Rows[0];
        // Three burgers at 280 make 840, plus 5 % of 42, giving 882; the number stays CA7, and
        // ModifiedBy must be admin.
        T("BILL-003b", "CA7 changed: same number, Chicken Burger x3 = 840 + 42 = 882, changed by admin",
            "CA7|882|admin", $"{changed["BillNo"]}|{S(E2E.Num(changed["GrandTotal"]))}|{changed["ModifiedBy"]}");
        var history = E2E.Q($"select [Before], [After], Reason from tblBillChange where TranID={_q1}").Rows;
        // Exactly one history row must exist, holding the before text with x4, the after text with
        // x3 and the reason, plus one 'BILL CHANGED' audit row for Q1.
        TCheck("BILL-003c", "the bill before and after and the reason are kept (tblBillChange + audit log)",
            history.Count == 1 && Convert.ToString(history[0]["Before"])!.Contains("x4") && Convert.ToString(history[0]["After"])!.Contains("x3") &&
                Convert.ToString(history[0]["Reason"])!.Contains("returned") &&
                E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where [Action]='BILL CHANGED' and RefID={_q1}")) == 1,
            history.Count == 0 ? "no history" : $"{history[0]["Before"]} => {history[0]["After"]}");
        // The patty goes +4 then -3, net +1. Points: Q1's 11 are reversed and floor(882 / 100) = 8
        // earned, so Asha's 8 becomes 8 - 11 + 8 = 5.
        T("BILL-003d", "stock corrected once: chicken patty +4 back, -3 again (net 1 back); points: 11 taken back, 8 earned on 882 -> Asha 8 - 5 + 2 = 5",
            S(pattyBefore + 1m) + "|5", $"{S(StockOf("Chicken patty"))}|{S(Sales.Points(cust))}");
    }

    /// <summary>
    /// Adds cashier ravi.k and works as that cashier: a bill change, the bill number series and a
    /// supplier payment each need the admin password. It then switches the cashier off and leaves
    /// admin signed in.
    /// </summary>
    private static async Task QaCashierPermissions(string adminPassword)
    {
        // admin adds a cashier login through user management
        var users = await E2E.Open<UsersWindow>();
        // The screens below run under whichever login Verifyuser last accepted, as the IsAdmin
        // read shows.
        await E2E.Do("USERS: cashier ravi.k / cash1234", () => users.Fill("ravi.k", "cash1234"));
        await Press(users, "_Add cashier");
        await E2E.CloseAll();
        var verified = new ClsUtility().Verifyuser("ravi.k", "cash1234");
        T("REC-004a", "admin adds a cashier login; the cashier signs in as a non-admin user",
            "yes|no", $"{(verified ? "yes" : "no")}|{(Users.IsAdmin ? "yes" : "no")}");
        // a cashier changing a saved bill is asked for the admin password on the
        // cashier's screen; a wrong password refuses it (audited)
        var attempts = await E2E.Open<SavedBillsWindow>();
        // CA8 is changed here only through the approval window; a wrong password followed by
        // cancel must leave no change window.
        await E2E.Do("SAVED BILLS: find CA8", () => attempts.Select("CA8"));
        await Press(attempts, "_Change bill");
        var approval = E2E.Win<AdminApprovalWindow>();
        await E2E.Do("APPROVAL: wrong password", () => approval.Submit("wrong-password"));
        await E2E.Do("APPROVAL: cancel", () => approval.Close());
        await E2E.CloseAll();
        // tblBillChange still holding just the one row from the CA7 change proves the refused
        // attempt changed nothing.
        TCheck("REC-004b", "cashier: changing a bill needs the admin password; a wrong password refuses it (no change window, audited)",
            E2E.Win<BillChangeWindow>() == null &&
                E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action]='ADMIN REFUSED' and Details like 'Change saved bill CA8%'")) == 1 &&
                E2E.Num(E2E.Scalar("select count(*) from tblBillChange")) == 1, "");
        // the bill number series is refused to the cashier the same way
        var before = MessageBox.SilentLog.Count;
        // The short idle gives the screen time to raise its refusal or the approval window; the
        // approval is closed only if it appeared.
        await E2E.Open<BillNumberWindow>();
        await E2E.Idle(300);
        var billApproval = E2E.Win<AdminApprovalWindow>();
        if (billApproval != null) await E2E.Do("APPROVAL: cancel", () => billApproval.Close());
        await E2E.CloseAll();
        // The counter must not have dropped below 7, and exactly one 'ADMIN REFUSED' row must name
        // the bill number series.
        TCheck("REC-004c", "cashier: bill number series refused without the admin (audited)",
            LastMsg(before).Contains("Only the administrator") && BillNumbers.Counter(1) >= 7 &&
                E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action]='ADMIN REFUSED' and Details like 'Change a bill number series%'")) == 1,
            LastMsg(before));
        // so is a supplier payment: the supplier ledger keeps its one payment
        var supplierId = (int)E2E.Num(E2E.Scalar("select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
        // The amount is typed into the window's _amount field directly before pressing save.
        var pay = await E2E.Open<SupplierPaymentWindow>(supplierId);
        E2E.Field<TextBox>(pay, "_amount").Text = "100";
        await Press(pay, "_Save payment");
        var payApproval = E2E.Win<AdminApprovalWindow>();
        if (payApproval != null) await E2E.Do("APPROVAL: cancel", () => payApproval.Close());
        await E2E.CloseAll();
        // The supplier already has one payment; a refused save must leave that count at 1.
        T("REC-004d", "cashier: supplier payment refused without the admin (still only the plan's 1 payment)",
            1, E2E.Num(E2E.Scalar($"select count(*) from tblSupplierLedger where Kind='PAYMENT' and SupplierID={supplierId}")));
        // the admin typing their password on the cashier's screen opens the change
        // window (audited as approved)
        var third = await E2E.Open<SavedBillsWindow>();
        // The admin password typed on the cashier's screen must open the change window and write
        // one 'ADMIN APPROVED' audit row.
        await E2E.Do("SAVED BILLS: find CA8", () => third.Select("CA8"));
        await Press(third, "_Change bill");
        approval = E2E.Win<AdminApprovalWindow>();
        await E2E.Do("APPROVAL: admin password", () => approval.Submit(adminPassword));
        var change = E2E.Win<BillChangeWindow>();
        TCheck("REC-004e", "with the admin password typed on the cashier's screen the change window opens (approval audited)",
            change != null && E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action]='ADMIN APPROVED' and Details like 'Change saved bill CA8%'")) == 1, "");
        // It is closed without saving, so tblBillChange keeps its one row.
        if (change != null) await E2E.Do("CHANGE: close without saving", () => change.Close());
        await E2E.CloseAll();
        // admin switches the cashier off; the login is then refused; admin signs back in
        new ClsUtility().Verifyuser("admin", adminPassword);
        // Admin is signed in first so the users screen allows switching the cashier off.
        users = await E2E.Open<UsersWindow>();
        await E2E.Do("USERS: pick ravi.k", () => users.PickUser("ravi.k"));
        await Press(users, "Switch _off / on");
        await E2E.CloseAll();
        // The cashier's login is tried again after the switch-off and must fail; admin then signs
        // back in so later scenarios run as admin.
        var after = new ClsUtility().Verifyuser("ravi.k", "cash1234");
        new ClsUtility().Verifyuser("admin", adminPassword);
        T("REC-004f", "a switched-off cashier can no longer sign in; admin signed in again",
            "no|yes", $"{(after ? "yes" : "no")}|{(Users.IsAdmin ? "yes" : "no")}");
    }

    /// <summary>
    /// Refunds CD4, the split bill Q4, after a refusal without a reason, and checks the amount,
    /// mode and stock, then that a second refund is refused.
    /// </summary>
    private static async Task QaRefund()
    {
        // Milk stock is read first because refunding Cold Coffee returns its milk.
        var coldMilk = StockOf("Milk");
        var saved = await E2E.Open<SavedBillsWindow>();
        await E2E.Do("SAVED BILLS: find CD4", () => saved.Select("CD4"));
        await Press(saved, "_Refund");
        var refund = E2E.Win<RefundWindow>();
        var before = MessageBox.SilentLog.Count;
        await E2E.Do("REFUND: no reason", () =>
        {
            refund.Fill("CASH", "");
            refund.SaveNow();
        });
        // Nothing may be in tblRefund after the refused attempt, which also shows the table
        // started empty.
        TCheck("REFUND-01", "a refund without a reason is refused",
            LastMsg(before).Contains("reason") && E2E.Num(E2E.Scalar("select count(*) from tblRefund")) == 0, LastMsg(before));
        // CASH is picked, yet the check below expects PayMode SPLIT, because a split bill is
        // refunded per part as paid; 2 x 200 ml returns 400 ml of milk.
        await E2E.Do("REFUND: cash, reason", () =>
        {
            refund.Fill("CASH", "QA: coffee was cold");
            refund.SaveNow();
        });
        await E2E.CloseAll();
        // a split bill is given back per part, as it was paid
        T("REFUND-02", "CD4 (split bill Q4: cash 200 + UPI 154) refunded once: 354 in all, given back per part (2.8 DEF-N01), reason kept; " +
            "milk 400 ml back in stock (Cold Coffee x2 x 200 ml)",
            $"1|354|SPLIT|{S(coldMilk + 400)}",
            $"{E2E.Num(E2E.Scalar("select count(*) from tblRefund"))}|{S(E2E.Num(E2E.Scalar("select Amount from tblRefund")))}|" +
            $"{E2E.Scalar("select PayMode from tblRefund")}|{S(StockOf("Milk"))}");
        saved = await E2E.Open<SavedBillsWindow>();
        await E2E.Do("SAVED BILLS: find CD4", () => saved.Select("CD4"));
        before = MessageBox.SilentLog.Count;
        // A second refund of CD4 must be stopped with 'already been refunded', leaving one
        // tblRefund row.
        await Press(saved, "_Refund");
        await E2E.CloseAll();
        TCheck("REFUND-03", "the same bill cannot be refunded twice",
            LastMsg(before).Contains("already been refunded") && E2E.Num(E2E.Scalar("select count(*) from tblRefund")) == 1, LastMsg(before));
    }

    /// <summary>
    /// Records a lettuce wastage and a sauce stock count, then checks the stock, the wastage
    /// report, the ledger value and the audit log.
    /// </summary>
    private static async Task QaWastage()
    {
        var lettuceBefore = StockOf("Lettuce");
        // Sauce is read first so the count's correction, 900 minus this value, can be shown.
        var sauceBefore = StockOf("Sauce");
        var adjust = await E2E.Open<StockAdjustWindow>();
        var before = MessageBox.SilentLog.Count;
        await E2E.Do("WASTAGE: Lettuce 50 g, no reason", () =>
        {
            adjust.Fill("Lettuce", "WASTAGE", "50", "g", "");
            adjust.SaveNow();
        });
        // Only the message is checked here; the lettuce figure below proves no stock was taken off
        // by the refused save.
        TCheck("REC-005d", "wastage without a reason is refused", LastMsg(before).Contains("reason"), LastMsg(before));
        await E2E.Do("WASTAGE: Lettuce 50 g dropped", () =>
        {
            adjust.Fill("Lettuce", "WASTAGE", "50", "g", "QA: dropped on the floor");
            adjust.SaveNow();
        });
        // stock count: the sauce is counted in kg
        await E2E.Do("STOCK COUNT: Sauce counted 0.9 kg", () =>
        {
            // A count given in kg is stored in grams: 0.9 kg becomes 900 g, and the stock is set
            // to that rather than reduced by it.
            adjust.Fill("Sauce", "STOCK COUNT", "0.9", "kg", "QA: monthly count");
            adjust.SaveNow();
        });
        await E2E.CloseAll();
        T("STK-004a", $"lettuce {S(lettuceBefore)} - 50 g wasted = {S(lettuceBefore - 50)}; " +
            $"sauce counted 0.9 kg -> 900 g (correction {S(900 - sauceBefore)} g)",
            $"{S(lettuceBefore - 50)}|900", $"{S(StockOf("Lettuce"))}|{S(StockOf("Sauce"))}");
        var wastage = Reports.Wastage(DateTime.Today, DateTime.Today);
        // Both adjustments count as report entries, but only the wastage writes a 'STOCK WASTAGE'
        // audit row. Its ledger amount is 50 g x Rs 0.20 = -10.
        TCheck("STK-004b", "wastage report: 2 entries with kind, reason, user and time; wastage valued at average cost (Rs 0.20 / g x 50 = -10.00)",
            wastage.Summary.First(x => x.Item1 == "Entries").Item2 == "2" &&
                E2E.Num(E2E.Scalar("select Amount from tblStockLedger where Kind='WASTAGE'")) == -10 &&
                E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action]='STOCK WASTAGE'")) == 1,
            string.Join("; ", wastage.Summary.Select(x => $"{x.Item1} {x.Item2}")));
    }
}
