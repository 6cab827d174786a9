// ==========================================================================
//  RetailKey Version 3.1 — event driven printing.
//
//  ONE choke point between a business event and a printer.
//
//  Every printable event — a billed KOT, a bill closed, a duplicate, a
//  shift report, a test — goes through PrintCenter.  It channels by the
//  printer's connection type and is never allowed to fail silently: a
//  failure is returned to the caller AND journalled with the order, the
//  printer and the reason.
//
//  If no printer is given, the job goes to the Windows DEFAULT printer.
// ==========================================================================
using TORRAVIO.Inventory;
using TORRAVIO.Reporting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TORRAVIO.Printing;

public static class PrintCenter
{
    // ---- The single entry point --------------------------------------------------

    /// <summary>
    /// Send one print job to a printer, whichever channel it uses.
    /// Never throws for a printer problem — the outcome says what happened and the
    /// attempt is always journalled.
    /// </summary>
    public static PrintOutcome Send(PrinterInfo printer, string kind, int tranId,
        string refNo, int copy,
        Func<double, ReportDocument> graphic,      // width (points) -> document
        Func<int, EscPos> text,                    // columns -> raw command stream
        bool drawer = false, int attempt = 1)
    {
        string docName = KindName(kind) + (string.IsNullOrEmpty(refNo) ? "" : " " + refNo);
        try
        {
            if (printer == null)
            {
                // No printer set up: the Windows default printer.
                ReportPrinter.Print(graphic(290), 1);
                PrinterStore.Log(null, kind, tranId, refNo, copy, attempt, true, "", true);
                return PrintOutcome.Done($"{docName} sent to the Windows default printer (no {(IsKot(kind) ? "KOT" : "receipt")} printer is set in SETTINGS > PRINTERS).", null);
            }
            // These checks throw into the catch below on purpose, so a disabled printer or one on
            // another PC is journalled as a failed attempt.
            if (!printer.Enabled)
                throw new PrintFailedException($"The printer '{printer.Name}' is disabled.");
            if (!printer.OnThisPc)
                throw new PrintFailedException($"'{printer.Name}' is a Windows printer of the PC {printer.Terminal}; it cannot print from {PrinterStore.Terminal}.");

            bool sentToDefault;
            if (printer.EscPos)
            {
                // Raw receipt printer (ESC/POS): network or Windows queue.
                EscPos e = text(printer.Columns);
                // Open the drawer on the SAME bytes as the bill.
                if (drawer && printer.OpenDrawer) e.Drawer();
                // Every copy repeats the full byte stream, drawer command included, so the drawer
                // is pulsed once per copy. A Copies value of zero or below still prints one copy.
                byte[] bytes = Enumerable.Repeat(e.Bytes(), Math.Max(1, printer.Copies)).SelectMany(b => b).ToArray();
                if (printer.ConnType == "NETWORK")
                    RawTcp.Send(printer.Host, printer.Port, bytes);
                else
                    Spooler.SendRaw(printer.QueueName, bytes, "RetailKey " + docName);
            }
            else
            {
                // Paper printer via the Windows print manager.
                double width = printer.PaperMM <= 58 ? 181 : 290;
                ReportPrinter.PrintTo(graphic(width), printer.QueueName, width, printer.Copies);
            }
            // This flag is true for any Windows-queue printer, raw or paper. Such jobs only reach
            // the spooler, so the message says "sent to" rather than "printed on".
            sentToDefault = printer.ConnType == "WINDOWS";
            PrinterStore.Log(printer, kind, tranId, refNo, copy, attempt, true, "", sentToDefault);
            return PrintOutcome.Done(sentToDefault
                    ? $"{docName} sent to the Windows printer '{printer.Name}'."
                    : $"{docName} printed on '{printer.Name}'.",
                printer);
        }
        catch (Exception ex)
        {
            string reason = ex is PrintFailedException p ? p.Message : $"Printing failed: {ex.Message}";
            // A failure to write the journal is swallowed here so that Send never throws for a
            // printer problem. The caller still gets the Failed outcome.
            try { PrinterStore.Log(printer, kind, tranId, refNo, copy, attempt, false, reason, false); } catch { }
            return PrintOutcome.Failed(reason, printer);
        }
    }

    // ---- Business events ------------------------------------------------------------

    /// <summary>
    /// Print the bill of a completed sale, reprint or duplicate.
    /// For a duplicate (<paramref name="duplicate"/> = true) the copy number is bumped first.
    /// The drawer opens with an original bill on a cash sale.
    /// </summary>
    public static PrintOutcome Receipt(int tranId, bool duplicate,
        PrinterInfo printer = null, int attempt = 1)
    {
        ReceiptModel m;
        try { m = ReceiptModel.Load(tranId); }
        catch (Exception ex) { return PrintOutcome.Failed(ex.Message); }

        // The receipt default is looked up only when the printer store is available. Otherwise
        // printer stays null and Send falls back to the Windows default.
        if (printer == null && PrinterStore.Available)
            printer = PrinterStore.DefaultFor(false);

        int copy = 0;
        if (duplicate)
        {
            DataTable t = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId);
            // The copy number is the stored PrintCount plus one, so a bill printed as copy 2
            // reprints as copy 3. Without the column, every duplicate is copy 1.
            copy = (t.Columns.Contains("PrintCount") ? Db.Int(t.Rows[0]["PrintCount"]) : 0) + 1;
        }
        // The drawer opens only for an original bill. That is PayMode "0", or any split payment
        // that includes a Cash part. Reprints never open it.
        bool openDrawer = !duplicate && (m.PayMode == "0" || m.Payments.Any(p => p.Name == "Cash"));

