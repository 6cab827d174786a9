/*
 * End-to-end check of printer setup and printing against fake printers. It first confirms a fresh
 * schema with empty printer tables. It then validates bad settings, saves four printers and moves
 * the KOT and receipt defaults back and forth. Finally it guards deletion and runs connection
 * tests and test prints. The steps depend on one another: the printer IDs saved in the static
 * fields are read back with Find, and the defaults changed in PRN-19 are restored before the
 * delete guard relies on Kitchen being the KOT default.
 */
using System.Linq;
using System.Threading.Tasks;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    private static async Task PrintKitchen(FakePrinter kitchen, FakePrinter bar, FakePrinter counter)
    {
        // Yielding first makes the rest of the method run as a continuation instead of
        // synchronously inside the caller's call.
        await Task.Yield();
        // The four scalars are joined with '|' in the same order as the expected string, so a
        // leftover printer, route or print-job row fails this check.
        T("PRN-ENV", $"fresh database at schema {ExpectedSchema} (9 = printers, kitchen routes, print log), no printers yet",
            $"{ExpectedSchema}|0|0|0",
            $"{E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}|{E2E.Num(E2E.Scalar("select count(*) from tblPrintDevice"))}|{E2E.Num(E2E.Scalar("select count(*) from tblPrinterRoute"))}|{E2E.Num(E2E.Scalar("select count(*) from tblPrintJob"))}");
        // V01: the cashier's own settings are checked with plain messages.
        var bad = string.Join(" / ", new[]
        {
            Refused(() => PrinterStore.Validate(new PrinterInfo { Name = "", ConnType = "NETWORK", Host = "1.2.3.4" })),
            Refused(() => PrinterStore.Validate(new PrinterInfo { Name = "X", ConnType = "NETWORK", Host = "bad host!" })),
            Refused(() => PrinterStore.Validate(new PrinterInfo { Name = "X", ConnType = "NETWORK", Host = "1.2.3.4", Port = 70000 })),
            Refused(() => PrinterStore.Validate(new PrinterInfo { Name = "X", ConnType = "WINDOWS", QueueName = @"\\ONLYSERVER" })),
            Refused(() => PrinterStore.Validate(new PrinterInfo { Name = "X", ConnType = "WINDOWS", QueueName = "Q", PaperMM = 60 })),
        });
        // Every refusal is joined with " / ", so each case needs only one Contains check, and the
        // whole text is shown as detail when one is missing.
        TCheck("PRN-V01", "settings are checked: no name, a wrong host, port 70000, a share without its name, 60 mm paper are refused with a plain message",
            bad.Contains("Give the printer a name") && bad.Contains("is not an IP address")
            && bad.Contains("between 1 and 65535") && bad.Contains(@"\\COMPUTER\PrinterShare")
            && bad.Contains("58 mm or 80 mm"), bad);
        // Going by PRN-V02's expected values, these saves make Kitchen the KOT default and Cash
        // Counter Receipt the receipt default.
        _kitchenId = PrinterStore.Save(Net("Kitchen", "KOT", kitchen, 80, true));
        _barId = PrinterStore.Save(Net("Bar", "KOT", bar, 58, false));
        _counterId = PrinterStore.Save(Net("Cash Counter Receipt", "RECEIPT", counter, 80, false, true));
        // A Windows printer carries a queue name and this PC's terminal instead of a host and
        // port.
        _winId = PrinterStore.Save(new PrinterInfo
        {
            Name = "Office laser", Purpose = "RECEIPT", ConnType = "WINDOWS",
            QueueName = "QA OFFICE", Terminal = PrinterStore.Terminal,
        });
        var all = PrinterStore.All();
        // A distinct-ID count equal to the row count shows that every ID is unique; 32 is the
        // expected column count for the 58 mm Bar printer.
        T("PRN-V02", "four printers saved with their own IDs: Kitchen (KOT, default), Bar (KOT, 58 mm), Cash Counter Receipt (receipt, default), Office laser (Windows, this PC)",
            "4|4|Kitchen|Cash Counter Receipt|32",
            $"{all.Count}|{all.Select(p => p.Id).Distinct().Count()}|{PrinterStore.DefaultFor(kot: true)?.Name}|{PrinterStore.DefaultFor(kot: false)?.Name}|{PrinterStore.Find(_barId).Columns}");
        // The lower-case "kitchen" must clash with the saved "Kitchen", so the test expects the
        // name check to ignore case.
        T("PRN-V03", "a second printer called 'kitchen' is refused", "yes",
            Refused(() => PrinterStore.Validate(Net("kitchen", "KOT", kitchen, 80, false))).Contains("already a printer called") ? "yes" : "no");
        // Defaults are per job type and never leak between lists: Office laser
        // may be the receipt default while Kitchen remains the KOT default.
        var office = PrinterStore.Find(_winId);
        office.IsDefaultReceipt = true;
        PrinterStore.Save(office);
        // Only the receipt default has moved so far, so this reads "Kitchen|Office laser".
        var after = PrinterStore.DefaultFor(kot: true)?.Name + "|" + PrinterStore.DefaultFor(kot: false)?.Name;
        var bar2 = PrinterStore.Find(_barId);
        bar2.IsDefaultKot = true; PrinterStore.Save(bar2);
        // Only the KOT default has moved now, giving "Bar|Office laser".
        var after2 = PrinterStore.DefaultFor(kot: true)?.Name + "|" + PrinterStore.DefaultFor(kot: false)?.Name;
        var office3 = PrinterStore.Find(_winId);
        // These three saves bring back the original defaults, giving "Kitchen|Cash Counter
        // Receipt", which the delete guard below needs.
        office3.IsDefaultReceipt = false; PrinterStore.Save(office3);
        var counter2 = PrinterStore.Find(_counterId);
        counter2.IsDefaultReceipt = true; PrinterStore.Save(counter2);
        var kitchen2 = PrinterStore.Find(_kitchenId);
        kitchen2.IsDefaultKot = true; PrinterStore.Save(kitchen2);
        T("PRN-19", "changing the receipt printer never changes the KOT printer and the other way round",
            "Kitchen|Office laser|Bar|Office laser|Kitchen|Cash Counter Receipt",
            $"{after}|{after2}|{PrinterStore.DefaultFor(kot: true)?.Name}|{PrinterStore.DefaultFor(kot: false)?.Name}");
        // Deleting a default printer is refused completely and clearly; a free
        // printer is deleted safely (logical delete, history kept).
        var guard = Refused(() => PrinterStore.Delete(_kitchenId));
        int deleted = 0;
        // A throwaway KOT printer that is never a default; it points at the kitchen fake but is
        // never printed to.
        var tmpId = PrinterStore.Save(Net("Spare", "KOT", kitchen, 80, false));
        PrinterStore.Delete(tmpId);
        // Quotes in the ID are doubled so the SQL literal stays intact; a count of 1 means the row
        // was kept and flagged rather than removed.
        deleted = (int)E2E.Num(E2E.Scalar($"select count(*) from tblPrintDevice where PrinterID='{tmpId?.Replace("'", "''")}' and Deleted=True"));
        TCheck("PRN-V04", "a default printer cannot be deleted; a free one is deleted safely (kept, marked deleted, not listed)",
            guard.Contains("default printer") && deleted == 1
            && PrinterStore.All().TrueForAll(p => p.Id != tmpId), guard);
        // Test connection on both happy paths + the failing one.
        var ok = PrintCenter.TestConnection(PrinterStore.Find(_kitchenId)).Message;
        // The fake reports paper out until Mode goes back to "OK"; without the reset, later
        // kitchen prints would fail too.
        kitchen.Mode = "PAPEROUT";
        var paper = PrintCenter.TestConnection(PrinterStore.Find(_kitchenId)).Message;
        kitchen.Mode = "OK";
        // Starting and then stopping a fake frees a port that nothing listens on, so the check
        // accepts either "refused" or "did not answer".
        var dead = new FakePrinter("DEAD"); var deadPort = dead.Port; dead.Stop();
        var refused = PrintCenter.TestConnection(new PrinterInfo
        {
            Name = "Dead", Purpose = "KOT", ConnType = "NETWORK", Host = "127.0.0.1", Port = deadPort,
        });
        var bp = PrintCenter.TestPrint(PrinterStore.Find(_barId));
        var barBytes = bar.Take(1, 3000);
        // The check expects one captured job. Each of its lines is cut after the first '|', and
        // the line starting with "1234567890" must be the 32-digit ruler.
        T("PRN-05", "connection test: ready / out of paper / refused; test print on Bar (58 mm): TEST PRINT, name, 32-column ruler, cut; logged as TEST",
            "ready|OUT OF PAPER|refused|True|1|TEST PRINT|Bar|12345678901234567890123456789012|<CUT>|1",
            $"{(ok.Contains("ready") ? "ready" : ok)}|{(paper.Contains("OUT OF PAPER") ? "OUT OF PAPER" : paper)}|{(refused.Message.Contains("refused") || refused.Message.Contains("did not answer") ? "refused" : refused.Message)}|{bp.Ok}|{barBytes.Count}|{(barBytes.FirstOrDefault()?.Contains("cbd|TEST PRINT") == true ? "TEST PRINT" : barBytes.FirstOrDefault())}|{(barBytes.FirstOrDefault()?.Contains("|Bar\n") == true ? "Bar" : "")}|{barBytes.FirstOrDefault()?.Split('\n').Select(l => l[(l.IndexOf('|') + 1)..]).FirstOrDefault(l => l.StartsWith("1234567890"))}|{(barBytes.FirstOrDefault()?.Contains("<CUT>") == true ? "<CUT>" : "")}|{E2E.Num(E2E.Scalar("select count(*) from tblPrintJob where Kind='TEST' and Status='OK'"))}",
            bp.Message);
        // Test print on the Windows printer of this PC: driver 80 mm, real
        // spooler path, QA OFFICE (logged as a test; a real USB print is PRN-H2).
        _spooled.Clear();
        // The list was cleared just before, so its first entry belongs to this print.
        var office2 = PrintCenter.TestPrint(PrinterStore.Find(_winId));
        // Ordering by ID descending picks the latest TEST job, which must be this one, logged as
        // SPOOLED.
        T("PRN-04", "Windows printer of this PC: test print goes through the Windows spooler path to its queue at 80 mm (recorded in the test; real USB printer = PRN-H2)",
            "True|QA OFFICE|290|SPOOLED",
            $"{office2.Ok}|{_spooled.FirstOrDefault().Printer}|{_spooled.FirstOrDefault().Columns}|{E2E.Scalar("select top 1 Status from tblPrintJob where Kind='TEST' order by ID desc")}", office2.Message);
    }
}
