/*
 * Drives the report and inventory screens end to end and checks what they display against direct
 * database queries on today's transactions. DailyReport and MonthlyReport are shared drivers: each
 * opens a window of the requested type, triggers its show action, logs the grid, optionally prints
 * and closes the viewer, and returns the window so callers can compare its labels with SQL totals.
 * ReportsScenario walks the report screens in turn and calls CloseAll after each, so no window
 * carries over to the next one. DeleteBill removes one bill through the delete register and checks
 * the backup tables. InventoryScenario creates a raw material item, buys and issues it, then opens
 * the stock and purchase reports.
 */
namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Shared driver for the daily report windows; pick runs before Show so a caller can first
    /// choose a table or waiter tile, print sends the report to the viewer and closes it, and drill
    /// double-clicks the second grid row to open a detail window.
    /// </summary>
    static async Task<T> DailyReport<T>(Func<T, Task>? pick = null, bool print = true, bool drill = true)
        where T : Window, new()
    {
        var w = await E2E.Open<T>();
        // The optional callback gets the freshly opened window, so any filter it sets is in place
        // before Show queries the data.
        if (pick != null) await pick(w);
        await E2E.Click(w, "btnShow");
        // Reads the currently open window of this type if one is found and falls back to the
        // opened instance otherwise, so the grid and label reads below target whichever window is
        // now showing.
        w = E2E.Win<T>() ?? w;
        if (Has(w, "dgvSaleRegister")) E2E.LogGrid(w, "dgvSaleRegister", 30);
        if (Has(w, "lblBills"))
            E2E.Log($"  lblBills={Lbl(w, "lblBills")} lblTotalSale={Lbl(w, "lblTotalSale")}");
        // Both the print flag and the presence of a Print button are required, so screens without
        // one still complete the run.
        if (print && Has(w, "btnPrint"))
        {
            await E2E.Click(w, "btnPrint");
            await CloseNewest<frmReportviewer>();
        }
        // Requires more than one row because the double-click below targets row index 1; a grid
        // with only one row skips the drill step.
        if (drill && Has(w, "dgvSaleRegister") &&
            E2E.C<TORRAVIO.Controls.DataGridView>(w, "dgvSaleRegister").Rows.Count > 1)
        {
            // The window count before and after the double-click shows whether the drill-down
            // opened anything; the drilled != w test stops the report window itself from being
            // logged and closed.
            var before = E2E.OpenWindows().Count();
            await E2E.GridClick(w, "dgvSaleRegister", 1, 1, doubleClick: true);   // double-click drill-down
            var drilled = E2E.OpenWindows().LastOrDefault();
            if (E2E.OpenWindows().Count() > before && drilled != null && drilled != w)
            {
                E2E.Log($"  drill-down opened {drilled.GetType().Name}");
                if (drilled is frmitemSaleDetails)
                    E2E.LogGrid(drilled, "dgvSaleRegister", 20);
                E2E.Snap(drilled, $"drill_{typeof(T).Name}");
                await E2E.Close(drilled);
            }
        }
        return w;
    }

    /// <summary>
    /// Shared driver for the monthly registers: selects a month, logs the resulting date range,
    /// shows the data through whichever button the screen offers, then logs, snapshots and
    /// optionally prints.
    /// </summary>
    static async Task<T> MonthlyReport<T>(bool print = true) where T : Window, new()
    {
        var w = await E2E.Open<T>();
        if (Has(w, "txtYear")) E2E.Log("  year: " + E2E.GetText(w, "txtYear"));
        // A month button has to be pressed before Show, since the logged txtDate/txtDateTo range
        // comes from it.
        await E2E.Click(w, "btnoct");                     // month button
        E2E.Log($"  period: {E2E.GetText(w, "txtDate")} - {E2E.GetText(w, "txtDateTo")}");
        // Some screens have a btnShow that exists but is hidden, so visibility is checked before
        // falling back to btnview.
        if (Has(w, "btnShow") && E2E.C<System.Windows.Controls.Button>(w, "btnShow").IsVisible)
            await E2E.Click(w, "btnShow");
        else if (Has(w, "btnview"))
            await E2E.Click(w, "btnview");
        w = E2E.Win<T>() ?? w;
        E2E.LogGrid(w, "dgvSaleRegister", 30);
        E2E.Snap(w, typeof(T).Name);
        if (print && Has(w, "btnPrint"))
        {
            await E2E.Click(w, "btnPrint");
            await CloseNewest<frmReportviewer>();
        }
        return w;
    }

    /// <summary>
    /// Adds up the numeric values in one column across every grid row; a null or unparseable cell
    /// is skipped instead of failing, e.g. cells "12", "" and "3.5" give 15.5.
    /// </summary>
    static double GridSum(Window w, string grid, string column)
    {
        var g = E2E.C<TORRAVIO.Controls.DataGridView>(w, grid);
        double sum = 0;
        // Uses NumberStyles.Any with the invariant culture, so "1,200.50" reads as 1200.5 whatever
        // the machine's locale is.
        for (int r = 0; r < g.Rows.Count; r++)
            if (double.TryParse(Convert.ToString(g.Rows[r].Cells[column].Value),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var v)) sum += v;
        return sum;
    }

    private static async Task ReportsScenario()
    {
        // Invariant culture keeps the date month-first, which is the order the #...# date literals
        // in the queries below expect.
        var today = DateTime.Now.ToString("MM/dd/yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
        // The expected figures come from the same filter the sale reports are compared against
        // (today's date, TranType 2 or 3); the expected values are computed before any report
        // window opens.
        var daySales = E2E.Num(E2E.Scalar(
            $"select sum(GrandTotal) from tblTranMaster where BillDate=#{today}# and TranType in (2,3)"));
        var dayBills = (int)E2E.Num(E2E.Scalar(
            $"select count(*) from tblTranMaster where BillDate=#{today}# and TranType in (2,3)"));
        E2E.LogTable($"select ID,BillNo,TableIDNo,WaiterID,SubTotal,disamt,GrandTotal,TranType,PaymentMode from tblTranMaster where BillDate=#{today}# order by ID");
        E2E.Log($"  expected from DB: bills={dayBills} sales={daySales}");

        // The daily register's bill count and total labels must equal the database count and sum
        // computed above.
        var sr = await DailyReport<frmDailySaleRegister>();
        E2E.CheckEq("daily sale register: bills", dayBills, Lbl(sr, "lblBills"));
        E2E.CheckEq("daily sale register: total", daySales, Lbl(sr, "lblTotalSale"));
        await E2E.Click(sr, "btnExport", "frmDailySaleRegister: Excel export");
        var xlsx = System.IO.Path.Combine(AppPaths.DataPath, "Exports", "Report.xls");
        // The export file is only checked when an Excel COM ProgID is registered; without one the
        // check is logged as not applicable. The file also has to be written within the last two
        // minutes, so an old export cannot pass.
        if (Type.GetTypeFromProgID("Excel.Application") == null)
            E2E.Log($"  N/A  Excel export file written [Microsoft Excel not installed - legacy shows 'Please Install Excel First']");
        else
            E2E.Check("Excel export file written",
                System.IO.File.Exists(xlsx) && System.IO.File.GetLastWriteTime(xlsx) > DateTime.Now.AddMinutes(-2), xlsx);
        await E2E.CloseAll();

        await DailyReport<frmSaleRegister>();
        await E2E.CloseAll();

        var di = await DailyReport<frmDailyItemwiseSaleRegister>(print: false);
        // The item-wise grid's Qty column, summed with GridSum, must equal the quantity summed
        // over the detail lines of today's billed transactions.
        var diQty = E2E.Num(E2E.Scalar(
            $"select sum(TD.Qty) from tblTranMaster T,tblTranDetail TD where T.ID=TD.TranId and T.BillDate=#{today}# and T.TranType in (2,3)"));
        E2E.CheckEq("daily item-wise: total qty = billed qty in DB", diQty, GridSum(di, "dgvSaleRegister", "Qty"));
        await E2E.CloseAll();
        await DailyReport<frmItemwiseSaleRegister>(print: false);
        await E2E.CloseAll();

        // Each table tile is selected by name and the report total is compared with a sum filtered
        // by that table's ID, looked up from tblTableName; only T2 also runs the drill-down.
        foreach (var table in new[] { "T1", "T2", "T3" })
        {
            var tid = (int)E2E.Num(E2E.Scalar($"select ID from tblTableName where TableName='{table}'"));
            var tw = await DailyReport<frmDailyTablewiseSaleRegister>(
                async w => await E2E.Click((System.Windows.Controls.Primitives.ButtonBase)Tile(
                    E2E.C<System.Windows.Controls.Panel>(w, "pnlTable"), table), $"table-wise: tile {table}"),
                print: false, drill: table == "T2");
            E2E.CheckEq($"daily table-wise {table}: total",
                E2E.Num(E2E.Scalar($"select sum(GrandTotal) from tblTranMaster where BillDate=#{today}# and TranType in (2,3) and TableIDNo={tid}")),
                Lbl(tw, "lblTotalSale"));
            await E2E.CloseAll();
        }
        await DailyReport<frmTablewiseSaleRegister>(
            async w => await E2E.Click((System.Windows.Controls.Primitives.ButtonBase)Tile(
                E2E.C<System.Windows.Controls.Panel>(w, "pnlTable"), "T1"), "table-wise register: tile T1"),
            print: false, drill: false);
        await E2E.CloseAll();

        // Same check per waiter: the tile is picked by waiter name and the total compared with a
        // sum filtered by that waiter's ID from tblWaiter.
        foreach (var waiter in new[] { "Ramesh", "Suresh" })
        {
            var wid = (int)E2E.Num(E2E.Scalar($"select ID from tblWaiter where WaiterName='{waiter}'"));
            var ww = await DailyReport<frmDailyWaiterwiseSaleRegister>(
                async w => await E2E.Click((System.Windows.Controls.Primitives.ButtonBase)Tile(
                    E2E.C<System.Windows.Controls.Panel>(w, "pnlTable"), waiter), $"waiter-wise: tile {waiter}"),
                drill: false);
            E2E.CheckEq($"daily waiter-wise {waiter}: total",
                E2E.Num(E2E.Scalar($"select sum(GrandTotal) from tblTranMaster where BillDate=#{today}# and TranType in (2,3) and WaiterID={wid}")),
                Lbl(ww, "lblTotalSale"));
            await E2E.CloseAll();
        }

        // Records how many silent messages exist before the KOT report opens, so only messages
        // raised during this report are scanned for the "no row at position" error.
        var logged = MessageBox.SilentLog.Count;
        var kot = await DailyReport<frmDailyKOTREPORT>();     // drills into the first KOT table
        E2E.Check("DEF-013: opening a table KOT from the KOT report shows no error",
            !MessageBox.SilentLog.Skip(logged).Any(m => m.Contains("no row at position")));
        // The KOT count is compared with transactions of TranType 1 only, unlike the sale reports,
        // which use TranType 2 and 3.
        E2E.CheckEq("daily KOT report: KOT count",
            E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where BillDate=#{today}# and TranType=1")),
            Lbl(kot, "lblBills"));
        await E2E.CloseAll();

        // The direct-sale total is checked against TranType 2 alone.
        var ds = await DailyReport<frmDailyDirectsale>();
        E2E.CheckEq("daily direct sale: total",
            E2E.Num(E2E.Scalar($"select sum(GrandTotal) from tblTranMaster where BillDate=#{today}# and TranType=2")),
            Lbl(ds, "lblTotalSale"));
        await E2E.CloseAll();

        // date-wise kot report / itemwise sale tablewise
        var dk = await E2E.Open<frmDateWisekotReport>();
        await E2E.Click(dk, "btnShow");
        E2E.LogGrid(dk, "dgvSaleRegister", 20);
        E2E.Log("  lblBills=" + E2E.GetText(dk, "lblBills"));
        await E2E.CloseAll();
        await DailyReport<frmItemsaleTablewise>(print: false, drill: false);
        await E2E.CloseAll();

        // ---- monthly sale registers ----
        await MonthlyReport<frmMonthlySaleRegister>();
        await E2E.CloseAll();
        await MonthlyReport<CASHfrmMonthlySaleRegister>();
        await E2E.CloseAll();
        await MonthlyReport<CREDITfrmMonthlySaleRegister>();
        await E2E.CloseAll();
        await MonthlyReport<frmMonthlySaleGST>();
        await E2E.CloseAll();
        // Opened with print off, since the delete register is also driven by DeleteBill.
        await MonthlyReport<frmDeleteMonthlySaleRegister>(print: false);
        await E2E.CloseAll();

        // ---- takeaway / royalty ----
        var ta = await E2E.Open<frmTakeAwayReport>();
        // Date-wise filtering is switched on before btnShowData is pressed.
        E2E.SetChecked(ta, "chkDateWise", true);
        await E2E.Click(ta, "btnShowData");
        E2E.LogGrid(ta, "dgvCustomerReport", 20);
        await E2E.CloseAll();
        var cr = await E2E.Open<frmCstRoyalityRpt>();
        E2E.LogGrid(cr, "dgvCstRoyalityPnt", 20);
        await E2E.CloseAll();
    }

    /// <summary>
    /// Deletes bill number 5 through the delete register; it relies on that bill existing in the
    /// selected month with exactly two detail lines, which the backup-detail count below expects.
    /// </summary>
    private static async Task DeleteBill()
    {
        var dr = await E2E.Open<frmDeleteMonthlySaleRegister>();
        await E2E.Click(dr, "btnoct");
        await E2E.Click(dr, "btnview");
        var g = E2E.C<TORRAVIO.Controls.DataGridView>(dr, "dgvSaleRegister");
        // The ID is read from the grid row before deleting, because the row is gone from the
        // database afterwards and the checks below query by that ID.
        var row = FindRow(g, "Bill No", "5");
        var id = (int)E2E.Num(g.Rows[row].Cells["ID"].Value);
        E2E.Log(
            $"  deleting bill '5' (ID {id}), DELETE column index {g.Columns["DELETE"]?.Index}");
        // Column 11 is clicked as the DELETE checkbox; the following check confirms the row turned
        // red, which shows the click marked the row.
        await E2E.GridClick(dr, "dgvSaleRegister", dataCol: 11, row: row);   // col 11 = DELETE checkbox
        E2E.CheckEq("row marked red for delete", "Red", g.Rows[row].DefaultCellStyle.BackColor.Name);
        await E2E.Click(dr, "btnExport", "frmDeleteMonthlySaleRegister: DELETE");

        // The reason window is handled only when one is open after the delete action, and is
        // submitted with a fixed reason text.
        var why = E2E.Win<ReasonWindow>();
        if (why != null) await E2E.Do("DELETE: reason", () => why.Submit("E2E: wrong bill"));
        E2E.LogTable("select ID,BillNo,GrandTotal,TranType from Backup_tblTranMaster");
        E2E.LogTable("select TranID,ItemID,Qty,Amount from Backup_tblTranDetail");
        // After deletion the bill must be absent from tblTranMaster and present once in the master
        // backup, with two lines in the detail backup.
        E2E.CheckEq("bill removed from tblTranMaster", 0, E2E.Scalar($"select count(*) from tblTranMaster where ID={id}"));
        E2E.CheckEq("bill copied to Backup_tblTranMaster", 1, E2E.Scalar($"select count(*) from Backup_tblTranMaster where ID={id}"));
        E2E.CheckEq("bill lines copied to Backup_tblTranDetail", 2, E2E.Scalar($"select count(*) from Backup_tblTranDetail where TranID={id}"));
        // Only logged, not checked: the number of detail lines still stored under the deleted
        // bill's TranID.
        E2E.Log($"  lines left in tblTranDetail for the deleted bill (legacy deletes 'where ID=' not 'TranID='): {E2E.Scalar($"select count(*) from tblTranDetail where TranID={id}")}");
        // The grid is logged from the current delete window if one is still open, otherwise from
        // the original reference.
        E2E.LogGrid(E2E.Win<frmDeleteMonthlySaleRegister>() ?? dr, "dgvSaleRegister", 20);
    }

    // ---------------- Inventory ----------------
    private static async Task InventoryScenario()
    {
        // frmItem: add a raw material item
        var itf = await E2E.Open<frmItem>();
        // The form is opened as itf, and every step below works through the alias raw.
        var raw = itf;
        await E2E.Do("frmItem: type group 'Raw Material'", () => E2E.C<System.Windows.Controls.TextBox>(raw, "txtGroupName").Text = "Raw Material");
        var dg = E2E.C<TORRAVIO.Controls.DataGridView>(raw, "dgvGroup");
        // Double-clicks the group row whose second cell matches "Raw Material" ignoring case;
        // First throws if the typed text left no such row in the grid.
        await E2E.GridClick(raw, "dgvGroup", dataCol: 1,
            row: Enumerable.Range(0, dg.Rows.Count).First(r => string.Equals(
                Convert.ToString(dg.Rows[r].Cells[1].Value), "Raw Material", StringComparison.OrdinalIgnoreCase)),
            doubleClick: true);
        // The group name is retyped in upper case after the row is picked, so the save uses this
        // spelling.
        await E2E.Do("frmItem: retype group as 'RAW MATERIAL'", () => E2E.C<System.Windows.Controls.TextBox>(raw, "txtGroupName").Text = "RAW MATERIAL");
        E2E.SetText(raw, "txtItemName", "Paneer Block");
        E2E.SetText(raw, "txtRate", "300");
        await E2E.Do("frmItem: select HSN 996331", () => E2E.C<TORRAVIO.Controls.ComboBoxEx>(raw, "cmbHSN").SelectedValue = "996331");
        await E2E.Do("frmItem: tick RAW MATERIAL", () => E2E.C<System.Windows.Controls.CheckBox>(raw, "chkRawMaterial").IsChecked = true);
        // Ticking the raw material box must make the unit panel visible before a unit can be
        // chosen.
        E2E.Check("unit panel shown for raw material", E2E.C<System.Windows.FrameworkElement>(raw, "panel1").Visible);
        await E2E.Do("frmItem: unit PACKETS", () => E2E.C<TORRAVIO.Controls.ComboBoxEx>(raw, "cmbUnit").SelectedIndex = 2);
        await E2E.Click(raw, "btnSave");
        E2E.LogTable("select ID,GroupID,ItemName,Rate,HSNCode,RawMaterial,ItemUnit from tblItem where RawMaterial=1");
        // Exactly one raw material item must exist after the save.
        E2E.CheckEq("raw material item created", 1, E2E.Scalar("select count(*) from tblItem where RawMaterial=1"));
        await E2E.CloseAll();

        // frmRawMaterial: purchase 10 x Paneer Block (300 each) + GST 5% -> totals/GST rows
        var rm = await E2E.Open<frmRawMaterial>();
        var cmbItem = E2E.C<TORRAVIO.Controls.ComboBoxEx>(rm, "cmbItem");
        E2E.Log($"  raw items in combo: {cmbItem.Items.Count}  shops: {E2E.C<TORRAVIO.Controls.ComboBoxEx>(rm, "cmbShop").Items.Count}");
        // Index 1 is taken as the new item; the logged code, unit, rate and tax fields show what
        // the selection filled in.
        await E2E.Do("frmRawMaterial: select item Paneer Block", () => cmbItem.SelectedIndex = 1);
        E2E.Log($"  code={E2E.GetText(rm, "txtCode")} unit={E2E.GetText(rm, "txtUnit")} rate={E2E.GetText(rm, "txtRate")} cgst={E2E.GetText(rm, "txtCgst")} sgst={E2E.GetText(rm, "txtSgst")} vat={E2E.GetText(rm, "VATPER")}");
        E2E.SetText(rm, "txtQty", "10");
        await E2E.Do("frmRawMaterial: select shop", () => E2E.C<TORRAVIO.Controls.ComboBoxEx>(rm, "cmbShop").SelectedIndex = 1);
        await E2E.Click(rm, "btnAdd");
        E2E.LogTable("select ID,item_Code,item_Description,Unit,Qty,DateOfPurchase,Amount,CgstAmount,SgstAmount,VATAMOUNT,Total,Shop_ID from tblRowMaterial");
        // Quantity 10 at rate 300 gives an amount of 3000; adding 5% GST (150) gives a total of
        // 3150.
        E2E.CheckEq("purchase amount = 10 x 300", 3000, E2E.Scalar("select Amount from tblRowMaterial"));
        E2E.CheckEq("purchase total incl. GST 5%", 3150, E2E.Scalar("select Total from tblRowMaterial"));
        // The form is looked up again after Add, so the grid read below and the issue steps act on
        // the window currently open.
        rm = E2E.Win<frmRawMaterial>();
        E2E.LogGrid(rm, "dgvRawMaterial", 20);

        // Issue tab
        await E2E.Click(rm, "btnNextTab");
        var cmbIssue = E2E.C<TORRAVIO.Controls.ComboBoxEx>(rm, "cmbBoxIssueItem");
        await E2E.Do("frmRawMaterial: select issue item", () => cmbIssue.SelectedIndex = 1);
        E2E.Log("  available qty: " + E2E.GetText(rm, "txtAvailqty") + " unit: " + E2E.GetText(rm, "txtIssuedUnit"));
        // All 10 bought units must be available before anything is issued; issuing 3 must leave 7.
        E2E.CheckEq("available qty before issue", "10", E2E.GetText(rm, "txtAvailqty"));
        E2E.SetText(rm, "txtIsuueQty", "3");
        await E2E.Click(rm, "btnIssue");
        E2E.LogTable("select * from tblIssuedItem");
        E2E.CheckEq("issued qty stored", 3, E2E.Scalar("select IssuedQty from tblIssuedItem"));
        E2E.LogGrid(rm, "dgvIssueItem", 20);
        // Selecting index 0 and then index 1 forces a real selection change, so the available
        // quantity is recalculated after the issue; setting index 1 again on its own might not
        // change anything.
        await E2E.Do("frmRawMaterial: select issue item again", () => { cmbIssue.SelectedIndex = 0; cmbIssue.SelectedIndex = 1; });
        E2E.CheckEq("available qty after issue", "7", E2E.GetText(rm, "txtAvailqty"));
        await E2E.Click(rm, "btnBack");

        // generate report
        await E2E.Click(rm, "btnGenRpt");
        E2E.LogGrid(rm, "dgvTotalReport", 20);
        E2E.Snap(rm, "rawmaterial_report");
        await E2E.CloseAll();

        // stock report + raw material sales/purchase
        var inv = await E2E.Open<INVENTORY>();
        await E2E.Click(inv, "btnShow");
        E2E.LogGrid(inv, "dgvSaleRegister", 20);
        await E2E.CloseAll();
        var pur = await E2E.Open<PURCHASE>();
        // Date-wise filtering is only set when the purchase screen has that checkbox.
        if (Has(pur, "chkDateWise")) E2E.SetChecked(pur, "chkDateWise", true);
        await E2E.Click(pur, "btnShow");
        E2E.LogGrid(pur, "dgvSaleRegister", 20);
        await E2E.CloseAll();
    }
}
