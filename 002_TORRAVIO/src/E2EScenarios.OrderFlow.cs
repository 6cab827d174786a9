/*
 * Drives the restaurant order flow through the real screens and checks both what they show and
 * what they save to the database. The scenarios assume they run in the order Kot, Serve, Sale,
 * Split, Direct. Later checks rely on rows, bill counters and table states left by earlier ones,
 * so running one alone or changing the order changes the expected counts. Kot opens KOTs on tables
 * T1 to T3 and edits one; Serve marks a T1 line; Sale bills T1 in cash and T2 by card; Split bills
 * T3 with an equal split and T1 in two parts; Direct saves a counter sale and edits the loyalty
 * row. After each save the window is fetched again with E2E.Win before more clicks.
 */
using TORRAVIO.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TORRAVIO;

/// <summary>
/// In-app end-to-end scenarios. They drive the real screens: open each form, click floor-plan
/// tiles, add rows through the keypad, check + save, then capture screenshots and log the saved rows.
/// </summary>
static partial class E2EScenarios
{
    // ===================================================================================
    //  Restaurant order flow: floor plan -> KOT -> serve -> sale.
    // ===================================================================================

    // ---- A. dine-in KOTs ------------------------------------------------------------
    static async Task Kot()
    {
        // plain KOT screen (table 0)
        var f = await E2E.Open<frmKot>(0, 0, "");
        // Logs the floor plan, the group tiles, the waiter list and the KOT number before anything
        // is clicked, so a failure later can be compared with the screen's starting state.
        E2E.Log("  tables: " + Tiles(E2E.C<Panel>(f, "pnlTable")));
        E2E.Log("  groups: " + Tiles(E2E.C<Panel>(f, "panel4")));
        // The combo reference is kept and reused for the waiter selection after the T1 tile is
        // clicked.
        var cmb = E2E.C<ComboBoxEx>(f, "cmbwaiter");
        E2E.Log($"  waiter combo: items={cmb.Items.Count} text='{cmb.Text}' value='{cmb.SelectedValue}'");
        E2E.Log("  KOT no shown: " + E2E.GetText(f, "txtKOT") + "  date: " + E2E.GetText(f, "txtdate"));


        // A table tile must be chosen before items are added, because the KOT is saved against the
        // selected table.
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTable"), "T1"), "frmKot: table tile T1");
        // The waiter is chosen by database ID, not by text: the ID is looked up by name in
        // tblWaiter, passed through E2E.Num and cast to int before it is assigned to
        // SelectedValue.
        await E2E.Do("frmKot: select waiter Ramesh", () => cmb.SelectedValue = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Ramesh'")));

        await KotAddItem(f, "Starters", "Paneer Tikka", 2);     // grid row 1
        E2E.Log("  items in Starters: " + Tiles(E2E.C<Panel>(f, "panel5")));
        await KotAddItem(f, "Starters", "Veg Soup", 1);         // row 2
        await KotAddItem(f, "Main Course", "Butter Naan", 1);   // row 3
        // Keypad edit on the naan line: select its row, press btndel2, then btnThree, so the
        // quantity typed over the line is 3.
        var g = E2E.C<DataGridView>(f, "dgvPurchase");
        // The naan row is found by its item name in Column5, so the keypad edit does not depend on
        // the order in which rows were added.
        int naan = FindRow(g, "Column5", "Butter Naan");
        await E2E.GridClick(f, "dgvPurchase", 5, naan);        // select the naan line
        await E2E.Click(f, "btndel2");
        await E2E.Click(f, "btnThree");
        // The quantity check comes after this click on another cell, so it reads the value once
        // focus has left the edited line.
        await E2E.GridClick(f, "dgvPurchase", 4, 0);           // click another cell
        E2E.LogGrid(f, "dgvPurchase", 20);
        // Expects "3" rather than the 1 the naan was added with; 3 x 45 = 135 is the naan share of
        // the 875 gross used later in Sale.
        E2E.CheckEq("KOT1 Butter Naan qty via keypad", "3", Convert.ToString(g.Rows[naan].Cells["Qty"].Value));
        E2E.Log($"  totals: amt={E2E.GetText(f, "txtamt")} cgst={E2E.GetText(f, "txtCGSTAmt")} sgst={E2E.GetText(f, "txtSGSTAmt")}");
        // KOT1 = Paneer Tikka (250 x2) + Veg Soup (120 x1) + Butter Naan (45 x3)
        E2E.CheckEq("KOT1 total on screen (legacy formula)", KotTotal((2, 250, 5), (1, 120, 5), (3, 45, 5)), E2E.GetText(f, "txtamt"));
        // The screenshot is taken before saving, so it shows the totals the save is based on.
        E2E.Snap(f, "kot1_before_save");
        await E2E.Click(f, "btnSave");

        // The master and detail tables are dumped after the first save so the log shows exactly
        // what one KOT writes.
        E2E.LogTable("select ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType from tblTranMaster", 30);
        E2E.LogTable("select ID,TranId,ItemID,Qty,Rate,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,Amount,kotdate,isbilled from tblTranDetail", 30);
        // Expects 3 detail rows in all, which holds only on an empty tblTranDetail, since the
        // count has no filter.
        E2E.CheckEq("KOT1 saved: 3 lines", 3, E2E.Scalar("select count(*) from tblTranDetail"));
        E2E.CheckEq("KOT1 table T1 now occupied", 1, E2E.Scalar("select Status from tblTableName where TableName='T1'"));
        // The checks treat tblBillNo Type=2 as the KOT counter; 1 after the first KOT assumes it
        // started at 0.
        E2E.CheckEq("KOT counter incremented", 1, E2E.Scalar("select BillNo from tblBillNo where Type=2"));
        // The window is fetched again after the save, and later steps use this reference rather
        // than the one from before the save.
        f = E2E.Win<frmKot>();
        E2E.Check("KOT screen refreshed after save", f != null);
        E2E.Log("  tables after KOT1: " + Tiles(E2E.C<Panel>(f, "pnlTable")));

        // the next customer = the next table tile
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTable"), "T2"), "frmKot: table tile T2");
        // The combo is read again from the current window, because f may now be a different
        // instance from the one read earlier.
        cmb = E2E.C<ComboBoxEx>(f, "cmbwaiter");
        await E2E.Do("frmKot: select waiter Suresh", () => cmb.SelectedValue = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Suresh'")));
        await KotAddItem(f, "Main Course", "Dal Makhani", 1);
        await KotAddItem(f, "Main Course", "Butter Naan", 2);        // 90
        // KOT2 on T2 is Dal Makhani 220 x1 plus Butter Naan 45 x2 = 310; Sale later expects 310 x
        // 1.05 = 325.5, rounded to 326.
        E2E.CheckEq("KOT2 total on screen", KotTotal((1, 220, 5), (2, 45, 5)), E2E.GetText(f, "txtamt"));
        await E2E.Click(f, "btnSave");

        f = E2E.Win<frmKot>();
        // KOT3 on T3 has no waiter selected; its gross is 240 + 220 = 460, which Split later bills
        // as 483.
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTable"), "T3"), "frmKot: table tile T3");
        await KotAddItem(f, "Starters", "Veg Soup", 2);              // 240
        await KotAddItem(f, "Main Course", "Dal Makhani", 1);        // 220
        await E2E.Click(f, "btnSave");
        E2E.LogTable("select ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType from tblTranMaster", 30);

        // Modify: open one of the running KOTs
        f = E2E.Win<frmKot>();
        // Modify opens the list of running KOTs; the check then requires pnlkotdetails to be
        // visible before a row is chosen.
        await E2E.Click(f, "btnModify");
        E2E.Check("modify: KOT list panel visible", E2E.C<FrameworkElement>(f, "pnlkotdetails").Visible);
        E2E.LogGrid(f, "dgvKotdetails", 20);
        // The KOT row is found by table name so the T1 KOT is opened regardless of its position in
        // the list.
        int a = FindRow(E2E.C<DataGridView>(f, "dgvKotdetails"), "TableName", "T1");
        await E2E.GridClick(f, "dgvKotdetails", 1, a, true);
        // The button caption switching to "&Update" is how the test confirms the screen loaded the
        // existing KOT rather than starting a new one.
        E2E.CheckEq("modify: Save button became Update", "&Update", E2E.C<System.Windows.Controls.Button>(f, "btnSave").Text);
        E2E.LogGrid(f, "dgvPurchase", 20);
        // Adding Veg Soup again to the opened KOT: the later query expects its quantity to become
        // 2 on the stored lines, so the added soup is expected to raise the existing line rather
        // than appear as a separate one.
        await KotAddItem(f, "Starters", "Veg Soup", 1);            // +120 on the same KOT
        // Modified KOT1 gross is 500 + 240 + 135 = 875, the same gross Sale expects for T1.
        E2E.CheckEq("modified KOT1 total", KotTotal((2, 250, 5), (2, 120, 5), (3, 45, 5)), E2E.GetText(f, "txtamt"));
        await E2E.Click(f, "btnSave");
        E2E.LogTable("select ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType from tblTranMaster", 30);
        E2E.LogTable("select ID,TranId,ItemID,Qty,Rate,CGSTAmt,SGSTAmt,Amount,isbilled from tblTranDetail order by TranId,ID", 30);
        // The table ID is looked up by name and used in the following queries, because
        // tblTranMaster stores the table by ID in TableIDNo.
        int t1Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='T1'"));
        // TranType=1 is the KOT row type in these queries; the stored GrandTotal must match the
        // same KotTotal value as the screen.
        E2E.CheckEq("modified KOT1 stored total", KotTotal((2, 250, 5), (2, 120, 5), (3, 45, 5)),
            E2E.Scalar($"select GrandTotal from tblTranMaster where TableIDNo={t1Id} and TranType=1"));
        E2E.CheckEq("modified KOT1 has Veg Soup qty 2", 2,
            E2E.Scalar($"select TD.Qty from tblTranDetail TD,tblTranMaster T,tblItem I where TD.TranId=T.ID and T.TableIDNo={t1Id} and TD.ItemID=I.ID and I.ItemName='Veg Soup'"));
        // A fresh window reference is fetched for the final tile log because the save may have
        // replaced the form.
        E2E.Log("  tables at end: " + Tiles(E2E.C<Panel>(E2E.Win<frmKot>(), "pnlTable")));
    }

    // ---- B. ORDER-SERVE -------------------------------------------------------------
    static async Task Serve()
    {
        // Serve runs after Kot and expects T1's modified KOT to be running.
        var f = await E2E.Open<frmOrderServe>();
        E2E.Log("  running tables: " + Tiles(E2E.C<Panel>(f, "pnlTable")));

        // Clicking the T1 tile loads that table's KOT lines into dgvServeOrder.
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTable"), "T1"), "frmOrderServe: table T1");
        E2E.Log("  label: " + E2E.GetText(f, "label4"));
        E2E.LogGrid(f, "dgvServeOrder", 20);

        var g = E2E.C<DataGridView>(f, "dgvServeOrder");
        // Expects 3 lines: Paneer Tikka, Veg Soup and Butter Naan, the merged soup counting once.
        E2E.Check("serve grid shows T1 KOT lines", g.Rows.Count == 3, "rows=" + g.Rows.Count);
        // service column (index 9)
        await E2E.GridClick(f, "dgvServeOrder", 9, 0);
        E2E.LogGrid(f, "dgvServeOrder", 20);
        // The status is read by column name from row 0 after the click.
        E2E.CheckEq("first line shows SERVED after click", "SERVED", Convert.ToString(g.Rows[0].Cells["Serve Status"].Value));
        // A second click on the same cell; its result is only logged through the dump of
        // ServeOrder and Order_ServeTime, not checked.
        await E2E.GridClick(f, "dgvServeOrder", 9, 0);
        E2E.LogTable("select ID,TranId,ItemID,Qty,ServeOrder,Order_ServeTime from tblTranDetail order by ID", 30);
        E2E.Snap(f, "serve");
    }

    // ---- C. Table-wise Sale: T1 cash (CA1), T2 card ----------------------------------
    static void LogSaleTotals(Window s)
    {
        // Logs the same named boxes for each sale screen. It is passed frmTableWiseSale,
        // SPLITfrmTableWiseSale and TableWiseSplitSale windows, so each of those screens is
        // expected to have controls with these names.
        E2E.Log($"  totals: TotalAmount={E2E.GetText(s, "txtTotalAMount")} GST={E2E.GetText(s, "GSTAMT")} VAT={E2E.GetText(s, "VATAMOUNT")} disper={E2E.GetText(s, "txtdisper")} disamt={E2E.GetText(s, "txtdisamt")} SERV={E2E.GetText(s, "SERV")} servgst={E2E.GetText(s, "servgst")} AMOUNT={E2E.GetText(s, "txtamt")}");
    }

    /// <summary>
    /// Sale depends on Kot: T1 must hold the modified KOT (gross 875) and T2 the 310 KOT, and the
    /// bill counters must still be at 0.
    /// </summary>
    static async Task Sale()
    {
        // every "not registered" prompt gets the answer "No": we stay on this screen
        E2E.AnswerWhen("not registered", DialogResult.No);
        // Table IDs are looked up once and reused in every later query on the master table.
        int t1Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='T1'"));
        int t2Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='T2'"));
        // The two zeros are passed straight to E2E.Open; the same pair opens the split screens as
        // well.
        var f = await E2E.Open<frmTableWiseSale>(0, 0);
        E2E.Log("  running tables: " + Tiles(E2E.C<Panel>(f, "pnlTableButtons")));
        // Save starts disabled; the check after btnCash confirms choosing a payment mode enables
        // it.
        E2E.Check("Save disabled until a payment mode is chosen", !E2E.C<System.Windows.Controls.Button>(f, "btnSave").IsEnabled);

        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTableButtons"), "T1"), "frmTableWiseSale: table T1");
        E2E.LogGrid(f, "dgvPurchase", 20);
        LogSaleTotals(f);
        // gross (qty x rate): 250*2 + 120*2 + 45*3 = 875
        double gross = 875;
        // Gross is qty x rate with no tax: 500 + 240 + 135 = 875.
        E2E.CheckEq("T1 total amount (qty*rate)", gross, E2E.GetText(f, "txtTotalAMount"));
        // GST at 5%: 875 x 5 / 100 = 43.75, rounded away from zero to 44.
        E2E.CheckEq("T1 GST (CGST+SGST, rounded)", Math.Round(gross * 5 / 100, MidpointRounding.AwayFromZero), E2E.GetText(f, "GSTAMT"));
        // Bill amount: 875 x 1.05 = 918.75, rounded to 919.
        E2E.CheckEq("T1 bill amount = sum of KOT line totals", Math.Round(gross * 1.05, MidpointRounding.AwayFromZero), E2E.GetText(f, "txtamt"));
        // The waiter is expected to come from the running KOT, which Kot saved with Ramesh.
        E2E.CheckEq("waiter of the running KOT selected", "Ramesh", E2E.C<ComboBoxEx>(f, "cmbwaiter").Text);
        // The discount box is cleared before typing so the typed 10 is not appended to an existing
        // value.
        await E2E.Do("frmTableWiseSale: clear discount box", () => E2E.C<TextBox>(f, "txtdisper").Clear());
        await E2E.Type(f, "txtdisper", "10");                  // 87.5 disc
        LogSaleTotals(f);
        E2E.LogGrid(f, "dgvPurchase", 20);
        // 10% of 875 is 87.5, leaving 787.5; 787.5 x 1.05 = 826.875, so the expected amount is
        // 827.
        double disc = gross * 10 / 100, after = gross - disc;
        E2E.CheckEq("10% discount amount", disc, E2E.GetText(f, "txtdisamt"));
        E2E.CheckEq("amount after discount (legacy RecalateTotal)", Math.Round(after * 1.05, MidpointRounding.AwayFromZero), E2E.GetText(f, "txtamt"));
        E2E.Snap(f, "sale_t1_discount");

        // PREVIEW: no bill is saved, the table stays running
        await E2E.Click(f, "button3", "frmTableWiseSale: Preview Bill");
        // Preview writes to tblTranMasterp and tblTranDetailp; these dumps show what the preview
        // stored there.
        E2E.LogTable("select ID,BillNo,TableIDNo,TableStatus,SubTotal,GrandTotal,TranType,PaymentMode,disper,disamt from tblTranMasterp", 30);
        E2E.LogTable("select TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,CGSTAmt,SGSTAmt from tblTranDetailp", 30);
        // TranType=3 is the bill row type in these queries; zero such rows for T1 shows the
        // preview did not bill the table.
        E2E.CheckEq("T1 still running after preview", 0, E2E.Scalar($"select count(*) from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        // S2: Preview Bill records the customer's request on T1's open KOTs
        E2E.Check("S2: Preview Bill recorded on T1's open KOTs",
            E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TableIDNo={t1Id} and TranType=1 and TableStatus=0 and BillRequestedAt is not null")) > 0);
        // First throws if T1 is missing from the floor plan data, so a missing table fails loudly
        // here rather than as a false check.
        E2E.Check("floor plan: T1 shows Bill requested",
            new FloorPlanData().Tables().First(x => x.ID == t1Id).State == TableState.BillRequested);

        // now the cash bill on T1
        f = E2E.Win<frmTableWiseSale>();
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTableButtons"), "T1"), "frmTableWiseSale: table T1");
        await E2E.Do("frmTableWiseSale: clear discount box", () => E2E.C<TextBox>(f, "txtdisper").Clear());
        await E2E.Type(f, "txtdisper", "10");
        LogSaleTotals(f);
        // The on-screen amount is captured before payment and later compared with the stored
        // GrandTotal.
        string previewAmt = E2E.GetText(f, "txtamt");          // the amount on screen
        // Choosing cash is what enables Save.
        await E2E.Click(f, "btnCash");
        E2E.Check("Save enabled after CASH", E2E.C<System.Windows.Controls.Button>(f, "btnSave").IsEnabled);
        await E2E.Click(f, "btnSave");
        E2E.LogTable("select ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,PaymentMode,CardNo,CardAmount,disper,disamt,serv,TakeAway,IsVoid from tblTranMaster order by ID", 30);
        E2E.LogTable("select ID,TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTAmt,SGSTAmt,IGSTAmt,isbilled from tblTranDetail order by ID", 30);
        // The stored total must equal the captured screen amount, 827 with the 10% discount.
        E2E.CheckEq("cash bill stored with on-screen amount", previewAmt, E2E.Scalar($"select GrandTotal from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        // Bill number CA1 and counter Type=1 at 1 both assume no cash bill existed before this
        // one.
        E2E.CheckEq("cash bill number CA1", "CA1", E2E.Scalar($"select BillNo from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        E2E.CheckEq("cash bill PaymentMode 0", "0", E2E.Scalar($"select PaymentMode from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        // Billing the table is expected to set its Status back to 0, mark the KOT row TableStatus
        // 1 and leave no unbilled KOT lines.
        E2E.CheckEq("T1 released", 0, E2E.Scalar($"select Status from tblTableName where ID={t1Id}"));
        E2E.CheckEq("T1 KOT closed", 1, E2E.Scalar($"select TableStatus from tblTranMaster where TableIDNo={t1Id} and TranType=1"));
        E2E.CheckEq("T1 KOT lines marked billed", 0, E2E.Scalar($"select count(*) from tblTranDetail TD,tblTranMaster T where TD.TranId=T.ID and T.TableIDNo={t1Id} and T.TranType=1 and TD.isbilled=0"));
        E2E.CheckEq("cash counter (tblBillNo type 1)", 1, E2E.Scalar("select BillNo from tblBillNo where Type=1"));

        // ---- card bill on T2: CD1, PaymentMode 1 ----
        f = E2E.Win<frmTableWiseSale>();
        // T1 has just been released, so the logged running tables are expected to be the remaining
        // open tables.
        E2E.Log("  running tables: " + Tiles(E2E.C<Panel>(f, "pnlTableButtons")));
        // No discount is typed for T2, so its amount is the plain 310 x 1.05 = 325.5, rounded away
        // from zero to 326.
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTableButtons"), "T2"), "frmTableWiseSale: table T2");
        LogSaleTotals(f);
        E2E.CheckEq("T2 amount", Math.Round(325.5, MidpointRounding.AwayFromZero), E2E.GetText(f, "txtamt"));
        // The card button is expected to show the card number and card amount boxes, which are
        // then filled.
        await E2E.Click(f, "btnCreditcard");
        E2E.Check("card fields visible", E2E.C<FrameworkElement>(f, "txtCardNo").Visible && E2E.C<FrameworkElement>(f, "txtCardAmount").Visible);
        E2E.SetText(f, "txtCardNo", "1234");
        // The card amount is copied from the bill amount so the card covers the whole bill.
        E2E.SetText(f, "txtCardAmount", E2E.GetText(f, "txtamt"));
        await E2E.Click(f, "btnSave");
        E2E.LogTable($"select ID,BillNo,TableIDNo,GrandTotal,TranType,PaymentMode,CardNo,CardAmount from tblTranMaster where TableIDNo={t2Id} and TranType=3", 30);
        E2E.CheckEq("card bill number CD1", "CD1", E2E.Scalar($"select BillNo from tblTranMaster where TableIDNo={t2Id} and TranType=3"));
        E2E.CheckEq("card bill PaymentMode 1", "1", E2E.Scalar($"select PaymentMode from tblTranMaster where TableIDNo={t2Id} and TranType=3"));
        // Card bills use their own counter, Type=3, and numbering, CD1, separate from cash.
        E2E.CheckEq("card counter (tblBillNo type 3)", 1, E2E.Scalar("select BillNo from tblBillNo where Type=3"));

        // ---- reprint the cash bill CA1 via View Bill ----
        f = E2E.Win<frmTableWiseSale>();
        // View Bill lists saved bills in dgvKotdetails; the CA1 row is found by bill number and
        // opened, then previewed as a reprint.
        await E2E.Click(f, "btnview");
        E2E.LogGrid(f, "dgvKotdetails", 20);
        int ca1 = FindRow(E2E.C<DataGridView>(f, "dgvKotdetails"), "BillNo", "CA1");
        await E2E.GridClick(f, "dgvKotdetails", 1, ca1, true);
        E2E.LogGrid(f, "dgvPurchase", 20);
        LogSaleTotals(f);
        await E2E.Click(f, "button3", "frmTableWiseSale: Preview Bill (reprint of CA1)");
        // Passing null resets the "not registered" answer registered at the start of Sale.
        E2E.AnswerWhen("not registered", null);
    }

    // ---- D. SPLIT - table-wise and equal-split sales + payment mode ------------------
    static async Task Split()
    {
        // The same "No" answer is registered for Split and reset with null at its end.
        E2E.AnswerWhen("not registered", DialogResult.No);
        // T3 still holds the KOT saved in Kot; T1 was released by Sale and gets a new KOT below.
        int t3Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='T3'"));
        int t1Id = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='T1'"));

        // ---- equal split on T3 ---------------------------------------------------------
        SPLITfrmTableWiseSale f = await E2E.Open<SPLITfrmTableWiseSale>(0, 0);
        // The split screen keeps its table tiles in pnlTableTiles, not pnlTable.
        E2E.Log("  running tables: " + Tiles(E2E.C<Panel>(f, "pnlTableTiles")));
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTableTiles"), "T3"), "SPLIT: table T3");
        E2E.LogGrid(f, "dgvPurchase", 20);
        // EQUAL SPLIT is clicked before the split count 2 is set in textBox3.
        await E2E.Click(f, "button5", "SPLIT: EQUAL SPLIT");
        E2E.SetText(f, "textBox3", "2");
        LogSaleTotals(f);
        // The check expects the full T3 amount, 460 x 1.05 = 483, with the split count set to 2.
        E2E.CheckEq("T3 amount (equal split)", Math.Round(483.0, MidpointRounding.AwayFromZero), E2E.GetText(f, "txtamt"));
        E2E.Snap(f, "split_equal");
        // Preview only writes the preview tables, so T3 is still open for the cash bill below.
        await E2E.Click(f, "button3", "SPLIT: Preview Bill");
        E2E.LogTable("select ID,TableIDNo,SubTotal,GrandTotal,TranType from tblTranMasterp", 30);

        // ---- now charge the split amount: cash payment on T3 ---------------------------
        f = E2E.Win<SPLITfrmTableWiseSale>();
        await E2E.Click(Tile(E2E.C<Panel>(f, "pnlTableTiles"), "T3"), "SPLIT: table T3");
        await E2E.Click(f, "button5", "SPLIT: EQUAL SPLIT");
        E2E.SetText(f, "textBox3", "2");
        await E2E.Click(f, "btnCash", "SPLIT: CASH");
        await E2E.Click(f, "btnSave");
        E2E.LogTable($"select ID,BillNo,TableIDNo,TableStatus,SubTotal,GrandTotal,TranType,PaymentMode from tblTranMaster where TableIDNo={t3Id} order by ID", 30);
        // One bill row for T3 and a stored total of 483 show the split screen billed the whole
        // table amount.
        E2E.CheckEq("T3 billed through the split screen", 1, E2E.Scalar($"select count(*) from tblTranMaster where TableIDNo={t3Id} and TranType=3"));
        E2E.CheckEq("T3 split bill amount", 483, E2E.Scalar($"select GrandTotal from tblTranMaster where TableIDNo={t3Id} and TranType=3"));

        // ---- TABLE SPLIT on T1: a partial bill, then the rest of the table ------------
        await E2E.CloseAll();
        // A new KOT on T1 is needed because Sale released the table: 250 + 220 + 90 = 560.
        frmKot kot = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(Tile(E2E.C<Panel>(kot, "pnlTable"), "T1"), "frmKot: table tile T1");
        await KotAddItem(kot, "Starters", "Paneer Tikka", 1);  // 250
        await KotAddItem(kot, "Main Course", "Dal Makhani", 1);  // 220
        await KotAddItem(kot, "Main Course", "Butter Naan", 2);    // 90   total 560
        await E2E.Click(kot, "btnSave");
        // All windows are closed again so the table-split screen opens fresh and loads the new T1
        // KOT.
        await E2E.CloseAll();

        // The table-split screen lets selected lines be billed separately from the rest of the
        // table.
        TableWiseSplitSale ts = await E2E.Open<TableWiseSplitSale>(0, 0);
        E2E.Log("  running tables: " + Tiles(E2E.C<Panel>(ts, "pnlTableTiles")));
        await E2E.Click(Tile(E2E.C<Panel>(ts, "pnlTableTiles"), "T1"), "TABLE SPLIT: table T1");
        E2E.LogGrid(ts, "dgvPurchase", 20);
        // tick Paneer Tikka in the Check column
        DataGridView g = E2E.C<DataGridView>(ts, "dgvPurchase");
        // The Check column is found by name, the row by item name, so only Paneer Tikka is ticked.
        await E2E.GridClick(ts, "dgvPurchase", g.Columns["Check"].Index, FindRow(g, "ItemName", "Paneer Tikka"));
        // EditedFormattedValue is read because the tick may still be an uncommitted edit of the
        // cell.
        E2E.CheckEq("tick toggled on Paneer Tikka", "True", Convert.ToString(g.Rows[FindRow(g, "ItemName", "Paneer Tikka")].Cells["Check"].EditedFormattedValue));
        LogSaleTotals(ts);
        E2E.Snap(ts, "split_table_partial");
        await E2E.Click(ts, "btnCash");
        await E2E.Click(ts, "btnSave");
        E2E.LogTable($"select ID,BillNo,TableIDNo,TableStatus,SubTotal,GrandTotal,TranType,PaymentMode from tblTranMaster where TableIDNo={t1Id} order by ID", 30);
        // Expects 2 bill rows for T1: CA1 from Sale plus this partial bill.
        E2E.CheckEq("T1 partial bill created", 2, E2E.Scalar($"select count(*) from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        // The table stays occupied because Dal Makhani and Butter Naan are still unbilled.
        E2E.CheckEq("T1 still occupied after partial bill", 1, E2E.Scalar($"select Status from tblTableName where ID={t1Id}"));

        ts = E2E.Win<TableWiseSplitSale>();
        // Clicking T1 again is expected to load only the lines not yet billed.
        await E2E.Click(Tile(E2E.C<Panel>(ts, "pnlTableTiles"), "T1"), "TABLE SPLIT: table T1 (remaining items)");
        E2E.LogGrid(ts, "dgvPurchase", 20);
        // The grid is logged before and after WITHOUT VAT ITEM so its effect on the remaining
        // lines is visible in the log.
        await E2E.Click(ts, "button9", "TABLE SPLIT: WITHOUT VAT ITEM");
        E2E.LogGrid(ts, "dgvPurchase", 20);
        LogSaleTotals(ts);
        await E2E.Click(ts, "btnCash");
        await E2E.Click(ts, "btnSave");
        E2E.LogTable($"select ID,BillNo,TableIDNo,TableStatus,SubTotal,GrandTotal,TranType,PaymentMode from tblTranMaster where TableIDNo={t1Id} order by ID", 30);
        E2E.LogTable("select T.ID,T.BillNo,TD.TranId,TD.ItemID,TD.Qty,TD.Rate,TD.Amount,TD.CGSTAmt,TD.SGSTAmt,TD.isbilled from tblTranDetail TD,tblTranMaster T where TD.TranId=T.ID and T.TableIDNo=" + t1Id + " order by T.ID,TD.ID", 30);
        // A third bill row for T1 and Status 0 show the rest was billed and the table released.
        E2E.CheckEq("T1 second split bill created", 3, E2E.Scalar($"select count(*) from tblTranMaster where TableIDNo={t1Id} and TranType=3"));
        E2E.CheckEq("T1 released after all items billed", 0, E2E.Scalar($"select Status from tblTableName where ID={t1Id}"));

        // ---- DEF-011: no shared documents or lines --------------------------------------
        E2E.CheckEq("DEF-011: no two documents share an ID", 0, E2E.Num(E2E.Scalar("select count(*) from (select ID from tblTranMaster group by ID having count(*)>1)")));
        // For each detail row, counts master rows with its TranID; any line matched by more than
        // one master fails the check.
        E2E.CheckEq("DEF-011: every split bill has its own lines (no bill shares lines with another)",
            0, E2E.Num(E2E.Scalar("select count(*) from tblTranDetail D where (select count(*) from tblTranMaster M where M.ID=D.TranID)>1")));
        E2E.AnswerWhen("not registered", null);
    }

    // ---- E. DIRECT BILL - a counter sale, no table ----------------------------------
    static async Task Direct()
    {
        // The direct sale needs no table; the bill number, waiter and date shown are only logged.
        var f = await E2E.Open<frmDirectSale>(0, 0);
        E2E.Log("  bill no shown: " + E2E.GetText(f, "txtKOT") + "  waiter: " + E2E.C<ComboBoxEx>(f, "cmbwaiter").Text + "  date: " + E2E.GetText(f, "txtdate"));
        // Choosing the Starters group fills panel5 with its item tiles, which are then clicked.
        await E2E.Click(Tile(E2E.C<Panel>(f, "panel4"), "Starters"), "frmDirectSale: group Starters");
        E2E.Log("  items: " + Tiles(E2E.C<Panel>(f, "panel5")));
        await E2E.Click(Tile(E2E.C<Panel>(f, "panel5"), "Paneer Tikka"), "frmDirectSale: item Paneer Tikka");
        await E2E.Click(Tile(E2E.C<Panel>(f, "panel5"), "Veg Soup"), "frmDirectSale: item Veg Soup");
        // Same keypad edit as on the KOT screen, on dgvPurchase1: select Veg Soup, btndel2, then
        // btntwo sets quantity 2.
        int r = FindRow(E2E.C<DataGridView>(f, "dgvPurchase1"), "Column5", "Veg Soup");
        await E2E.GridClick(f, "dgvPurchase1", 5, r);
        await E2E.Click(f, "btndel2");
        await E2E.Click(f, "btntwo");
        await E2E.GridClick(f, "dgvPurchase1", 4, 0);
        E2E.LogGrid(f, "dgvPurchase1", 20);
        E2E.Log("  amount: " + E2E.GetText(f, "txtamt"));
        // Direct sale bills tax-free: 250 + 120*2 = 490
        E2E.CheckEq("direct sale amount (qty*rate, tax NONE, no service charge)", 490, E2E.GetText(f, "txtamt"));
        E2E.Snap(f, "direct_sale");
        await E2E.Click(f, "btnSave");
        // The checks treat TranType=2 as the direct sale; exactly one such row must exist with
        // total 490.
        E2E.LogTable("select ID,BillNo,BillDate,TableIDNo,WaiterID,SubTotal,GrandTotal,TranType from tblTranMaster where TranType=2", 30);
        E2E.LogTable("select TD.TranId,TD.ItemID,TD.Qty,TD.Rate,TD.TaxName,TD.TaxPer,TD.ServiceCharges,TD.Amount from tblTranDetail TD,tblTranMaster T where TD.TranId=T.ID and T.TranType=2", 30);
        E2E.CheckEq("direct sale stored", 1, E2E.Scalar("select count(*) from tblTranMaster where TranType=2"));
        E2E.CheckEq("direct sale total stored", 490, E2E.Scalar("select GrandTotal from tblTranMaster where TranType=2"));

        // ---- Loyalty points config ----
        await E2E.CloseAll();
        // All windows are closed first so the loyalty screen opens on its own.
        frmRoyalityPoint lp = await E2E.Open<frmRoyalityPoint>();
        E2E.LogGrid(lp, "dgvPoints", 20);
        // Opening the existing row switches the button caption to MODIFY, so the click below
        // updates that row rather than adding one.
        await E2E.GridClick(lp, "dgvPoints", 1, 0, true);          // edit the existing row
        E2E.CheckEq("loyalty: double-click switches to MODIFY", "MODIFY", E2E.C<System.Windows.Controls.Button>(lp, "btnModify").Text);
        E2E.SetText(lp, "txtPoint", "1");
        E2E.SetText(lp, "txtNoofRupee", "0.01");
        // Saves 1 into NUMBER_OF_POINT and 0.01 into NUMBER_OF_RUPEE, as the two checks read back.
        await E2E.Click(lp, "btnModify");
        E2E.LogGrid(lp, "dgvPoints", 20);
        E2E.CheckEq("loyalty rupee-per-point saved", 1, E2E.Scalar("select NUMBER_OF_POINT from tblRoyalityPoint"));
        E2E.CheckEq("loyalty points-per-rupee saved", 0.01, E2E.Scalar("select NUMBER_OF_RUPEE from tblRoyalityPoint"));
    }

    // ---- helpers ----------------------------------------------------------------------
    static string Lbl(Window w, string name) => w.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null ? E2E.GetText(w, name) : null;
    /// <summary>
    /// Reports whether the window type declares an instance field of that name, public or not; Lbl
    /// makes the same test before reading the text.
    /// </summary>
    static bool Has(Window w, string name) => w.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) != null;

    /// <summary>
    /// Closes a window of type T when E2E.Win finds one, and does nothing otherwise.
    /// </summary>
    static async Task CloseNewest<T>() where T : Window
    {
        T f = E2E.Win<T>();
        // The null test lets a scenario call this even when that screen is not open.
        if (f != null) await E2E.Close(f);
    }
}
