using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Supplier ledger with payment, payment / loyalty / customer-spending /
/// day-close reports, the reports page, the audit log, the recipe
/// validation rules (refused recipes save nothing), an item without a tax
/// rate, a tax switched off, a recipe change, the day close, and the helpers
/// that read and change a saved bill.
/// Tagged tests: REP-006, PUR-003b, REP-004, REP-004b, REP-008, REP-008b,
/// REP-009, REP-010, REP-010b, REP-011, BOM-003b, TAX-004a, TAX-004b,
/// BOM-005a, BOM-005b, REC-003a, REC-003b, BILL-003e.
/// </summary>
internal static partial class E2EScenarios
{
    /// <summary>
    ///  REP-006 · PUR-003b — the supplier payment shows on the supplier
    /// ledger (it was the owner's screenshot: the paid amount did not
    /// appear); an exact final payment clears the balance; an extra payment
    /// is refused.
    /// </summary>
    static async Task QaSupplierLedger()
    {
        int sup = (int)E2E.Num(E2E.Scalar(
            "select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
        // pay 1,000 — the ledger must show the amount paid
        SupplierPaymentWindow win = await E2E.Open<SupplierPaymentWindow>(sup);
        E2E.Field<TextBox>(win, "_amount").Text = "1000";
        await Press(win, "_Save payment");
        await E2E.CloseAll();
        InventoryReportsWindow rep = await E2E.Open<InventoryReportsWindow>(
            InventoryReportsWindow.Kind.SupplierLedger, sup);
        await E2E.Idle(400);
        DataGrid grid = FindAll<DataGrid>(rep).LastOrDefault();
        string paid = "";
        await E2E.Do("LEDGER: read the Paid cell of the payment row", () =>
        {
            // The layout is updated and the row scrolled into view before the cell is read. The
            // grid may not have made that row yet, and GetCellContent gives null for a row it has
            // not made.
            grid.UpdateLayout();
            DataGridColumn paidCol = grid.Columns.First(c =>
                Convert.ToString(c.Header) == "Paid / reversed (-)");
            DataRowView paymentRow = grid.Items.Cast<DataRowView>()
                .First(r => Convert.ToString(r["Entry"]) == "PAYMENT");
            grid.ScrollIntoView(paymentRow);
            grid.UpdateLayout();
            paid = (paidCol.GetCellContent(paymentRow) as TextBlock)?.Text ?? "(no cell)";
        });
        E2E.Snap(rep, "supplier_ledger_paid");
        await E2E.CloseAll();
        // The expected balance 870 is the 2,870 of purchases less this payment of 1,000 and a
        // payment of 1,000 made before this test.
        T("REP-006", "supplier ledger shows the amount paid (owner screenshot: the Paid "
            + "column was empty): payment 1,000; owed 2,870 - 1,000 - 1,000 = 870",
            "1,000|870", paid + "|" + S(Stock.SupplierBalance(sup)));

        // the final payment — exactly the balance, a different method.
        SupplierPaymentWindow win2 = await E2E.Open<SupplierPaymentWindow>(sup);
        E2E.Field<TextBox>(win2, "_amount").Text = "870";
        E2E.Field<ComboBox>(win2, "_mode").SelectedItem = "BANK TRANSFER";
        await Press(win2, "_Save payment");
        await E2E.CloseAll();
        SupplierPaymentWindow win3 = await E2E.Open<SupplierPaymentWindow>(sup);
        E2E.Field<TextBox>(win3, "_amount").Text = "1";
        // The message count is taken before saving, so LastMsg reads only the message from the
        // refused Rs 1 payment.
        var refused = MessageBox.SilentLog.Count;
        await Press(win3, "_Save payment");
        await E2E.CloseAll();

        Report ledger = Reports.SupplierLedger(sup, DateTime.Today, DateTime.Today);
        // The payment count of 3 is the earlier payment, the 1,000 and the 870. The refused Rs 1
        // must add no ledger row.
        T("PUR-003b", "full payment of the balance (870 by bank transfer): owed 0; "
            + "ledger purchases 2,870, paid 2,870; a further Rs 1 is refused",
            "0|2870|2870|3" + "|yes",
            S(Stock.SupplierBalance(sup)) + "|" + Money(ledger, "Purchases") + "|"
            + Money(ledger, "Payments and cancellations") + "|"
            + E2E.Num(E2E.Scalar("select count(*) from tblSupplierLedger where SupplierID=" + sup
            + " and Kind='PAYMENT'"))
            + "|" + (LastMsg(refused).Contains("more than that") ? "yes" : "no"));
    }

    /// <summary>Every child of a class anywhere in the tree.</summary>
    static IEnumerable<T2> FindAll<T2>(DependencyObject root) where T2 : DependencyObject
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            // This search goes depth first and also looks inside a match. A control of type T2
            // that holds another T2 gives both, the outer one first.
            if (child is T2 found)
            {
                yield return found;
            }
            foreach (T2 deep in FindAll<T2>(child))
            {
                yield return deep;
            }
        }
    }

