/*
 * Seeds tax masters, menu items, tables and a waiter straight into the database, then drives the
 * restaurant screens to take KOTs and to settle, split and comp bills, modifies one bill through
 * Sales, and writes the inputs and the resulting bill rows to golden_tables.json. GoldenTables
 * runs the cases in a fixed order and keeps shared values on one GoldenBillSteps object.
 * ExportDocs3 turns a tblTranMaster query into bills with their detail lines. Each case records
 * max(ID) before it runs, so only the bills it saves are exported. NewTaxItem, EditTaxLine and
 * AddTaxLine drive frmItem and its tax editor, and R2 rounds to two places.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>
    /// The golden3 case builders: restaurant bills taken through the real screens (KOTs,
    /// discounted settlement, SPLIT EQUAL SPLIT, TableWiseSplitSale, Complimentary and a
    /// modified bill), written to golden_tables.json.
    /// </summary>
    static partial class E2EScenarios
    {
        /// <summary>
        /// Order matters: tax rows come before items, items before KOTs, and KOT rows are exported
        /// before settlement. Dialog answers are registered before the screen cases and cleared
        /// before the Sales.Modify step.
        /// </summary>
        private static async Task GoldenTables()
        {
            // 1) TAX MASTERS: HSN codes with dual CGST and SGST rows and a single VAT row.
            var taxIds = new Dictionary<string, int>{ ["CGST"] = GstTaxId("CGST"), ["SGST"] = GstTaxId("SGST"), ["VAT"] = GstTaxId("VAT"), ["CESS"] = GstTaxId("CESS") };
            // steps carries the tax IDs so that MakePart can turn each (tax, percent, per-unit)
            // tuple into a saved part.
            var steps = new GoldenBillSteps { taxIds = taxIds };
            // An HSN code and its rate rows are inserted only when the code is absent, so a rerun
            // on the same database keeps the first rows; the Hsn block in the JSON repeats these
            // same rates.
            foreach (var (code, taxes) in new[] {
                ("G0505", new[] { ("CGST", 2.5), ("SGST", 2.5) }),
                ("G1818", new[] { ("CGST", 9.0), ("SGST", 9.0) }),
                ("V2020", new[] { ("VAT", 20.0) }) })
                if (E2E.Num(E2E.Scalar($"select count(*) from tblTax_HSN where HSNCode='{code}'")) <= 0)
                {
                    Exec($"insert into tblTax_HSN (HSNName, HSNCode, Status) values ('Golden {code}', '{code}', 1)");
                    // The ID is read back by code so the rate rows can point at the HSN row just
                    // created.
                    var hid = (int)E2E.Num(E2E.Scalar($"select ID from tblTax_HSN where HSNCode='{code}'"));
                    // Invariant culture writes 2.5 with a dot whatever the machine's locale.
                    foreach (var (tname, pct) in taxes)
                        Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({hid}, {taxIds[tname]}, {pct.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
                }

            // 2) the tile menu: CIGARETTE (a CESS item with a per-unit part), MRP WATER
            Exec("insert into tblGroup (GroupName, Visibility) values ('Tables3', 1)");
            // The group is inserted on every run, so max(ID) picks the newest 'Tables3' row.
            var gid = (int)E2E.Num(E2E.Scalar("select max(ID) from tblGroup where GroupName='Tables3'"));
            // Every item gets the TaxID of whichever tblItem row the query returns first; the tax
            // splits are saved separately through SaveItemTaxes.
            var plain = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem"));
            // Items with an HSN code have null Taxes; HE and HF have an empty HSN and their own
            // splits. HE adds CESS at 5 % plus 2 per unit.
            var items = new (string Item, decimal Rate, decimal Discount, string Hsn, int Service, (string Tax, decimal Percent, decimal PerUnit)[] Taxes)[] {
                ("HA Tea",      105m, 0m, "G0505", 0, null),
                ("HB Wrap",   33.33m, 10m, "G1818", 0, null),
                ("HC Cake",   99.99m, 12.5m, "G0505", 0, null),
                ("HD Beer",     300m, 0m, "V2020", 0, null),
                ("HE Cigarette", 20m, 0m, "", 1,
                 new[] { ("CGST", 14m, 0m), ("SGST", 14m, 0m), ("CESS", 5m, 2m) }),
                ("HF Water MRP", 20m, 0m, "", 2, new[] { ("CGST", 9m, 0m), ("SGST", 9m, 0m) }) };
            foreach (var (item, rate, disc, hsn, srv, splits) in items)
            {
                Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) values ({gid}, '{item}', {plain}, {rate.ToString(System.Globalization.CultureInfo.InvariantCulture)}, 0, {disc.ToString(System.Globalization.CultureInfo.InvariantCulture)}, 1, '{hsn}', 0)");
                // For HSN items, splits is null, so ?. passes null rather than an empty list; srv
                // goes in as the third argument.
                TORRAVIO.Inventory.Taxes.SaveItemTaxes((int)E2E.Num(E2E.Scalar($"select max(ID) from tblItem where ItemName='{item}'")),
                    splits?.Select(sp => steps.MakePart(sp)).ToList(), srv);
            }

            // 3) the tables and the waiter everyone serves under
            var tables = new[] { "G3A", "G3B", "G3C", "G3D", "G3E", "G3F", "G3G" };
            // Tables start with Status 0, which the table-split case checks again at the end.
            foreach (var t in tables)
                Exec($"insert into tblTableName (TableName, Status, Visibility) values ('{t}', 0, 1)");
            Exec("insert into tblWaiter (WaiterName, ContactNumber) values ('Golden Waiter', '')");
            steps.waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Golden Waiter'"));

            // live answer to every confirmation the cases run under
            E2E.AnswerWhen("Are you sure", DialogResult.Yes);
            // Every "Are you sure" dialog gets Yes and every "not registered" dialog gets No until
            // the answers are cleared after the complimentary case.
            E2E.AnswerWhen("not registered", DialogResult.No);

            // T1 TWO KOTs on one table.
            await steps.TakeKot("G3A", ("HA Tea", 2), ("HB Wrap", 3));
            // A second KOT on G3A makes its settlement cover two KOTs.
            await steps.TakeKot("G3A", ("HC Cake", 1));
            // T2 one KOT, 10% bill discount.
            await steps.TakeKot("G3B", ("HA Tea", 3), ("HB Wrap", 1), ("HC Cake", 2));
            // T3 one KOT: VAT Beer, CGST+SGST Tea and Wrap.
            await steps.TakeKot("G3C", ("HD Beer", 2), ("HA Tea", 1), ("HB Wrap", 1));
            // T4 one KOT: cess Cigarette + MRP Water, 5% bill discount.
            await steps.TakeKot("G3D", ("HE Cigarette", 5), ("HF Water MRP", 2), ("HA Tea", 1));
            // one KOT for the EQUAL SPLIT case, one for the TABLE SPLIT case.
            await steps.TakeKot("G3E", ("HA Tea", 1), ("HC Cake", 3));
            await steps.TakeKot("G3F", ("HA Tea", 2), ("HB Wrap", 2), ("HC Cake", 1));

            // Captured before any settlement, for all seven tables; G3G has no KOT, so its list is
            // empty.
            var kots = new Dictionary<string, List<object>>();
            foreach (var t in tables)
                kots[t] = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where TranType=1 and TableIDNo={TableId(t)} order by ID");
            steps.bills = new();
            // The second argument is the discount typed at settlement; an empty string means none.
            await steps.SettleTable("G3A", "", "two KOTs, no discount");
            await steps.SettleTable("G3B", "10", "bill discount 10 %");
            await steps.SettleTable("G3C", "7", "VAT + GST two documents, discount 7 %");
            await steps.SettleTable("G3D", "5", "cess and MRP items, discount 5 %");

            // EQUAL SPLIT of G3E in three
            var lastE = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // lastE holds the highest bill ID before the split, so the export below keeps only the
            // TranType=3 bills this split saves.
            var sp = await E2E.Open<SPLITfrmTableWiseSale>(0, 0);
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(sp, "pnlTableTiles"), "G3E"), "golden3 SPLIT: G3E");
            await E2E.Click(sp, "button5", "golden3 SPLIT: EQUAL SPLIT");
            // textBox3 takes the number of equal parts, here 3.
            E2E.SetText(sp, "textBox3", "3");
            // The on-screen amount is read before saving, so it can be compared with the stored
            // bills.
            var splitScreen = E2E.GetText(sp, "txtamt");
            await E2E.Click(sp, "btnCash");
            await E2E.Click(sp, "btnSave");
            // The pause lets the save finish before every window is closed.
            await E2E.Idle(400);
            await E2E.CloseAll();
            var equal = new { Table = "G3E", Parts = 3, Screen = E2E.Num(splitScreen),
                Docs = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where TranType=3 and ID>{lastE} order by ID") };

            // TABLE SPLIT of G3F: one ticked line first, then the rest off the same table
            var lastF = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            var w = await E2E.Open<TableWiseSplitSale>(0, 0);
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(w, "pnlTableTiles"), "G3F"), "golden3 TABLE SPLIT: G3F");
            var gF = E2E.C<DataGridView>(w, "dgvPurchase");
            // Only the HB Wrap row's Check cell is clicked once (no double click), so the first
            // part holds just that line.
            await E2E.GridClick(w, "dgvPurchase", gF.Columns["Check"].Index, FindRow(gF, "ItemName", "HB Wrap"), false);
            var part1 = E2E.GetText(w, "txtamt");
            await E2E.Click(w, "btnCash");
            await E2E.Click(w, "btnSave");
            await E2E.Idle(400);
            // The window is fetched again after the first save rather than reusing the earlier
            // reference.
            w = E2E.Win<TableWiseSplitSale>();
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(w, "pnlTableTiles"), "G3F"), "golden3 TABLE SPLIT: G3F rest");
            // button9 takes all the remaining lines of G3F into the second part.
            await E2E.Click(w, "button9", "golden3 TABLE SPLIT: the rest");
            var part2 = E2E.GetText(w, "txtamt");
            await E2E.Click(w, "btnCash");
            await E2E.Click(w, "btnSave");
            await E2E.Idle(400);
            await E2E.CloseAll();
            // TableFree is true only when G3F's Status is back to 0 after both parts are saved.
            var tableSplit = new { Table = "G3F", Screens = new[] { E2E.Num(part1), E2E.Num(part2) },
                TableFree = E2E.Num(E2E.Scalar($"select Status from tblTableName where ID={TableId("G3F")}")) == 0,
                Docs = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where TranType=3 and ID>{lastF} order by ID") };

            // COMPLIMENTARY bill on G3G
            var lastC = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // The form is stored on steps before the Do calls that run PickWaiter and ClickSave.
            steps.cs = await E2E.Open<frmcomplementrySale>();
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(steps.cs, "pnlTable"), "G3G"), "golden3 COMPLIMENTARY: G3G");
            await E2E.Do("golden3 COMPLIMENTARY: waiter", steps.PickWaiter, 60000);
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(steps.cs, "panel4"), "Tables3"), "golden3 COMPLIMENTARY: group");
            // The HA Tea tile is clicked twice.
            for (var i = 0; i < 2; i++)
                await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(steps.cs, "panel5"), "HA Tea"), "golden3 COMPLIMENTARY: HA Tea");
            var compScreen = E2E.GetText(steps.cs, "txtamt");
            steps.csave = E2E.C<Button>(steps.cs, "btnSave");
            await E2E.Do("golden3 COMPLIMENTARY: save", steps.ClickSave, 60000);
            await E2E.Idle(400);
            await E2E.CloseAll();
            var comp = new { Table = "G3G", Screen = E2E.Num(compScreen),
                Docs = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where TranType=4 and ID>{lastC} order by ID") };
            // Passing null removes both answers, so later dialogs no longer get an automatic
            // reply.
            E2E.AnswerWhen("Are you sure", null);
            E2E.AnswerWhen("not registered", null);

            // MODIFY the settled G3B bill: HA Tea down to 2
            var modified = (int)E2E.Num(E2E.Scalar($"select top 1 ID from tblTranMaster where TranType=3 and TableIDNo={TableId("G3B")} order by ID desc"));
            // The newest TranType=3 bill of G3B is loaded, and every HA Tea line in it is set to
            // quantity 2.
            var lines = Sales.Lines(modified);
            foreach (var line in lines.Where(l => l.Item == "HA Tea"))
                line.Qty = 2m;
            // The flag is set only around Modify, and the finally block resets it even if Modify
            // throws.
            Sales.ApprovedThisAction = true;
            try
            {
                Sales.Modify(modified, lines, "0", "", "", "golden3 change");
            }
            finally
            {
                Sales.ApprovedThisAction = false;
            }
            // The bill is exported by its ID again after the change.
            var modifiedDocs = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where ID={modified}");

            // The file goes into the parent folder of E2E.OutDir.
            var path = Path.Combine(Path.GetDirectoryName(E2E.OutDir), "golden_tables.json");
            // ToString(3) keeps three parts of the assembly version; if the version is null, the
            // ?. yields null and nothing is appended.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                Source = "Windows RetailKey " + typeof(E2E).Assembly.GetName().Version?.ToString(3) + " restaurant screens (frmKot, frmTableWiseSale, SPLITfrmTableWiseSale, TableWiseSplitSale, frmcomplementrySale, Sales.Modify)",
                Items = items.Select(i => new
                {
                    i.Item, i.Rate, i.Discount, i.Hsn, i.Service,
                    Taxes = i.Taxes?.Select(t => new { t.Tax, t.Percent, t.PerUnit }).ToList()
                }).ToList(),
                Hsn = new object[] {
                    new { Code = "G0505", Rates = new[] { new { Tax = "CGST", Percent = 2.5 }, new { Tax = "SGST", Percent = 2.5 } } },
                    new { Code = "G1818", Rates = new[] { new { Tax = "CGST", Percent = 9.0 }, new { Tax = "SGST", Percent = 9.0 } } },
                    new { Code = "V2020", Rates = new[] { new { Tax = "VAT", Percent = 20.0 } } } },
                Kots = kots,
                Bills = steps.bills,
                EqualSplit = equal,
                TableSplit = tableSplit,
                Complimentary = comp,
                Modify = new { Table = "G3B", Change = new { Item = "HA Tea", Qty = 2 }, Docs = modifiedDocs }
            }, new JsonSerializerOptions { WriteIndented = true }));
            E2E.Log("  golden3 cases written: " + path);
        }

        /// <summary>
        /// masterSql must return the columns ID, BillNo, SubTotal, GrandTotal, DocKind, disper and
        /// disamt, because each row is read by those names and a missing column makes the DataRow
        /// indexer throw.
        /// </summary>
        private static List<object> ExportDocs3(string masterSql)
        {
            var docs = new List<object>();
            foreach (DataRow m in E2E.Q(masterSql).Rows)
            {
                // The inner join drops any detail line whose ItemID has no tblItem row, and
                // ordering by d.ID keeps lines in the order they were saved.
                var detail = E2E.Q("select i.ItemName, d.Qty, d.Rate, d.DiscountPer, d.DiscountAmount, d.TaxName, d.TaxPer, d.TaxAmount, d.Amount, d.CGSTPer, d.CGSTAmt, d.SGSTPer, d.SGSTAmt, "
                    + $"d.IGSTPer, d.IGSTAmt, d.OtherTaxName, d.OtherTaxPer, d.OtherTaxUnit, d.OtherTaxAmt from tblTranDetail d, tblItem i where d.ItemID=i.ID and d.TranID={m["ID"]} order by d.ID");
                // Convert.ToString turns a DBNull text field into an empty string.
                docs.Add(new
                {
                    DocKind = Convert.ToString(m["DocKind"]),
                    BillNo = Convert.ToString(m["BillNo"]),
                    SubTotal = E2E.Num(m["SubTotal"]),
                    GrandTotal = E2E.Num(m["GrandTotal"]),
                    DisPer = E2E.Num(m["disper"]),
                    DisAmt = E2E.Num(m["disamt"]),
                    Lines = detail.Rows.Cast<DataRow>().Select(l => new
                    {
                        ItemName = Convert.ToString(l["ItemName"]),
                        Qty = E2E.Num(l["Qty"]),
                        Rate = E2E.Num(l["Rate"]),
                        DiscountPer = E2E.Num(l["DiscountPer"]),
                        DiscountAmount = E2E.Num(l["DiscountAmount"]),
                        TaxName = Convert.ToString(l["TaxName"]),
                        TaxPer = E2E.Num(l["TaxPer"]),
                        TaxAmount = E2E.Num(l["TaxAmount"]),
                        Amount = E2E.Num(l["Amount"]),
                        CGSTPer = E2E.Num(l["CGSTPer"]),
                        CGSTAmt = E2E.Num(l["CGSTAmt"]),
                        SGSTPer = E2E.Num(l["SGSTPer"]),
                        SGSTAmt = E2E.Num(l["SGSTAmt"]),
                        IGSTPer = E2E.Num(l["IGSTPer"]),
                        IGSTAmt = E2E.Num(l["IGSTAmt"]),
                        OtherTaxName = Convert.ToString(l["OtherTaxName"]),
                        OtherTaxPer = E2E.Num(l["OtherTaxPer"]),
                        OtherTaxUnit = E2E.Num(l["OtherTaxUnit"]),
                        OtherTaxAmt = E2E.Num(l["OtherTaxAmt"])
                    }).ToList()
                });
            }
            // The result is empty when the query returns no rows, as it does for a table with no
            // bills.
            return docs;
        }

        /// <summary>
        /// Half cents round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal R2(object v) => Math.Round(Convert.ToDecimal(E2E.Num(v)), 2, MidpointRounding.AwayFromZero);

        // Save a new item with groups and a given tax through the real frmItem.
        private static async Task NewTaxItem(string name, string rate, Func<ItemTaxEditor, Task> taxes)
        {
            // The caller's taxes callback receives the form's _taxEditor after the group, name,
            // rate and HSN text are in, and it runs before Save.
            var item = await E2E.Open<frmItem>();
            await E2E.Do("frmItem: group 'Food'", () =>
            {
                E2E.C<TextBox>(item, "txtGroupName").Text = "Food";
            });
            var dg = E2E.C<DataGridView>(item, "dgvGroup");
            // First throws InvalidOperationException if no grid row has "Food" in column 1; the
            // double click picks that row.
            await E2E.GridClick(item, "dgvGroup", 1, Enumerable.Range(0, dg.Rows.Count).First(r => Convert.ToString(dg.Rows[r].Cells[1].Value) == "Food"), doubleClick: true);
            E2E.SetText(item, "txtItemName", name);
            E2E.SetText(item, "txtRate", rate);
            var hc = E2E.C<ComboBoxEx>(item, "cmbHSN");
            // "foo" is sent one key at a time, so the combo sees each keystroke.
            await E2E.Do("frmItem: type 'foo' in HSN", () => { foreach (var ch in "foo") E2E.Key(hc, ch); });
            await taxes(E2E.Field<ItemTaxEditor>(item, "_taxEditor"));
            await E2E.Click(item, "btnSave");
            await E2E.CloseAll();
        }

        private static async Task EditTaxLine(ItemTaxEditor ed, string tax, string pct, string perUnit = "0")
        {
            // First throws if the editor has no line for that tax. The line is selected and Enter
            // is pressed before the percent and per-unit fields are typed.
            var line = ed.Lines.First(l => l.Tax == tax);
            await E2E.Do($"ITEM TAXES: select {tax}, Enter", () => { ed.List.SelectedItem = line; E2E.Key(ed.List, '\r'); });
            await TypeField(ed.Percent, pct, true, $"ITEM TAXES: {tax} %");
            await TypeField(ed.PerUnit, perUnit, true, $"ITEM TAXES: {tax} Rs per unit");
        }

        private static async Task AddTaxLine(ItemTaxEditor ed, string tax, string pct, string perUnit = "0")
        {
            // The tax name is typed in lower case through TypeAssist; the per-unit amount defaults
            // to "0".
            await TypeAssist(ed.Tax, tax.ToLowerInvariant(), $"ITEM TAXES: tax {tax}");
            await TypeField(ed.Percent, pct, true, $"ITEM TAXES: {tax} %");
            await TypeField(ed.PerUnit, perUnit, true, $"ITEM TAXES: {tax} Rs per unit");
        }
    }
}
