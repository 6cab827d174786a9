/*
 * Runs one end-to-end item-tax scenario against the live application, recording each check with T
 * (expected against actual) or TCheck (a condition plus a detail text). It creates a CESS tax,
 * saves three items that each take a different tax route, then bills them through the KOT, table
 * sale, QSR and table split screens. Results are read back from the database, from on-screen
 * fields and from the captured receipt text. Steps build on each other: later checks find items by
 * name, expect Table 2 to be free and Table 1 to already hold a 210 Veg Burger, and the last step
 * switches Settings to 'taxes extra'.
 */
using System.Linq;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>
        /// The expected values below read tblItem.TaxInclusive as 0 for an item that follows
        /// Settings, 1 for taxes extra and 2 for a price that includes taxes.
        /// </summary>
        private static async System.Threading.Tasks.Task PlanItemTaxes()
        {
            // Runs first because every later query relies on tblItemTax and the TaxInclusive
            // column that this schema version brings.
            T("ITX-000", $"database update 6 (item taxes) applied (schema now {ExpectedSchema})",
              ExpectedSchema, E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")));

            // cess as a tax named CESS, for the item and for the bills
            var taxes = await E2E.Open<frmTax>();
            E2E.SetText(taxes, "txtTaxName", "CESS");
            E2E.SetText(taxes, "txtTaxCode", "CESS");
            await E2E.Click(taxes, "btnSave");
            await E2E.CloseAll();
            T("ITX-001", "CESS created in the tax master",
              1, E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='CESS'")));

            // Log position taken before the cigarette is saved, so ITX-004 can show any message
            // raised while saving it.
            int mark = MessageBox.SilentLog.Count;
            string started = "";
            await NewTaxItem("Cigarette Test", "20", async ed =>
            {
                await E2E.Do("ITEM TAXES: taxes extra", () => ed.Extra.IsChecked = true);
                await E2E.Do("ITEM TAXES: this item has its own taxes", () => ed.Own.IsChecked = true);
                // Captured right after 'own taxes' is ticked and before any edit, so ITX-003 sees
                // the rates the editor copied from the HSN code.
                started = string.Join(", ", ed.Lines.Select(l => l.Tax + " " + l.Percent));
                await EditTaxLine(ed, "CGST", "14");
                await EditTaxLine(ed, "SGST", "14");
                // A second log position, so LastMsg(m) returns the refusal raised by the duplicate
                // CGST line and nothing earlier.
                int m = MessageBox.SilentLog.Count;
                await AddTaxLine(ed, "CGST", "1"); // duplicate: refused
                TCheck("ITX-002", "the same tax twice in one item is refused",
                  LastMsg(m).Contains("already in the list") && ed.Lines.Count(l => l.Tax == "CGST") == 1,
                  LastMsg(m));
                // Clears the refused inputs so the CESS line that follows starts with empty tax,
                // percent and per-unit fields.
                await E2E.Do("ITEM TAXES: clear the refused line", () => { ed.Tax.Choose(null); ed.Percent.Text = ""; ed.PerUnit.Text = ""; });
                await AddTaxLine(ed, "CESS", "5", "2"); // tax extra, percent and per unit together
            });
            T("ITX-003", "'own taxes' starts from the HSN code's rates (food: CGST 2.5, SGST 2.5; IGST left out)",
              "CGST 2.5, SGST 2.5", started);

            int cig = (int)E2E.Num(E2E.Scalar("select ID from tblItem where ItemName='Cigarette Test'"));
            // Rows are ordered by tax name, so CESS comes first; CGST and SGST carry no per-unit
            // amount (0), and the trailing 1 is TaxInclusive for 'taxes extra'.
            T("ITX-004", "cigarette saved with its own taxes and 'taxes extra'",
              "CESS 5 2|CGST 14 0|SGST 14 0|1",
              string.Join("|", E2E.Q($"select T.TaxName, I.TaxPercent, I.PerUnit from tblItemTax I, tblGSTTax T where I.TaxID=T.ID and I.ItemID={cig} order by T.TaxName")
                  .Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]} {S(E2E.Num(r[1]))} {S(E2E.Num(r[2]))}"))
              + "|" + E2E.Num(E2E.Scalar($"select TaxInclusive from tblItem where ID={cig}")).ToString(),
              LastMsg(mark));

            // an item priced including the tax
            await NewTaxItem("Water MRP", "20", async ed =>
            {
                await E2E.Do("ITEM TAXES: price includes taxes (MRP)", () => ed.Inclusive.IsChecked = true);
                await E2E.Do("ITEM TAXES: this item has its own taxes", () => ed.Own.IsChecked = true);
                await EditTaxLine(ed, "CGST", "9");
                await EditTaxLine(ed, "SGST", "9");
            });
            int water = (int)E2E.Num(E2E.Scalar("select ID from tblItem where ItemName='Water MRP'"));
            // Expected 2 marks the price as including taxes, and 18 is CGST 9 plus SGST 9.
            T("ITX-005", "water saved as MRP (price includes taxes), CGST 9 + SGST 9",
              "2|18",
              $"{E2E.Num(E2E.Scalar($"select TaxInclusive from tblItem where ID={water}"))}|{E2E.Num(E2E.Scalar($"select sum(TaxPercent) from tblItemTax where ItemID={water}"))}");
            // Worked: 20 / 1.18 = 16.949…, which rounds to 16.95, leaving 3.05 of tax inside the
            // MRP.
            T("ITX-006", "MRP item: rate before tax = 20 / 1.18",
              "16.95", S(System.Math.Round(TORRAVIO.Inventory.Taxes.For(water).RateBeforeTax(20m), 2)));

            // as in Settings: a new item follows the tax settings
            var tax = await E2E.Open<TaxSettingsWindow>();
            var set = tax;
            await E2E.Do("TAX SETTINGS: prices include taxes", () => E2E.Field<System.Windows.Controls.RadioButton>(set, "_incl").IsChecked = true);
            await Press(set, "_Save");
            await E2E.CloseAll();
            T("ITX-007", "Settings > Tax: 'prices include taxes' saved", "1", System.Convert.ToString(E2E.Scalar("select SettingValue from tblSettings where SettingKey='PricesIncludeTax'")));

            string asSetting = "";
            // Only reads the label text; the item is saved without own taxes, so it defers to
            // Settings (now inclusive) and takes its HSN rate of 5%.
            await NewTaxItem("Masala Tea", "100", ed => E2E.Do("ITEM TAXES: price as in Settings, HSN rates",
                () => asSetting = System.Convert.ToString(ed.AsSetting.Content)));
            int tea = (int)E2E.Num(E2E.Scalar("select ID from tblItem where ItemName='Masala Tea'"));
            // No tblItemTax rows and TaxInclusive 0 together show the item stores no choice of its
            // own and follows Settings.
            TCheck("ITX-008", "a new item follows Settings: the screen says 'As in Settings (price includes taxes)', no own tax list",
              asSetting.Contains("price includes taxes") && E2E.Num(E2E.Scalar($"select count(*) from tblItemTax where ItemID={tea}")) == 0
              && E2E.Num(E2E.Scalar($"select TaxInclusive from tblItem where ID={tea}")) == 0, asSetting);

            // reopen the cigarette: the own taxes and 'extra' are shown
            var editor = await E2E.Open<frmItem>();
            var g = E2E.C<TORRAVIO.Controls.DataGridView>(editor, "dgvMain");
            // Finds the grid row whose Item Name is Cigarette Test and clicks column 1 of it;
            // First throws if the item was not saved.
            await E2E.GridClick(editor, "dgvMain", 1, Enumerable.Range(0, g.Rows.Count).First(r => System.Convert.ToString(g.Rows[r].Cells["Item Name"].Value) == "Cigarette Test"));
            var shown = E2E.Field<ItemTaxEditor>(editor, "_taxEditor");
            T("ITX-009", "reopen the cigarette: own taxes and 'taxes extra' are shown",
              "CGST 14 |SGST 14 |CESS 5 2|extra",
              string.Join("|", shown.Lines.Select(l => $"{l.Tax} {l.Percent} {l.PerUnit}")) + "|" + (shown.Extra.IsChecked == true ? "extra" : "?"));
            await E2E.CloseAll();

            // a bill with the cigarette, cess on the bill as well
            int waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
            int t1 = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='Table 1'"));
            int t2 = (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='Table 2'"));

            // Guards the later KOT query, which assumes the only open KOT on Table 2 is the one
            // made here.
            T("ITX-009b", "Table 2 is free before the test (no open KOT)",
              0, E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=1 and TableIDNo={t2} and TableStatus=0")));
            var kot = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(kot, "pnlTable"), "Table 2"), "KOT: Table 2");
            await E2E.Do("KOT: waiter Test Cashier", () => E2E.C<TORRAVIO.Controls.ComboBoxEx>(kot, "cmbwaiter").SelectedValue = waiter);
            await KotAddItem(kot, "Food", "Cigarette Test", 10);
            await KotAddItem(kot, "Food", "Water MRP", 1);
            await KotAddItem(kot, "Food", "Masala Tea", 1);
            E2E.Snap(kot, "kot_item_taxes");
            // Worked: cigarette 200 + 28 + 28 + 30 cess = 286, water 20 (MRP), tea 100 (inclusive
            // by Settings): 406.
            T("ITX-010", "KOT: total incl. taxes and cess", "406", S(R2(E2E.GetText(kot, "txtamt"))));
            await E2E.Click(kot, "btnSave");
            await E2E.CloseAll();
            T("ITX-011", "KOT lines keep the cess: CESS 5 % + Rs 2 / unit = 30 on the cigarette",
              "CESS|5|2|30",
              string.Join("|", E2E.Q($"select D.OtherTaxName, D.OtherTaxPer, D.OtherTaxUnit, D.OtherTaxAmt from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1 and M.TableIDNo={t2} and M.TableStatus=0 and D.ItemID={cig}")
                  .Rows[0].ItemArray.Select(v => v is string s ? s : S(R2(v)))));

            var printed = new System.Collections.Generic.List<string>();
            // Printed bills are collected as text in the list, so the receipt can be checked; the
            // hook is reset to null once the bill is saved.
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = t => printed.Add(t);
            var sale = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(sale, "pnlTableButtons"), "Table 2"), "SALE: Table 2");

            LogSaleTotals(sale);
            // GST 63.81 = CGST 28 + SGST 28 + water 3.05 + tea 4.76 (100 − 100 / 1.05 = 4.76).
            T("ITX-012", "table bill on screen: total 406, GST box 64 (63.81 = 28 + 28 + 3.05 + 4.76; the legacy box shows whole rupees, the bill prints 63.81)", "406|64",
              S(R2(E2E.GetText(sale, "txtamt"))) + "|" + S(R2(E2E.GetText(sale, "GSTAMT"))));

            await E2E.Click(sale, "btnCash");
            E2E.Snap(sale, "bill_item_taxes");
            await E2E.Click(sale, "btnSave");
            await E2E.CloseAll();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null;
            // The newest TranType 3 row for Table 2 is taken to be the bill just saved.
            var bill = E2E.Q($"select top 1 ID, GrandTotal from tblTranMaster where TranType=3 and TableIDNo={t2} order by ID desc").Rows[0];
            int billId = (int)E2E.Num(bill["ID"]);
            T("ITX-013", "table bill saved: total 406, cess 30, CGST + SGST 63.81", "406|30|63.81",
              S(R2(bill["GrandTotal"])) + "|" + S(R2(E2E.Scalar($"select sum(OtherTaxAmt) from tblTranDetail where TranID={billId}"))) + "|" + S(R2(E2E.Scalar($"select sum(CGSTAmt+SGSTAmt) from tblTranDetail where TranID={billId}"))));
            // The saved Rate is the before-tax rate: 200 + 16.95 + 95.24 (100 / 1.05) = 312.19.
            T("ITX-014", "saved lines: before-tax amounts 200 + 16.95 + 95.24 = 312.19", "312.19",
              S(R2(E2E.Scalar($"select sum(Qty*Rate-DiscountAmount) from tblTranDetail where TranID={billId}"))));
            // The last text handed to the hook is the bill; an empty string stands in when nothing
            // was printed, so the check fails instead of throwing.
            var receipt = printed.LastOrDefault() ?? "";
            TCheck("ITX-015", "printed bill shows the CESS line (30.00) and the total 406",
              receipt.Contains("CESS") && receipt.Contains("30.00") && receipt.Contains("406"),
              receipt.Replace("\r", " ").Replace("\n", " "));

            // QSR: the cigarette 10 + water 1
            printed.Clear();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = t => printed.Add(t);
            var qsr = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(qsr, "panel4"), "Food"), "QSR: group Food");
            for (int i = 0; i < 10; i++)
                await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(qsr, "panel5"), "Cigarette Test"), "QSR: Cigarette Test");
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(qsr, "panel5"), "Water MRP"), "QSR: Water MRP");
            // Worked: ten cigarettes 286 plus water 20 at MRP; no tea on this bill.
            T("ITX-016", "QSR on screen: total 306 (286 + 20)", "306", S(R2(E2E.GetText(qsr, "txtamt"))));
            var save = E2E.C<System.Windows.Controls.Button>(qsr, "btnSave");
            await E2E.Do("QSR: Save", () => save.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, save)));
            await E2E.Idle(300);
            await E2E.CloseAll();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null;
            // The newest TranType 2 row is taken to be the QSR bill just saved.
            var qb = E2E.Q("select top 1 ID, GrandTotal from tblTranMaster where TranType=2 order by ID desc").Rows[0];
            int qbId = (int)E2E.Num(qb["ID"]);
            // GST 59.05 = 28 + 28 + 3.05 from the water; cess 30 is the same as on the table bill.
            T("ITX-017", "QSR bill saved: total 306, cess 30, GST 59.05 (28 + 28 + 3.05)", "306|30|59.05",
              S(R2(qb["GrandTotal"])) + "|" + S(R2(E2E.Scalar($"select sum(OtherTaxAmt) from tblTranDetail where TranID={qbId}"))) + "|" + S(R2(E2E.Scalar($"select sum(CGSTAmt+SGSTAmt) from tblTranDetail where TranID={qbId}"))));
            receipt = printed.LastOrDefault() ?? "";
            TCheck("ITX-018", "QSR receipt shows the CESS line", receipt.Contains("CESS") && receipt.Contains("30.00"), receipt.Replace("\r", " ").Replace("\n", " "));

            // table bill split must not rebill cess
            kot = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(kot, "pnlTable"), "Table 1"), "KOT: Table 1");
            await E2E.Do("KOT: waiter Test Cashier", () => E2E.C<TORRAVIO.Controls.ComboBoxEx>(kot, "cmbwaiter").SelectedValue = waiter);
            await KotAddItem(kot, "Food", "Cigarette Test", 1);
            await E2E.Click(kot, "btnSave");
            await E2E.CloseAll();
            var split = await E2E.Open<TableWiseSplitSale>(0, 0); // the split sale screen
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(split, "pnlTableTiles"), "Table 1"), "SPLIT: Table 1");
            // Bill count before the split save, so the check can prove that no table bill was
            // added.
            int before = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3"));
            mark = MessageBox.SilentLog.Count;
            var splitSave = E2E.C<System.Windows.Controls.Button>(split, "btnSave");
            await E2E.Do("SPLIT: Save", () => splitSave.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, splitSave)));
            TCheck("ITX-019", "TABLE WISE BILL SPLIT refuses a table with cess and says to use SALE WITH TABLE; no bill saved",
              LastMsg(mark).Contains("CESS") && E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3")) == before, LastMsg(mark));
            await E2E.CloseAll();
            sale = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(sale, "pnlTableButtons"), "Table 1"), "SALE: Table 1");
            // Worked: one cigarette is 20 + 2.80 + 2.80 + 1 (5%) + 2 (per unit) = 28.60; with the
            // 210 burger that makes 238.60, shown as 239.
            T("ITX-020", "SALE WITH TABLE, Table 1: Veg Burger 210 + 1 cigarette 28.60 = 238.60 -> 239 (rounded to the rupee)", "239", S(R2(E2E.GetText(sale, "txtamt"))));
            await E2E.Click(sale, "btnCash");
            await E2E.Click(sale, "btnSave");
            await E2E.CloseAll();
            // Cess on one cigarette: 1 + 2 = 3; the inner subquery picks the same newest Table 1
            // bill as the first query.
            T("ITX-020b", "Table 1 bill saved: 239, cess 3", "239|3",
              S(R2(E2E.Scalar($"select top 1 GrandTotal from tblTranMaster where TranType=3 and TableIDNo={t1} order by ID desc"))) + "|" + S(R2(E2E.Scalar("select sum(OtherTaxAmt) from tblTranDetail where TranID=(select top 1 ID from tblTranMaster where TranType=3 and TableIDNo=" + t1 + " order by ID desc)"))));

            // the day summary: the Tax table lists the cess row
            var day = TORRAVIO.Inventory.Reports.DaySummary(System.DateTime.Today, System.DateTime.Today);
            var taxTable = day.Tables.First(t => t.Item1 == "Tax").Item2;
            // Logs every row of the tax table with invariant culture, so a failing ITX-021 can be
            // read from the log.
            E2E.Log("  tax table: " + string.Join("; ", taxTable.Rows.Cast<System.Data.DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))))));
            var cessRow = taxTable.Rows.Cast<System.Data.DataRow>().FirstOrDefault(r => System.Convert.ToString(r["Tax type"]) == "CESS");
            // Worked: 30 table bill + 30 QSR + 3 Table 1 bill = 63.
            T("ITX-021", "sales report tax table: CESS row = 63 (30 + 30 + 3)", "63", cessRow == null ? "no CESS row" : S(R2(cessRow["Tax"])));

            // the summary: bill totals reconcile to the rupee
            decimal billsTotal = System.Convert.ToDecimal(E2E.Num(E2E.Scalar("select sum(GrandTotal) from tblTranMaster where TranType in (2,3,4)")));
            // The only gap expected between bill totals and sales including tax is 239 − 238.60 =
            // 0.40; 'none' is reported if the line is missing.
            T("ITX-022", "summary: bill totals - sales incl. tax = only the rupee rounding of the 238.60 bill (cess counted in the tax)", "Rs 0.40",
              day.Summary.FirstOrDefault(x => x.Item1 == "Service charge, points and rounding").Item2 ?? "none",
              string.Join("; ", day.Summary.Take(5).Select(x => x.Item1 + " " + x.Item2)) + "; db total " + S(billsTotal));

            // taxes extra: the tea becomes 100 + 5 %, not "100 inclusive"
            tax = await E2E.Open<TaxSettingsWindow>();
            set = tax;
            await E2E.Do("TAX SETTINGS: taxes extra", () => E2E.Field<System.Windows.Controls.RadioButton>(set, "_extra").IsChecked = true);
            await Press(set, "_Save");
            await E2E.CloseAll();
            // Tea stores TaxInclusive 0, so it now reads as not inclusive; water stores 2 and
            // stays inclusive whatever Settings says.
            T("ITX-023", "Settings 'taxes extra': tea 100 + 5 % (not included); MRP water still included", "False|True",
              $"{TORRAVIO.Inventory.Taxes.For(tea).Inclusive}|{TORRAVIO.Inventory.Taxes.For(water).Inclusive}");
        }
    }
}
