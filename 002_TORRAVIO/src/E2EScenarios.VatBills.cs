/*
 * End-to-end scenario for VAT (liquor) billing. It drives the application's WPF windows through
 * the E2E helper and checks each result against the database, against receipt text caught through
 * ReportPrinter.RenderOnlyText, and against dashboard figures. The steps depend on each other in
 * order: the VAT number, HSN 2208 with its 20 % rate and the "Beer TEST" item must exist before
 * any KOT or sale uses them. Bill counters and the highest tblTranMaster ID are read before each
 * save, so the expected bill numbers and the new rows can be worked out afterwards. Fingerprint
 * and CheckSameData compare whole tables by hash, and DashboardSales totals sales over every date
 * up to today.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ComboBoxEx = TORRAVIO.Controls.ComboBoxEx;
using DataGridView = TORRAVIO.Controls.DataGridView;
using ReportPrinter = TORRAVIO.Reporting.ReportPrinter;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>
        /// Schema version the database must report as max(Version) in tblSchemaVersion when the VAT
        /// scenario starts.
        /// </summary>
        internal const int ExpectedSchema = 21;

        private static async Task Vat()
        {
            // Registers a No answer for a prompt containing "not registered", so that question
            // cannot stop the run.
            E2E.AnswerWhen("not registered", DialogResult.No);
            E2E.CheckEq("schema version with R8 (and S7 inventory, S8 item taxes, S9 customers, 2.5, S10 split bills 2.6, S11 printers 2.7, S12 2.8, S13 3.0)", ExpectedSchema,
                        (int)E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")));
            E2E.CheckEq("VAT tax seeded once (R-D13)", 1,
                        (int)E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='VAT'")));
            // The VAT bill counter (tblBillNo Type=4) must start at 0. The first VAT bill then
            // takes number 1 and is expected as "VA1" below.
            E2E.CheckEq("VAT counter seeded (R-D12)", 0,
                        (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=4")));

            // R1: the VAT number is entered in the company master and used for VAT receipts.
            var co = await E2E.Open<frmCompanySetUp>();
            // Pauses before the fields are filled. The same pattern is used when the form is
            // reopened below.
            await E2E.Idle(300);
            E2E.SetText(co, "txtVatTin", "06VAT123456");
            await E2E.Click(co, "btnSave", "company master: Save with VAT number");
            E2E.CheckEq("VAT TIN saved from the company master", "06VAT123456", RedesignHooks.VatTin());
            // Closing and reopening the company master checks that the TIN was stored, not merely
            // left in the text box.
            await E2E.CloseAll();
            var co2 = await E2E.Open<frmCompanySetUp>();
            await E2E.Idle(300);
            E2E.CheckEq("company master shows the saved VAT number", "06VAT123456", E2E.GetText(co2, "txtVatTin"));
            await E2E.CloseAll();

            // A liquor HSN with a 20 % VAT rate.
            var h = await E2E.Open<frmHSN>();
            E2E.SetText(h, "txtHSNName", "Liquor (TEST)");
            E2E.SetText(h, "txtHSNCode", "2208");
            await E2E.Click(h, "btnSave");
            await E2E.CloseAll();
            // IDs are read back from the database because the rate master combos are set by ID.
            // The item form sets its HSN combo by the code string "2208" instead.
            int hsnLiq = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='2208'"));
            int vatId = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='VAT'"));

            // The VAT rate for HSN 2208 is entered in the legacy rate master.
            var rate = await E2E.Open<frmRate>();
            await E2E.Do("frmRate: HSN 2208 / VAT", delegate {
                E2E.C<ComboBoxEx>(rate, "cmbHSNCode").SelectedValue = hsnLiq;
                E2E.C<ComboBoxEx>(rate, "cmbTaxCode").SelectedValue = vatId;
            });
            E2E.SetText(rate, "txtTaxPercentage", "20");
            await E2E.Click(rate, "btnSave");
            await E2E.CloseAll();
            // The rate saved for HSN 2208 with the VAT tax code must be 20, giving 300 × 20 % = 60
            // on the beer later.
            E2E.CheckEq("VAT rate entered in the legacy Rate Master", 20,
                        E2E.Num(E2E.Scalar($"select TaxPercentage from tblTax_Rate where HSNCode={hsnLiq} and TaxCode={vatId}")));

            // The liquor item, made as a user would make it.
            var it = await E2E.Open<frmItem>();
            await E2E.Do("frmItem: group 'Main Course'", delegate {
                E2E.C<TextBox>(it, "txtGroupName").Text = "Main Course";
            });
            var dgv = E2E.C<DataGridView>(it, "dgvGroup");
            // Finds the grid row whose second cell is "Main Course". If no row matches, First
            // throws and the scenario fails at this point.
            int grp = Enumerable.Range(0, dgv.Rows.Count)
                                .First(r => Convert.ToString(dgv.Rows[r].Cells[1].Value) == "Main Course");
            await E2E.GridClick(it, "dgvGroup", 1, grp, true);
            E2E.SetText(it, "txtItemName", "Beer TEST");
            E2E.SetText(it, "txtRate", "300");
            await E2E.Do("frmItem: HSN 2208", delegate {
                E2E.C<ComboBoxEx>(it, "cmbHSN").SelectedValue = "2208";
            });
            await E2E.Click(it, "btnSave");
            await E2E.CloseAll();

            // --- KOT on T1 with paneer and beer: the beer's VAT is stored in the IGST columns ---
            var k = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "T1"), "frmKot: table T1");
            await E2E.Do("frmKot: waiter Ramesh", delegate {
                E2E.C<ComboBoxEx>(k, "cmbwaiter").SelectedValue =
                    (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Ramesh'"));
            });
            await KotAddItem(k, "Starters", "Paneer Tikka", 1);
            await KotAddItem(k, "Main Course", "Beer TEST", 1);
            await E2E.Click(k, "btnSave");
            await E2E.CloseAll();
            // The KOT keeps the beer's VAT in IGSTAmt: 300 × 20 % = 60.
            E2E.CheckEq("KOT: VAT line stored in the IGST columns (legacy)", 60,
                        E2E.Num(E2E.Scalar("select TD.IGSTAmt from tblTranDetail TD, tblItem I where TD.ItemID=I.ID and I.ItemName='Beer TEST'")));
            // The cash counter is read before the bill is made, so the GST document is expected as
            // "CA" + (caBefore + 1).
            var caBefore = (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=1"));

            // --- table bill on the KOT: one VAT document and one GST document ---
            var s = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<Panel>(s, "pnlTableButtons"), "T1"), "frmTableWiseSale: table T1");
            LogSaleTotals(s);
            double onScreen = E2E.Num(E2E.GetText(s, "txtamt"));
            // 250 + 12.50 + 300 + 60 = 622.50, shown rounded as 623. This equals 263 (the GST
            // document, rounded from 262.50) + 360 (the VAT document).
            E2E.CheckEq("combined amount on screen (250 + GST 12.50 + 300 + VAT 60)", 623, onScreen);
            await E2E.Click(s, "btnCash");
            // Every tblTranMaster row with an ID above this value was created by the save below.
            int before = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // Only messages logged after this index are searched, so earlier dialogs cannot affect
            // the check.
            var mCount = MessageBox.SilentLog.Count;
            // The receipts are captured as text: the VAT receipt first, then the GST one.
            var printed = new List<string>();
            // While this hook is set, each rendered receipt is added to the list as text. It is
            // set back to null straight after the save so later prints are not collected here.
            ReportPrinter.RenderOnlyText = t => printed.Add(t);
            await E2E.Click(s, "btnSave");
            ReportPrinter.RenderOnlyText = null;

            E2E.Check("no 'separate bill?' question any more (R-D11)",
                      !MessageBox.SilentLog
                      .Skip(mCount).Any(m => m.Contains("Vat Item")), null);

            // Rows are ordered by ID, so the VAT document, which is saved first, is Rows[0].
            var saved = E2E.Q($"select ID, BillNo, GrandTotal, SubTotal, serv, DocKind, ParentOrderID, OrderType, PaymentMode from tblTranMaster where ID>{before} order by ID");
            E2E.LogTable($"select ID, BillNo, GrandTotal, SubTotal, serv, DocKind, ParentOrderID, OrderType from tblTranMaster where ID>{before} order by ID");
            E2E.LogTable($"select TranID, ItemID, Amount, CGSTAmt, SGSTAmt, IGSTPer, IGSTAmt from tblTranDetail where TranID>{before} order by TranID");
            E2E.CheckEq("two documents saved", 2, saved.Rows.Count);
            // The row checks run only when exactly two rows exist. Indexing cannot fail, and a
            // wrong count is already reported by the check above.
            if (saved.Rows.Count == 2)
            {
                var vatBill = saved.Rows[0];
                var gstBill = saved.Rows[1];
                E2E.CheckEq("first document: VAT series VA1", "VA1", Convert.ToString(vatBill["BillNo"]));
                E2E.CheckEq("first document is the VAT document", "VAT", Convert.ToString(vatBill["DocKind"]));
                E2E.CheckEq("VAT document = beer 300 + VAT 60, no service charge (R-D10)", 360, E2E.Num(vatBill["GrandTotal"]));
                E2E.CheckEq("second document: legacy cash series", "CA" + (caBefore + 1), Convert.ToString(gstBill["BillNo"]));
                E2E.CheckEq("second document is the GST document", "GST", Convert.ToString(gstBill["DocKind"]));
                E2E.CheckEq("GST document = paneer 250 + GST 12.50 (rounded), no service charge", 263, E2E.Num(gstBill["GrandTotal"]));
                E2E.Check("no service charge on either document", E2E.Num(vatBill["serv"]) == 0 && E2E.Num(gstBill["serv"]) == 0, null);
                E2E.CheckEq("documents add up to the combined amount", onScreen, E2E.Num(vatBill["GrandTotal"]) + E2E.Num(gstBill["GrandTotal"]));
                // The VAT document is its own parent, and the GST document points to it. This is
                // how the two halves of one order are tied together.
                E2E.Check("both documents linked to the VAT document", E2E.Num(vatBill["ParentOrderID"]) == E2E.Num(vatBill["ID"])
                          && E2E.Num(gstBill["ParentOrderID"]) == E2E.Num(vatBill["ID"]), null);
                // A line with IGSTPer > 0 marks a VAT line. The VAT document must hold exactly the
                // beer line, and the GST document none.
                E2E.CheckEq("VAT lines only on the VAT document", 1,
                            (int)E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail where TranID={E2E.Num(vatBill["ID"])} and IGSTPer>0")));
                E2E.CheckEq("GST lines only on the GST document", 0,
                            (int)E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail where TranID={E2E.Num(gstBill["ID"])} and IGSTPer>0")));
            }
            E2E.CheckEq("two receipts printed", 2, printed.Count);
            if (printed.Count == 2)
            {
                E2E.Log("  VAT receipt: " + OneLine(printed[0]));
                E2E.Log("  GST receipt: " + OneLine(printed[1]));
                E2E.Check("VAT receipt: VAT INVOICE, VAT TIN, VA1", printed[0].Contains("VAT INVOICE") && printed[0].Contains("VAT TIN : 06VAT123456")
                          && printed[0].Contains("VA1") && !printed[0].Contains("GSTIN"), null);
                E2E.Check("GST receipt: TAX INVOICE, GSTIN, CA bill", printed[1].Contains("TAX INVOICE") && printed[1].Contains("GSTIN") && printed[1].Contains("CA" + (caBefore + 1)), null);
                // Totals are compared as two-decimal text, as they appear on the receipt.
                E2E.CheckEq("VAT receipt grand total = saved bill", "360.00", GrandTotal(printed[0]));
                E2E.CheckEq("GST receipt grand total = saved bill", "263.00", GrandTotal(printed[1]));
                // The second test rejects any receipt containing "on 0" followed by whitespace.
                E2E.Check("no service charge line on either receipt (R-D10)", !printed.Any(p => p.Contains("SERVICES CHGS"))
                          && !printed.Any(p => Regex.IsMatch(p, @"on 0\s")), null);
            }
            // One table bill must move each counter by exactly one: VAT from 0 to 1, cash from
            // caBefore to caBefore + 1.
            E2E.CheckEq("VAT counter advanced once", 1, (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=4")));
            E2E.CheckEq("cash counter advanced once", caBefore + 1, (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=1")));
            // Status 0 on T1 after billing means the table was freed.
            E2E.CheckEq("T1 released", 0, (int)E2E.Num(E2E.Scalar("select Status from tblTableName where TableName='T1'")));

            await E2E.CloseAll();
            // Only today's figures are loaded. The two documents share one parent and are expected
            // to count as two bills but one order. Sales of 623 are their sum, and VAT is the
            // beer's 60.
            var dash = new DashboardData().Load(System.DateTime.Today, System.DateTime.Today);
            E2E.Check("dashboard: two bills, counted as one order", dash.Bills == 2 && dash.Orders == 1, $"bills={dash.Bills} orders={dash.Orders}");
            E2E.CheckEq("dashboard sales = both documents", "623.00", dash.Sales.ToString("0.00"));
            E2E.CheckEq("dashboard VAT = 60", "60.00", dash.Vat.ToString("0.00"));

            // --- QSR counter with a liquor item (R-D5): saved as plain VAT lines ---
            int vaBefore = (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=4"));
            int maxBefore = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            var q = await E2E.Open<frmQsrSale>();
            await E2E.Idle();
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Starters"), "QSR: group Starters");
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), "Paneer Tikka"), "QSR: Paneer Tikka");
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Main Course"), "QSR: group Main Course");
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), "Beer TEST"), "QSR: Beer TEST");
            E2E.LogGrid(q, "dgvPurchase1");
            E2E.CheckEq("counter: amount with GST and VAT (250 + 12.50 + 300 + 60)", 623, E2E.Num(E2E.GetText(q, "txtamt")));
            var counterPrints = new List<string>();
            ReportPrinter.RenderOnlyText = t => counterPrints.Add(t);
            // Save is triggered by raising the WPF Click routed event on the button directly, not
            // through E2E.Click.
            var qs = E2E.C<Button>(q, "btnSave");
            await E2E.Do("QSR: Save mixed order", delegate {
                qs.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, qs));
            });
            await E2E.Idle();
            ReportPrinter.RenderOnlyText = null;
            var qsrSaved = E2E.Q($"select ID, BillNo, GrandTotal, DocKind, ParentOrderID, OrderType, TranType from tblTranMaster where ID>{maxBefore} order by ID");
            E2E.LogTable($"select ID, BillNo, GrandTotal, DocKind, ParentOrderID, OrderType, TranType from tblTranMaster where ID>{maxBefore} order by ID", 30);
            E2E.LogTable($"select TranID, ItemID, TaxName, TaxPer, TaxAmount, Amount, CGSTAmt, SGSTAmt, IGSTPer, IGSTAmt from tblTranDetail where TranID>{maxBefore} order by TranID", 30);
            E2E.CheckEq("counter: two documents", 2, qsrSaved.Rows.Count);
            if (qsrSaved.Rows.Count == 2)
            {
                var qv = qsrSaved.Rows[0];
                var qg = qsrSaved.Rows[1];
                E2E.CheckEq("counter VAT document in the VA series", "VA" + (vaBefore + 1), Convert.ToString(qv["BillNo"]));
                E2E.CheckEq("counter VAT document = 300 + VAT 60", 360, E2E.Num(qv["GrandTotal"]));
                E2E.CheckEq("counter GST document = 250 + GST 12.50, rounded like table bills", 263, E2E.Num(qg["GrandTotal"]));
                E2E.Check("counter documents linked and typed", Convert.ToString(qv["DocKind"]) == "VAT" && Convert.ToString(qg["DocKind"]) == "GST"
                          && E2E.Num(qv["ParentOrderID"]) == E2E.Num(qv["ID"]) && E2E.Num(qg["ParentOrderID"]) == E2E.Num(qv["ID"]), null);
                // Both counter documents must be stored as OrderType "QSR" with TranType 2.
                E2E.Check("counter documents recorded as QSR direct sales", qsrSaved.Rows.Cast<DataRow>().All(r => Convert.ToString(r["OrderType"]) == "QSR" && E2E.Num(r["TranType"]) == 2), null);
                E2E.CheckEq("counter VAT line in the IGST columns (as the KOT stores it)", 60,
                            E2E.Num(E2E.Scalar($"select IGSTAmt from tblTranDetail where TranID={E2E.Num(qv["ID"])}")));
                // The 12.50 GST is split evenly: 6.25 CGST + 6.25 SGST. The values are joined into
                // one string so both halves are checked together.
                E2E.CheckEq("counter GST line split CGST + SGST", "6.25+6.25",
                            $"{E2E.Num(E2E.Scalar($"select CGSTAmt from tblTranDetail where TranID={E2E.Num(qg["ID"])}"))}+{E2E.Num(E2E.Scalar($"select SGSTAmt from tblTranDetail where TranID={E2E.Num(qg["ID"])}"))}");
            }
            E2E.CheckEq("counter: two receipts", 2, counterPrints.Count);
            if (counterPrints.Count == 2)
            {
                E2E.Log("  counter VAT receipt: " + OneLine(counterPrints[0]));
                E2E.Log("  counter GST receipt: " + OneLine(counterPrints[1]));
                E2E.Check("counter VAT receipt: VAT INVOICE + VAT TIN", counterPrints[0].Contains("VAT INVOICE") && counterPrints[0].Contains("VAT TIN : 06VAT123456") && !counterPrints[0].Contains("GSTIN"), null);
                E2E.Check("counter GST receipt: TAX INVOICE + GSTIN", counterPrints[1].Contains("TAX INVOICE") && counterPrints[1].Contains("GSTIN"), null);
                E2E.CheckEq("counter VAT receipt total", "360.00", GrandTotal(counterPrints[0]));
                E2E.CheckEq("counter GST receipt total", "263.00", GrandTotal(counterPrints[1]));
            }
            // After a counter save, a frmDirectSale window must be open in counter mode. The
            // liquor-only order below is placed on that same window.
            var nextQ = E2E.Win<frmDirectSale>();
            E2E.Check("next counter order opens in counter mode", nextQ != null && nextQ.IsCounterSale, null);

            // A liquor-only counter order: one VAT document, nothing on the GST series (§3.3).
            int maxBefore2 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            await E2E.Idle();
            await E2E.Click(Tile(E2E.C<Panel>(nextQ, "panel4"), "Main Course"), "QSR: group Main Course");
            await E2E.Click(Tile(E2E.C<Panel>(nextQ, "panel5"), "Beer TEST"), "QSR: Beer TEST");
            await E2E.Idle(2200);
            var ns = E2E.C<Button>(nextQ, "btnSave");
            await E2E.Do("QSR: Save liquor-only order", delegate {
                ns.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, ns));
            });
            await E2E.Idle();
            var liq = E2E.Q($"select BillNo, GrandTotal, DocKind, ParentOrderID, ID from tblTranMaster where ID>{maxBefore2}");
            // The beer alone must give exactly one row, numbered one past the mixed order's VAT
            // bill, totalling 300 + 60 = 360, and linked to itself.
            E2E.Check("liquor-only counter order = one VAT invoice", liq.Rows.Count == 1
                      && Convert.ToString(liq.Rows[0]["BillNo"]) == "VA" + (vaBefore + 2)
                      && E2E.Num(liq.Rows[0]["GrandTotal"]) == 360 && Convert.ToString(liq.Rows[0]["DocKind"]) == "VAT"
                      && E2E.Num(liq.Rows[0]["ParentOrderID"]) == E2E.Num(liq.Rows[0]["ID"]),
                      $"{(liq.Rows.Count == 1 ? $"{liq.Rows[0]["BillNo"]} {liq.Rows[0]["GrandTotal"]} {liq.Rows[0]["DocKind"]}" : "rows=" + liq.Rows.Count)}");
            await E2E.CloseAll();

            // --- a KOT on T2 with a VAT item, for the sale screens below ---
            k = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "T2"), "frmKot: table T2");
            await E2E.Do("frmKot: waiter Ramesh", delegate {
                E2E.C<ComboBoxEx>(k, "cmbwaiter").SelectedValue =
                    (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Ramesh'"));
            });
            await KotAddItem(k, "Starters", "Paneer Tikka", 1);
            await KotAddItem(k, "Main Course", "Beer TEST", 1);
            await E2E.Click(k, "btnSave");
            await E2E.CloseAll();

            // --- Both sale screens redirect when a VAT item is on the bill ---
            int screen = 0;
            while (screen < 2)
            {
                var win = screen == 0
                    ? await E2E.Open<SPLITfrmTableWiseSale>(0, 0)
                    : (Window)await E2E.Open<TableWiseSplitSale>(0, 0);
                await E2E.Click(Tile(E2E.C<Panel>(win, "pnlTableTiles"), "T2"), $"{win.GetType().Name}: table T2");
                // The number of TranType 3 rows before Save must be unchanged afterwards, proving
                // no bill was written.
                int bills = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3"));
                var m = MessageBox.SilentLog.Count;
                var save = E2E.C<Button>(win, "btnSave");
                await E2E.Do($"{win.GetType().Name}: Save", delegate {
                    save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save));
                });
                // The screen must log a message mentioning "liquor (VAT) items", which sends the
                // user to the sale-with-table screen instead.
                E2E.Check($"{win.GetType().Name}: VAT table redirected to Sale with table", MessageBox.SilentLog.Skip(m)
                          .Any(s2 => s2.Contains("liquor (VAT) items")), null);
                E2E.CheckEq($"{win.GetType().Name}: no bill saved", bills, (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3")));
                await E2E.CloseAll();
                screen++;
            }
        }

        /// <summary>
        /// Builds one hash per table in DataTables. Each row's values are formatted with the
        /// invariant culture and joined with the unit separator (U+001F). The rows are then sorted
        /// ordinally, joined with newlines and hashed with SHA-256. Because of the sorting, two
        /// tables with the same rows in a different order give the same value.
        /// </summary>
        private static Dictionary<string, string> Fingerprint()
        {
            var fp = new Dictionary<string, string>();
            foreach (string t in DataTables)
            {
                // Sorted by value, not by row order: a fingerprint is of the *set* of rows.
                var ordered = t == "tblSettings"     // the licence key differs on every machine; the flags do not
                    ? E2E.Q("select * from [tblSettings] where SettingKey not like 'Licence%'")
                    : t == "tblUserLogin"            // its Password column is machine-specific salt
                      ? E2E.Q("select UserAutoID, UserName, UserType from [tblUserLogin]")
                      : E2E.Q("select * from [" + t + "]");
                // The ordinal sort makes the result independent of the order the database returns
                // rows in. The separator keeps adjacent values from running together: "a"+"bc" and
                // "ab"+"c" stay distinct.
                string rows = string.Join("\n", ordered.Rows.Cast<DataRow>()
                    .Select(r => string.Join("\u001F", r.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))))
                    .OrderBy(x => x, StringComparer.Ordinal));
                // The value is the upper-case hex hash followed by the row count, for example "…
                // (12 rows)", so a count change is readable in the diff output.
                fp[t] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rows))) + $" ({ordered.Rows.Count} rows)";
            }
            return fp;
        }

        /// <summary>
        /// Only tables named in expected are compared. A table missing from actual counts as a
        /// difference, and extra tables in actual are ignored.
        /// </summary>
        private static void CheckSameData(string what, Dictionary<string, string> expected, Dictionary<string, string> actual)
        {
            var diffs = expected.Keys.Where(k => !actual.TryGetValue(k, out string v) || v != expected[k]).ToList();
            // On success, the detail reports how many tables are listed in DataTables. On failure,
            // it names each table that differs.
            E2E.Check(what, diffs.Count == 0, diffs.Count == 0 ? $"{DataTables.Length} tables identical" : "differs: " + string.Join(", ", diffs));
        }

        /// <summary>
        /// Covers 2000-01-01 up to tomorrow, so every sale made today is included.
        /// </summary>
        private static double DashboardSales()
            => new DashboardData().Load(new System.DateTime(2000, 1, 1), System.DateTime.Today.AddDays(1)).Sales;
    }
}
