/*
 * Runs two end-to-end plans against the live database and real screens, plus a restart check. The
 * backup plan records the state of the data, backs it up, changes it, restores the backup and
 * compares. The printer plan starts three fake network printers and hooks the report spooler into
 * `_spooled`. It then runs its sub-plans in a fixed order, where later ones read state such as
 * `_p2Bill` set by earlier ones, and exports golden ESC/POS text. Every plan appends result rows
 * to `PlanRows`, which a `finally` block writes out as a tab-separated file. The helpers read
 * ticket markup, where each line is `flags|text` and lines starting with `<` are marks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;
using Restaurant.Contracts;

namespace TORRAVIO;

/// <summary>
/// Executable end-to-end scenario plans, run against the real WPF screens and the
/// live database.
/// </summary>
internal static partial class E2EScenarios
{
    /// <summary>Backs up the final test database, alters it, restores the backup,
    /// confirms the restore is reported and checks the data is identical.</summary>
    static async Task PlanBackupRestore()
    {
        string adminPassword = E2E.KnownAdminPassword;
        frmBackupRestore screen = await E2E.Open<frmBackupRestore>();
        // Waits for whatever the screen started on opening to finish, so the backup does not
        // overlap it.
        await screen.LastOperation;
        // Reference state taken before the backup: a per-table fingerprint, closing stock as a
        // `name=qty` string and one supplier's balance. Closing stock is dated ten years ahead so
        // that movements dated up to then are included.
        Dictionary<string, string> atBackup = Fingerprint();
        string closing = string.Join(";", Stock.Closing(DateTime.Today.AddYears(10)).Select(r => r.Name + "=" + S(r.Qty)));
        int sup = (int)E2E.Num(E2E.Scalar("select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
        decimal owed = Stock.SupplierBalance(sup);

        BackupResult made = await screen.BackupNow();
        T("NEG-10a", "backup of the final test database succeeds", true, made.Success, made.Message);

        // Change the data after the backup: delete the recipes and clear the supplier debits.
        Exec("delete from tblRecipe");
        // These two edits make the restore visible: if it did nothing, the recipe count and the
        // supplier balance below would differ from the saved values.
        Exec("update tblSupplierLedger set Debit=0");
        // The restore takes the backup's full path and the admin password.
        BackupResult restored = await screen.Restore(made.Backup.FullPath, adminPassword);
        T("NEG-10b", "restore succeeds", true, restored.Success, restored.Message);
        // The restore swapped the file; further reads reopen the restored database.
        await E2E.CloseAll();
        CheckSameData("NEG-10 every table identical after restore", atBackup, Fingerprint());

        Report day = Reports.DaySummary(DateTime.Today, DateTime.Today);
        // The values 17 recipes and Rs 2,127.00 are the figures expected from the earlier plans'
        // data. The evidence string repeats the live values so a failure shows what was found.
        TCheck("NEG-10c", "after restore: recipes, master data, purchases, bills, payments, supplier balance, stock and reports are as at backup time",
            string.Join(";", Stock.Closing(DateTime.Today.AddYears(10)).Select(r => r.Name + "=" + S(r.Qty))) == closing
            && Stock.SupplierBalance(sup) == owed
            && E2E.Num(E2E.Scalar("select count(*) from tblRecipe")) == 17
            && day.Summary.First(x => x.Item1 == "Amount billed (bill totals)").Item2 == "Rs 2,127.00",
            $"recipes {E2E.Num(E2E.Scalar("select count(*) from tblRecipe"))}, owed {S(Stock.SupplierBalance(sup))}, total {day.Summary.First(x => x.Item1 == "Amount billed (bill totals)").Item2}");
    }

    // ---------------------------------------------- P2 Printing/KOT/Receipt plan

    /// <summary>The P2 printer/ticket plans: runs the real screens, builds bills and KOTs,
    /// sends them to fake network printers and reads back what they received, checks that
    /// no reprint changes the saved data, and writes the results file.</summary>
    static async Task PrintersScenario()
    {
        // The run ID uses the invariant culture, so the timestamp digits do not depend on the
        // machine's locale.
        _runId = "PRN" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // Cleared so the results file holds only this run's rows.
        PlanRows.Clear();
        var kitchen = new FakePrinter("KITCHEN");
        var bar = new FakePrinter("BAR");
        var counter = new FakePrinter("COUNTER");
        // Records each Windows spool job as a tuple: queue name first, printed text second, width
        // third. The lock guards the shared list in case the recorder is called from another
        // thread.
        TORRAVIO.Reporting.ReportPrinter.SpoolerRecorder = (q, t, w, c) => { lock (_spooled) _spooled.Add((q, t, w, c)); };
        try
        {
            E2E.Log($"  printer test run {_runId}");
            // The order matters: `PrintersTickets` sets `_p2Bill`, and the steps after it run
            // against the data built by the steps before.
            await PrintKitchen(kitchen, bar, counter);
            await PrintersMasters();
            await PrintersTickets(bar, counter);
            await PrintersReceipts(counter, bar);
            await PrintersKot(kitchen, bar, counter);
            await PrintersUi(kitchen, bar);
            ExportGoldenEscPos();
        }
        finally
        {
            // The static hooks are reset even on failure, so later runs in the same process do not
            // record into `_spooled` or keep a failure hook.
            TORRAVIO.Reporting.ReportPrinter.SpoolerRecorder = null;
            TORRAVIO.Reporting.ReportPrinter.SpoolerFailure = null;
            kitchen.Dispose();
            bar.Dispose();
            counter.Dispose();
            // Written beside the output folder, even if a sub-plan threw. Tabs and newlines in
            // cells become spaces and nulls become empty, so each row stays one six-column line.
            string tsv = Path.Combine(Path.GetDirectoryName(E2E.OutDir), "printers_results.tsv");
            File.WriteAllLines(tsv, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            // Column 1 of each row holds the result, so PASS and FAIL are counted from it.
            E2E.Log($"  printers results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {tsv}");
        }
    }

    /// <summary>
    /// Returns an empty string when the action succeeds, and otherwise the exception's message, so
    /// a check can compare the refusal text directly.
    /// </summary>
    static string Refused(Action a)
    {
        try { a(); return ""; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// A network printer on loopback at the fake printer's port, 80 mm by default, that is not the
    /// default for KOTs or receipts unless asked.
    /// </summary>
    static PrinterInfo Net(string name, string purpose, FakePrinter f, int paper = 80, bool defKot = false, bool defReceipt = false)
        => new() { Name = name, Purpose = purpose, ConnType = "NETWORK", Host = "127.0.0.1", Port = f.Port, PaperMM = paper, IsDefaultKot = defKot, IsDefaultReceipt = defReceipt };

    /// <summary>Master data for the printer run, entered through the same plans as the
    /// settings run (test IDs prefixed SET-), then the shared fixtures.</summary>
    static async Task PrintersMasters()
    {
        // While the prefix is set, the shared plans write their test IDs as SET-…. It is cleared
        // before the fixtures run.
        _idPrefix = "SET-";
        await PlanTaxes();
        await PlanRestaurant();
        await PlanUnitsAndItems();
        await PlanRecipes();
        await PlanPurchase();
        _idPrefix = "";
        Qa26Fixtures();
    }

    // ----------------------------------------------------------- markup and count helpers
    static string[] Body(string markup)
        => markup.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("<")).Select(l => l[(l.IndexOf('|') + 1)..]).ToArray();
    /// <summary>
    /// The width a line takes is its text length after the first `|`. The `d` flag doubles it,
    /// since double-size characters are twice as wide. For example, `cd|TOTAL` takes 5 × 2 = 10
    /// columns. The result is the largest value over all body lines.
    /// </summary>
    static int Widest(string markup) => markup.Split('\n').Where(l => l.Length > 0 && !l.StartsWith("<"))
        .Select(l => { string f = l[..l.IndexOf('|')], t = l[(l.IndexOf('|') + 1)..]; return t.Length * (f.Contains('d') ? 2 : 1); }).Max();
    /// <summary>
    /// Row counts of seven transaction tables joined with commas. Comparing the string before and
    /// after a reprint shows whether any row was added.
    /// </summary>
    static string Counts() => string.Join(",", new[] { "tblTranMaster", "tblTranDetail", "tblBillPayment", "tblLoyalty", "tblStockLedger", "tblCustomerLedger", "tblBillPost" }
        .Select(t => E2E.Num(E2E.Scalar("select count(*) from " + t))));

    static async Task PrintersTickets(FakePrinter bar, FakePrinter counter)
    {
        // The table bill of T05: the same Save-and-Print the Table Entry screen runs.
        await Kot("L1", ("Food", "Veg Burger", 2), ("Beverages", "Cold Coffee", 1));
        // Saves the bill for table L1 after ordering two Veg Burgers and one Cold Coffee, as the
        // Table Entry screen does.
        _p2Bill = await SaveTable(await TableBill("L1"), "btnCash");
        DataRow bill = E2E.Q($"select BillNo, GrandTotal from tblTranMaster where ID={_p2Bill}").Rows[0];
        // The total is formatted the same way the receipt prints it, so it can be searched for in
        // the printed text.
        string billNo = Convert.ToString(bill["BillNo"]), total = "Rs " + EscPos.Money((decimal)E2E.Num(bill["GrandTotal"]));
        counter.Take(0, 300); bar.Take(0, 300);
        // The `false` flag prints the normal receipt. Passing `true` prints the DUPLICATE copies
        // checked further down.
        PrintOutcome a = PrintCenter.Receipt(_p2Bill, false, PrinterStore.Find(_counterId));
        string b80 = counter.Take(1, 3000).FirstOrDefault() ?? "";                   ///< 80 mm counter printer
        // A temporary 58 mm receipt printer that sends to the bar fake printer. It is deleted
        // after PRN-18b.
        string made = PrinterStore.Save(Net("Narrow receipt", "RECEIPT", bar, paper: 58));
        PrintOutcome b = PrintCenter.Receipt(_p2Bill, false, PrinterStore.Find(made));
        string b58 = bar.Take(1, 3000).FirstOrDefault() ?? "";                       ///< the same bill on a 58 mm printer
        // A width within the limit reports as `<=48` or `<=32`; otherwise the actual widest width
        // is shown. A missing text lists the body lines as evidence.
        T("PRN-18", "the saved table bill as ESC/POS: 80 mm fits 48 columns, 58 mm fits 32; both show TAX INVOICE, the bill number, Table L1, the items, CGST / SGST and the saved total", "True|True|<=48|<=32|yes|yes",
            $"{a.Ok}|{b.Ok}|{(Widest(b80) > 48 ? Widest(b80).ToString() : "<=48")}|{(Widest(b58) > 32 ? Widest(b58).ToString() : "<=32")}"
            + $"|{(new[] { "TAX INVOICE", "Bill: " + billNo, "Table: L1", "Veg Burger", "Cold Coffee", "CGST", "SGST", total }.All(x => PrintHas(b80, x)) ? "yes" : "no: " + string.Join(" / ", Body(b80)))}"
            + $"|{(new[] { "TAX INVOICE", "Bill: " + billNo, "Veg Burger", "CGST", total }.All(x => PrintHas(b58, x)) ? "yes" : "no: " + string.Join(" / ", Body(b58)))}",
            a.Message + " / " + b.Message);
        // The same bill through a Windows receipt printer: the spool holds the
        // receipt at the 58 mm printer's width.
        _spooled.Clear();
        // A WINDOWS connection goes through the spooler recorder rather than a network socket, so
        // its output is read from `_spooled`.
        string win = PrinterStore.Save(new PrinterInfo { Name = "Narrow Windows", Purpose = "RECEIPT", ConnType = "WINDOWS", QueueName = "QA NARROW", PaperMM = 58 });
        PrintOutcome w = PrintCenter.Receipt(_p2Bill, false, PrinterStore.Find(win));
        var first = _spooled.FirstOrDefault();
        // The expected width of 181 is what a 58 mm Windows printer is expected to report. The
        // check needs both the bill number and the money-formatted total in the spooled text.
        T("PRN-18b", "the same bill through a 58 mm Windows printer: the usual layout at 58 mm width (181), bill number and total on it", "True|QA NARROW|181|yes",
            $"{w.Ok}|{first.Item1}|{first.Item3}|{((first.Item2 ?? "").Contains(billNo) && first.Item2.Contains(EscPos.Money((decimal)E2E.Num(bill["GrandTotal"]))) ? "yes" : "no")}", w.Message);
        PrinterStore.Delete(made);
        PrinterStore.Delete(win);

        // Counts taken before the two duplicate prints. The checks expect them unchanged, with
        // PrintCount and the BILL REPRINTED audit rows both at 2.
        string before = Counts();
        PrintOutcome aDup = PrintCenter.Receipt(_p2Bill, true, PrinterStore.Find(_counterId));
        string d80 = counter.Take(1, 3000).FirstOrDefault() ?? "";
        PrintOutcome bDup = PrintCenter.Receipt(_p2Bill, true, PrinterStore.Find(_counterId));
        string d81 = counter.Take(1, 3000).FirstOrDefault() ?? "";
        T("PRN-12", "duplicate printed twice: DUPLICATE - COPY 1 then COPY 2, same total; no new bill, line, payment, points, stock, ledger or posting row; copies counted and audited",
            "True|True|yes|yes|" + before + "|2|2",
            $"{aDup.Ok}|{bDup.Ok}|{(PrintHas(d80, "DUPLICATE - COPY 1") && PrintHas(d80, total) ? "yes" : "no")}|{(PrintHas(d81, "DUPLICATE - COPY 2") ? "yes" : "no")}|{Counts()}"
            + $"|{E2E.Num(E2E.Scalar($"select PrintCount from tblTranMaster where ID={_p2Bill}"))}|{E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where Action='BILL REPRINTED' and RefID={_p2Bill}"))}");
    }

    /// <summary>Every bill and KOT ticket of the run is exported as golden ESC/POS
    /// markup text, with its cut and drawer marks, at 48 and 32 columns, for the
    /// Android 3.2 app to check it produces the same text.</summary>
    static void ExportGoldenEscPos()
    {
        // Bills are transaction types 2, 3 and 4, and KOTs are type 1. Ordering by ID keeps the
        // exported file in a stable order between runs.
        List<int> bills = E2E.Q("select ID from tblTranMaster where TranType in (2,3,4) order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
        List<int> kots = E2E.Q("select ID from tblTranMaster where TranType=1 order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
        List<object> billOut = bills.Select(id =>
        {
            var m = ReceiptModel.Load(id);
            return (object)new
            {
                id, m.BillNo, m.TranType, m.DocKind, m.OrderType, m.Grand,
                payments = m.Payments.Select(p => new { p.Name, p.Amount, p.Method, p.Reference, p.Status }),
                shares = m.Shares.Select(s => new { s.Name, s.Amount }),
                m.OnCredit, m.OwedNow,
                narrow = m.Text(48, 0).Markup,                ///< the 80 mm printer (48 columns)
                compact = m.Text(32, 0).Markup,               ///< the 58 mm printer (32 columns)
                duplicate = m.Text(48, 1).Markup
            };
        }).ToList();
        List<object> kotOut = kots.Select(id =>
        {
            var k = KotTicket.For(id, "KOT");
            var items = KotPrint.Saved(id).Values.Select(i => (i.Name, i.Qty)).ToList();
            // The saved items of each KOT are rendered through `ForStation` with an empty station
            // and the arguments 1 and 1, at 48 and 32 columns.
            var station = k.ForStation("", 1, 1, items);
            return (object)new { id, k.KotNo, k.Table, kot = station.Text(48).Markup, kot32 = station.Text(32).Markup };
        }).ToList();
        string path = Path.Combine(Path.GetDirectoryName(E2E.OutDir), "golden_escpos.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(new
        {
            generator = "Windows RetailKey " + typeof(E2E).Assembly.GetName().Version?.ToString(3)
                + " scenario printers (ESC/POS receipts and KOT slips, Printing/Tickets.cs)",
            format = "one line per printed line: flags|text; flags c = centred, b = bold, d = double size (GS ! 0x11), h = double height (GS ! 0x01); <CUT> = GS V 66 0, <DRAWER> = ESC p 0 25 250",
            bills = billOut, kots = kotOut
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        E2E.Log($"  golden ESC/POS written: {billOut.Count} bills, {kotOut.Count} KOTs -> {path}");
        // Passes when at least one bill was exported and the file exists. A run with no KOTs still
        // passes.
        TCheck("PRN-GOLD", "golden ESC/POS text for Android 3.2 exported (every bill and KOT of the run, 48 and 32 columns)",
               billOut.Count > 0 && File.Exists(path), $"{billOut.Count} bills, {kotOut.Count} KOTs");
    }

    /// <summary>P2-P05: after the service and the program have been restarted, checks the
    /// printer settings are still there — the printers with their purposes, routes, paper
    /// widths, defaults and the counter-sale KOT setting — and writes the restart results.</summary>
    static async Task PrintersRestart()
    {
        // Yields first, so the method returns to its caller before the synchronous reads run.
        await Task.Yield();
        // Cleared so the restart results file holds only this check.
        PlanRows.Clear();
        try
        {
            var all = PrinterStore.All(); var routes = PrinterStore.Routes();
            // Expects at least four printers, named defaults for KOT and receipt, a 58 mm Bar
            // printer, the Food and Beverages routes, and the counter-sale KOT setting of 1. It
            // reads only what was saved before the restart.
            T("PRN-15", "after the service and the program are restarted, the saved printers are still there: Kitchen (default KOT), Cash Counter Receipt (default receipt), Bar 58 mm, routes Food -> Kitchen, Beverages -> Bar, KOT for counter sales on",
                "yes|Kitchen|Cash Counter Receipt|58|Kitchen|Bar|1",
                $"{(all.Count >= 4 ? "yes" : all.Count.ToString())}|{PrinterStore.DefaultFor(true)?.Name}|{PrinterStore.DefaultFor(false)?.Name}|{all.FirstOrDefault(p => p.Name == "Bar")?.PaperMM}|{PrinterFor("Food", routes)}|{PrinterFor("Beverages", routes)}|{PrinterStore.Setting("KotOnCounterSale", "")}",
                $"{all.Count} printers: " + string.Join(", ", all.Select(p => p.Name + " " + p.Where)));
        }
        finally
        {
            // Written in `finally`, so the restart results file exists even if reading the
            // settings threw.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(E2E.OutDir), "printers_restart_results.tsv"),
                new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
        }
    }

    /// <summary>
    /// Single quotes are doubled so the name stays one SQL string literal. A null name becomes an
    /// empty literal.
    /// </summary>
    static int GroupId(string name)
        => (int)E2E.Num(E2E.Scalar("select ID from tblGroup where GroupName='" + name?.Replace("'", "''") + "'"));

    /// <summary>Opens the KOT screen in modify mode and selects the KOT of the given table.</summary>
    static async Task<frmKot> ModifyKot(string table)
    {
        // The screen opens with the arguments 0, 0 and an empty string, then switches to modify
        // mode.
        frmKot screen = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(screen, "btnModify");
        // The grid row is looked up by the TableName column, then that row is clicked in column 1.
        int row = FindRow(E2E.C<DataGridView>(screen, "dgvKotdetails"), "TableName", table);
        await E2E.GridClick(screen, "dgvKotdetails", 1, row, true);
        return screen;
    }

    /// <summary>
    /// The newest KOT (type 1) of the named table: the largest ID among the rows joined to that
    /// table name, with quotes doubled as in GroupId.
    /// </summary>
    static int LastKot(string table)
        => (int)E2E.Num(E2E.Scalar("select max(T.ID) from tblTranMaster T, tblTableName N where T.TableIDNo=N.ID and N.TableName='"
            + table?.Replace("'", "''") + "' and T.TranType=1"));
}
