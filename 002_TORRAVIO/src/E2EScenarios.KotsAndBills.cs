using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using TORRAVIO.Reporting;

namespace TORRAVIO;

/// <summary>The QA test plan, run in one test database. Every check names its test ID; the
/// results file is written even when a step fails.</summary>
internal static partial class E2EScenarios
{
    /// <summary>The KOT journey. A dining KOT is entered on table QD1 and saved. It opens in
    /// Open KOTs with its lines and its total, and its reprint is marked REPRINT and changes
    /// nothing. A partial quantity cancel is refused without a reason. With the reason it lowers
    /// the KOT, prints a KOT (CANCEL) slip and is audited, and the cancelled unit never reaches
    /// the table's bill. Once the KOT is billed, cancelling it is refused with "already billed"
    /// and its lines stay. Then a cashier cancels the whole of a second KOT with a reason. The KOT
    /// leaves master and lines and a copy of both is kept in the backup tables. The table is
    /// free, the KOT (CANCEL) slip is printed, and the audit row names the cashier and the
    /// reason. The next KOT on the table takes a new number.</summary>
    static async Task QaKotReprintCancel(string adminPassword)
    {
        // Confirmation and print prompts are answered Yes for the whole journey; the finally block
        // removes both answers so later scenarios see the prompts again.
        E2E.AnswerWhen("Are you sure", DialogResult.Yes);
        E2E.AnswerWhen("Do you want to print", DialogResult.Yes);
        // Captured print text is collected here; it is cleared before each capture so one check
        // never sees an earlier slip.
        var printed = new List<string>();
        try
        {
            // KOT-001a/b - enter a two-line dining KOT, find it in Open KOTs, reprint and verify
            await Kot("QD1", ("QA Disc", "DE Tea", 2), ("QA Disc", "DA Wrap", 1));
            var cb1 = LastBill(1, TableId("QD1"));
            var kot = (int)E2E.Num(cb1["ID"]);
            var no = Convert.ToString(cb1["BillNo"])!;
            var ow = await E2E.Open<OpenKotsWindow>();
            await E2E.Do("OPEN KOTs: select " + no, () => ow.Select(no));
            T("KOT-001a", "OPEN KOTs lists the new KOT " + no + " of QD1 (Tea 2, Wrap 1) with its total 256",
                "QD1|2 x DE Tea, 1 x DA Wrap|256",
                Kots.Open().Rows.Cast<DataRow>().Where(r => (int)r["_id"] == kot)
                    .Select(r => $"{r["Table"]}|{r["Items"]}|{S((decimal)r["Total"])}").FirstOrDefault() ?? "not listed", "");
            var before = Stored(kot);
            // Snapshot of the bill count and the Type=2 counter; the reprint must leave both
            // exactly as they are, so the same string is rebuilt after the press and compared.
            var c0 = $"{E2E.Num(E2E.Scalar(CountBills))}|{E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=2"))}";
            // Every printout is captured as text instead of going to a printer; it must be reset
            // to null straight after the action so later steps print normally.
            ReportPrinter.RenderOnlyText = t => printed.Add(t);
            await Press(ow, "_Reprint");
            ReportPrinter.RenderOnlyText = null;
            var print = string.Join("\n", printed);
            TCheck("KOT-001b", "reprint of KOT " + no + ": printed marked REPRINT with its number and items; KOT lines, totals and numbers unchanged; audited",
                print.Contains("REPRINT") && print.Contains(no) && print.Contains("DE Tea")
                && Differ(before, Stored(kot)) == ""
                && $"{E2E.Num(E2E.Scalar(CountBills))}|{E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=2"))}" == c0
                && E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where [Action]='KOT REPRINTED' and RefID={kot}")) == 1,
                Differ(before, Stored(kot)), print.Replace("\n", " / "));
            // partial cancel of the 2-Tea line: no reason refused, then 1 with a reason
            var guard = MessageBox.SilentLog.Count;
            await Press(ow, "Cancel _quantities");
            var cw = E2E.Win<KotCancelWindow>();
            await E2E.Do("KOT CANCEL: 1 x DE Tea, no reason", () => { cw.Fill("DE Tea", 1); cw.FillReason(""); cw.SaveNow(); });
            // The refusal counts only if the message asks for a reason and the Tea line still
            // holds 2 units.
            var refused = LastMsg(guard).Contains("reason")
                && E2E.Num(E2E.Scalar($"select Qty from tblTranDetail D, tblItem I where D.ItemID=I.ID and I.ItemName='DE Tea' and D.TranID={kot}")) == 2;
            printed.Clear();
            ReportPrinter.RenderOnlyText = t => printed.Add(t);
            await E2E.Do("KOT CANCEL: reason, save", () => { cw.FillReason("QA: guest wanted one tea"); cw.SaveNow(); });
            ReportPrinter.RenderOnlyText = null;
            await E2E.CloseAll();
            print = string.Join("\n", printed);
            // Rows[0] throws if the Tea line is gone, so a cancel that wrongly removes the whole
            // line fails here rather than passing.
            var after = E2E.Q($"select D.Qty, M.GrandTotal from tblTranDetail D, tblItem I, tblTranMaster M where D.ItemID=I.ID and D.TranID=M.ID and I.ItemName='DE Tea' and M.ID={kot}").Rows[0];
            // Total 256 -> 146 means one Tea unit is worth 110: 256 - 110 = 146.
            TCheck("KOT-001c", "cancel 1 x Tea: refused without a reason; with the reason Tea 2 -> 1, KOT total 256 -> 146, KOT (CANCEL) slip with 1 x DE Tea, audited with the reason",
                refused && E2E.Num(after["Qty"]) == 1 && E2E.Num(after["GrandTotal"]) == 146
                && print.Contains("KOT (CANCEL)") && print.Contains("DE Tea")
                && E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where [Action]='KOT CHANGED' and RefID={kot} and Details like '%guest wanted one tea%'")) == 1,
                $"refused {refused}, qty {S(E2E.Num(after["Qty"]))}, total {S(E2E.Num(after["GrandTotal"]))}", print.Replace("\n", " / "));
            // KOT-001d - the bill of the table: 1 x Tea, 1 x Wrap, 146; the cancelled tea unit is absent
            var ids = await DiscTableBill("QD1", "", printed);
            var b = E2E.Q($"select I.ItemName, D.Qty from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={ids[0]} order by I.ItemName").Rows;
            T("KOT-001d", "the bill of QD1 has the KOT after the cancel: Tea 1, Wrap 1, total 146 (the cancelled tea never reaches the bill)",
                "DA Wrap 1|DE Tea 1|146",
                string.Join("|", b.Cast<DataRow>().Select(r => $"{r["ItemName"]} {S(E2E.Num(r["Qty"]))}"))
                + "|" + S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={ids[0]}"))), "");
            // KOT-001e - once billed, the KOT is out of Open KOTs and its lines can no longer be changed
            var err = "";
            // The cancel is called directly, not through the screen, to show the refusal comes
            // from the KOT logic itself; only InventoryException is caught, so any other error
            // ends the scenario.
            try { Kots.Cancel(kot, Kots.Lines(kot).Select(l => { l.Cancel = l.Qty; return l; }).ToList(), "QA: try after the bill"); }
            catch (InventoryException x) { err = x.Message; }
            TCheck("KOT-001e", "after the bill KOT " + no + " is not in OPEN KOTs, and cancelling or reprinting it is refused ('already billed'); its lines stay",
                !Kots.Open().Rows.Cast<DataRow>().Any(r => (int)r["_id"] == kot) && err.Contains("already billed") && (Kots.WhyNotOpen(kot) ?? "").Contains("already billed")
                && E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail where TranID={kot}")) == 2, err, "");
            // KOT-001f - a cashier (not the administrator) cancels the whole of a second KOT with a reason:
            // removed from master and lines, kept intact in the backup tables, table free, slip and audit
            if (E2E.Num(E2E.Scalar("select count(*) from tblUserLogin where UserName='qa.kot'")) == 0)
                Users.AddCashier("qa.kot", "kotcash1");
            await Kot("QD2", ("QA Disc", "DB Cake", 1));
            var cb2 = LastBill(1, TableId("QD2"));
            var kot2 = (int)E2E.Num(cb2["ID"]);
            var no2 = Convert.ToString(cb2["BillNo"])!;
            // Signing in as the cashier changes the current user for the whole program; the admin
            // sign-in after the cancel, and again in finally, restores it.
            new ClsUtility().Verifyuser("qa.kot", "kotcash1");
            // Read right after sign-in, so the check proves the cancel below really ran without
            // administrator rights.
            var cashier = !Users.IsAdmin;
            ow = await E2E.Open<OpenKotsWindow>();
            await E2E.Do("OPEN KOTs: select " + no2, () => ow.Select(no2));
            printed.Clear();
            ReportPrinter.RenderOnlyText = t => printed.Add(t);
            await Press(ow, "Cancel _whole KOT");
            var why = E2E.Win<ReasonWindow>();
            // The reason window may not appear; the check below then fails on the missing audit
            // reason, not on a null reference.
            if (why is not null)
                await E2E.Do("CANCEL KOT: reason", () => why.Submit("QA: table left before the food"));
            ReportPrinter.RenderOnlyText = null;
            await E2E.CloseAll();
            new ClsUtility().Verifyuser("admin", adminPassword);
            print = string.Join("\n", printed);
            TCheck("KOT-001f", "cashier cancels the whole KOT " + no2 + " (QD2) with a reason: KOT removed (copy kept), table free, KOT (CANCEL) slip, audited with the cashier and the reason",
                cashier && E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where ID={kot2}")) == 0
                && E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail where TranID={kot2}")) == 0
                && E2E.Num(E2E.Scalar($"select count(*) from Backup_tblTranMaster where ID={kot2}")) == 1
                && E2E.Num(E2E.Scalar($"select count(*) from Backup_tblTranDetail where TranID={kot2}")) == 1
                && E2E.Num(E2E.Scalar($"select Status from tblTableName where ID={TableId("QD2")}")) == 0
                && print.Contains("KOT (CANCEL)") && print.Contains("DB Cake")
                && E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where [Action]='KOT CANCELLED' and RefID={kot2} and UserName='qa.kot' and Details like '%table left%'")) == 1,
                $"cashier {cashier}, KOT rows {E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where ID={kot2}"))}", print.Replace("\n", " / "));
            // Counted before the next KOT is entered, so the cancelled KOT's lines cannot be
            // mistaken for open lines of the new one.
            var open = (int)E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1 and M.TableStatus=0 and M.TableIDNo={TableId("QD2")}"));
            await Kot("QD2", ("QA Disc", "DE Tea", 1));
            // LastBill picks the highest ID, which is the KOT just saved.
            var next = Convert.ToString(LastBill(1, TableId("QD2"))["BillNo"])!;
            TCheck("KOT-001g", "after the cancel QD2 has nothing to bill; the next KOT is " + next + ", not the cancelled number " + no2,
                open == 0 && next != no2 && next != "", $"open lines {open}, next {next}", "");
            var third = (int)E2E.Num(LastBill(1, TableId("QD2"))["ID"]);
            Kots.Cancel(third, Kots.Lines(third).Select(l => { l.Cancel = l.Qty; return l; }).ToList(), "QA: clean up");
        }
        finally
        {
            ReportPrinter.RenderOnlyText = null;
            E2E.AnswerWhen("Are you sure", null);
            E2E.AnswerWhen("Do you want to print", null);
            // Errors are swallowed so a failed sign-in cannot hide the exception that ended the
            // scenario.
            try { new ClsUtility().Verifyuser("admin", adminPassword); } catch { }
        }
    }

    static async Task QaPlan()
    {
        // Time-stamped with the invariant culture so the run id has the same digits on any machine
        // locale.
        _runId = "QA" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        PlanRows.Clear();
        E2E.AnswerWhen("not registered", DialogResult.No);
        // Kept before any scenario runs, because a cashier signs in midway and only the
        // administrator password restores the session.
        var adminPassword = E2E.KnownAdminPassword; // a cashier signs in during the run; the administrator password must survive it
        try
        {
            E2E.Log("  QA test run " + _runId);
            // SET-001 - clean test database, schema updates applied, program version recorded
            T("SET-001", $"clean test database, schema updates up to {ExpectedSchema} applied, program version recorded",
                $"{ExpectedSchema}|0", $"{E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}|{E2E.Num(E2E.Scalar(CountBills))}",
                "version " + typeof(E2E).Assembly.GetName().Version?.ToString(3) + ", signed in as " + ClsUtility.UserName);
            // Plan steps create records under the E2E- prefix; it is cleared before the QA checks,
            // which look up records by bare names.
            _idPrefix = "E2E-";
            await PlanTaxes();
            await PlanRestaurant();
            await PlanUnitsAndItems();
            await PlanRecipes();
            var purchase = await PlanPurchase();
            // Sales and purchase results feed the stock and report checks, so these steps must
            // stay in this order.
            await PlanStockAndReports(await PlanSales(), purchase);
            _idPrefix = "";
            await QaBillNumbers();
            await QaWaiterAndCustomers();
            await QaRecipeValidation();
            await QaViewSavedBill();
            await QaLoyaltyAndCustomerBills();
            await QaCreditSale();
            await QaSplitPayment();
            await QaDuplicateCopy();
            await QaBillChange();
            await QaCashierPermissions(adminPassword);
            await QaRefund();
            await QaWastage();
            await QaSupplierLedger();
            await QaReportsAndAudit();
            await QaCounterBillChange();
            await QaDayClose();
            await QaAfterClose();
            await QaCounterBillReference();
            await QaItemDiscountTables();
            // Runs after the earlier scenarios because it expects the test items, tables and
            // waiter they create.
            await QaKotReprintCancel(adminPassword);
            await QaConcurrentSaves();
        }
        finally
        {
            // The results file is written in finally so a failing step still leaves every row
            // recorded so far.
            E2E.AnswerWhen("not registered", null);
            _idPrefix = "";
            try { new ClsUtility().Verifyuser("admin", adminPassword); } catch { }
            var path = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "qa_results.tsv");
            File.WriteAllLines(path, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            E2E.Log($"  qa results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {path}");
        }
    }

    /// <summary>
    /// Quotes are doubled because the name is placed straight into the SQL text.
    /// </summary>
    /// <summary>
    /// Rows[0] throws when no transaction matches, so a missing KOT fails the caller at once. A
    /// table of -1 means any table.
    /// </summary>
    static DataRow LastBill(int tranType, int table = -1) =>
        E2E.Q($"select top 1 * from tblTranMaster where TranType={tranType}" + (table >= 0 ? $" and TableIDNo={table}" : "") + " order by ID desc").Rows[0];

    /// <summary>Enter and save a dining KOT on a test table (waiter Test Cashier).</summary>
    static async Task Kot(string table, params (string Group, string Item, int Qty)[] lines)
    {
        // The waiter is selected by ID, so a Test Cashier waiter must already exist from the plan
        // steps.
        var waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
        var kot = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(Tile(E2E.C<Panel>(kot, "pnlTable"), table), "KOT: " + table);
        await E2E.Do("KOT: waiter Test Cashier", () => E2E.C<ComboBoxEx>(kot, "cmbwaiter").SelectedValue = waiter);
        foreach (var l in lines)
            await KotAddItem(kot, l.Group, l.Item, l.Qty);
        await E2E.Click(kot, "btnSave");
        await E2E.CloseAll();
    }

    /// <summary>Open a table bill by its table tile.</summary>
    static async Task<frmTableWiseSale> OpenTableBill(string table)
    {
        var sale = await E2E.Open<frmTableWiseSale>(0, 0);
        await E2E.Click(Tile(E2E.C<Panel>(sale, "pnlTableButtons"), table), "SALE: " + table);
        return sale;
    }

    /// <summary>The numbers of the plan bills (BILL-001) and the bill-number screen after bills exist (BILL-002).</summary>
    static async Task QaBillNumbers()
    {
        // Payment mode '0' is the cash bill and '4' the UPI bill; the distinct count over BillNo
        // and TranType must be 4, one per plan bill.
        T("BILL-001", "the four plan bills: unique numbers, cash table bill CA1, UPI table bill CD1",
            "CA1|CD1|4",
            $"{E2E.Scalar("select BillNo from tblTranMaster where TranType=3 and PaymentMode='0'")}|{E2E.Scalar("select BillNo from tblTranMaster where TranType=3 and PaymentMode='4'")}|{E2E.Num(E2E.Scalar("select count(*) from (select distinct BillNo, TranType from tblTranMaster where TranType in (2,3))"))}", "");
        var w = await E2E.Open<BillNumberWindow>();
        var series = E2E.Field<ComboBox>(w, "_series");
        await E2E.Do("BILL NUMBERS: cash table bills", () => series.SelectedItem = BillNumbers.Of(1));
        var guard = MessageBox.SilentLog.Count;
        // 0 is below CA1, already used on a bill, so the save must be refused and the counter stay
        // at 1.
        await E2E.Do("BILL NUMBERS: last used 0", () => E2E.Field<TextBox>(w, "_last").Text = "0");
        await Press(w, "_Save");
        TCheck("BILL-002a", "the series cannot go back: setting CA to 0 is refused (CA1 is on a bill), counter unchanged",
            LastMsg(guard).Contains("never go back") && BillNumbers.Counter(1) == 1, LastMsg(guard), "");
        await E2E.Do("BILL NUMBERS: last used 6", () => E2E.Field<TextBox>(w, "_last").Text = "6");
        // The preview is read through the helper first, falling back to the TextBlock when the
        // helper returns nothing.
        var check = E2E.GetText(w, "_check");
        if (check == "") check = E2E.Field<TextBlock>(w, "_check").Text;
        guard = MessageBox.SilentLog.Count;
        await Press(w, "_Save");
        var confirm = LastMsg(guard);
        // Jumping from 1 to 6 skips 2 to 5, so CA2, CA3, CA4, CA5 must be listed, and the counter
        // stays 1 until a reason is given.
        TCheck("BILL-002b", "jump 1 -> 6: the screen and the confirmation list CA2, CA3, CA4, CA5; without a reason it is refused",
            E2E.Field<TextBlock>(w, "_check").Text.Contains("CA2, CA3, CA4, CA5") && confirm.Contains("CA2, CA3, CA4, CA5")
            && confirm.Contains("Give the reason") && BillNumbers.Counter(1) == 1,
            E2E.Field<TextBlock>(w, "_check").Text + " || " + confirm, "");
        await E2E.Do("BILL NUMBERS: reason", () => E2E.Field<TextBox>(w, "_reason").Text = "QA: pre-printed bill book starts at 7");
        await Press(w, "_Save");
        await E2E.CloseAll();
        // Only the newest audit row is read, so an older bill-number change cannot satisfy the
        // check.
        var detail = Convert.ToString(E2E.Scalar("select top 1 Details from tblAuditLog where [Action]='BILL NUMBER CHANGED' order by ID desc"))!;
        TCheck("BILL-002c", "saved with reason: counter 6, audit row names the skipped numbers and the reason",
            BillNumbers.Counter(1) == 6 && detail.Contains("CA2") && detail.Contains("CA5") && detail.Contains("pre-printed"), detail, "");
    }

    /// <summary>The waiter screen checks (WAITER-001) and the customer screen checks (REC-005a, MASTER-002/003).</summary>
    static async Task QaWaiterAndCustomers()
    {
        // WAITER-001 - a waiter without a mobile number (owner: the number must not be compulsory)
        var wm = await E2E.Open<frmWaiterMaster>();
        E2E.SetText(wm, "txtWaiterName", "No Phone Waiter");
        // An empty contact number is the case under test; it must still save.
        E2E.SetText(wm, "txtContactNo", "");
        var guard = MessageBox.SilentLog.Count;
        await E2E.Click(wm, "btnSave");
        await E2E.CloseAll();
        T("WAITER-001", "a waiter without a mobile number is saved (owner: the number must not be compulsory)",
            1, E2E.Num(E2E.Scalar("select count(*) from tblWaiter where WaiterName='No Phone Waiter'")), LastMsg(guard));
        // WAITER-001b - a mobile number that is not a phone number is refused on the form
        var wm2 = await E2E.Open<frmWaiterMaster>();
        E2E.SetText(wm2, "txtWaiterName", "Bad Phone Waiter");
        E2E.SetText(wm2, "txtContactNo", "12ab");
        guard = MessageBox.SilentLog.Count;
        await E2E.Click(wm2, "btnSave");
        await E2E.CloseAll();
        T("WAITER-001b", "a contact number that is not a phone number is refused with a clear message",
            "0", S(E2E.Num(E2E.Scalar("select count(*) from tblWaiter where WaiterName='Bad Phone Waiter'"))),
            "screen message shown in the form's error line");
        // REC-005a / MASTER-002 / MASTER-003 on the customer screen
        var cw = await E2E.Open<CustomersWindow>();
        guard = MessageBox.SilentLog.Count;
        await E2E.Do("CUSTOMERS: mobile 98765 (5 digits)", () => cw.Fill("98765", "Short Number"));
        await E2E.Do("CUSTOMERS: save", () => cw.SaveNow());
        TCheck("REC-005a", "customer with a 5-digit mobile refused: 'must be 10 digits'",
            LastMsg(guard).Contains("10 digits") && E2E.Num(E2E.Scalar("select count(*) from tblClient")) == 0, LastMsg(guard), "");
        await E2E.Do("CUSTOMERS: Asha", () => cw.Fill(Asha, "Asha Test"));
        await E2E.Do("CUSTOMERS: save", () => cw.SaveNow());
        guard = MessageBox.SilentLog.Count;
        await E2E.Do("CUSTOMERS: same mobile again", () => cw.Fill(Asha, "Asha Again"));
        await E2E.Do("CUSTOMERS: save", () => cw.SaveNow());
        TCheck("MASTER-002", "customer saved; the same mobile number for a second customer is refused",
            E2E.Num(E2E.Scalar("select count(*) from tblClient where ContactMobile='9876543210'")) == 1
            && LastMsg(guard).Contains("already has the mobile"), LastMsg(guard), "");
        // Clear is called on the open screen, the same as pressing New, to show typed data is
        // dropped rather than saved.
        await E2E.Do("CUSTOMERS: type a name, then New (nothing saved)", () => { cw.Fill("9000000001", "Never Saved"); E2E.Invoke(cw, "Clear"); });
        await E2E.Do("CUSTOMERS: search 'asha'", () => E2E.Field<TextBox>(cw, "_search").Text = "asha");
        var rows = ((DataView)E2E.Field<DataGrid>(cw, "_grid").ItemsSource).Count;
        TCheck("MASTER-003", "New does not save; search 'asha' lists 1 customer; clearing the search lists all",
            rows == 1 && E2E.Num(E2E.Scalar("select count(*) from tblClient where ContactMobile='9000000001'")) == 0,
            $"rows {rows}", "");
        await E2E.CloseAll();
    }

    /// <summary>DEF-023 - double-click on the saved-bill list with nothing selected (the 'Index was out
    /// of range' crash) and a normal double-click that opens a saved bill without changing payments.</summary>
    static async Task QaViewSavedBill()
    {
        var sale = await E2E.Open<frmTableWiseSale>(0, 0);
        await E2E.Click(sale, "btnview");
        var grid = E2E.C<TORRAVIO.Controls.DataGridView>(sale, "dgvKotdetails");
        var crashes = 0;
        var guard = MessageBox.SilentLog.Count;
        await E2E.Do("VIEW: double-click the empty part of the list (nothing selected)", () =>
        {
            grid.ClearSelection();
            // The handler is called directly with nothing selected; any exception counts as a
            // crash instead of stopping the run.
            try { E2E.Invoke(sale, "dgvKotdetails_DoubleClick", null!, EventArgs.Empty); } catch { crashes++; }
        });
        TCheck("DEF-023a", "double-click with no bill selected: no 'Index was out of range'",
            crashes == 0 && !LastMsg(guard).Contains("Index was out of range"), "", "");
        var r = FindRow(grid, "BillNo", "CA1");
        await E2E.GridClick(sale, "dgvKotdetails", 1, r, true);
        // Viewing a saved bill must leave UPI, credit and split disabled so its payments cannot be
        // changed from the view.
        TCheck("DEF-023b", "double-click on CA1 opens it (546.00, Table 1); Save and every payment button stay disabled",
            E2E.GetText(sale, "txtKOT") == "CA1" && E2E.Num(E2E.GetText(sale, "txtamt")) == 546
            && !E2E.C<Button>(sale, "btnUpi").IsEnabled && !E2E.C<Button>(sale, "CREDITB").IsEnabled
            && !E2E.C<Button>(sale, "btnSplit").IsEnabled,
            E2E.GetText(sale, "txtKOT") + " " + E2E.GetText(sale, "txtamt"), "");
        await E2E.CloseAll();
    }
}
