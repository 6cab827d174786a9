/*
 * Prints kitchen slips for a saved transaction. AfterKotSaved and AfterCounterBill read the saved
 * quantities with Saved, turn them into print jobs, and hand the jobs to Run. Run sends each job
 * through Send. Send expands items into slip lines with SlipItems and routes each line by menu
 * category to a kitchen printer, producing one slip per printer. Lines that fail are offered for
 * reprint, for up to six passes. Run, Send and the callers share three static members: Last,
 * Warnings and _warned.
 */
using System.Data;
using System.Linq;
using System.Windows;
using TORRAVIO.Inventory;
using TORRAVIO.Reporting;
namespace TORRAVIO.Printing
{
    public static class KotPrint
    {
        public static bool Enabled => PrinterStore.Available;

        /// <summary>
        /// Sums the quantity of each item across all detail rows of the transaction and keys the
        /// result by item id. The GROUP BY yields one row per item.
        /// </summary>
        public static Dictionary<int, KotItem> Saved(int tranId)
            => Db.Read(@"SELECT D.ItemID, I.ItemName, I.GroupID, SUM(D.Qty) AS Q FROM tblTranDetail D, tblItem I WHERE D.ItemID=I.ID AND D.TranID=? GROUP BY D.ItemID, I.ItemName, I.GroupID", tranId)
                .Rows.Cast<DataRow>()
                .ToDictionary(r => Db.Int(r["ItemID"]), r => new KotItem(Db.Int(r["ItemID"]), Db.Str(r["ItemName"]), Db.Int(r["GroupID"]), Db.Dec(r["Q"])));

        /// <summary>
        /// Returns the items whose quantity dropped, each carrying the size of the drop. An item
        /// missing from now counts as 0. Example: before 3 and now 1 gives Qty 2; an item removed
        /// entirely with before 2 gives Qty 2.
        /// </summary>
        public static List<KotItem> Reduced(Dictionary<int, KotItem> before, IDictionary<int, decimal> now)
            => before.Values.Where(b => b.Qty > (now.TryGetValue(b.ItemId, out var n) ? n : 0))
                .Select(b => b with { Qty = b.Qty - (now.TryGetValue(b.ItemId, out var n) ? n : 0) }).ToList();

        public static KotItem ByName(string name, decimal qty)
        {
            // When several items share the name, TOP 1 with ORDER BY ID picks the lowest id. An
            // unknown name gives ItemId 0 and GroupId 0, which SlipItems treats as plain text with
            // no course, note or add-on lookup.
            var r = Db.Read(@"SELECT TOP 1 ID, GroupID FROM tblItem WHERE ItemName=? ORDER BY ID", name).Rows.Cast<DataRow>().FirstOrDefault();
            return new KotItem(r == null ? 0 : Db.Int(r["ID"]), name, r == null ? 0 : Db.Int(r["GroupID"]), qty);
        }

        public static List<KotItem> SlipItems(int kotTranId, IEnumerable<KotItem> items)
        {
            var lines = new List<KotItem>();
            // Items with zero or negative quantity print nothing.
            foreach (var h in items.Where(i => i.Qty > 0))
            {
                // Add-on items get no line of their own.
                if (h.ItemId > 0 && Modifiers.IsAddon(h.ItemId)) continue;
                var course = h.ItemId > 0 ? Kitchen.CourseOf(kotTranId, h.ItemId) : 1;
                // Course 1 or lower prints the name unchanged. Course 3 prints as "Name [course
                // 3]".
                lines.Add(course <= 1 ? h : h with { Name = h.Name + " [course " + course + "]" });
                if (h.ItemId > 0)
                {
                    var note = Kitchen.NoteOf(kotTranId, h.ItemId);
                    // A note becomes a line with quantity 0 and item id 0. It keeps the parent's
                    // GroupId so it is routed to the parent's printer.
                    if (note != null && note != "") lines.Add(new KotItem(0, "  ! " + note, h.GroupId, 0));
                }
                // Modifier ("  > ") and combo ("  + ") lines also inherit the parent's GroupId, so
                // they always stay on the same slip as their item.
                foreach (var (n, q) in Modifiers.Lines(kotTranId, h.ItemId, h.Qty, true))
                    lines.Add(new KotItem(0, "  > " + n, h.GroupId, q));
                foreach (var (n, q) in Combos.Contents(0, kotTranId, h.ItemId, h.Qty, true))
                    lines.Add(new KotItem(0, "  + " + n, h.GroupId, q));
            }
            return lines;
        }