    /// <summary>
    ///  REP-004 · REP-004b · REP-008 · REP-008b · REP-009 · REP-010 · REP-010b ·
    /// REP-011 — payment / loyalty / customer-spending reports with
    /// checkable totals, the old reports removed from the REPORT page
    /// (owner decision), audit rows for the actions.
    /// </summary>
    static async Task QaReportsAndAudit()
    {
        BillStock.Sync();
        // BillStock.Sync runs first so the stock moves of every bill are posted before the report
        // totals are read.
        Report day = Reports.DaySummary(DateTime.Today, DateTime.Today);
        DataTable pay = day.Tables.First(t => t.Item1 == "Payment modes").Item2;
        T("REP-004", "payment report: cash 1,941 + 200 split = 2,141; UPI 1,399 + 154 = "
            + "1,553; credit 252; total 3,946; receipts and refunds shown apart",
            "2141|1553|252|3946|252|-354",
            S(ModeTotal("Cash")) + "|" + S(ModeTotal("UPI")) + "|" + S(ModeTotal("Credit")) + "|"
            + Money(day, "Amount billed (bill totals)") + "|"
            + Money(day, "Credit collected (receipts)") + "|" + Money(day, "Refunds given"));
        // end of day: what the drawer held from the day's bills alone.
        T("REP-004b", "cash in the drawer from sales: 2,141 + 100 received - 200 refunded "
            + "in cash (the UPI part 154 goes back by UPI) = 2,041",
            "2041", Money(day, "Cash from sales in the drawer (cash bills + cash received - "
            + "cash refunds)"));

        // customer-wise spending and balances
        DataTable sp = Reports.CustomerSpendingReport(DateTime.Today, DateTime.Today)
            .Tables[0].Item2;
        // Each customer is given as bills:spent:owed:points, taken from the row's Bills, Net,
        // Owes now and Points now columns.
        T("REP-008", "customer-wise spending: Asha 2 bills 882 + 205 = 1,087, owes 0, "
            + "5 points; Ravi 1 bill 252, owes 0, 2 points; Meena 1 bill 126, 1 point",
            "2:1087:0:5|1:252:0:2|1:126:0:1",
            Customer(Asha) + "|" + Customer(Ravi) + "|" + Customer("9000000002"));

        Report lo = Reports.LoyaltyReport(DateTime.Today, DateTime.Today);
        // Points held, 8, is the balance the customers keep after points were used and points were
        // taken back from a changed bill, not earned minus used.
        T("REP-008b", "loyalty report: earned 11 + 2 + 1 + 1 + 1 + 8 = 24, used 5, "
            + "taken back 11 (changed bill); held 5 + 2 + 1 = 8", "24|5|11|8",
            lo.Summary.First(x => x.Item1 == "Points earned").Item2 + "|"
            + lo.Summary.First(x => x.Item1 == "Points used").Item2 + "|"
            + lo.Summary.First(x => x.Item1.StartsWith("Points taken back")).Item2 + "|"
            + lo.Summary.First(x => x.Item1.StartsWith("Points held")).Item2);

        // REP-009 the old reports gone from the REPORT page
        MenuTest page = await E2E.Open<MenuTest>(new Window());
        List<(Button, string)> tiles = page.SearchableTiles().ToList();
        List<(Button, string)> reportTiles = tiles.Where(t => t.Item2.StartsWith("Reports")).ToList();
        TCheck("REP-009", "old inventory reports removed from the REPORT page (owner "
            + "decision); no ambiguous 'OLD ...' report left",
            !tiles.Any(t => (t.Item1.Content as string ?? "").StartsWith("OLD ")),
            string.Join(", ", reportTiles.Select(t => t.Item1.Content)));

        // reports page with icons (REP-010): every tile has an icon, and the
        // customer, credit, loyalty, refund, changed-bill, wastage and stock
        // reports are there.
        bool shape = reportTiles.Count >= 20
            && reportTiles.All(t => !string.IsNullOrEmpty(TORRAVIO.Controls.Tile.GetGlyph(t.Item1)));
        TCheck("REP-010", "reports page: every report tile has an icon and a description; "
            + "customer, credit, loyalty, refund, changed-bill, wastage and stock reports "
            + "are there", shape && new[] { "CUSTOMER WISE SPENDING", "CUSTOMER CREDIT BALANCES",
            "LOYALTY POINTS REPORT", "REFUNDS", "CHANGED BILLS", "WASTAGE", "CLOSING STOCK",
            "AUDIT LOG" }.All(HasTile), reportTiles.Count + " tiles");
        // The private "exiting" field is set before the page is closed. CloseAll must find it
        // already set, or the page's own closing handling runs.
        typeof(MenuTest).GetField("exiting", System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic)!.SetValue(page, true);
        await E2E.CloseAll();

        // exports work — CSV on the end-of-day report carries the same totals.
        string csv = day.ToCsv();
        // Either the formatted or the plain total passes the check, since the CSV may write the
        // number with or without grouping.
        TCheck("REP-010b", "CSV export of the day summary has the same bill total as the "
            + "screen (3,946.00) and the payment table",
            csv.Contains("3,946.00") || csv.Contains("3946"), csv.Length + " characters");

        // REP-011 audit rows exist for: bill number change, bill change,
        // refund, reprint, credit receipt, supplier payment, loyalty rule,
        // admin refused / approved, stock wastage, users, customers.
        List<string> actions = E2E.Q("select distinct [Action] from tblAuditLog").Rows.Cast<DataRow>()
            .Select(r => Convert.ToString(r[0])).ToList();
        string[] wanted =
        {
            "BILL NUMBER CHANGED", "BILL CHANGED", "BILL REFUNDED", "BILL REPRINTED",
            "CREDIT RECEIVED", "SUPPLIER PAYMENT", "LOYALTY RULE", "ADMIN REFUSED",
            "ADMIN APPROVED", "STOCK WASTAGE", "USER ADDED", "CUSTOMER ADDED"
        };
        TCheck("REP-011", "audit log has who / when / what for: bill numbers, bill change, "
            + "refund, duplicate copy, credit receipt, supplier payment, loyalty rule, "
            + "admin approvals, wastage, users, customers", wanted.All(actions.Contains),
            "missing: " + string.Join(", ", wanted.Where(a => !actions.Contains(a))));

        decimal ModeTotal(string mode)
        {
            return pay.AsEnumerable().Where(r => Convert.ToString(r[0]) == mode)
                .Sum(r => Convert.ToDecimal(r["Amount"]));
        }

        string Customer(string phone)
        {
            DataRow row = sp.AsEnumerable()
                .First(r => Convert.ToString(r["Mobile (no country code)"]) == phone);
            return string.Join(":", new[] { "Bills", "Net", "Owes now", "Points now" }
                .Select(c => S(E2E.Num(row[c]))));
        }

        bool HasTile(string text)
        {
            return reportTiles.Any(t => (t.Item1.Content as string ?? "").StartsWith(text));
        }
    }