        PrintOutcome o = Send(printer, duplicate ? "DUPLICATE" : "RECEIPT", tranId, m.BillNo, copy,
            w => m.Graphic(copy, w), cols => m.Text(cols, copy), drawer: openDrawer, attempt: attempt);

        // PrintCount is written only after a successful print. A failed duplicate does not use up
        // a copy number, and the retry prints the same one.
        if (o.Ok && duplicate)    // the bill number/copy count confirms what was reprinted
            Db.Run(db =>
            {
                db.Exec("UPDATE tblTranMaster SET PrintCount=? WHERE ID=?", copy, tranId);
                Stock.Audit(db, "BILL REPRINTED", "BILL", tranId, $"Bill {m.BillNo}: duplicate copy {copy}");
            });
        return o;
    }

    /// <summary>Re-drive the bill of an order that never printed, from the journal's numbering.</summary>
    public static PrintOutcome RetryReceipt(int tranId, PrinterInfo printer = null) =>
        Receipt(tranId, PrinterStore.ReceiptPrinted(tranId), printer,
            attempt: 1 + (PrinterStore.Available
                ? Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblPrintJob WHERE TranID=? AND Kind IN ('RECEIPT','DUPLICATE')", tranId))
                : 0));

    private static bool IsKot(string kind) => kind.StartsWith("KOT");
    private static string KindName(string kind) => kind switch
    {
        "KOT" => "KOT", "KOT-ADD" => "KOT (added items)", "KOT-CANCEL" => "KOT (cancel)",
        "KOT-REPRINT" => "KOT reprint", "RECEIPT" => "Bill", "DUPLICATE" => "Duplicate bill",
        "TEST" => "Test print", "SHIFT" => "Shift handover", _ => kind,
    };

    // ---- Testing ---------------------------------------------------------------------

    /// <summary>Check a printer reaches its channel.  Network printers are probed
    /// with a real connection; Windows printers are resolved in the spooler.</summary>
    public static PrintOutcome TestConnection(PrinterInfo p)
    {
        try
        {
            p = PrinterStore.Validate(p);
            if (p.ConnType == "NETWORK")
                return PrintOutcome.Done(RawTcp.Status(p.Host, p.Port), p);

            // A Windows queue exists only on its own PC, so the test is refused rather than
            // resolving a local queue of the same name.
            if (!p.OnThisPc)
                return PrintOutcome.Failed($"This Windows printer belongs to the PC {p.Terminal}; test it there.", p);
            // When a spooler recorder is attached, the test succeeds without touching the real
            // spooler.
            if (ReportPrinter.SpoolerRecorder != null)            // automated testing
                return PrintOutcome.Done($"Windows printer '{p.QueueName}' found (test mode).", p);

            PrintQueue q = Spooler.Resolve(p.QueueName);
            string problem = Spooler.Problem(q);
            return problem == null
                ? PrintOutcome.Done($"Windows printer '{q.FullName}' found and ready (Windows cannot confirm the paper; use Test print).", p)
                : PrintOutcome.Failed(problem, p);
        }
        catch (Exception ex) { return PrintOutcome.Failed(ex.Message, p); }
    }

    /// <summary>Print a short test page on a specific printer, receipt or kitchen style.</summary>
    public static PrintOutcome TestPrint(PrinterInfo p)
    {
        try { p = PrinterStore.Validate(p); }
        catch (Exception ex) { return PrintOutcome.Failed(ex.Message, p); }

        List<string> lines = new()
        {
            "RetailKey test print", p.Name, "For: " + (p.Purpose == "BOTH" ? "KOT and receipts" : p.Purpose == "KOT" ? "KOT" : "receipts"),
            "Connection: " + (p.ConnType == "NETWORK" ? "network " : "Windows ") + p.Where,
            $"Paper: {p.PaperMM} mm, {p.Columns} columns",
            string.Concat(Enumerable.Repeat("1234567890", p.Columns / 10 + 1)).Substring(0, p.Columns),
            DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
        };
        // Test pages use order 0, an empty reference and copy 0, so they are journalled without
        // any order.
        return Send(p, "TEST", 0, "", 0,
            w => new TextReport("Test print", lines, w),
            cols =>
            {
                EscPos e = new EscPos(cols).Center(true).Bold(true).Size(17).Line("TEST PRINT").Size(0).Bold(false);
                foreach (string l in lines) e.Line(l);
                return e.Center(false).Feed(3).Cut();
            });
    }
}

/// <summary>A plain text page, rendered as a print document (test pages only).</summary>
public sealed class TextReport : ReportDocument
{
    private readonly string _title;
    private readonly IList<string> _lines;
    private readonly double _width;

    public TextReport(string title, IList<string> lines, double width)
    {
        _title = title; _lines = lines; _width = width;
    }

    public override string ReportTitle => _title;
    public override double PageWidth => _width;

    public override FlowDocument Render()
    {
        FlowDocument d = ReportStyles.NewDocument(_width);
        // A fixed-pitch font keeps the ruler line aligned with the printer's columns.
        d.FontFamily = new FontFamily("Consolas");
        foreach (string l in _lines)
            d.Blocks.Add(new Paragraph(new Run(l)) { Margin = new Thickness(0), TextAlignment = TextAlignment.Center });
        return d;
    }
}
