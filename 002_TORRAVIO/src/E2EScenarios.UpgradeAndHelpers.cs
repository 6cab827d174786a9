/*
 * Supports an end-to-end test suite over the WPF app. It has two recursive visual-tree walkers
 * that report clipped elements and cut-off grid headers, and a PNG snapshot writer. The UPG-30
 * scenario rings a bill, pays it three ways, reverses it and writes a TSV of results. The rest are
 * small database helpers and static fixture tables. Upg30 clears the shared PlanRows list first
 * and dumps it in its finally block, so the file holds only this run's rows even when a step
 * throws.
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
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>Reports visible elements whose layout clip cuts off part of their content.</summary>
    static IEnumerable<string> ScreenClipped(DependencyObject node)
    {
        // Only FrameworkElements are checked; any other visual is just passed through to the child
        // loop below.
        if (node is FrameworkElement fe)
        {
            // An invisible element, a DataGrid header presenter or a row ends the walk for its
            // whole subtree, because yield break also skips the child loop.
            if (!fe.IsVisible || fe is System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter
                || fe is System.Windows.Controls.DataGridRow) yield break;
            if (fe is System.Windows.Controls.DataGridCell) yield break;
            // The layout clip is the geometry layout applied to the element; null means layout did
            // not clip it.
            var clip = System.Windows.Controls.Primitives.LayoutInformation.GetLayoutClip(fe);
            // A TextBlock with trimming set is expected to be cut short and is not reported.
            var wraps = fe is System.Windows.Controls.TextBlock tb && tb.TextTrimming != TextTrimming.None;
            if (clip != null && !wraps)
            {
                var rect = clip.Bounds;
                // An element counts as clipped only when more than 2 px is lost and the clip stops
                // short of the right or bottom edge. Example: RenderSize 120 wide with a clip 100
                // wide ending at 100 is reported, while a clip 119 wide is within tolerance.
                if ((fe.RenderSize.Width - rect.Width > 2.0 && rect.Right < fe.RenderSize.Width)
                    || (fe.RenderSize.Height - rect.Height > 2.0 && rect.Bottom < fe.RenderSize.Height))
                {
                    string named = string.IsNullOrEmpty(fe.Name) ? "" : "#" + fe.Name;
                    // The label adds TextBlock text (first 30 characters) or a ContentControl's
                    // string content, so the report line can be matched to what is on screen.
                    string txt = fe is System.Windows.Controls.TextBlock stb
                        ? " \"" + (stb.Text.Length > 30 ? stb.Text[..30] : stb.Text) + "\""
                        : fe is System.Windows.Controls.ContentControl cc && cc.Content is string s ? " \"" + s + "\"" : "";
                    yield return $"CLIP {fe.GetType().Name}{named}{txt} needs {fe.RenderSize.Width:0}x{fe.RenderSize.Height:0} got {rect.Width:0}x{rect.Height:0}";
                    // After one report the children are not visited, so a clipped subtree gives
                    // one line, not one per descendant.
                    yield break;
                }
            }
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var s in ScreenClipped(VisualTreeHelper.GetChild(node, i))) yield return s;
    }

    /// <summary>F-127: grid header text must fit every column at runtime without runtime resize.</summary>
    static IEnumerable<string> ScreenCutHeaders(DependencyObject node)
    {
        // Hidden subtrees are skipped whole.
        if (node is FrameworkElement fe && !fe.IsVisible) yield break;
        // Only headers bound to a column and holding plain non-empty string content are measured;
        // templated header content is walked like any other node.
        if (node is System.Windows.Controls.Primitives.DataGridColumnHeader h && h.Column != null
            && h.Content is string text && text.Length > 0)
        {
            // The text is measured with the header's own typeface, size and flow direction at the
            // header's current DPI, the same way it would render.
            var ft = new FormattedText(text, CultureInfo.CurrentUICulture, h.FlowDirection,
                new Typeface(h.FontFamily, h.FontStyle, h.FontWeight, h.FontStretch), h.FontSize,
                Brushes.Black, VisualTreeHelper.GetDpi(h).PixelsPerDip);
            // Room for text is the header width less left and right padding and borders. Example:
            // width 80, padding 4+4, border 1+1 gives 70.
            double availableWidth = h.ActualWidth - h.Padding.Left - h.Padding.Right - h.BorderThickness.Left - h.BorderThickness.Right;
            // A half-pixel tolerance absorbs rounding. The reported need adds the padding and
            // border back: text 75 in the header above needs 85 and got 80.
            if (ft.WidthIncludingTrailingWhitespace > availableWidth + 0.5)
                yield return $"HEADER \"{text}\" needs {Math.Ceiling(ft.WidthIncludingTrailingWhitespace + h.ActualWidth - availableWidth)} got {h.ActualWidth:0}";
            yield break;
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var s in ScreenCutHeaders(VisualTreeHelper.GetChild(node, i))) yield return s;
    }

    /// <summary>Writes a PNG snapshot of a window's content at the given scale.</summary>
    static void SnapTo(Window w, FrameworkElement root, string file, double scale)
    {
        // Sizes are rounded up so a fractional pixel is not lost, and Math.Max keeps the bitmap at
        // least 1x1 when root has zero size.
        int px(double v) => (int)Math.Ceiling(v * scale);
        // DPI is 96 times scale, so device-independent units map to scaled pixels: width 800 at
        // scale 1.5 gives 1200 pixels at 144 DPI.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            Math.Max(1, px(root.ActualWidth)), Math.Max(1, px(root.ActualHeight)),
            96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white fill goes first so any transparent parts of the window come out white in
            // the PNG.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            // A VisualBrush paints root at the origin, whatever its position inside the window.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        }
        bmp.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // The file stream is disposed after Save returns.
        using var fs = File.Create(file); encoder.Save(fs);
    }

    /// <summary>
    /// UPG-30: the upgraded install. Signed in as the administrator, the database at the expected
    /// schema with its old bills still there; then a bill settled with three means of payment and
    /// its full reversal. The results are written to upg30_results.tsv.
    /// </summary>
    private static async Task Upg30()
    {
        PlanRows.Clear();
        try
        {
            string id = "UPG30-01";
            string aim = "signed in as the administrator through the upgraded service; database at the 3.0 schema; bills of 2.8 still there";
            string expect = $"yes|{ExpectedSchema}|yes";
            // The actual value is built in the same order as expect: admin flag, highest schema
            // version, and whether any bill of TranType 2 or 3 exists.
            T(id, aim, expect, $"{(Inventory.Users.IsAdmin ? "yes" : "no")}|{E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}|{(E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType in (2,3)")) > 0 ? "yes" : "no")}");

            // UPG30-02: a party settled with THREE means of payment, on the upgraded install,
            // through the payment panel; three payment parts must be stored.
            string table = Convert.ToString(E2E.Scalar(
                "select top 1 TableName from tblTableName where Visibility=1 and ID not in (select TableIDNo from tblTranMaster where TranType=1 and TableStatus=0) order by ID"))!;
            // Two Cold Coffee; 354 is the total the split below must cover: 100 + 200 + 54.
            await Kot(table, ("Beverages", "Cold Coffee", 2)); // 354
            var tw = await TableBill(table);
            await E2E.Click(tw, "btnSplit");
            // Pressing btnSplit opens the payment panel, which is fetched as the open
            // SplitPaymentWindow.
            var sw1 = E2E.Win<SplitPaymentWindow>();
            string figs = "";
            await E2E.Do("PAYMENT PANEL: cash 100 + UPI 200 + card 54", () =>
            {
                // Cash, UPI and card amounts are filled in, and the fourth field is left empty.
                sw1.Fill("100", "200", "54", "");
                // Two of the panel's figures are read before OK; the UPG30-02 check expects them
                // to read 354 and 0.
                var g = sw1.Figures(); figs = $"{S(g.Item1)}|{S(g.Item5)}";
                sw1.OkNow();
            }, 60000);
            // The highest ID is taken before saving, so the bill written by Save is the newest
            // TranType 3 row above it.
            int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            await E2E.Click(E2E.Win<frmTableWiseSale>(), "btnSave");
            await E2E.CloseAll();
            int bill = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{last}"));
            // Sales are synced before the stored grand total and payment count are read back.
            Inventory.Sales.Sync();
            T("UPG30-02", $"mixed payment on the upgraded install: 2 Cold Coffee = 354 paid cash 100 + UPI 200 + card 54 through the payment panel ({table}); three parts stored",
                "354|0|354|3", $"{figs}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={bill}")))}|{E2E.Num(E2E.Scalar($"select count(*) from tblBillPayment where TranID={bill}"))}");

            // UPG30-03: and the REVERSAL of it, on that same upgraded install. Full reversal:
            // each part back by the method that took it, recorded once.
            var deliv = await RefundBill(bill, x => { x.Full(); x.Reason("Upgrade test: full reversal"); }, true);
            // The check needs four things: the reversal's delivery text, exactly one tblReturn row
            // and one tblRefund row for the bill, and the per-method refund rows. The third item
            // of the reversal result is passed as evidence.
            T("UPG30-03", $"reversal on the upgraded install: the whole bill back by its own methods - cash 100 now, UPI 200 and card 54 requested; recorded once, the bill marked refunded",
                "CASH 100.00; UPI 200.00 requested; CARD 54.00 requested|1|1|CASH 100 DONE, UPI 200 REQUESTED, CARD 54 REQUESTED",
                $"{deliv.Item1}|{E2E.Num(E2E.Scalar($"select count(*) from tblReturn where TranID={bill}"))}|{E2E.Num(E2E.Scalar($"select count(*) from tblRefund where TranID={bill}"))}|{RefundRows(bill)}", deliv.Item3);
        }
        finally
        {
            // The results file is written to the parent of the output directory, not inside it.
            string outFile = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "upg30_results.tsv");
            // Tabs and newlines in a cell become spaces, and null cells become empty, so each row
            // stays one TSV line.
            File.WriteAllLines(outFile, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
                .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
            // PASS and FAIL are counted from the second column of each row.
            E2E.Log($"  upg30 results: {PlanRows.Count} rows, {PlanRows.Count(x => x[1] == "PASS")} PASS, {PlanRows.Count(x => x[1] == "FAIL")} FAIL -> {outFile}");
        }
    }

    /// <summary>
    /// Gets a GST tax ID by name and creates the tax first when it is missing, with the code equal
    /// to the name and status 1.
    /// </summary>
    internal static int GstTaxId(string name)
    {
        // Single quotes are doubled for the SQL literal, so Chef's becomes Chef''s; a null name is
        // treated as empty.
        string quoted = (name ?? "").Replace("'", "''");
        if (E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='" + quoted + "'")) == 0)
            Exec($"insert into tblGSTTax (TaxName, TaxCode, Status) values ('{quoted}', '{quoted}', 1)");
        return (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='" + quoted + "'"));
    }

    /// <summary>
    /// Lists the items on table t's open order (TranType 1), sorted by item name, as "Name xQty"
    /// joined by commas.
    /// </summary>
    internal static string HeldItems(int t) => string.Join(", ", E2E.Q("select I.ItemName, D.Qty from tblTranDetail D, tblTranMaster M, tblItem I where D.TranID=M.ID and D.ItemID=I.ID and M.TranType=1 and M.TableIDNo=" + t + " order by I.ItemName").Rows.Cast<DataRow>().Select(r => $"{r[0]} x{E2E.Num(r[1])}"));
    /// <summary>
    /// Closing stock is taken ten years ahead so every movement is included, then bill count and
    /// grand total for types 2, 3 and 4 are appended.
    /// </summary>
    internal static string StockState() => string.Join(";", Inventory.Stock.Closing(DateTime.Today.AddYears(10)).Select(r => r.Name + "=" + S(r.Qty))) + $"|bills={E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType in (2,3,4)"))}|total={S(Dq("select sum(GrandTotal) from tblTranMaster where TranType in (2,3,4)"))}";
    internal static bool PrintHas(string j, string x) => Body(j).Any(l => l.Contains(x));
    /// <summary>
    /// Returns an empty string when the group has no route, and null when the routed printer is not
    /// found.
    /// </summary>
    static string PrinterFor(string g, Dictionary<int, string> routes)
    {
        if (!routes.TryGetValue(GroupId(g), out var p)) return "";
        return Inventory.PrinterStore.Find(p)?.Name;
    }

    /// <summary>
    /// Records the highest transaction ID, rings one Food item on the QSR screen and lets the
    /// caller set customer and payment. It then saves and returns the new TranType 2 bill ID.
    /// </summary>
    internal static async Task<int> QsrBill(string item, Action<frmDirectSale> before)
    {
        int l0 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        var qw = await E2E.Open<frmQsrSale>();
        var q = qw;
        // Waits briefly so the screen's group and item panels are populated before their tiles are
        // looked up.
        await E2E.Idle(200);
        await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
        await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), item), "QSR: " + item);
        await E2E.Do("QSR: customer / payment", () => before(q));
        var save = E2E.C<Button>(q, "btnSave");
        // The Click event is raised directly on the Save button, inside E2E.Do.
        await E2E.Do("QSR: Save", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(400);
        await E2E.CloseAll();
        return (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=2 and ID>{l0}"));
    }

    /// <summary>
    /// Gives payment, loyalty, stock-ledger and bill counts joined by pipes, for before-and-after
    /// comparison.
    /// </summary>
    internal static string RowCounts() => $"{E2E.Num(E2E.Scalar("select count(*) from tblBillPayment"))}|{E2E.Num(E2E.Scalar("select count(*) from tblLoyalty"))}|{E2E.Num(E2E.Scalar("select count(*) from tblStockLedger"))}|{E2E.Num(E2E.Scalar(CountBills))}";
    internal static string SummaryValue(Inventory.Report rp, string label) => rp.Summary.First(x => x.Label.StartsWith(label)).Value;
    /// <summary>
    /// Turns each row into a column-name dictionary. DBNull becomes null and DateTime becomes a
    /// fixed yyyy-MM-dd HH:mm:ss string, so values compare the same in any culture.
    /// </summary>
    internal static List<Dictionary<string, object>> Rows(string sql)
        => E2E.Q(sql).Rows.Cast<DataRow>().Select(r => r.Table.Columns.Cast<DataColumn>().ToDictionary(
        c => c.ColumnName, c => r[c] == DBNull.Value ? null : r[c] is DateTime d ? (object)d.ToString("yyyy-MM-dd HH:mm:ss") : r[c])).ToList();

    /// <summary>
    /// Keeps only digits, dots and minus signs before parsing, so "₹1,234.50" gives 1234.50. Text
    /// with none of them throws FormatException.
    /// </summary>
    internal static decimal Amount(string v) => decimal.Parse(new string(v.Where(ch => char.IsDigit(ch) || ch == '.' || ch == '-').ToArray()), CultureInfo.InvariantCulture);

    /// <summary>
    /// Saves a dish's recipe, looking up item IDs for the dish and for each ingredient.
    /// </summary>
    internal static void Recipe(string dish, params (string ingredient, decimal qty, string unit)[] lines)
        => Inventory.Stock.SaveRecipe(ItemIdOf(dish), lines.Select(l => new Inventory.RecipeLine(ItemIdOf(l.ingredient), l.ingredient, l.qty, l.unit)).ToList());

    /// <summary>Seven day flags, all set except the one at <paramref name="skip"/>.</summary>
    internal static string DayMask(int skip) => string.Concat(Enumerable.Range(0, 7).Select(i => i == skip ? '0' : '1'));

    /// <summary>
    /// Each entry is one result row; index 1 holds the PASS or FAIL status that the upg30 log line
    /// counts.
    /// </summary>
    static readonly List<string[]> PlanRows = new();
    static string _runId = "", _idPrefix = "";

    /// <summary>
    /// The ingredients: the stock unit and quantity, the purchase line that brings them in
    /// (unit, quantity, rate, amount), and what is expected used and left afterwards.
    /// </summary>
    static readonly (string ingredient, string unit, decimal qty, string buyUnit, decimal buyQty,
            decimal rate, decimal amount, (decimal used, decimal left) closing)[] Raw =
    {
        ("Burger bun", "pcs", 20, "pcs", 20, 15, 300, (5, 15)),
        ("Veg patty", "pcs", 10, "pcs", 10, 20, 200, (3, 7)),
        ("Chicken patty", "pcs", 10, "pcs", 10, 40, 400, (2, 8)),
        ("Cheese slice", "pcs", 20, "pcs", 20, 8, 160, (5, 15)),
        ("Lettuce", "g", 1000, "g", 1000, 0.20m, 200, (100, 900)),
        ("Sauce", "g", 1000, "g", 1000, 0.15m, 150, (75, 925)),
        ("Potatoes", "g", 5000, "kg", 5, 50, 250, (600, 4400)),
        ("Frying oil", "ml", 2000, "ml", 2000, 0.15m, 300, (60, 1940)),
        ("Seasoning", "g", 500, "g", 500, 0.20m, 100, (15, 485)),
        ("Milk", "ml", 5000, "ml", 5000, 0.08m, 400, (600, 4400)),
        ("Coffee powder", "g", 500, "g", 500, 0.60m, 300, (30, 470)),
        ("Sugar", "g", 1000, "g", 1000, 0.05m, 50, (45, 955)),
        ("Ice", "g", 3000, "g", 3000, 0.02m, 60, (300, 2700)),
    };

    /// <summary>
    /// Menu and recipes: dish, group, price, tax code and the recipe lines.
    /// </summary>
    static readonly (string dish, string group, string money, string bill,
        (string ingredient, string qty, string unit)[] recipe)[] Menu =
    {
        ("Veg Burger", "Food", "200", "996331", new[]
        {
            ("Burger bun", "1", "pcs"),
            ("Veg patty", "1", "pcs"),
            ("Cheese slice", "1", "pcs"),
            ("Lettuce", "0.02", "kg"),
            ("Sauce", "15", "g"),
        }),
        ("Chicken Burger", "Food", "280", "996331", new[]
        {
            ("Burger bun", "1", "pcs"),
            ("Chicken patty", "1", "pcs"),
            ("Cheese slice", "1", "pcs"),
            ("Lettuce", "20", "g"),
            ("Sauce", "15", "g"),
        }),
        ("French Fries", "Food", "120", "996331", new[]
        {
            ("Potatoes", "200", "g"),
            ("Frying oil", "20", "ml"),
            ("Seasoning", "5", "g"),
        }),
        ("Cold Coffee", "Beverages", "150", "220299", new[]
        {
            ("Milk", "0.2", "L"),
            ("Coffee powder", "10", "g"),
            ("Sugar", "15", "g"),
            ("Ice", "100", "g"),
        }),
    };
    /// <summary>
    /// Each entry records a printer, text, column width and copy count.
    /// </summary>
    static readonly List<(string Printer, string Text, double Columns, int Copies)> _spooled = new();
    static List<int> _spl23 = new();
    static string _qa30Only = "";

    /// <summary>
    /// Names of the database tables the suite works with.
    /// </summary>
    static readonly string[] DataTables =
    {
        "tblValidity", "tblUserLogin", "tblCompany", "tblCompanyInfo", "tblBillNo", "tblServiceCharges",
        "tblRoyalityPoint", "tblYears", "tblTableName", "tblTableReservation", "tblWaiter", "tblGroup",
        "tblItem", "tblTaxMaster", "tblTaxType", "tblGSTTax", "tblTax_HSN", "tblTax_Rate", "tblState",
        "tblClient", "tblDelivaryType", "tblDelivaryPerson", "tblOrderStatus", "tblTranMaster",
        "tblTranDetail", "Backup_tblTranMaster", "Backup_tblTranDetail", "tblTranMasterp", "tblTranDetailp",
        "tblShopMaster", "tblRowMaterial", "tblIssuedItem", "tblUnit", "tblPrintlocation", "tblPrinter",
        "tblSchemaVersion", "tblArea", "tblSettings", "tblRecipe", "tblSupplier", "tblPurchaseInv",
        "tblPurchaseLine", "tblStockLedger", "tblSupplierLedger", "tblBillStock", "tblDayClose",
        "tblAuditLog", "tblItemTax",
    };
    /// <summary>
    /// Each screen is a name plus width and height in device-independent units and a scale factor.
    /// Widths equal the physical width divided by the scale: 1920 / 1.5 = 1280.
    /// </summary>
    static readonly (string name, double w, double h, double dpi)[] TargetScreens =
    {
        ("1280x720-100", 1280, 680, 1.0),
        ("1366x768-100", 1366, 728, 1.0),
        ("1366x768-125", 1093, 576, 1.25),
        ("1920x1080-150", 1280, 688, 1.5),
    };
    /// <summary>
    /// Window type names held in an ordinal, case-sensitive set.
    /// </summary>
    static readonly HashSet<string> NotAudited = new(StringComparer.Ordinal)
    {
        "InvWindow", "FormWindow", "TextPromptWindow", "ReportViewerWindow",
    };
}