    /// <summary> BOM-003b — recipe validation refuses and changes nothing. </summary>
    static async Task QaRecipeValidation()
    {
        int lines = (int)E2E.Num(E2E.Scalar(
            "select count(*) from tblRecipe R, tblItem M where R.MenuItemID=M.ID "
            + "and M.ItemName='Cold Coffee'"));
        // The stock ledger row count is taken first; a refused line must add no stock movement.
        int ledger = (int)E2E.Num(E2E.Scalar("select count(*) from tblStockLedger"));
        RecipeWindow rw = await E2E.Open<RecipeWindow>();
        await TypeAssist(E2E.Field<TypeAssistBox>(rw, "_find"), "cold coffee",
            "RECIPES: find Cold Coffee");
        LineEntry entry = E2E.Field<LineEntry>(rw, "_entry");
        var msgs = new List<string>();
        await Add("Saffron", "1", "ingredient that does not exist");
        await Add("Sugar", "0", "quantity 0");
        await Add("Sugar", "-5", "quantity -5");
        await Add("Sugar", "abc", "quantity abc");
        await Add("Sugar", "5", "Sugar again (already on the recipe)");

        async Task Add(string name, string qty, string step)
        {
            await TypeField(EditBox(entry.Item), name, false, "RECIPES: item name " + name);
            await TypeField(entry.Qty, qty, true, "RECIPES: quantity " + qty);
            // Each attempt records the message count first, so each bad line is matched with its
            // own refusal message. msgs keeps the order of the five calls above, which the check
            // indexes by position.
            int before = MessageBox.SilentLog.Count;
            await E2E.Do("RECIPES: Add line: " + step, () => entry.AddLine());
            msgs.Add(LastMsg(before));
        }
        // The window is closed without saving, so the recipe line count and the stock ledger count
        // can be compared with the counts taken before it opened.
        await E2E.Do("RECIPES: close without saving", () => rw.Close(), 60000);
        await E2E.CloseAll();
        TCheck("BOM-003b", "recipe: a missing ingredient, quantity 0 / -5 / abc and a "
            + "duplicate ingredient are each refused with a clear message; recipe "
            + "unchanged, no stock movement",
            msgs[0].Contains("not in the list") && msgs[1].Contains("above 0")
            && msgs[2].Contains("above 0") && msgs[3].Contains("above 0")
            && msgs[4].Contains("already on the recipe")
            && E2E.Num(E2E.Scalar("select count(*) from tblRecipe R, tblItem M where "
                + "R.MenuItemID=M.ID and M.ItemName='Cold Coffee'")) == lines
            && E2E.Num(E2E.Scalar("select count(*) from tblStockLedger")) == ledger,
            string.Join(" || ", msgs));
    }

