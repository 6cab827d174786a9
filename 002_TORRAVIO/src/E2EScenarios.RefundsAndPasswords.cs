using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Restaurant.Contracts;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    // Refunds of mixed, UPI-only and credit-only bills; a bill is refunded only once.
    private static async Task Qa28Refunds()
    {
        // A bill paid partly in cash and partly on credit is refunded.
        await Kot("N9", ("Food", "QA Plain", 2));
        var s = await TableBill("N9");
        await TableLoyalty(s, w => w.AddMobile(MobC));
        await E2E.Click(s, "btnSplit");
        var sp = E2E.Win<SplitPaymentWindow>();
        await E2E.Do("SPLIT: cash 250 + credit 150", () => { sp.Fill("250", "", "", ""); sp.FillCredit("150"); });
        await E2E.Do("SPLIT: OK", () => sp.OkNow());
        s = E2E.Win<frmTableWiseSale>();
        // The highest ID before saving marks the baseline; the bill is found as the newest sale
        // above it, so bills from earlier scenarios are never picked up.
        var bk26 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        await E2E.Click(s, "btnSave");
        await E2E.CloseAll();
        // TranType 3 is the sale row this scenario saves; reading max(ID) above the baseline
        // yields the bill just committed, or zero if the save wrote nothing.
        var mixed = (int)E2E.Num(E2E.Scalar(
            $"select max(ID) from tblTranMaster where TranType=3 and ID>{bk26}"));
        // Sync before reading balances so the customer's owed amount includes the 150 placed on
        // credit by this bill.
        Inventory.Sales.Sync();
        var owesMix = Owes(MobC);
        // Cash refunds are compared as differences from this snapshot, so refunds made earlier in
        // the run do not affect the expected 250.
        var refBk26 = RefundedIn("Cash");

        // The bill was 400 but only 250 was paid in cash and 150 created a
        // credit note; the old refund would have paid the whole 400 out.
        RefundAsAdmin(mixed, "QA DEF-N01 refund of a mixed bill", "CASH");
        // Sync again so the cancelled credit is visible in Owes before the difference is taken.
        Inventory.Sales.Sync();
        T("REF-01",
            "DEF-N01: bill 400 = cash 250 + credit 150 (customer C) refunded: cash paid back 250 (not 400), the 150 owed is cancelled once (C owes 150 less), total refunded value 400",
            "250|150|400",
            $"{S(RefundedIn("Cash") - refBk26)}|{S(owesMix - Owes(MobC))}|{S(E2E.Num(E2E.Scalar($"select Amount from tblRefund where TranID={mixed}")))}",
            $"refund rows: {string.Join(", ", E2E.Q($"select PayMode, Amount from tblRefund where TranID={mixed}").Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]} {r[1]}"))}");

        // An ordinary bill that was PAID BY UPI is refunded in CASH because
        // the administrator chooses so deliberately.
        await Kot("N8", ("Food", "QA Plain", 1));
        s = await TableBill("N8");
        var upiBill = await SaveTable(s, "btnUpi");
        var refBk26b = RefundedIn("Cash");
        RefundAsAdmin(upiBill, "QA refund of a UPI bill", "CASH");
        T("REF-02",
            "a bill paid by UPI only, refunded in cash as the cashier chose: cash paid back 200 (as before)",
            "200",
            S(RefundedIn("Cash") - refBk26b), "");

        // A bill entirely on credit refunded: nothing was paid out.
        await Kot("N7", ("Food", "QA Plain", 1));
        s = await TableBill("N7");
        await TableLoyalty(s, w => w.AddMobile(MobC));
        // The whole 200 goes on credit, so the refund should cancel debt and pay out nothing,
        // leaving the cash total unchanged.
        var creditBill = await SaveTable(s, "CREDITB");
        Inventory.Sales.Sync();
        var owesCr = Owes(MobC);
        var refBk26c = RefundedIn("Cash");
        RefundAsAdmin(creditBill, "QA refund of a credit bill", "CASH");
        Inventory.Sales.Sync();
        T("REF-03",
            "a bill wholly on credit refunded: no money paid out (cash refunds unchanged), C owes 200 less, recorded as CREDIT NOTE",
            "0|200|CREDIT NOTE",
            $"{S(RefundedIn("Cash") - refBk26c)}|{S(owesCr - Owes(MobC))}|{E2E.Scalar($"select PayMode from tblRefund where TranID={creditBill}")}", "");

        // A bill can be refunded only once.
        var again = "";
        // The second refund of the mixed bill is expected to throw; if it succeeds, again stays
        // empty and REF-04 fails, since an empty string does not contain the expected text.
        try
        {
            RefundAsAdmin(mixed, "QA again", "CASH");
        }
        catch (Inventory.InventoryException ex)
        {
            again = ex.Message;
        }
        TCheck("REF-04", "a refunded bill cannot be refunded again",
            again.Contains("already been refunded"), again, "");
    }

    // ---------------------------------------------------------------
    // Golden snapshot for Android 3.3: every payment part, refund part,
    // receipt allocation and the payment methods of this integration run,
    // so the Android derivation of a bill's tenders can be checked against
    // exactly what was committed.
    // ---------------------------------------------------------------
    private static void ExportGolden28()
    {
        // Both syncs run first so the export reflects every committed sale and stock movement, not
        // a partial state.
        Inventory.BillStock.Sync();
        Inventory.Sales.Sync();
        // Sales of TranType 2 and 3 are exported in ID order, so each run of the same scenario
        // produces a comparable file.
        var bills = E2E.Q("select ID from tblTranMaster where TranType in (2,3) order by ID").Rows
            .Cast<System.Data.DataRow>().Select(R => (int)E2E.Num(R["ID"])).ToList()
            .Select(id => new
            {
                bill = Rows($"select ID, BillNo, TranType, GrandTotal, PaymentMode, CustomerID, PointsApplied, pointamt from tblTranMaster where ID={id}").FirstOrDefault(),
                payments = Rows($"select P.ShareNo, P.[LineNo], P.PayMode, M.MethodName, M.Kind, P.Amount, P.Reference, P.Status, P.CustomerID, P.Tendered, P.ChangeDue from tblBillPayment P LEFT JOIN tblPaymentMethod M ON P.MethodID=M.ID where P.TranID={id} order by P.ShareNo, P.[LineNo]"),
                refunds = Rows($"select PayMode, Amount from tblRefund where TranID={id}"),
                refundParts = Rows($"select PayMode, Amount from tblRefundPart where TranID={id} order by PayMode"),
                allocs = Rows($"select CustomerID, Amount from tblReceiptAlloc where TranID={id} order by ID"),
                ledger = Rows($"select CustomerID, Kind, Debit, Credit from tblCustomerLedger where TranID={id} order by ID"),
                loyalty = Rows($"select CustomerID, Kind, Points, Amount from tblLoyalty where TranID={id} order by ID"),
            }).ToList();
        // The file goes to the parent of the output folder, one level above per-run output.
        var path = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "golden_payments.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
        {
            source = "Windows RetailKey " + typeof(E2E).Assembly.GetName().Version?.ToString(3) + " scenario qa28 (DEF-N01 refunds per part, M1 mixed payments, credit limits, receipt allocation)",
            methods = Rows("select ID, MethodName, Kind, PayMode, NeedsReference, Active, SortOrder from tblPaymentMethod order by SortOrder, ID"),
            clients = Rows("select ID, MainName, ContactMobile, CreditLimit from tblClient order by ID"),
            receipts = Rows("select CustomerID, EntryDate, Credit, PayMode from tblCustomerLedger where Kind='RECEIPT' order by ID"),
            bills,
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // The check passes only when at least one bill was found and the file exists; an empty run
        // fails it.
        E2E.Log($"  golden 2.8 payments written: {bills.Count} bills -> {path}");
        TCheck("M1-GOLD", "golden payments for Android 3.3 exported (every bill of the run with its payment parts, refund parts and allocations)",
            bills.Count > 0 && File.Exists(path), $"{bills.Count} bills", "");
    }

    // patch 3.0: no user password is readable any more; only a salted
    //    hash is stored.
    private static async Task Qa28Passwords()
    {
        await Task.Yield();
        // Log files last written within the past 30 minutes count as belonging to this run; older
        // files are skipped so earlier runs cannot cause false leak reports.
        var started = DateTime.Now.AddMinutes(-30);

        // The administrator's stored password has been migrated to a salted
        // hash, so sign in with the known administrator password.
        var au = new ClsUtility();
        // Verifyuser against the known password must succeed after migration, which shows the hash
        // check accepts the password that was already in use.
        var legacy = au.Verifyuser("admin", E2E.KnownAdminPassword);
        var wrong = au.Verifyuser("admin", "not-the-password");
        // raw SQL may neither read nor write the password columns
        var selPwd = new RawGateway(TORRAVIO.Data.TerminalKey.Header()).Try(g => g.ExecuteScalar(System.Guid.Empty, "select [Password] from tblUserLogin where UserAutoID=4", null).Value);
        var selAll = new RawGateway(TORRAVIO.Data.TerminalKey.Header()).Try(g => g.Fill(System.Guid.Empty, "select * from tblUserLogin", null));
        // Writing the password column must also be refused, not only reading it.
        var updPwd = new RawGateway(TORRAVIO.Data.TerminalKey.Header()).Try(g => (object)g.ExecuteNonQuery(System.Guid.Empty, "update tblUserLogin set [Password]='x' where UserAutoID=4", null));
        var selHash = new RawGateway(TORRAVIO.Data.TerminalKey.Header()).Try(g => g.ExecuteScalar(System.Guid.Empty, "select PasswordHash from tblUserLogin where UserAutoID=4", null).Value);
        T("PWD-01",
            "the administrator signs in with the same password after update 10 (checked by the service on the salted hash); a wrong password is refused; raw SQL can no longer read the password, the hash or all columns of the users, nor write a password",
            "True|False|REFUSED|REFUSED|REFUSED|REFUSED",
            $"{legacy}|{wrong}|{(selPwd.Contains("handled by the RetailKey service only") ? "REFUSED" : selPwd)}|{(selAll.StartsWith("REFUSED") ? "REFUSED" : selAll)}|{(updPwd.StartsWith("REFUSED") ? "REFUSED" : updPwd)}|{(selHash.StartsWith("REFUSED") ? "REFUSED" : selHash)}", "");

        // a new cashier's password is hashed and verified by the service
        var fp = Inventory.Users.AddCashier("qa.hash", "QAcash91");
        var hashedOk = au.Verifyuser("qa.hash", "QAcash91");
        var adminPwd = "";
        try
        {
            // The call runs under the current session and must fail with the administrator-only
            // message; the caught text feeds PWD-02.
            TORRAVIO.Data.GatewayClient.Call(g => { g.SetUserPassword(4, "Hacked99"); return 0; });
        }
        catch (Exception ex) { adminPwd = ex.Message; }
        // and the administrator still holds their own strong password
        au.Verifyuser("admin", E2E.KnownAdminPassword);
        // Changing the cashier's password is expected to invalidate the old one; stillOld must be
        // False.
        Inventory.Users.SetPassword(fp, "QAcash92");
        // after the administrator sets a new password the old one is gone
        var stillOld = au.Verifyuser("qa.hash", "QAcash91");
        var newOk = au.Verifyuser("qa.hash", "QAcash92");
        // Signing back in as admin means the steps that follow run with administrator rights.
        au.Verifyuser("admin", E2E.KnownAdminPassword);
        T("PWD-02", "a new cashier's password is hashed by the service and works; a cashier cannot change the admin's password; after the admin sets a new one the old password is refused",
            "True|refused|False|True",
            $"{hashedOk}|{(adminPwd.Contains("Only the administrator") ? "refused" : adminPwd)}|{stillOld}|{newOk}", "");

        // the service logs of this run contain none of the typed passwords
        var home = Environment.GetEnvironmentVariable("Logging__Folder");
        // Logging__Folder overrides the default location under the shared application data folder.
        var logDir = !string.IsNullOrEmpty(home) ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORRAVIO Restaurant", "Logs");
        var launch = new List<string>();
        if (Directory.Exists(logDir))
            foreach (var f in Directory.GetFiles(logDir).Where(f => File.GetLastWriteTime(f) >= started))
            {
                launch.Add(f);
            }
        // FileShare.ReadWrite lets files the running service still holds open be read; unreadable
        // files count as empty, not as an error.
        var logText = string.Join("\n", launch.Select(f => { try { using var x = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); return new StreamReader(x).ReadToEnd(); } catch { return ""; } }));
        // Every password typed during the run is searched, including the wrong one and the refused
        // one; the expected count is 0.
        var leaked2 = new[] { "QAcash91", "QAcash92", "Hacked99", "not-the-password", "kotcash1" }.Count(p => logText.Contains(p));
        T("PWD-03", "the service logs of this run contain none of the test passwords; the service wrote that the plain password(s) were replaced by salted hashes",
            "0|yes", $"{leaked2}|{(logText.Contains("plain password(s) replaced by salted hashes") ? "yes" : "no")}", $"{launch.Count} log file(s) read");
    }

    // The payment lines recorded for one bill, for the report.
    private static string Parts(int id)
    {
        return string.Join(" / ", E2E.Q(
            $"select P.PayMode, P.Amount, M.MethodName, P.Reference, P.Status, P.[LineNo], P.CustomerID from tblBillPayment P LEFT JOIN tblPaymentMethod M ON P.MethodID=M.ID where P.TranID={id} order by P.[LineNo]")
            .Rows.Cast<System.Data.DataRow>()
            .Select(r => $"{r[0]} {S(E2E.Num(r[1]))} {r[2]} {r[3]} {r[4]} {r[5]}{(E2E.Num(r[6])!=0 ? $" c{r[6]}" : "")}"));
    }

    // A Payment Reconciliation figure for one method (PayMode) and column
    // of the report.
    private static decimal Reconciled(string mode, int col = 1)
    {
        var r = TORRAVIO.Inventory.Reports26.PaymentReconciliation(DateTime.Today, DateTime.Today)
            .Tables[0].Item2.Rows.Cast<System.Data.DataRow>().First(row => System.Convert.ToString(row[0]) == mode);
        // The invariant culture keeps decimal parsing independent of the machine's regional
        // settings.
        return System.Convert.ToDecimal(r[col], System.Globalization.CultureInfo.InvariantCulture);
    }

    // Run one restaurant sale paying with the given payment window fill,
    // without a customer unless a customer mobile is given; returns the bill id.
    private static async Task<int> PayTable(string table, int qty, string? customerMobile, Action<SplitPaymentWindow> fill)
    {
        await Kot(table, ("Food", "QA Plain", qty));
        var s = await TableBill(table);
        if (customerMobile != null) await TableLoyalty(s, w => w.AddMobile(customerMobile));
        await E2E.Click(s, "btnSplit");
        var sp = E2E.Win<SplitPaymentWindow>();
        await E2E.Do("PAYMENT: lines", () => fill(sp));
        await E2E.Do("PAYMENT: OK", () => sp.OkNow());
        s = E2E.Win<frmTableWiseSale>();
        // The same baseline approach as in the refund scenario: the returned ID is the first sale
        // saved after this point.
        var before = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        await E2E.Click(s, "btnSave");
        await E2E.CloseAll();
        return (int)E2E.Num(E2E.Scalar(
            $"select max(ID) from tblTranMaster where TranType=3 and ID>{before}"));
    }
}
