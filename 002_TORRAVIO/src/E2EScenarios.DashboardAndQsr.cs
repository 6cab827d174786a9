/*
 * End-to-end scenarios that drive the app's real windows and database, then check or log what they
 * show. Dashboard loads DashboardData for today, for this month and for a day with no bills, and
 * reconciles those figures with the daily and monthly report windows and the Home screen cards. It
 * then reopens the menu under another user id, set through reflection and restored afterwards, to
 * check that the payment split is hidden. Qsr builds on rows left by earlier scenarios and drives
 * the counter-sale screen through saving, duplicate taps, empty orders and repeat item taps.
 * VatProbe sets up a VAT tax, HSN, rate and item, bills two KOTs with both answers to the separate
 * VAT bill prompt, and logs the resulting tables without asserting on them.
 */
using TORRAVIO.Controls;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Each figure is computed once and compared with the windows as formatted strings, so a
    /// difference smaller than the printed precision (0.00 for money, a whole number for bills)
    /// goes unnoticed.
    /// </summary>
    static async Task Dashboard()
    {
        var today = DateTime.Today;
        var day = new DashboardData().Load(today, today);
        E2E.Log($"  dashboard today: bills={day.Bills} sales={day.Sales} direct={day.DirectSales} discount={day.Discount} gst={day.Gst} vat={day.Vat}");
        // If there were no bills today, every reconciliation below would compare zeros and pass
        // without proving anything.
        E2E.Check("there are bills today to reconcile", day.Bills > 0);

        // every figure the owner sees must be the figure the report window shows
        var report = await DailyReport<TORRAVIO.frmDailySaleRegister>();
        // The label text is parsed to a number and reformatted like the dashboard value, so text
        // such as "12" and the integer 12 compare equal.
        E2E.CheckEq("dashboard bills = Daily Sale Register bills", E2E.Num(Lbl(report, "lblBills")).ToString("0"), day.Bills.ToString());
        E2E.CheckEq("dashboard sales = Daily Sale Register total", E2E.Num(Lbl(report, "lblTotalSale")).ToString("0.00"), day.Sales.ToString("0.00"));
        await E2E.CloseAll();

        var direct = await DailyReport<TORRAVIO.frmDailyDirectsale>();
        E2E.CheckEq("dashboard direct sales = Daily Direct Sale total", E2E.Num(Lbl(direct, "lblTotalSale")).ToString("0.00"), day.DirectSales.ToString("0.00"));
        await E2E.CloseAll();

        var items = await DailyReport<TORRAVIO.frmDailyItemwiseSaleRegister>();
        // With up to 8 TopItems, their quantity sum is compared with the sum of the grid's Qty
        // column. With more than 8, the expected side becomes the literal n/a text instead of a
        // sum.
        E2E.CheckEq("dashboard item quantity = Daily Item-wise register quantity", GridSum(items, "dgvSaleRegister", "Qty").ToString("0.##"),
            day.TopItems.Count <= 8 ? day.TopItems.Sum(i => i.Qty).ToString("0.##") : "n/a (more than 8 items)");
        await E2E.CloseAll();

        // The month range runs from the 1st of the current month to today; on the 17th it covers
        // days 1 to 17.
        var month = new DashboardData().Load(new DateTime(today.Year, today.Month, 1), today);
        var monthly = await MonthlyReport<TORRAVIO.frmMonthlySaleRegister>();
        var grid = E2E.C<DataGridView>(monthly, "dgvSaleRegister");
        // Keeps only the Grand Total cells that parse as invariant-culture numbers and drops blank
        // or text cells, so the last value left is the report's total row.
        var totalRows = Enumerable.Range(0, grid.Rows.Count).Select(i => Convert.ToString(grid.Rows[i].Cells["Grand Total"].Value))
            .Where(v => double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
            .Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        var overall = totalRows.Count == 0 ? 0 : totalRows.Last();
        // Needs at least one bill row besides the total, and the bill rows must sum to the total
        // within 0.005. For example, rows 100 and 250.50 with a total of 350.50 pass.
        E2E.Check("Monthly Sale Register total row = its bill rows",
            totalRows.Count > 1 && Math.Abs(totalRows.Take(totalRows.Count - 1).Sum() - overall) < 0.005);
        E2E.CheckEq("dashboard this month = Monthly Sale Register total", overall.ToString("0.00"), month.Sales.ToString("0.00"));
        await E2E.CloseAll();

        // internal consistency
        E2E.CheckEq("payment split adds up to sales", day.Sales.ToString("0.00"), day.Payments.Sum(p => p.Amount).ToString("0.00"));
        E2E.CheckEq("table + direct = all bills", day.Bills, day.TableBills + day.DirectBills);
        E2E.CheckEq("daily bars add up to the period", month.Sales.ToString("0.00"), month.Days.Sum(d => d.Amount).ToString("0.00"));
        // A date five years back serves as a day with no bills. Its average bill must come out as
        // 0 even though there are no bills to divide by.
        var none = new DashboardData().Load(today.AddYears(-5), today.AddYears(-5));
        E2E.Check("a day without bills shows zeros", none.Bills == 0 && none.Sales == 0 && none.AverageBill == 0);

        // the Home screen itself
        var exiting = typeof(TORRAVIO.MenuTest).GetField("exiting", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var menu = await E2E.Open<MenuTest>(new Window());
        // Waits before the cards are read, so the Home screen has time to fill its dashboard.
        await E2E.Idle(800);
        var view = E2E.C<DashboardView>(menu, "dashboard");
        // The expected text goes through DashboardView.Money, so it is formatted exactly as the
        // view formats it.
        E2E.CheckEq("Home: sales card", DashboardView.Money(day.Sales), E2E.C<TextBlock>(view, "lblSales").Text);
        E2E.CheckEq("Home: bills card", day.Bills.ToString(), E2E.C<TextBlock>(view, "lblBills").Text);
        E2E.Check("Home: payment split shown to the admin", view.ShowPayments);
        // Checking the This month option must switch the sales card to the month total computed
        // earlier.
        await E2E.Do("dashboard: This month", () => E2E.C<RadioButton>(view, "rngMonth").IsChecked = true);
        E2E.CheckEq("Home: This month sales", DashboardView.Money(month.Sales), E2E.C<TextBlock>(view, "lblSales").Text);

        // a non-admin never sees the payment mix split
        exiting.SetValue(menu, true);
        await E2E.Close(menu);
        // The current id is read through LoginAutoID and written back to the private UserAutoID in
        // the finally block, so later scenarios run as the original user even if opening or
        // checking the second menu throws.
        var userId = typeof(ClsUtility).GetField("UserAutoID", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        var saved = ClsUtility.LoginAutoID;
        try
        {
            // Id 2 stands in for a non-admin user, for whom ShowPayments must be false.
            userId.SetValue(null, 2);
            var menu2 = await E2E.Open<MenuTest>(new Window());
            await E2E.Idle(500);
            E2E.Check("other users: payment split hidden", !E2E.C<DashboardView>(menu2, "dashboard").ShowPayments);
            exiting.SetValue(menu2, true);
            await E2E.Close(menu2);
        }
        finally { userId.SetValue(null, saved); }
    }

    /// <summary>
    /// Relies on earlier scenarios having saved KOTs, direct sales and table bills today.
    /// </summary>
    static async Task Qsr()
    {
        E2E.Check("schema has S2 (version 3 or later)", E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")) >= 3);
        // Both halves are needed: no KOT may lack DineIn or OpenedAt, and at least one KOT must
        // exist, so an empty table cannot pass.
        E2E.Check("S2 order types recorded by the earlier scenarios: KOTs are DineIn with a time",
            E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=1 and (OrderType<>'DineIn' or OrderType is null or OpenedAt is null)")) == 0 &&
            E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=1")) > 0);
        E2E.Check("S2: legacy direct sale recorded as Direct", E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2 and OrderType='Direct'")) > 0);
        E2E.Check("S2: table bills recorded as DineIn", E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3 and TableIDNo>0 and OrderType='DineIn'")) > 0);

        // ---- counter mode: one tap to Save takes a whole bill --------------
        var beforeBills = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2"));
        var qsr = await E2E.Open<frmQsrSale>();
        await E2E.Idle(300);
        E2E.CheckEq("counter mode title", "COUNTER SALE", qsr.Title);
        E2E.Check("counter mode: no table bar", !E2E.C<Panel>(qsr, "pnlTable").IsVisible);
        E2E.Check("counter mode: served-by preselected", E2E.C<ComboBoxEx>(qsr, "cmbwaiter").SelectedIndex >= 0);
        // A group tile must be tapped first, so that panel5 holds that group's item tiles.
        await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel4"), "Starters"), "QSR: group Starters");
        await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel5"), "Paneer Tikka"), "QSR: item Paneer Tikka");
        await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel5"), "Veg Soup"), "QSR: item Veg Soup");
        // 250 + 120 = 370, and 5 % on top gives 388.5. The amount field is expected to read 389.
        E2E.CheckEq("QSR amount (legacy formula + GST from the HSN rates, R-D15): 250 + 120 + 5 %", 389, (double)E2E.Num(E2E.GetText(qsr, "txtamt")));
        E2E.Snap(qsr, "qsr_counter_sale");

        var save = E2E.C<Button>(qsr, "btnSave");
        await E2E.Do("QSR: Save", () =>
        {
            // Raising ButtonBase.ClickEvent runs the button's Click handlers the way a tap would.
            save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save));
        });
        await E2E.Idle(300);
        await E2E.Do("QSR: second tap on Save right after", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        // The form counts the saves it ignores; the tap right after the save must be the only one
        // counted.
        E2E.CheckEq("duplicate tap ignored", 1, qsr.IgnoredSaves);
        E2E.CheckEq("exactly one new sale saved", beforeBills + 1, (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2")));

        // The newest direct-sale row by ID is taken to be the sale just saved.
        var row = E2E.Q("select top 1 GrandTotal, TableIDNo, OrderType, OpenedAt from tblTranMaster where TranType=2 order by ID desc").Rows[0];
        E2E.CheckEq("QSR sale total stored", 389, (double)E2E.Num(row["GrandTotal"]));
        E2E.CheckEq("QSR sale has no table", 0, (double)E2E.Num(row["TableIDNo"]));
        E2E.CheckEq("QSR sale recorded as QSR", "QSR", Convert.ToString(row["OrderType"]));
        // OpenedAt must be a DateTime within 10 minutes of now; a DBNull value fails the pattern
        // match.
        E2E.Check("QSR sale time recorded", row["OpenedAt"] is DateTime t && (DateTime.Now - t).TotalMinutes < 10);

        // the screen is already fresh for the next customer — and it is still counter mode
        var next = E2E.Win<TORRAVIO.frmDirectSale>();
        // After the save, a different frmDirectSale instance must be open and must still be in
        // counter mode.
        E2E.Check("next order opens in counter mode", next != null && next != qsr && next.IsCounterSale && next.Title == "COUNTER SALE");

        // ---- an empty order and a back-to-back tap both do nothing ---------
        E2E.AnswerWhen("Please", DialogResult.OK);
        E2E.AnswerWhen("Are you sure", DialogResult.No);
        var nextSave = E2E.C<Button>(next, "btnSave");
        await E2E.Do("QSR: Save an empty order", () => nextSave.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, nextSave)));
        await E2E.Do("QSR: Save again at once", () => nextSave.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, nextSave)));
        E2E.AnswerWhen("Please", null); E2E.AnswerWhen("Are you sure", null);
        // A tap that only produced a validation message must not leave the next tap counted as
        // ignored.
        E2E.CheckEq("after a validation message the next tap is not ignored", 0, next.IgnoredSaves);
        // The count must still equal the baseline plus the one QSR sale.
        E2E.CheckEq("an empty order saves nothing", beforeBills + 1, (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2")));

        // ---- build an order with repeat taps on one item -------------------
        await E2E.Click(Tile(E2E.C<Panel>(next, "panel4"), "Starters"), "QSR: group Starters (repeat taps)");
        // Four taps on the same tile must merge into one grid line rather than four.
        for (var i = 0; i < 4; i++) await E2E.Click(Tile(E2E.C<Panel>(next, "panel5"), "Paneer Tikka"), $"QSR: Paneer Tikka tap {i + 1}");
        await E2E.Idle(300);
        var grid = E2E.C<DataGridView>(next, "dgvPurchase1");
        E2E.CheckEq("repeat taps: one line for the item", 1, grid.Rows.Count);
        // Column 5 is read by position as the quantity, so reordering the grid's columns breaks
        // this check.
        E2E.CheckEq("repeat taps: quantity 4", "4", Convert.ToString(grid.Rows[0].Cells[5].Value));
        // 4 x 250 = 1000, and 5 % GST on top gives exactly 1050.
        E2E.CheckEq("repeat taps: amount 4 x 250 + 5 % GST", 1050, (double)E2E.Num(E2E.GetText(next, "txtamt")));

        // the dashboard counts QSR bills as direct sales, so they reconcile with the reports
        var dash = new DashboardData().Load(DateTime.Today, DateTime.Today);
        E2E.CheckEq("dashboard counts the QSR sale as a direct sale",
            E2E.Num(E2E.Scalar("select sum(GrandTotal) from tblTranMaster where TranType=2 and BillDate=" + DashboardData.Jet(DateTime.Today))).ToString("0.00"),
            dash.DirectSales.ToString("0.00"));
        await E2E.CloseAll();
    }

    // ---- probes ----------------------------------------------------------

    static async Task VatProbe()
    {
        // 1. Tax master: the legacy screen may refuse to create the VAT tax;
        //    if so it is added directly.
        E2E.AnswerWhen("not registered", DialogResult.No);
        // The "not registered" prompt is answered No before the tax master opens.
        var tw = await E2E.Open<frmTax>();
        E2E.SetText(tw, "txtTaxName", "VAT");
        E2E.SetText(tw, "txtTaxCode", "VAT");
        await E2E.Click(tw, "btnSave");
        await E2E.CloseAll();
        // The fallback insert ensures that the lookup of the VAT TaxCode below finds a row.
        if (E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='VAT'")) == 0)
        {
            E2E.Log("  FINDING: legacy frmTax refused to create the VAT tax (inverted 'more than 4 taxes' check); added directly for the probe");
            Exec("insert into tblGSTTax (TaxName, TaxCode, Status) values ('VAT', 'VAT', 1)");
        }

        // 2. HSN
        var hw = await E2E.Open<frmHSN>();
        E2E.SetText(hw, "txtHSNName", "Liquor (TEST)");
        E2E.SetText(hw, "txtHSNCode", "2208");
        await E2E.Click(hw, "btnSave");
        await E2E.CloseAll();
        // Both IDs are looked up by code, because the rate form's combos are set by database ID.
        var hsnLiq = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='2208'"));
        var vatId = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxCode='VAT'"));

        // 3. A VAT rate for the liquor HSN
        var rw = await E2E.Open<frmRate>();
        await E2E.Do("frmRate: HSN 2208 / VAT", () =>
        {
            E2E.C<ComboBoxEx>(rw, "cmbHSNCode").SelectedValue = hsnLiq;
            E2E.C<ComboBoxEx>(rw, "cmbTaxCode").SelectedValue = vatId;
        });
        // The liquor HSN gets a 20 % VAT rate, which the KOT and bill logs below show applied, or
        // not, to the beer item.
        E2E.SetText(rw, "txtTaxPercentage", "20");
        await E2E.Click(rw, "btnSave");
        await E2E.CloseAll();

        // 4. A liquor item with that HSN
        var iw = await E2E.Open<frmItem>();
        await E2E.Do("frmItem: group 'Main Course'", () => E2E.C<TextBox>(iw, "txtGroupName").Text = "Main Course");
        var gridg = E2E.C<DataGridView>(iw, "dgvGroup");
        // Selects the row whose second cell is "Main Course"; First throws if the group was not
        // found in the grid.
        await E2E.GridClick(iw, "dgvGroup", 1, Enumerable.Range(0, gridg.Rows.Count).First(r => Convert.ToString(gridg.Rows[r].Cells[1].Value) == "Main Course"), true);
        E2E.SetText(iw, "txtItemName", "Beer TEST");
        E2E.SetText(iw, "txtRate", "300");
        // The item form's HSN combo takes the code string, unlike the rate form, which takes the
        // ID.
        await E2E.Do("frmItem: HSN 2208", () => E2E.C<ComboBoxEx>(iw, "cmbHSN").SelectedValue = "2208");
        await E2E.Click(iw, "btnSave");
        await E2E.CloseAll();

        // The probe only logs what the forms stored; nothing in this method asserts.
        E2E.LogTable("select t.TaxName, t.TaxCode, h.HSNCode, r.TaxPercentage from tblTax_Rate r, tblGSTTax t, tblTax_HSN h where r.TaxCode=t.ID and r.HSNCode=h.ID");
        E2E.LogTable("select ID, ItemName, Rate, HSNCode, TaxID, ServiceChargeApplicable from tblItem");

        // 5. Two dine-in KOTs
        foreach (var table in new[] { "T1", "T2" })
        {
            var kw = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<Panel>(kw, "pnlTable"), table), $"frmKot: table {table}");
            // The waiter is chosen by looking up its ID in tblWaiter by name.
            await E2E.Do("frmKot: waiter Ramesh", () => E2E.C<ComboBoxEx>(kw, "cmbwaiter").SelectedValue = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Ramesh'")));
            await KotAddItem(kw, "Starters", "Paneer Tikka", 1);
            await KotAddItem(kw, "Main Course", "Beer TEST", 1);
            E2E.LogGrid(kw, "dgvPurchase", 20);
            E2E.Log($"  KOT {table} screen: amt={E2E.GetText(kw, "txtamt")} cgst={E2E.GetText(kw, "txtCGSTAmt")} sgst={E2E.GetText(kw, "txtSGSTAmt")}");
            await E2E.Click(kw, "btnSave");
            await E2E.CloseAll();
        }
        // Shows how the per-line CGST, SGST and IGST amounts were split for the KOTs just saved.
        E2E.LogTable("select T.BillNo, T.TableIDNo, TD.ItemID, TD.Qty, TD.Rate, TD.Amount, TD.CGSTPer, TD.CGSTAmt, TD.SGSTPer, TD.SGSTAmt, TD.IGSTPer, TD.IGSTAmt from tblTranMaster T, tblTranDetail TD where TD.TranID=T.ID and T.TranType=1");

        // 6. Separate VAT bill prompt: Yes vs No
        foreach (var (table, answer) in new[] { ("T1", DialogResult.Yes), ("T2", DialogResult.No) })
        {
            E2E.Log($"  ======== bill {table}, separate VAT bill answered {answer}");
            // The answer applies only while this table's bill is saved, and it is cleared before
            // the windows close.
            E2E.AnswerWhen("Vat Item", answer);
            var sw = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<Panel>(sw, "pnlTableButtons"), table), $"frmTableWiseSale: table {table}");
            E2E.LogGrid(sw, "dgvPurchase", 20);
            LogSaleTotals(sw);
            E2E.Snap(sw, "vatprobe_" + table);
            await E2E.Click(sw, "btnCash");
            // The highest ID before saving limits the two queries below to the rows this bill
            // created, including any separate VAT bill.
            var before = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            await E2E.Click(sw, "btnSave");
            E2E.LogTable($"select ID, BillNo, TableIDNo, SubTotal, GrandTotal, disamt, serv, PaymentMode, TranType from tblTranMaster where ID>{before} order by ID");
            E2E.LogTable($"select TranID, ItemID, Qty, Rate, Amount, CGSTAmt, SGSTAmt, IGSTPer, IGSTAmt from tblTranDetail where TranID>{before} order by TranID, ID");
            E2E.AnswerWhen("Vat Item", null);
            await E2E.CloseAll();
        }
        // Logs the bill number counters after both bills, to show which series each bill used.
        E2E.LogTable("select Type, BillNo from tblBillNo");
    }
}