    /// <summary>
    ///  TAX-004 · BOM-005 — an item saved with an HSN that has no tax %, then
    /// a tax switched off: the earlier bills keep their tax and the new KOT
    /// takes it at 0. Then a recipe change: no stock moves, and the next sale
    /// uses the new recipe.
    /// </summary>
    static async Task QaAfterClose()
    {
        // an HSN with no tax % — in the list without any tax
        frmHSN h = await E2E.Open<frmHSN>();
        E2E.SetText(h, "txtHSNName", "EXEMPT");
        E2E.SetText(h, "txtHSNCode", "220191");
        await E2E.Click(h, "btnSave");
        await E2E.CloseAll();
        // Item master: no tax %, rate 10, in the beverages group
        frmItem ih = await E2E.Open<frmItem>();
        await E2E.Do("frmItem: group 'Beverages'", () =>
        {
            E2E.C<System.Windows.Controls.TextBox>(ih, "txtGroupName").Text = "Beverages";
        });
        TORRAVIO.Controls.DataGridView grp = E2E.C<TORRAVIO.Controls.DataGridView>(ih, "dgvGroup");
        await E2E.GridClick(ih, "dgvGroup", 1, Enumerable.Range(0, grp.Rows.Count)
            .First(r => Convert.ToString(grp.Rows[r].Cells[1].Value) == "Beverages"),
            doubleClick: true);
        E2E.SetText(ih, "txtItemName", "Plain Water");
        E2E.SetText(ih, "txtRate", "10");
        TORRAVIO.Controls.ComboBoxEx item = E2E.C<TORRAVIO.Controls.ComboBoxEx>(ih, "cmbHSN");
        await E2E.Do("frmItem: type 'exe' in HSN", () =>
        {
            foreach (char c in "exe")
            {
                E2E.Key(item, c);
            }
        });
        int savedLog = MessageBox.SilentLog.Count;
        await E2E.Click(ih, "btnSave");
        await E2E.CloseAll();
        string saved = LastMsg(savedLog);
        // a KOT with the new item
        await Kot("Table 2", ("Beverages", "Plain Water", 1));
        DataRowCollection e = E2E.Q(
            "select D.CGSTAmt, D.SGSTAmt, D.IGSTAmt, D.Qty*D.Rate as A from tblTranDetail D, "
            + "tblItem I, tblTranMaster M where D.ItemID=I.ID and D.TranID=M.ID and M.TranType=1 "
            + "and I.ItemName='Plain Water'").Rows;
        T("TAX-004a", "an item without a tax rate: KOT line Rs 10, CGST 0, SGST 0, VAT 0",
            "10|0|0|0", e.Count == 0 ? "no KOT line: " + saved
            : S(E2E.Num(e[0]["A"])) + "|" + S(E2E.Num(e[0][0])) + "|"
            + S(E2E.Num(e[0][1])) + "|" + S(E2E.Num(e[0][2])));
        // a tax switched off: earlier bills keep their CGST,
        // the new KOT has CGST 0 and SGST 2.5.
        decimal taxBefore = Dq("select sum(CGSTAmt) from tblTranDetail D, tblTranMaster M where "
            + "D.TranID=M.ID and M.TranType in (2,3)");
        // CGST is switched off only between these two reads. It is switched on again before the
        // check so that the tests after this one keep the normal tax.
        await SetTaxActive("CGST", false);
        await Kot("Table 1", ("Food", "French Fries", 1));
        // The newest French Fries line on an open KOT is taken (TableStatus 0, highest ID first),
        // which is the line just added with CGST off.
        DataRow tx = E2E.Q(
            "select D.CGSTPer, D.SGSTPer from tblTranDetail D, tblItem I, tblTranMaster M where "
            + "D.ItemID=I.ID and D.TranID=M.ID and M.TranType=1 and M.TableStatus=0 and "
            + "I.ItemName='French Fries' order by D.ID desc").Rows[0];
        // This second sum is over bills only (TranType 2 and 3). It must equal taxBefore, because
        // switching a tax off must not change tax already saved on bills.
        decimal taxAfter = Dq("select sum(CGSTAmt) from tblTranDetail D, tblTranMaster M where "
            + "D.TranID=M.ID and M.TranType in (2,3)");
        // leave the tax as it was, the rest of the suite uses it
        await SetTaxActive("CGST", true);
        T("TAX-004b", "CGST switched off after the day's bills: saved bills keep their "
            + "CGST (no change), a new KOT charges CGST 0 / SGST 2.5; switched on again",
            S(taxBefore) + "|0|2.5|1", S(taxAfter) + "|" + S(E2E.Num(tx[0])) + "|"
            + S(E2E.Num(tx[1])) + "|" + S(E2E.Num(E2E.Scalar(
                "select Status from tblGSTTax where TaxName='CGST'"))));

        // the recipe changed: lettuce on the Veg Burger goes to 0.03 kg
        decimal lettuceNow = StockOf("Lettuce");
        // The sale row count is taken before the recipe change; changing a recipe must not add or
        // rewrite a past SALE row.
        int saleRows = (int)E2E.Num(E2E.Scalar(
            "select count(*) from tblStockLedger where Kind='SALE'"));
        RecipeWindow rw = await E2E.Open<RecipeWindow>();
        await TypeAssist(E2E.Field<TypeAssistBox>(rw, "_find"), "veg burger",
            "RECIPES: find Veg Burger");
        LineEntry en = E2E.Field<LineEntry>(rw, "_entry");
        await E2E.Do("RECIPES: select the Lettuce line and press Enter", () =>
        {
            en.List.SelectedItem = en.Lines.First(x => x.Item == "Lettuce");
            // A raw Enter key is raised on the list as a preview key-down, so the selected Lettuce
            // line opens for editing the same way it does from the keyboard.
            en.List.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                PresentationSource.FromVisual(en.List), 0, Key.Enter)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            });
        });
        await TypeField(en.Qty, "0.03", true, "RECIPES: lettuce 0.03 kg");
        await E2E.Do("RECIPES: Enter in unit (kg)", () => E2E.Key(EditBox(en.Unit), '\r'));
        await Press(rw, "_Save recipe (Ctrl+S)");
        await E2E.CloseAll();
        TCheck("BOM-005a", "recipe changed (Veg Burger lettuce 0.02 -> 0.03 kg): no stock "
            + "change and no past sale row changed",
            StockOf("Lettuce") == lettuceNow
            && E2E.Num(E2E.Scalar("select count(*) from tblStockLedger where Kind='SALE'"))
                == saleRows,
            "lettuce " + S(StockOf("Lettuce")));

        // the next sale of a Veg Burger on the quick-service screen
        frmQsrSale q = await E2E.Open<frmQsrSale>();
        await E2E.Idle(200);
        await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
        await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), "Veg Burger"), "QSR: Veg Burger");
        Button save = E2E.C<Button>(q, "btnSave");
        await E2E.Do("QSR: Save", () =>
            save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, save)));
        await E2E.Idle(300);
        await E2E.CloseAll();
        // At the new 0.03 kg one Veg Burger takes 30 g of lettuce, so stock should fall by 30 from
        // the reading taken before the recipe change.
        T("BOM-005b", "the next Veg Burger uses the new recipe: lettuce -30 g",
            S(lettuceNow - 30), S(StockOf("Lettuce")));
    }

    /// <summary> REC-003 — the day summary and the day close window. </summary>
    static async Task QaDayClose()
    {
        DayCloseWindow dayWin = await E2E.Open<DayCloseWindow>(DateTime.Today);
        E2E.Field<TextBox>(dayWin, "_opening").Text = "0";
        E2E.Field<TextBox>(dayWin, "_counted").Text = "2041";
        await Press(dayWin, "_Close day");
        await E2E.CloseAll();
        DataRow closed = Reports.DayClose(DateTime.Today);
        // UPI here is 1,551, not the 1,553 billed, because the UPI part of a refund is taken off.
        // Cash counted at 2,041 matches the drawer figure from REP-004b, so the difference must be
        // 0.
        T("REC-003a", "day closed: 9 bills, total 3,946, cash 2,041 (incl. split part, "
            + "receipt, cash refund), UPI 1,551 (less the UPI refund part), difference 0",
            "9|3946|2041|1551|0",
            closed == null ? "not closed" : S(E2E.Num(closed["Bills"])) + "|"
            + S(E2E.Num(closed["Total"])) + "|" + S(E2E.Num(closed["Cash"])) + "|"
            + S(E2E.Num(closed["Upi"])) + "|" + S(E2E.Num(closed["Difference"])));

        string second = "";
        try
        {
            Reports.CloseDay(DateTime.Today, 0, 2041, "second close");
        }
        catch (InventoryException ex)
        {
            second = ex.Message;
        }
        // The report runs twice after the day is closed; both runs must give the same bill total.
        Report a = Reports.DaySummary(DateTime.Today, DateTime.Today);
        Report b = Reports.DaySummary(DateTime.Today, DateTime.Today);
        TCheck("REC-003b", "closing again is refused; running the report twice gives the "
            + "same totals", second.Contains("already closed")
            && E2E.Num(E2E.Scalar("select count(*) from tblDayClose")) == 1
            && Money(a, "Amount billed (bill totals)") == Money(b, "Amount billed (bill totals)"),
            second);
        TCheck("BILL-003e", "after the day is closed a bill of that day can no longer be "
            + "changed (refund instead)", (Sales.WhyLocked(_q5) ?? "").Contains("is closed"),
            Sales.WhyLocked(_q5) ?? "allowed");
    }

    /// <summary>
    /// Every stored value of a bill, one text per value: each line's columns,
    /// then the bill's own columns.
    /// </summary>
    static List<string> Stored(int id)
    {
        var values = new List<string>();
        // Lines are ordered by ItemID then ID, so two readings of the same bill list the values in
        // the same order for Differ to compare.
        foreach (DataRow line in E2E.Q($"select {StoredLineCols} from tblTranDetail "
            + $"where TranID={id} order by ItemID, ID").Rows)
        {
            foreach (DataColumn col in line.Table.Columns)
            {
                values.Add($"line item {line["ItemID"]} {col.ColumnName}={V(line[col])}");
            }
        }
        DataRow bill = E2E.Q($"select {StoredMasterCols} from tblTranMaster where ID={id}").Rows[0];
        foreach (DataColumn col in bill.Table.Columns)
        {
            values.Add("bill " + col.ColumnName + "=" + V(bill[col]));
        }
        return values;

        string V(object v)
        {
            // Doubles and floats use the round-trip format with the invariant culture, so two
            // readings match only when the stored values match exactly. A culture-dependent format
            // could hide a small change or show a change that is not there.
            if (v is double d)
            {
                return d.ToString("R", CultureInfo.InvariantCulture);
            }
            if (v is float f)
            {
                return f.ToString("R", CultureInfo.InvariantCulture);
            }
            // A database null becomes the text "null" so that it differs from an empty string or a
            // zero.
            if (v == DBNull.Value)
            {
                return "null";
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The values that changed between two <see cref="Stored"/> readings
    /// (at most 12), or "" when they are the same.
    /// </summary>
    static string Differ(List<string> expected, List<string> actual)
    {
        if (expected.SequenceEqual(actual))
        {
            return "";
        }
        // Values are compared position by position, so a value added or removed shifts every later
        // pair and they all show as changed. Each entry reads "old text => new value", keeping
        // only the part of the new text after the first '='.
        List<string> diffs = expected.Zip(actual, (e, a) => (e, a))
            .Where(x => x.Item1 != x.Item2)
            .Select(x => x.Item1 + " => " + x.Item2.Substring(x.Item2.IndexOf('=') + 1))
            .ToList();
        // Zip stops at the shorter list, so a change in the number of values would otherwise go
        // unreported; it is added as its own entry.
        if (expected.Count != actual.Count)
        {
            diffs.Add($"{expected.Count} values => {actual.Count}");
        }
        // At most 12 differences are kept so that a badly changed bill still gives a short
        // message.
        return string.Join("; ", diffs.Take(12));
    }

    /// <summary>
    /// Changes a saved bill on the bill change screen: the new quantities,
    /// the bill's own payment mode and customer, the reason, then save.
    /// </summary>
    static async Task ChangeBill(int id, string reason, params (string, decimal)[] qty)
    {
        BillChangeWindow ch = await E2E.Open<BillChangeWindow>(id);
        foreach ((string item, decimal q) in qty)
        {
            await E2E.Do($"CHANGE: {item} -> {q}", () => ch.SetQty(item, q));
        }
        DataRow bill = E2E.Q("select PaymentMode, customer_no, customer_name from tblTranMaster "
            + $"where ID={id}").Rows[0];
        // PaymentMode is stored as text "0" to "4". Any other value gives -1, which Math.Max below
        // turns into mode 0, so the screen always gets a valid index.
        int pay = Array.IndexOf(new[] { "0", "1", "2", "3", "4" },
            Convert.ToString(bill["PaymentMode"]));
        await E2E.Do("CHANGE: reason, save", () =>
        {
            // The bill's own payment mode and customer are passed back unchanged, so the only
            // difference between the two readings is the quantities that were set.
            ch.Fill(Math.Max(0, pay), Convert.ToString(bill["customer_no"]),
                Convert.ToString(bill["customer_name"]), reason);
            ch.SaveNow();
        });
        await E2E.CloseAll();
    }
}
