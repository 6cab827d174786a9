/*
 * Runs scripted end-to-end scenarios against the live WPF program and records each outcome as a
 * test-plan row. MenuShots shows a menu window off screen, photographs each panel, checks menu
 * card glyphs against the installed icon fonts, and compares version text on the sidebar, About
 * and sign-in screens. Mig30 checks that refunds in a copied older database became returns.
 * OwnerPlan runs the plan steps in a fixed order, passing a purchase and the bills it creates to
 * later steps. Every check goes through T, which compares values culture-free, adds a row to the
 * shared PlanRows and logs it; each scenario clears PlanRows first and writes them to a TSV file
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Restaurant.Contracts;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Uses a fresh MenuTest window rather than the program's own main window, and restores the
    /// saved main window before closing it.
    /// </summary>
    static async Task MenuShots()
    {
        // Saved so it can be put back as Application.Current.MainWindow once the test window is
        // finished.
        Window keep = Application.Current.MainWindow;
        var m = new MenuTest(new Window());
        m.WindowStartupLocation = WindowStartupLocation.Manual; m.WindowState = WindowState.Normal;
        // At -30000,-30000 the window is off every screen, and with no taskbar entry and no
        // activation it does not take focus from other windows.
        m.Width = 1366; m.Height = 728; m.Left = -30000; m.Top = -30000; m.ShowInTaskbar = false; m.ShowActivated = false;
        // The first wait is longer so layout and rendering are done before any screenshot.
        m.Show(); await E2E.Idle(1500);
        // Screenshots land in the folder that holds E2E.OutDir; the file count below is taken
        // there.
        string dir = Path.GetDirectoryName(E2E.OutDir);
        (string radio, string name)[] panels = { ("btnHome", "home"), ("btnMaster", "masters"), ("btnTransac", "transaction"),
                                                 ("btnReport", "reports"), ("btnSettings", "settings") };
        // Each pass opens one panel by its radio button name, waits for it to settle, and saves
        // menu_<name>.png.
        foreach (var (radio, name) in panels)
        {
            await E2E.Do("MENU: " + name, () => m.Open(radio)); await E2E.Idle(500);
            await E2E.Do("MENU: shot " + name, () => E2E.Shot(m, "menu_" + name));
        }
        // Typing into txtFind filters the menu; the result is saved as menu_search.
        await E2E.Do("MENU: find 'stock'", () => E2E.C<TextBox>(m, "txtFind").Text = "stock");
        await E2E.Idle(500);
        await E2E.Do("MENU: shot search", () => E2E.Shot(m, "menu_search"));
        // Five panel shots plus the search shot make six, but the count takes every menu_*.png in
        // the folder.
        TCheck("MENU-SHOTS", "the main menu and its panels captured at 1366x768", Directory.GetFiles(dir, "menu_*.png").Length >= 6,
               Directory.GetFiles(dir, "menu_*.png").Length + " files");

        // Every menu card has a known glyph in both icon fonts (so none can render as the '?' box), and
        // the only glyphs shared with another card are the quick-action ones, each equal on both cards.
        var cards = new List<(string Glyph, string Panel, string Name)>();
        // pnlHome holds the quick actions; the other four panels hold the real cards.
        foreach (string p in new[] { "pnlHome", "pnlMasters", "pnlsale", "pnlReport", "pnlSettings" })
            CardsIn(E2E.C<Panel>(m, p), p, cards);
        // Quick actions are kept apart so they are not reported as duplicates of the cards they
        // open.
        var panelCards = cards.Where(c => c.Panel != "pnlHome").ToList();
        // Two kinds of problem are collected: a glyph used by more than one panel card, and a Home
        // quick action whose name and glyph pair matches no panel card. An empty list means both
        // rules hold.
        var shared = panelCards.GroupBy(c => c.Glyph).Where(g => g.Count() > 1).Select(g => g.Key + ": " + string.Join(", ", g.Select(c => c.Name))).Concat(
                     cards.Where(c => c.Panel == "pnlHome" && !panelCards.Any(p => p.Name == c.Name && p.Glyph == c.Glyph)).Select(c => "quick action " + c.Name + " (" + c.Glyph + ") matches no card"))
                     .ToList();
        // Only fonts that exist are loaded. With none, All() is true for every card and
        // missingGlyph comes out empty, which is why the check also needs fonts.Count > 0.
        var fonts = new[] { @"C:\Windows\Fonts\SegoeIcons.ttf", @"C:\Windows\Fonts\segmdl2.ttf" }.Where(File.Exists).Select(f => new GlyphTypeface(new Uri(f))).ToList();
        // Formats a card as glyph plus caption for the evidence text.
        Func<(string Glyph, string Panel, string Name), string> glyphOf = c => c.Glyph + " " + c.Name;
        // The glyph's first code point, read with ConvertToUtf32, must be in the character map of
        // every loaded font.
        var missingGlyph = cards.Where(c => !fonts.All(f => f.CharacterToGlyphMap.ContainsKey(char.ConvertToUtf32(c.Glyph, 0)))).Select(glyphOf).Distinct().ToList();
        // At least 90 panel cards are required along with no shared glyphs and no missing ones.
        TCheck("MENU-ICONS", "every menu card has its own glyph (shared only by the Home quick action and the card for the same screen), present in both icon fonts",
               panelCards.Count >= 90 && shared.Count == 0 && missingGlyph.Count == 0 && fonts.Count > 0,
               panelCards.Count + " cards + " + (cards.Count - panelCards.Count) + " quick actions, " + cards.Select(c => c.Glyph).Distinct().Count()
               + " glyphs, " + fonts.Count + " fonts; shared: " + string.Join(" | ", shared) + "; missing: " + string.Join(" | ", missingGlyph));

        // ProductVersion may carry a '+' suffix; a null one becomes an empty string.
        string ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.ProcessPath).ProductVersion ?? "";
        // For example, "1.2.3+abc123456" gives version "1.2.3" and exeBuild "abc123456".
        string version = ver.Split('+')[0], exeBuild = ver.Contains('+') ? ver.Split('+')[1] : "";
        // That example becomes "Version 1.2.3 (build 1.2.3+abc1234)", with the suffix cut to at
        // most 7 characters; without a '+' it is "Version 1.2.3 (build 1.2.3)".
        string expect = $"Version {version} (build {version}{(exeBuild == "" ? "" : "+" + exeBuild[..Math.Min(7, exeBuild.Length)])})";
        string sidebar = E2E.C<TextBlock>(m, "lblVersion").Text;
        // FillAbout is awaited so the About values are in place before the screenshot and the
        // reads below.
        await E2E.Do("MENU: open About (?)", () => m.Open("btnHelp")); await m.FillAbout(); await E2E.Idle(300);
        await E2E.Do("MENU: shot about", () => E2E.Shot(m, "menu_about"));
        // The server's own version, fetched through the gateway, is used for both the About check
        // and the login warning.
        var sv = GatewayClient.Call(s => s.GetServerInfo()).Version;
        // The database update number is the highest applied schema version, written without
        // culture formatting.
        string serverBuild = S(E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")));
        // Version.Parse throws if the server reports a string that is not a version.
        var svN = Version.Parse(sv);
        T("VER-01", "sidebar under 'Designed and developed by TORRAVIO Infotech': 'Version x.y.z (build x.y.z+commit)' equal to the program file's product version (" + Path.GetFileName(Environment.ProcessPath) + ")",
          expect, sidebar, ver);
        // The expected build is the text after "build " with the closing bracket removed.
        // Version.Build is -1 when the server reports only two parts, so Math.Max turns "3.1" into
        // "3.1.0". A build date of 10 or more characters counts as present.
        T("VER-02", "HELP (?) > About: version, build, build date, server version, database update number - from the program and the server, nothing typed in",
          $"{version}|{expect.Split("build ")[1].TrimEnd(')')}|yes|{svN.Major}.{svN.Minor}.{Math.Max(0, svN.Build)}|number {serverBuild}",
          $"{m.AboutValue("Version")}|{m.AboutValue("Build")}|{(m.AboutValue("Build date").Length >= 10 ? "yes" : "no")}|{m.AboutValue("Server version")}|{m.AboutValue("Database update")}", m.AboutValue("Build date"));

        // A different release on this PC and on the server is flagged, whether older or later;
        // the same release is not; About no longer carries that warning.
        string same = AppVersion.Mismatch(sv), older = AppVersion.Mismatch("2.8.0.0"), later = AppVersion.Mismatch("99.0.0.0");
        // The older case must also name 2.8.0 in its text, and the aboutWarn border must not be
        // Visible.
        TCheck("VER-03", "a warning when this PC and the server are on different releases (server 2.8.0 or a later release); none when the same; none shown in About now",
               same == null && older != null && older.Contains("2.8.0") && later != null && ((UIElement)E2E.C<Border>(m, "aboutWarn")).Visibility != Visibility.Visible, older ?? "");

        // Closes the About window found by type.
        await E2E.Do("MENU: close About", () => { E2E.Open<frmAbout>(m); E2E.Win<frmAbout>()!.Close(); });

        // The sign-in screen shows the same version, and only warns when the server is on another release.
        var login = await E2E.Open<frmLogin>(); await E2E.Idle(2500);
        // Read after a 2.5 second wait so the sign-in screen has finished filling its version
        // label.
        string loginVer = E2E.C<TextBlock>(login, "lblVersion").Text;
        // The version warning method is called directly to make the screen show a server on 2.8.0,
        // without needing such a server.
        await E2E.Do("LOGIN: as if the server were 2.8.0", () => login.ShowVersionMismatch("2.8.0"));
        // The label is read again after the faked mismatch, for comparison with the normal text.
        string loginWarn = E2E.C<TextBlock>(login, "lblVersion").Text;
        // The real server's version puts back what the screen shows for it, so later steps do not
        // see the faked state.
        await E2E.Do("LOGIN: back to the real server version", () => login.ShowVersionMismatch(sv));
        // Passes when the normal label equals the sidebar text and the warned label starts with it
        // and names server version 2.8.0.
        T("VER-04", "sign-in screen shows the same version; with a server on another release it adds the warning under it",
          expect + "|yes", loginVer + "|" + (loginWarn.StartsWith(expect) && loginWarn.Contains("server has version 2.8.0") ? "yes" : "no"), loginWarn);
        // Other windows are closed before the test window itself is taken down.
        await E2E.CloseAll();

        // The non-public instance field "exiting" on the test window is set to true through
        // reflection before the window is closed.
        typeof(MenuTest).GetField("exiting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(m, true);
        // In WPF, closing the window set as MainWindow ends the application under
        // OnMainWindowClose; restoring the saved window first keeps the test window from being
        // that window.
        Application.Current.MainWindow = keep; m.Close(); await E2E.Idle(300);
    }

    // Existing-database test: the copied database has refunds from before the returns update (11).
    // That update makes every earlier refund return 1 of its bill, so nothing is refunded twice.
    // Refunds per payment mode still add up to the refunds recorded.
    static async Task Mig30()
    {
        // Cleared so mig30_results.tsv holds only this scenario's rows.
        PlanRows.Clear();
        try
        {
            await Task.CompletedTask;
            // The number of refunds in the copy sets the expected counts in the next checks.
            int oldRefunds = (int)E2E.Num(E2E.Scalar("select count(*) from tblRefund"));
            // Expected "<schema>|yes": the copy must be at the expected schema and hold at least
            // one refund.
            T("MIG30-01", "the copy is at schema " + ExpectedSchema + " and has earlier refunds to carry over", ExpectedSchema + "|yes",
              E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")) + "|" + (oldRefunds > 0 ? "yes" : "no"),
              oldRefunds + " refund(s); update applied at " + E2E.Scalar("select AppliedAt from tblSchemaVersion where Version=11"));
            // Three counts are compared: all returns, returns that mirror a refund exactly
            // (sequence 1, FULL, same amount and date, token 'OLD|' joined with the bill key by
            // &), and refunds whose bill has no refund part. Expected: n|n|0.
            T("MIG30-02", "each earlier refund is return 1 of its bill (FULL, same amount, same day, token OLD|bill) - no refund lost or doubled",
              oldRefunds + "|" + oldRefunds + "|0",
              E2E.Num(E2E.Scalar("select count(*) from tblReturn")) + "|" + E2E.Num(E2E.Scalar(
                  "select count(*) from tblReturn R, tblRefund F where R.BillKey=F.BillKey and R.Seq=1 and R.Kind='FULL' and R.Amount=F.Amount and R.ReturnDate=F.RefundDate and R.Token='OLD|' & F.BillKey"))
              + "|" + E2E.Num(E2E.Scalar("select count(*) from tblRefund F where F.BillKey not in (select BillKey from tblRefundPart)")));
            // Every refund part got its return, line number, DONE status and day; the parts of each bill add up to its refund.
            T("MIG30-03", "every refund part has its return, a line number and status DONE on the refund's day; the parts of each bill add up to its refund",
              "0|0", E2E.Num(E2E.Scalar("select count(*) from tblRefundPart P where P.ReturnID is null or P.[LineNo] is null or P.Status<>'DONE' or P.DoneDate is null")) + "|" +
              E2E.Q("select F.BillKey, F.Amount, sum(P.Amount) as S from tblRefund F, tblRefundPart P where P.BillKey=F.BillKey group by F.BillKey, F.Amount").Rows.Cast<DataRow>().Count(r => E2E.Num(r["Amount"]) != E2E.Num(r["S"])).ToString());
            // Rows are sorted by PayMode so the evidence text reads the same on every run.
            var modes = Sales.RefundsByMode(new DateTime(2000, 1, 1), DateTime.Today.AddDays(1)).Rows.Cast<DataRow>().OrderBy(r => (string)r["PayMode"]).Select(r => $"{r["PayMode"]} {S(r["Amt"])}");
            // The range from 2000-01-01 to tomorrow covers every recorded date; the two totals are
            // compared rounded to 4 places by Same.
            T("MIG30-04", "refunds per mode (all dates) still add up to the refunds recorded", S(E2E.Num(E2E.Scalar("select sum(Amount) from tblRefund"))),
               S(Sales.RefundsByMode(new DateTime(2000, 1, 1), DateTime.Today.AddDays(1)).Rows.Cast<DataRow>().Sum(r => (decimal)r["Amt"])), string.Join(", ", modes));
            // Takes one bill that already has a refund.
            int oldBill = (int)E2E.Num(E2E.Scalar("select top 1 TranID from tblRefund"));
            // WhyNoRefund gives a reason string or null; a null reason counts as "no", meaning the
            // bill could be refunded again.
            T("MIG30-05", "a bill refunded before the update stays refunded (no second refund)", "yes",
              Sales.WhyNoRefund(oldBill)?.Contains("already been refunded") == true ? "yes" : "no", Sales.WhyNoRefund(oldBill));
        }
        finally
        {
            // Runs even when a check throws, so the rows gathered so far are still saved.
            string planFile = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "mig30_results.tsv");
            // A header row comes first. Tabs and newlines in cells become spaces so each row stays
            // one TSV line, and null cells are written empty.
            File.WriteAllLines(planFile, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            // PASS and FAIL are counted from the result column, index 1.
            E2E.Log($"  mig30 results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {planFile}");
        }
    }

    /// <summary>The menu cards (buttons) on a panel: glyph, panel name and caption.</summary>
    static void CardsIn(DependencyObject node, string panel, List<(string Glyph, string Panel, string Name)> cards)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(node))
        {
            // A button with string content counts as a card and is not searched further. Any other
            // element, including a button with non-string content, is searched recursively through
            // the logical tree.
            if (child is Button b && b.Content is string name) cards.Add((TORRAVIO.Controls.Tile.GetGlyph(b), panel, name));
            else if (child is DependencyObject d) CardsIn(d, panel, cards);
        }
    }

    // A value written the same way whatever the machine's culture, for comparing and for evidence.
    static string S(object? v) => v switch { decimal d => d.ToString("0.######", CultureInfo.InvariantCulture), double d => d.ToString("0.######", CultureInfo.InvariantCulture),
                                             _ => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" };
    /// <summary>
    /// If both values parse as decimals, they are equal when they match at 4 decimal places, so
    /// "12.5" equals 12.50m and 0.00004 equals 0. Otherwise the formatted strings must match
    /// exactly.
    /// </summary>
    static bool Same(object expected, object actual)
    {
        // NumberStyles.Number also accepts thousands separators, so "1,000" parses as 1000.
        if (decimal.TryParse(S(expected), NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(S(actual), NumberStyles.Number, CultureInfo.InvariantCulture, out var y))
            return Math.Round(x, 4) == Math.Round(y, 4);
        return string.Equals(S(expected), S(actual), StringComparison.Ordinal);
    }
    /// <summary>One test-plan check: like E2E.Check, but also written to the case list with the actual value.</summary>
    static bool T(string id, string what, object expected, object actual, string evidence = "")
    {
        // The prefix is added before logging, so every row and log line carries it.
        id = _idPrefix + id;
        bool ok = Same(expected, actual);
        E2E.Check(id + " " + what, ok, "expected " + S(expected) + ", actual " + S(actual));
        // Row columns are: id, PASS/FAIL, what, expected, actual, evidence — the same order as the
        // TSV header.
        PlanRows.Add(new[] { id, ok ? "PASS" : "FAIL", what, S(expected), S(actual), evidence });
        E2E.Log($"  TEST {id} {(ok ? "PASS" : "FAIL")}: {what} | expected {S(expected)} | actual {S(actual)}" + (evidence == "" ? "" : " | " + evidence));
        return ok;
    }
    /// <summary>
    /// A failure records "no: " plus the given detail as the actual value, so the reason shows in
    /// the results file.
    /// </summary>
    static bool TCheck(string id, string what, bool ok, string? actual, string evidence = "") => T(id, what, "yes", ok ? "yes" : "no: " + actual, evidence);
    /// <summary>
    /// Adds a row with any result text and no comparison, and with no E2E.Check call.
    /// </summary>
    static void TNote(string id, string result, string what, string detail)
    {
        PlanRows.Add(new[] { id, result, what, "", detail, "" });
        E2E.Log($"  TEST {id} {result}: {what} | {detail}");
    }
    /// <summary>
    /// Joins the silently logged message boxes from index since onward; callers pass the log length
    /// taken before an action.
    /// </summary>
    static string LastMsg(int since) => string.Join(" || ", MessageBox.SilentLog.Skip(since));

    // ---------------------------------------------------------------- what automation can send
    // Buttons are found by their caption, with access-key underscores ignored.

    static T2? Find<T2>(DependencyObject root, Func<T2, bool> match) where T2 : DependencyObject
    {
        // Searches depth first and returns the first match; the root itself is never tested.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T2 hit && match(hit)) return hit;
            var below = Find(child, match);
            if (below != null) return below;
        }
        return null;
    }
    /// <summary>
    /// Underscores are removed from both sides, so "_Save" and "Save" match. Throws when no button
    /// matches.
    /// </summary>
    static Button Btn(Window w, string text) =>
        Find<Button>(w, b => b.Content is string label && label.Replace("_", "") == text.Replace("_", ""))
        ?? throw new InvalidOperationException($"button '{text}' not found in {w.GetType().Name}");
    static Task Press(Window w, string text) => E2E.Click(Btn(w, text), w.GetType().Name + ": " + text.Replace("_", ""));

    /// <summary>The edit part of a TypeAssistBox, found through the control's template.</summary>
    static TextBox EditBox(TypeAssistBox b)
    {
        // The template must be applied before FindName can find its parts.
        b.ApplyTemplate();
        return (TextBox)b.Template.FindName("PART_EditableTextBox", b)!;
    }

    /// <summary>Types text into a TypeAssistBox the way a person does: the letters, then Enter.</summary>
    static Task TypeAssist(TypeAssistBox b, string text, string step) => E2E.Do(step + $" [type '{text}', Enter]", () =>
    {
        var edit = EditBox(b);
        // Selecting first means the typed letters replace whatever the box held.
        edit.SelectAll();
        foreach (char c in text) E2E.Key(edit, c);
        // '\r' is sent as the Enter key.
        E2E.Key(edit, '\r');
    });
    static Task TypeField(TextBox tb, string text, bool enter, string step) => E2E.Do(step + $" [type '{text}'{(enter ? ", Enter" : "")}]", () =>
    {
        // As in TypeAssist, selecting first makes the typing replace the old text.
        tb.SelectAll();
        foreach (char c in text) E2E.Key(tb, c);
        if (enter) E2E.Key(tb, '\r');
    });

    /// <summary>A distinctive word from an item name, so the first choice is the item itself.</summary>
    static string Part(string name) => name switch { "Veg patty" => "veg pat", "Chicken patty" => "chick", "Cheese slice" => "chees",
                                                     "Coffee powder" => "coffee", "Frying oil" => "oil", _ => name.ToLowerInvariant() };

    /// <summary>Adds one purchase/adjustment line the keyboard way: item, qty, unit, rate, tax.</summary>
    static async Task TypeLine(LineEntry e, string item, string qty, string unit, string rate, string tax)
    {
        // Kept so the check below can require exactly one new line.
        int before = e.Lines.Count;
        await TypeAssist(e.Item, Part(item), "LINE: item " + item);
        E2E.Check("LINE: '" + Part(item) + "' picks " + item, e.Item.ChosenText == item, e.Item.ChosenText);
        await TypeField(e.Qty, qty, true, "LINE: qty");
        // If the unit is already chosen, only Enter is pressed, to move past the field.
        if (e.Unit.ChosenText != unit) await TypeAssist(e.Unit, unit, "LINE: unit " + unit);
        else await E2E.Do("LINE: Enter in unit (already " + unit + ")", () => E2E.Key(EditBox(e.Unit), '\r'));
        // A null rate skips both the rate and tax fields.
        if (rate != null) { await TypeField(e.Rate, rate, true, "LINE: rate"); await TypeField(e.Tax, tax, true, "LINE: tax %"); }
        await E2E.Idle(150);
        // The new last line must have the typed item and unit.
        E2E.Check($"LINE: {item} {qty} {unit} added", e.Lines.Count == before + 1 && e.Lines.Last().Item == item && e.Lines.Last().Unit == unit,
                  $"lines {before} -> {e.Lines.Count}");
    }

    static decimal Dq(string sql) => Convert.ToDecimal(E2E.Num(E2E.Scalar(sql)));
    /// <summary>
    /// A date ten years ahead takes in every ledger entry. First throws if the item has no closing
    /// row.
    /// </summary>
    static decimal StockOf(string item) => Stock.Closing(DateTime.Today.AddYears(10)).First(r => r.Name == item).Qty;

    // ---------------------------------------------------------------- the owner's test plan

    static async Task OwnerPlan()
    {
        // Local time to the second, such as RUN20240101093000 for 09:30:00 on 1 January 2024.
        _runId = "RUN" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        PlanRows.Clear();
        // Any "not registered" prompt is answered No during the plan; the finally block removes
        // that answer.
        E2E.AnswerWhen("not registered", DialogResult.No);
        try
        {
            // Order matters: the purchase id and the sales bills are passed on to the stock,
            // report and negative steps.
            await PlanEnvironment();
            await PlanTaxes();
            await PlanRestaurant();
            await PlanUnitsAndItems();
            await PlanRecipes();
            int purchase = await PlanPurchase();
            PlanBill[] bills = await PlanSales();
            await PlanStockAndReports(bills, purchase);
            await PlanNegatives(bills, purchase);
            await PlanDayClose();
            await PlanBackupRestore();
            await PlanItemTaxes();
        }
        finally
        {
            E2E.AnswerWhen("not registered", null);
            // The results spreadsheet: Test ID, result, what, expected, actual, evidence.
            string planFile = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "plan_results.tsv");
            // Same TSV layout as mig30_results.tsv.
            File.WriteAllLines(planFile, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            E2E.Log($"  plan results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {planFile}");
        }
    }

    static async Task PlanEnvironment()
    {
        E2E.Log("  test run " + _runId);
        // The expected value is ExpectedSchema; the actual value is the highest applied schema
        // version.
        T("ENV-001", "database schema version (inventory 5, item taxes 6, customers / credit / loyalty 7, split bills and several customers 8, printers 9, refund parts 10, returns 11 applied on a fresh database)", ExpectedSchema,
          E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")));
        T("ENV-002", "fresh test database: no bills", 0, E2E.Num(E2E.Scalar(CountBills)));
        T("ENV-003", "opening raw-material stock is zero (no stock entries)", 0, E2E.Num(E2E.Scalar("select count(*) from tblStockLedger")));
        // Expected and actual are both the assembly version to three parts, so this row only
        // records it.
        T("ENV-004", "program version", typeof(E2E).Assembly.GetName().Version?.ToString(3) ?? "", typeof(E2E).Assembly.GetName().Version?.ToString(3) ?? "", "informational; inventory costing method = weighted average (documented in Stock.cs)");
        await E2E.Idle(0);
    }
}