        public static List<PrintOutcome> Send(KotTicket head, string kind, IEnumerable<KotItem> items)
        {
            var lines = SlipItems(head.TranId, items);
            var results = new List<PrintOutcome>();
            // An empty item list sends nothing and returns no outcomes.
            if (lines.Count == 0) return results;
            var printers = PrinterStore.Usable();
            // When no usable printer is marked for KOT, every line goes on one slip, numbered 1 of
            // 1, passed to PrintCenter with a null printer.
            if (!printers.Any(p => p.ForKot))
            {
                var all = head.ForStation("", 1, 1, lines.Select(i => (i.Name, i.Qty)));
                results.Add(PrintCenter.Send(null, kind, head.TranId, head.KotNo, 0,
                    w => all.Graphic(w), cols => all.Text(cols)));
                return results;
            }
            var routes = PrinterStore.Routes();
            // KitchenFor returns a printer, or null, in Item1. Item2 is false when the printer was
            // not the category's own printer; the warning below calls that printer the default KOT
            // printer.
            var routed = lines.Select(i => (i, p: PrinterStore.KitchenFor(i.GroupId, routes, printers))).ToList();
            // Grouping by printer id merges categories that share a printer into one slip.
            var byStation = routed.Where(a => a.p.Item1 != null).GroupBy(a => a.p.Item1!.Id).ToList();
            var nowhere = routed.Where(a => a.p.Item1 == null).Select(a => a.i).ToList();
            if (nowhere.Count > 0)
            {
                var cats = string.Join(", ", nowhere.Select(i => Group(i.GroupId)).Distinct());
                // Singular or plural wording depends on whether the joined category list contains
                // a comma.
                var msg = $"Not printed: {string.Join(", ", nowhere.Select(i => EscPos.Qty(i.Qty) + " x " + i.Name))} - the menu categor{(cats.Contains(',') ? "ies" : "y")} {cats} {(cats.Contains(',') ? "have" : "has")} no kitchen printer and there is no default KOT printer (SETTINGS > PRINTERS).";
                PrinterStore.Log(new PrinterInfo { Name = "(no kitchen printer)" }, kind, head.TranId, head.KotNo, 0, 1, false, msg);
                results.Add(PrintOutcome.Failed(msg));
            }
            // Each station slip is numbered seq of byStation.Count, for example 2 of 3.
            int seq = 0;
            foreach (var grp in byStation)
            {
                var printer = grp.First().p.Item1!;
                var slip = head.ForStation(printer.Name, ++seq, byStation.Count, grp.Select(a => (a.i.Name, a.i.Qty)));
                var outcome = PrintCenter.Send(printer, kind, head.TranId, head.KotNo, 0,
                    w => slip.Graphic(w), cols => slip.Text(cols));
                results.Add(new PrintOutcome { Ok = outcome.Ok, Message = outcome.Message, Printer = printer });
                // _warned is static and compared case-insensitively, so each category is warned
                // about once until ResetWarnings clears it.
                foreach (var g in grp.Where(a => !a.p.Item2))
                    if (_warned.Add(Group(g.i.GroupId)))
                        Warnings.Add($"Menu category '{Group(g.i.GroupId)}' has no kitchen printer of its own: its items go to the default KOT printer '{printer.Name}'.");
            }
            return results;
        }

        internal static void ResetWarnings() => _warned.Clear();

        private static string Group(int id)
        {
            var n = Db.Str(Db.ReadScalar("SELECT GroupName FROM tblGroup WHERE ID=?", id));
            return n == "" ? "(no category)" : n;
        }

        /// <summary>
        /// When before is null the whole KOT prints. Otherwise only the differences print. Example:
        /// before {A:2, B:3} and saved {A:5, B:1} give an ADDED slip with A 3 and a CANCEL slip
        /// with B 2. Any exception is shown to the user, not rethrown.
        /// </summary>
        public static void AfterKotSaved(DependencyObject owner, int tranId, Dictionary<int, KotItem>? before)
        {
            try
            {
                var saved = Saved(tranId);
                var main = KotTicket.For(tranId, "KOT");
                var jobs = new List<(KotTicket, string, List<KotItem>)>();
                if (before == null)
                    jobs.Add((main, "KOT", saved.Values.ToList()));
                else
                {
                    // Items that are absent from before count as 0, so newly ordered items appear
                    // in full.
                    var added = saved.Values.Where(n => n.Qty > (before.TryGetValue(n.ItemId, out var b) ? b.Qty : 0))
                        .Select(n => n with { Qty = n.Qty - (before.TryGetValue(n.ItemId, out var b) ? b.Qty : 0) }).ToList();
                    var cancelled = Reduced(before, saved.ToDictionary(k => k.Key, k => k.Value.Qty));
                    if (added.Count > 0) jobs.Add((Clone(main, "KOT - ADDED"), "KOT-ADD", added));
                    if (cancelled.Count > 0) jobs.Add((Clone(main, "KOT (CANCEL)"), "KOT-CANCEL", cancelled));
                }
                Run(owner, "KOT " + main.KotNo, jobs);
            }
            catch (Exception ex) { Report(owner, "The KOT is saved, but it could not be printed: " + ex.Message); }
        }

