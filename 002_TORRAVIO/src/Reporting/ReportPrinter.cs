using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;

namespace TORRAVIO.Reporting
{
    /// <summary>
    /// Printing + screen preview for a <see cref="ReportDocument"/>, done through the
    /// Windows print spooler (<see cref="FlowDocument"/> → paginator → printer). The
    /// report's print options name the printer; an empty name uses the workstation's
    /// default printer. There is no dialog.
    /// </summary>
    public static class ReportPrinter
    {
        private static int _renderCounter;

        #region Diagnostic render hook (unit tests)

        /// <summary>
        /// DIAGNOSTIC. Test-only: when set, the report is laid out as for a print and the
        /// FIRST pages (up to five) are written as PNG files into this folder instead of going
        /// to a printer or a window. This is the only way to verify the full-page print path
        /// without a screen.
        /// </summary>
        internal static string RenderOnlyFolder { get; set; }

        // Render-only hook — recorded per rendered copy so UI coalescing/order tests can assert on
        // what actually got printed. Null in production; set only by the test harness.
        internal static Action<string, string, IReadOnlyList<string>> RenderOnlyLog { get; set; }

        // Render-inspection hook — receives the ACTUAL rendered text that would have been
        // printed (FlowDocument.ContentStart..ContentEnd), in document order, inc. headers,
        // footers and table cell data. Fired only in render-only mode.
        internal static Action<string> RenderOnlyText { get; set; }

