/*
 * End-to-end QA scenario that seeds a discount group, HSN tax rates and five tables, then drives
 * the table-sale, counter-sale, table split and equal split screens. It checks that item discounts
 * and a bill discount reach the stored lines, taxes, totals and printed text the same way on every
 * path. DiscTableBill and DiscCounterSale each note the highest tblTranMaster ID before acting, so
 * they return only the documents their own Save created. DiscCompare pairs those documents by
 * position and checks them with DiscLines. Print output is captured through
 * ReportPrinter.RenderOnlyText, which every helper sets before printing and resets afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>
        /// Seeds all test data first, then runs checks TAXD-001 to TAXD-008 and REPRINT-001 in a
        /// fixed order, because later checks reuse tables, bills and the printed list left by
        /// earlier steps.
        /// </summary>
        private static async System.Threading.Tasks.Task QaItemDiscountTables()
        {
            // a QA group, HSN tax rates and five QA tables
            var taxId = new Dictionary<string, int> { ["CGST"] = GstTaxId("CGST"), ["SGST"] = GstTaxId("SGST"), ["VAT"] = GstTaxId("VAT"), ["CESS"] = GstTaxId("CESS") };
            // VAT must be active, or the 20 % rate of D2020 presumably could not apply to the
            // liquor item.
            Exec("update tblGSTTax set Status=1 where TaxName='VAT'");
            // Each HSN code gets one tblTax_Rate row per entry: D0505 is 2.5 % + 2.5 %, D1818 is 9
            // % + 9 %, and D2020 is a single 20 % VAT.
            foreach (var h in new[] { new { Hsn = "D0505", Rates = new[] { (Name: "CGST", Pct: 2.5), (Name: "SGST", Pct: 2.5) } },
                                      new { Hsn = "D1818", Rates = new[] { (Name: "CGST", Pct: 9.0), (Name: "SGST", Pct: 9.0) } },
                                      new { Hsn = "D2020", Rates = new[] { (Name: "VAT", Pct: 20.0) } } })
            {
                Exec($"insert into tblTax_HSN (HSNName, HSNCode, Status) values ('QA {h.Hsn}', '{h.Hsn}', 1)");
                // The new ID is looked up again by its code, since the insert returns nothing; the
                // rate rows reference this ID.
                var hsnId = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='" + h.Hsn + "'"));
                // Percentages are written with the invariant culture, so 2.5 never becomes "2,5"
                // inside the SQL.
                foreach (var r in h.Rates)
                    Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({hsnId}, {taxId[r.Name]}, {r.Pct.ToString(System.Globalization.CultureInfo.InvariantCulture)})");
            }
            // The group ID is read back with max(ID), so a group left by an earlier run with the
            // same name is not picked.
            Exec("insert into tblGroup (GroupName, Visibility) values ('QA Disc', 1)");
            int g = (int)E2E.Num(E2E.Scalar("select max(ID) from tblGroup where GroupName='QA Disc'"));
            // An existing item's TaxID fills the column; the rates the checks expect come from the
            // HSN codes and, for cigarettes, from SaveItemTaxes.
            int tid = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem where TaxID is not null"));
            // Worked example: 3 Wraps = 99.99, less 10 % = 89.991; 2 Teas = 210 with no discount.
            // Cigarettes have no HSN code, so their taxes are set separately below.
            foreach (var it in new[] { new { Name = "DA Wrap", Rate = "33.33", Disc = "10", Hsn = "D1818" },
                                       new { Name = "DB Cake", Rate = "99.99", Disc = "12.5", Hsn = "D0505" },
                                       new { Name = "DC Liquor", Rate = "300", Disc = "10", Hsn = "D2020" },
                                       new { Name = "DD Cigarette", Rate = "20", Disc = "5", Hsn = "" },
                                       new { Name = "DE Tea", Rate = "105", Disc = "0", Hsn = "D0505" } })
                Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) values ({g}, '{it.Name}', {tid}, {it.Rate}, 0, {it.Disc}, 1, '{it.Hsn}', 0)");
            // Per-item taxes for cigarettes: 14 % CGST, 14 % SGST, and cess of 5 % plus an amount
            // of 2.
            TORRAVIO.Inventory.Taxes.SaveItemTaxes((int)E2E.Num(E2E.Scalar("select max(ID) from tblItem where ItemName='DD Cigarette'")),
                new List<TORRAVIO.Inventory.TaxPart>
                {
                    new TORRAVIO.Inventory.TaxPart(taxId["CGST"], "CGST", 14m, 0m),
                    new TORRAVIO.Inventory.TaxPart(taxId["SGST"], "SGST", 14m, 0m),
                    new TORRAVIO.Inventory.TaxPart(taxId["CESS"], "CESS", 5m, 2m)               // 5 % + 2 amount
                }, 1);
            // Tables QD1 to QD5 are created with Status 0, so each starts without an open order.
            foreach (var n in new[] { "QD1", "QD2", "QD3", "QD4", "QD5" })
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('" + n + "', 0, 1)");
            // Confirmation prompts raised by the screens are answered Yes automatically until the
            // finally block.
            E2E.AnswerWhen("Are you sure", DialogResult.Yes);   // confirm the boxes that pop up
            var printed = new List<string>();
            try
            {
                // item discounts must survive every document type and take the tax base after the discount
                await Kot("QD1", ("QA Disc", "DA Wrap", 3), ("QA Disc", "DB Cake", 1), ("QA Disc", "DD Cigarette", 5), ("QA Disc", "DE Tea", 2));
                // TranType=1 rows are the KOT documents; the item name filter picks the Wrap line
                // of the newest KOT on the table.
                const string q = "select top 1 M.GrandTotal, D.CGSTAmt from tblTranMaster M, tblTranDetail D, tblItem I where D.TranID=M.ID and D.ItemID=I.ID and M.TranType=1 and M.TableIDNo=";
                int tA = TableId("QD1");
                var kot = E2E.Q(q + tA + " and I.ItemName='DA Wrap' order by M.ID desc").Rows[0];     // the KOT of the sale
                // DiscTableBill does not clear the list, so it is cleared here to hold only the
                // table bill's print.
                printed.Clear();
                var tableA = await DiscTableBill("QD1", "", printed);
                var tablePrint = string.Join("\n", printed);
                printed.Clear();
                var counterA = await DiscCounterSale(printed, ("DA Wrap", 3), ("DB Cake", 1), ("DD Cigarette", 5), ("DE Tea", 2));
                var counterPrint = string.Join("\n", printed);
                // Wrap CGST is 9 % of 89.991 = 8.09919. The 555 total needs the cigarette cess
                // amount applied per unit: 95 × 1.33 + 5 × 2 = 136.35. Together with 106.19 +
                // 91.87 + 220.5 this gives 554.9, which rounds to 555.
                T("TAXD-001", "KOT with item discounts: Wrap CGST on 89.991 = 8.09919 (not 8.9991 on 99.99); KOT total after the discounts = 555 = the counter sale",
                    "8.09919|555|555", $"{S(E2E.Num(kot["CGSTAmt"]))}|{S(E2E.Num(kot["GrandTotal"]))}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={counterA[0]}")))}");
                // An empty string from DiscCompare means the document kinds, totals, item sets and
                // every compared line value agree.
                var diffA = DiscCompare(tableA, counterA);
                var ta = E2E.Q($"select SubTotal, GrandTotal, disamt from tblTranMaster where ID={tableA[0]}").Rows[0];
                TCheck("TAXD-002", "SALE WITH TABLE, no bill discount = counter sale of the same items: every line (discount, amount after discount, CGST, SGST, cess, line total) and the total 555", diffA == "" && E2E.Num(ta["GrandTotal"]) == 555, diffA + " total " + S(E2E.Num(ta["GrandTotal"])));
                // Worked numbers: 89.991 + 87.49125 + 95 + 210 = 482.48225 before tax; the
                // discounts are 9.999 + 12.49875 + 5 = 27.49775.
                T("TAXD-003", "table bill: amount before tax after the item discounts 482 (482.48225), discounts 27.49775", "482|27.49775", S(E2E.Num(ta["SubTotal"])) + "|" + S(E2E.Num(ta["disamt"])));
                // These are substrings searched for in the captured print text. The Cake and Tea
                // taxable amount is 87.49125 + 210 = 297.49.
                var expTax = new[] { "on 89.99", "on 297.49", "on 95", "CESS", "555" };      // wrap 9 %, cake and tea 2.5 %, cigarettes 14 %+14 %+5 % + 2
                TCheck("TAXD-004", "printed table bill and counter receipt show the same taxable amounts after discount (9 % on 89.99, 2.5 % on 297.49, 14 % on 95), cess and total 555; the table bill shows the discount",
                    expTax.All(tablePrint.Contains) && expTax.All(counterPrint.Contains) && tablePrint.ToUpperInvariant().Contains("DISCOUNT"),
                    "missing on table bill: " + string.Join(", ", expTax.Where(x => !tablePrint.Contains(x))) + "; on counter receipt: " + string.Join(", ", expTax.Where(x => !counterPrint.Contains(x))),
                    "table bill: " + tablePrint.Replace("\n", " / ") + " || counter: " + counterPrint.Replace("\n", " / "));
                await Kot("QD2", ("QA Disc", "DA Wrap", 2), ("QA Disc", "DB Cake", 2));
                var tableB = await DiscTableBill("QD2", "10", printed);
                var tb = E2E.Q($"select SubTotal, GrandTotal, disper, disamt from tblTranMaster where ID={tableB[0]}").Rows[0];
                var itd = E2E.Q($"select I.ItemName, D.DiscountPer, D.DiscountAmount, D.CGSTAmt, D.SGSTAmt from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={tableB[0]} order by I.ItemName").Rows;
                // The expected figures compound the two discounts: Wrap 1 − 0.9 × 0.9 = 19 %, so
                // 66.66 × 0.19 = 12.6654; Cake 1 − 0.875 × 0.9 = 21.25 %, so 199.98 × 0.2125 =
                // 42.49575. Rows come ordered by item name, so itd[0] is Wrap and itd[1] is Cake.
                T("TAXD-005", "bill discount 10 % on top of the item discounts: Wrap 19 % = 12.6654, CGST 4.8591; Cake 21.25 % = 42.49575, CGST 3.937; before tax 211.47, total 229, bill discount 10 %, discounts 55.16115",
                    "19|12.6654|4.8591|21.25|42.49575|3.937|211.47|229|10|55.16115",
                    $"{S(E2E.Num(itd[0]["DiscountPer"]))}|{S(E2E.Num(itd[0]["DiscountAmount"]))}|{S(E2E.Num(itd[0]["CGSTAmt"]))}|{S(E2E.Num(itd[1]["DiscountPer"]))}|{S(E2E.Num(itd[1]["DiscountAmount"]))}|{S(E2E.Num(itd[1]["CGSTAmt"]))}|{S(E2E.Num(tb["SubTotal"]))}|{S(E2E.Num(tb["GrandTotal"]))}|{S(E2E.Num(tb["disper"]))}|{S(E2E.Num(tb["disamt"]))}");
                // Reprints the QD2 bill, which carries the 10 % bill discount, and checks that
                // nothing stored changes.
                await QaReprintViewedBill(tableB[0], printed);    // an older bill reprinted: unchanged, wrapped in DUPLICATE, no error
                // liquor and food: a VAT document and a GST document
                await Kot("QD3", ("QA Disc", "DC Liquor", 2), ("QA Disc", "DA Wrap", 1), ("QA Disc", "DB Cake", 1));
                // Liquor and food are billed as two documents, so tableC and counterC each hold
                // two IDs in ID order.
                var tableC = await DiscTableBill("QD3", "", printed);        // liquor + food
                var counterC = await DiscCounterSale(printed, ("DC Liquor", 2), ("DA Wrap", 1), ("DB Cake", 1));
                var diffC = DiscCompare(tableC, counterC);
                // Worked numbers: VAT 2 × 300 less 10 % = 540, × 1.2 = 648. GST 29.997 × 1.18 +
                // 87.49125 × 1.05 = 127.26, expected as 127.
                TCheck("TAXD-006", "liquor + food on SALE WITH TABLE (VAT invoice + GST bill) = the counter sale's two documents: every line and total (VAT 648, GST 127)",
                    diffC == "" && string.Join("|", tableC.Select(id => S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={id}"))))) == "648|127",
                    diffC + " totals " + string.Join("|", tableC.Select(id => S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={id}"))))));
                // table wise bill split with the item discount, vs the counter documents of the same items
                await Kot("QD4", ("QA Disc", "DA Wrap", 2), ("QA Disc", "DB Cake", 1), ("QA Disc", "DE Tea", 1));
                // Highest document ID before the split, so only the split bills are collected
                // afterwards.
                int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
                var ts = await E2E.Open<TableWiseSplitSale>(0, 0);
                await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(ts, "pnlTableTiles"), "QD4"), "TABLE SPLIT: QD4");
                var ts1 = E2E.C<TORRAVIO.Controls.DataGridView>(ts, "dgvPurchase");
                // Ticks the Check column on the Wrap row, so the first saved bill holds only the
                // Wrap.
                await E2E.GridClick(ts, "dgvPurchase", ts1.Columns["Check"].Index, FindRow(ts1, "ItemName", "DA Wrap"));   // bill 1: Wrap
                await E2E.Click(ts, "btnCash");
                await E2E.Click(ts, "btnSave");
                await E2E.Idle(400);
                // Reuses the split screen if it is still open after saving, otherwise opens it
                // again.
                ts = E2E.Win<TableWiseSplitSale>() ?? await E2E.Open<TableWiseSplitSale>(0, 0);     // the table wise sale screen for the rest
                // the rest of the table on the second bill
                await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(ts, "pnlTableTiles"), "QD4"), "TABLE SPLIT: QD4 rest");
                // This button moves the remaining items of QD4 onto the second bill.
                await E2E.Click(ts, "button9", "TABLE SPLIT: the rest");
                await E2E.Click(ts, "btnCash");
                await E2E.Click(ts, "btnSave");
                await E2E.Idle(400);
                await E2E.CloseAll();
                // The split bills are the new TranType=3 documents, in the order they were saved.
                var splitIds = E2E.Q($"select ID from tblTranMaster where TranType=3 and ID>{last} order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
                var counterD1 = await DiscCounterSale(printed, ("DA Wrap", 2));
                var counterD2 = await DiscCounterSale(printed, ("DB Cake", 1), ("DE Tea", 1));
                // If there are not exactly two bills, the difference text reports the count and no
                // line comparison is made.
                var diffD = splitIds.Count != 2 ? splitIds.Count + " bills"
                    : DiscCompare(splitIds.Take(1).ToList(), counterD1) + DiscCompare(splitIds.Skip(1).ToList(), counterD2);
                // Worked numbers: 66.66 less 10 % = 59.994, × 1.18 = 70.79, expected as 71. Then
                // (87.49125 + 105) × 1.05 = 202.12, expected as 202.
                TCheck("TAXD-007", "TABLE WISE BILL SPLIT keeps the item discounts: Wrap alone (71) and Cake + Tea (202) = the counter sales of the same items, line by line",
                    diffD == "" && string.Join("|", splitIds.Select(id => S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={id}"))))) == "71|202",
                    diffD + " totals " + string.Join("|", splitIds.Select(id => S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={id}"))))));
                // split bill: equal split of one table
                await Kot("QD5", ("QA Disc", "DB Cake", 3), ("QA Disc", "DA Wrap", 1));
                // The baseline is taken again so the equal split's documents are isolated from the
                // split bills above.
                last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
                var sp = await E2E.Open<SPLITfrmTableWiseSale>(0, 0);
                await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(sp, "pnlTableTiles"), "QD5"), "SPLIT: QD5");
                await E2E.Click(sp, "button5", "SPLIT: EQUAL SPLIT");
                // Enters 2 into textBox3, the count for the equal split.
                E2E.SetText(sp, "textBox3", "2");
                await E2E.Click(sp, "btnCash");
                await E2E.Click(sp, "btnSave");
                await E2E.Idle(400);
                await E2E.CloseAll();
                var equal = E2E.Q($"select ID from tblTranMaster where TranType=3 and ID>{last} order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
                var counterE = await DiscCounterSale(printed, ("DB Cake", 3), ("DA Wrap", 1));
                var diffE = DiscCompare(equal, counterE);
                // The check expects exactly one stored document for the equal split. Its total is
                // 262.47 × 1.05 + 29.997 × 1.18 = 310.99, expected as 311.
                TCheck("TAXD-008", "SPLIT BILL (equal split) of Cake 3 + Wrap 1 = the counter sale of the same items: every line and the total 311",
                    diffE == "" && equal.Count == 1 && E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={equal[0]}")) == 311,
                    diffE + " total " + (equal.Count > 0 ? S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={equal[0]}"))) : "none"));
            }
            finally { TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null; E2E.AnswerWhen("Are you sure"); }
        }
        /// <summary>
        /// Opens the View list on the table-sale screen, previews an already saved bill, and checks
        /// for no error message, DUPLICATE and 229 in the print, and no change to stored data.
        /// </summary>
        private static async System.Threading.Tasks.Task QaReprintViewedBill(int id, List<string> printed)
        {
            // The grid row is found by bill number, so the ID is first turned into its BillNo.
            string no = Convert.ToString(E2E.Scalar($"select BillNo from tblTranMaster where ID={id}"));
            var before = Stored(id);
            var c0 = BillingSnapshot();
            printed.Clear();
            // The current message count lets LastMsg look only at messages raised during this
            // preview.
            var n = MessageBox.SilentLog.Count;
            var v = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(v, "btnview");
            var g = E2E.C<TORRAVIO.Controls.DataGridView>(v, "dgvKotdetails");
            // Clicks column 1 of the row whose BillNo matches, selecting that bill for preview.
            await E2E.GridClick(v, "dgvKotdetails", 1, FindRow(g, "BillNo", no), true);
            // The capture is installed only around the preview click, so only the preview's text
            // is collected.
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = (Action<string>)(t => printed.Add(t));
            await E2E.Click(v, "button3", "VIEW: Preview Bill of " + no);
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null;
            await E2E.CloseAll();
            var msg = LastMsg(n);
            var text = string.Join("\n", printed);
            // Differ compares the stored bill snapshots from before and after; an empty result
            // means unchanged.
            var diff = Differ(before, Stored(id));
            var c1 = BillingSnapshot();
            // Rejects any message containing "AfterDiscount" or "Exception". c0 == c1 confirms the
            // counts from BillingSnapshot did not move.
            TCheck("REPRINT-001", "SALE WITH TABLE > View > " + no + " (bill discount 10 %) > Preview Bill: no error; the saved bill is printed marked DUPLICATE with its total 229; bill, lines, payments, stock and preview tables unchanged",
                !msg.Contains("AfterDiscount") && !msg.Contains("Exception") && text.Contains("DUPLICATE") && text.Contains("229") && diff == "" && c0 == c1,
                $"message: {msg}; printed: {(text == "" ? "nothing" : "yes")}; changed: {diff}; counts {c0} -> {c1}", text.Replace("\n", " / "));
        }

        // bills a table on SALE WITH TABLE, with an optional bill discount
        private static async System.Threading.Tasks.Task<List<int>> DiscTableBill(string table, string billDiscount, List<string> printed)
        {
            // IDs above this baseline are the documents this bill creates.
            var last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // Printed text is appended to the caller's list and is not cleared here; callers clear
            // it when needed.
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = (Action<string>)(t => printed.Add(t));
            var p = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(p, "pnlTableButtons"), table), "SALE: table " + table);
            // An empty billDiscount leaves the discount box untouched; otherwise it is cleared
            // first so typing replaces the value.
            if (billDiscount != "")
            {
                await E2E.Do("SALE: clear discount", () => E2E.C<System.Windows.Controls.TextBox>(p, "txtdisper").Clear());
                await E2E.Type(p, "txtdisper", billDiscount);
            }
            await E2E.Click(p, "btnCash");
            await E2E.Click(p, "btnSave");
            await E2E.Idle(400);
            await E2E.CloseAll();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null;
            // Only TranType=3 documents are returned, in ID order, so a bill split into VAT and
            // GST parts yields two IDs.
            var ids = E2E.Q($"select ID from tblTranMaster where TranType=3 and ID>{last} order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
            return ids;                                     // the new table documents
        }

        /// <summary>
        /// Rings up each item on the counter screen by clicking its tile once per unit, saves, and
        /// returns the new TranType=2 document IDs.
        /// </summary>
        private static async System.Threading.Tasks.Task<List<int>> DiscCounterSale(List<string> printed, params (string Name, int Qty)[] lines)
        {
            // SALE WITH COUNTER: the group tile, the item tiles, then Save
            var last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // Unlike DiscTableBill, this clears the list, so it then holds only this sale's print.
            printed.Clear();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = (Action<string>)(t => printed.Add(t));
            var p = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(p, "panel4"), "QA Disc"), "QSR: group QA Disc");
            // Quantity comes from repeated tile clicks, e.g. ("DA Wrap", 3) clicks the Wrap tile
            // three times.
            foreach (var ln in lines)
                for (int i = 0; i < ln.Qty; i++)
                    await E2E.Click(Tile(E2E.C<System.Windows.Controls.Panel>(p, "panel5"), ln.Name), "QSR: " + ln.Name);
            var save = E2E.C<System.Windows.Controls.Button>(p, "btnSave");
            // Save is triggered by raising the button's Click routed event directly, rather than
            // through E2E.Click.
            await E2E.Do("QSR: Save", () => save.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, save)));
            await E2E.Idle(400);
            await E2E.CloseAll();
            TORRAVIO.Reporting.ReportPrinter.RenderOnlyText = null;
            // Document IDs above the baseline are returned in ID order, matching the order
            // DiscCompare pairs them in.
            return E2E.Q($"select ID from tblTranMaster where TranType=2 and ID>{last} order by ID").Rows.Cast<DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList();
        }

        // the same sale on the two screens: document kinds, GST, VAT, discount, after discount, totals
        private static string DiscCompare(List<int> table, List<int> counter)
        {
            // A different document count returns at once, because pairing by position would be
            // meaningless.
            if (table.Count != counter.Count) return $"{table.Count} table documents, {counter.Count} counter documents; ";
            var bad = new List<string>();
            for (int d = 0; d < table.Count; d++)
            {
                var a = E2E.Q($"select DocKind, GrandTotal from tblTranMaster where ID={table[d]}").Rows[0];
                var b = E2E.Q($"select DocKind, GrandTotal from tblTranMaster where ID={counter[d]}").Rows[0];
                // Document kinds are compared as strings, so a null kind equals an empty one.
                if (Convert.ToString(a["DocKind"]) != Convert.ToString(b["DocKind"])) bad.Add($"doc {d + 1} kind {a["DocKind"]} / {b["DocKind"]}");
                if (E2E.Num(a["GrandTotal"]) != E2E.Num(b["GrandTotal"])) bad.Add($"doc {d + 1} total {S(E2E.Num(a["GrandTotal"]))} / {S(E2E.Num(b["GrandTotal"]))}");
                // Table lines get a computed line total, while counter lines use the stored Amount
                // (the flag passed to DiscLines).
                var la = DiscLines(table[d], false);       // line: disc %, discount, after discount, CGST, SGST, VAT, cess, line total
                var lb = DiscLines(counter[d], true);
                // Differing item sets are reported, and only the items present on both sides are
                // compared value by value.
                if (!la.Keys.OrderBy(k => k).SequenceEqual(lb.Keys.OrderBy(k => k))) bad.Add($"doc {d + 1} items {string.Join(",", la.Keys)} / {string.Join(",", lb.Keys)}");
                var cols = new[] { "disc%", "discount", "after discount", "CGST", "SGST", "VAT", "cess", "line total" };
                // Values within 0.000001 count as equal; differences are printed with "R" so the
                // exact doubles show.
                foreach (var k in la.Keys.Intersect(lb.Keys))
                    for (int i = 0; i < cols.Length; i++)
                        if (Math.Abs(la[k][i] - lb[k][i]) > 0.000001) bad.Add($"{k} {cols[i]} {la[k][i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)} / {lb[k][i].ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
            }
            // At most 12 differences are joined; a non-empty result ends with "; " so results from
            // several calls can be concatenated.
            return bad.Count == 0 ? "" : string.Join("; ", bad.Take(12)) + "; ";
        }

        /// <summary>
        /// Returns, per item name, eight values in the order of the cols array in DiscCompare. A
        /// second line with the same item name overwrites the first.
        /// </summary>
        private static Dictionary<string, double[]> DiscLines(int id, bool counter)
        {
            var d = new Dictionary<string, double[]>();
            foreach (DataRow r in E2E.Q($"select I.ItemName, D.Qty, D.Rate, D.DiscountPer, D.DiscountAmount, D.Amount, D.CGSTAmt, D.SGSTAmt, D.IGSTAmt, D.OtherTaxAmt from tblTranDetail D, tblItem I " +
                $"where D.ItemID=I.ID and D.TranID={id}").Rows)
            {
                // The amount after discount is derived: for 3 Wraps, 3 × 33.33 − 9.999 = 89.991.
                double abf = E2E.Num(r["Qty"]) * E2E.Num(r["Rate"]) - E2E.Num(r["DiscountAmount"]);
                // IGSTAmt fills the VAT slot and OtherTaxAmt the cess slot. For table documents
                // the line total is the after-discount amount plus all four tax columns.
                d[Convert.ToString(r["ItemName"])] = new[] { E2E.Num(r["DiscountPer"]), E2E.Num(r["DiscountAmount"]), abf, E2E.Num(r["CGSTAmt"]), E2E.Num(r["SGSTAmt"]), E2E.Num(r["IGSTAmt"]), E2E.Num(r["OtherTaxAmt"]), counter ? E2E.Num(r["Amount"]) : abf + E2E.Num(r["CGSTAmt"]) + E2E.Num(r["SGSTAmt"]) + E2E.Num(r["IGSTAmt"]) + E2E.Num(r["OtherTaxAmt"]) };
            }
            return d;
        }
    }
}