        public static void AfterCounterBill(DependencyObject owner, int tranId)
        {
            try
            {
                // Returns without printing when printing is disabled, when the setting
                // "KotOnCounterSale" (default "1") is anything other than "1", or when no printer
                // is marked for KOT. So counter sales never reach Send's single-slip branch.
                if (!Enabled || PrinterStore.Setting("KotOnCounterSale", "1") != "1" || !PrinterStore.Usable().Any(p => p.ForKot)) return;
                var k = KotTicket.For(tranId, "KOT");
                Run(owner, "Kitchen order of bill " + k.KotNo, new() { (k, "KOT", Saved(tranId).Values.ToList()) });
            }
            catch (Exception ex) { Report(owner, "The bill is saved, but its kitchen order could not be printed: " + ex.Message); }
        }

        private static KotTicket Clone(KotTicket k, string title)
        {
            // Builds a new ticket with the same station and lines, then retitles the copy so main
            // keeps its title.
            var c = k.ForStation(k.Station, 1, 1, k.Lines);
            c.Title = title; return c;
        }

        public static void Run(DependencyObject owner, string what, List<(KotTicket head, string kind, List<KotItem> items)> jobs)
        {
            // Last is replaced at the start of each run. It then collects the outcomes of every
            // pass, retries included.
            Last = new();
            var pending = jobs;
            for (int pass = 0; pending.Count > 0 && pass < 6; pass++)
            {
                var failed = new List<(KotTicket head, string kind, List<KotItem> items)>();
                var messages = new List<string>();
                foreach (var (head, kind, list) in pending)
                {
                    var outs = Send(head, kind, list);
                    Last.AddRange(outs);
                    if (outs.Any(o => !o.Ok))
                    {
                        messages.AddRange(outs.Where(o => !o.Ok).Select(o => o.Message));
                        // Items whose current route leads to a printer that succeeded in this job
                        // are not resent. Items with no route, or routed to a failed printer, are
                        // retried. In the single-slip branch the outcome has no printer, so every
                        // item is retried.
                        var okStation = outs.Where(o => o.Ok && o.Printer != null).Select(o => o.Printer!.Id).ToHashSet();
                        var usable = PrinterStore.Usable();
                        var routes = PrinterStore.Routes();
                        // Routes are re-read on each pass, so printer settings changed between
                        // passes take effect. The retried items are the original items, which Send
                        // expands again.
                        var retry = list.Where(i => { var st = PrinterStore.KitchenFor(i.GroupId, routes, usable).Item1; return st is null || !okStation.Contains(st.Id); }).ToList();
                        if (retry.Count > 0) failed.Add((head, kind, retry));
                    }
                }
                // Warnings gathered during the pass are shown once, then cleared.
                if (Warnings.Count > 0)
                {
                    Report(owner, string.Join("\n", Warnings));
                    Warnings.Clear();
                }
                if (failed.Count == 0) return;
                // On the sixth pass (pass 5) the short-circuit skips the question and goes
                // straight to the reminder.
                if (pass == 5 || MessageBox.Show(owner, what + " is SAVED.\n\n" + string.Join("\n", messages.Distinct()) + "\n\nPrint the kitchen slips that failed again now?",
                        "Kitchen printing", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                {
                    Report(owner, what + " stays saved. Print it later: OPEN KOTs > Reprint, or SETTINGS > PRINTERS > Print log.");
                    return;
                }
                pending = failed.Select(f => (f.head, f.kind, f.items)).ToList();
            }
        }

        /// <summary>
        /// Holds the outcomes of the most recent Run, for callers to inspect afterwards.
        /// </summary>
        public static List<PrintOutcome> Last { get; private set; } = new();
        private static readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);
        public static List<string> Warnings { get; } = new();
        private static void Report(DependencyObject owner, string msg)
        {
            // Errors raised while showing the box are swallowed, so Report can be called safely
            // from catch blocks.
            try { MessageBox.Show(owner, msg, "Kitchen printing"); } catch { }
        }
    }

    /// <summary>
    /// Printer is null for the single-slip branch and for lines that had no printer.
    /// </summary>
    public sealed class PrintOutcome
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = "";
        public PrinterInfo? Printer { get; init; }
        public static PrintOutcome Done(string m, PrinterInfo? p = null) => new() { Ok = true, Message = m, Printer = p };
        public static PrintOutcome Failed(string m, PrinterInfo? p = null) => new() { Ok = false, Message = m, Printer = p };
    }
}