        /// <summary>Lays out <paramref name="report"/> for printing and writes the first page(s)
        /// (<paramref name="width"/> overrides the report's page width when positive). Returns the
        /// written files (absolute paths).</summary>
        internal static IReadOnlyList<string> RenderToFiles(ReportDocument report, string kind, double width = 0)
        {
            var files = new List<string>();
            try
            {
                Directory.CreateDirectory(RenderOnlyFolder);
                var flow = report.Render();
                // Exact string that would be sent to the printer (document order: headers,
                // table cell data, footer). Checks against this text catch content that a
                // visual PNG + OCR read would miss.
                RenderOnlyText?.Invoke(new TextRange(flow.ContentStart, flow.ContentEnd).Text);

                // Print goes at its own page width; preview uses the
                // report's own (e.g. A4) width.
                bool fullPage = report.PageWidth >= 793.7;
                // A positive width comes from PrintTo's roll width; zero keeps the report's own
                // width, as Print and Preview pass none.
                flow.PageWidth = width > 0 ? width : report.PageWidth;
                // Full-page reports get an A4 height so content breaks into real pages; narrower
                // ones get a 1400-unit page, so a long receipt can still span several PNGs.
                flow.PageHeight = fullPage ? 1122.5 : 1400;
                // Infinite column width keeps the document in a single column across the page
                // instead of splitting into newspaper columns.
                flow.ColumnWidth = double.PositiveInfinity;

                var paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator;
                // Page count is only final after a full layout; without this, PageCount can still
                // be partial when the loop bound is read.
                paginator.ComputePageCount(); // resolve real page edges before GetPage
                // The sequence number keeps file names unique and ordered across renders of the
                // same title, including calls from different threads.
                int seq = Interlocked.Increment(ref _renderCounter);
                // Every non-alphanumeric character in the title becomes '_' so the tag is safe in
                // a file name; a null title falls back to the runtime type name.
                string tag = new string((report.ReportTitle ?? report.GetType().Name).Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
                for (int i = 0; i < Math.Min(paginator.PageCount, 5); i++)
                {
                    using (var page = paginator.GetPage(i))
                    {
                        var size = page.Size;
                        // Size is rounded up so a fractional page width still fits inside the
                        // bitmap; at 96 DPI one device-independent unit equals one pixel.
                        var bmp = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
                        var dv = new DrawingVisual();
                        using (var dc = dv.RenderOpen())
                        {
                            // A white fill first, because page areas with no drawing would
                            // otherwise be transparent in the PNG.
                            dc.DrawRectangle(Brushes.White, null, new Rect(size));
                            dc.DrawRectangle(new VisualBrush(page.Visual), null, new Rect(size));
                        }
                        bmp.Render(dv);
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(bmp));
                        string path = Path.Combine(RenderOnlyFolder, $"{seq:000}_{kind}_{tag}_p{i + 1}.png");
                        using (var fs = File.Create(path))
                            enc.Save(fs);
                        files.Add(path);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure goes into the returned list instead of being thrown, so the log hook
                // still fires and tests can assert on the error text.
                files.Add("RENDER ERROR: " + ex);
            }
            // Runs on success and on failure, once per render, with the files in page order.
            RenderOnlyLog?.Invoke(report.ReportTitle, kind, files);
            return files;
        }
        #endregion

        /// <summary>Print <paramref name="report"/> (on-screen preview in preview mode, when no
        /// printer is found or when the printer is a virtual one). Resolves on the UI thread. No
        /// dialog: the report's print options name the printer; an empty name uses the
        /// workstation's default printer.</summary>
        public static void Print(ReportDocument report, int copies = 1)
        {
            var app = Application.Current;
            // Printing and preview build WPF objects and windows, which must be created on the
            // dispatcher thread; a call from a worker thread is marshalled there and blocks until
            // it finishes.
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => Print(report, copies));
                return;
            }
            // Reporting is testable without spawning print or preview windows.
            if (RenderOnlyFolder != null) { RenderToFiles(report, "print"); return; } // TEST diagnostic

            PrintQueue queue = null;
            try
            {
                using (var server = new LocalPrintServer())
                {
                    // A blank or whitespace-only name means "no preference" and goes to the
                    // default queue.
                    var wantName = !string.IsNullOrWhiteSpace(report.PrintOptions.PrinterName) ? report.PrintOptions.PrinterName : null;
                    if (wantName != null)
                        queue = server.GetPrintQueues().FirstOrDefault(q =>
                            q.FullName.Equals(wantName, StringComparison.OrdinalIgnoreCase));
                    // This also covers a named printer that is not installed: that case quietly
                    // falls back to the default queue.
                    queue ??= LocalPrintServer.GetDefaultPrintQueue();
                }
            }
            catch
            {
                // Any spooler error, such as a stopped print service, is treated as "no printer",
                // which leads to preview below.
                queue = null;
            }

            // Settings: PrintMode (Auto = real printer only, Preview = always screen).
            string printMode = TORRAVIO.Data.GatewayClient.Settings.PrintMode ?? "Auto";
            // The screen is used when the mode is Preview, when no queue was found, or in Auto
            // mode for PDF, XPS, OneNote and fax style queues, so the job is not written to a file
            // without anyone seeing it.
            if (printMode.Equals("Preview", StringComparison.OrdinalIgnoreCase)
                || queue == null
                || (printMode.Equals("Auto", StringComparison.OrdinalIgnoreCase) && IsVirtualPrinter(queue.FullName)))
            {
                Preview(report);
                return;
            }

            try
            {
                var flow = report.Render();
                PrepareForPrint(flow, report.PageWidth, queue);
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                var ticket = queue.UserPrintTicket ?? new PrintTicket();
                // The ticket is a copy from the queue, so the requested count applies to this job
                // only.
                ticket.CopyCount = copies;
                writer.Write(((IDocumentPaginatorSource)flow).DocumentPaginator, ticket);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Printing failed on '" + queue.FullName + "': " + ex.Message +
                                "\nThe report will be shown on screen instead.", "Print",
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Preview(report);
            }
        }

        #region Programmatic spooler path (no dialog, no operator)
        // Automatic printing (receipts, cut confirmations, downgraded kitchen
        // chits): name an installed queue, render at the printer's own page
        // width, send XPS through the spooler with an explicit copy count. No
        // dialog, no operator. Renders by paginating the SAME flow document the
        // on-screen print path uses (see Print above) — nothing duplicates the
        // report's data.

        /// <summary>Recorder for PrintTo, installed by unit tests: called INSTEAD of touching the
        /// printer or screen, so tests can assert on the exact spooler decision. Production never
        /// sets this.</summary>
        internal static Action<string, string, double, int> SpoolerRecorder { get; set; }

        /// <summary>Recorder-only failure injection. Real spooler failures still
        /// come from the selected queue and Windows print result.</summary>
        internal static string SpoolerFailure { get; set; }

        /// <summary>Print the report to the named spooler queue, rendered for a roll <paramref name="width"/>,
        /// <paramref name="copies"/> times. Throws <see cref="TORRAVIO.Printing.PrintFailedException"/> (never a
        /// silent best-effort path) when the queue has a problem or the spooler rejects the job;
        /// callers decide what to do with the failure.</summary>
        public static void PrintTo(ReportDocument report, string queueName, double width, int copies)
        {
            var app = Application.Current;
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => PrintTo(report, queueName, width, copies));
                return;
            }

            // In test mode nothing touches the spooler: an injected failure is thrown first,
            // exactly as a real one would reach callers.
            if (SpoolerRecorder != null || RenderOnlyFolder != null)
            {
                if (SpoolerFailure != null)
                    throw new TORRAVIO.Printing.PrintFailedException(SpoolerFailure);
                var doc = report.Render(); // same content, no spooler round trip
                SpoolerRecorder?.Invoke(queueName, new TextRange(doc.ContentStart, doc.ContentEnd).Text, width, copies);
                if (RenderOnlyFolder != null) RenderToFiles(report, "print", width);
                return;
            }

            // Unlike Print, there is no fallback to preview here: every problem is thrown so the
            // caller can report that nothing printed.
            var queue = TORRAVIO.Printing.Spooler.Resolve(queueName);
            var problem = TORRAVIO.Printing.Spooler.Problem(queue);
            if (problem != null)
                throw new TORRAVIO.Printing.PrintFailedException(problem + " Nothing was sent.");

            try
            {
                var flow = report.Render();
                PrepareForPrint(flow, width, queue);
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                var ticket = queue.UserPrintTicket ?? new PrintTicket();
                // A zero or negative copy count still prints one copy.
                ticket.CopyCount = Math.Max(1, copies);
                writer.Write(((IDocumentPaginatorSource)flow).DocumentPaginator, ticket);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception; the message names the
                // queue that failed.
                throw new TORRAVIO.Printing.PrintFailedException("Windows could not print on '" + queue.Name + "': " + ex.Message, ex);
            }
        }
        #endregion

        /// <summary>Show the report in the on-screen viewer.</summary>
        public static void Preview(ReportDocument report)
        {
            // Render-only never opens windows: screen previews are test-only outputs.
            if (RenderOnlyFolder != null) { RenderToFiles(report, "preview"); return; } // TEST diagnostic
            var view = new ReportViewerWindow(report);
            // Modal: the caller waits until the viewer closes.
            view.ShowDialog();
        }

        internal static bool IsVirtualPrinter(string name)
        {
            // Matches substrings of the full queue name without regard to case; a null name counts
            // as a real printer.
            var n = (name ?? "").ToLowerInvariant();
            return n.Contains("pdf") || n.Contains("xps") || n.Contains("onenote") ||
                   n.Contains("fax") || n.Contains("send to");
        }

        /// <summary>Size the flow document for the queue's real media (so the printer's own margins fit)
        /// and let the content flow freely. Shared by <see cref="Print"/> (on-screen design → printer) and
        /// <see cref="PrintTo"/> (render-time path → spooler).</summary>
        internal static void PrepareForPrint(FlowDocument doc, double width, PrintQueue queue)
        {
            // Full-page widths prefer the printer's REAL media size; an A4
            // page height is used when the printer doesn't report one.
            double pageWidth = width, pageHeight = width >= 793.7 ? 1122.5 : double.NaN;
            try
            {
                // A full-page job that the queue reports media for takes the printer's true page
                // size, so an A4 layout still fits a Letter printer.
                var caps = queue?.GetPrintCapabilities();
                if (caps?.PageImageableArea != null && width >= 793.7)
                {
                    pageWidth = caps.OrientedPageMediaWidth.GetValueOrDefault(width);
                    pageHeight = caps.OrientedPageMediaHeight.GetValueOrDefault(1122.5);
                }
            }
            catch { /* capability probe is best-effort */ }
            // Thermal widths stay exactly as given; only full-page widths can be replaced with the
            // media width.
            doc.PageWidth = pageWidth;
            // A4/Letter: REAL pages — content over the height paginates onto
            // the next page. Thermal keeps the single long page.
            if (!double.IsNaN(pageHeight))
                doc.PageHeight = pageHeight;
            else
                doc.PageHeight = 5000;
            // Infinite column width keeps text in one column at the full page width.
            doc.ColumnWidth = double.PositiveInfinity;
        }
    }
}
