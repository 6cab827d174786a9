/*
 * Drives end-to-end acceptance checks over the shared test database: stock consumption, the day's
 * reports, supplier payments, day close, and a series of negative cases. It works partly through
 * the real windows (pressing buttons, setting private fields, clicking grid cells) and partly by
 * calling the inventory and report APIs directly, then confirms results with SQL counts and sums.
 * The three plan methods build on each other's data, so they must run in order: stock and reports
 * first, then day close, then negatives. Every negative case that creates a bill or purchase
 * undoes it afterwards, so stock can be compared against a baseline snapshot again.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;
using static TORRAVIO.E2E;
using static System.DateTime;
using DataGridView = TORRAVIO.Controls.DataGridView;

namespace TORRAVIO;

/// <summary>
/// Inventory, purchase, supplier, reports, day close and the remaining negative tests.
/// </summary>
internal static partial class E2EScenarios
{
    /// <summary>
    /// Expected figures assume the base scenario's bills and the single posted purchase of 2870 are
    /// already in the database; each check joins several values with "|" so one string compares
    /// them all at once.
    /// </summary>
    private static async Task PlanStockAndReports(PlanBill[] bills, int purchase)
    {
        // ---------- STK: the 13 bills drew exactly the BOM amounts ----------
        foreach (var x in Raw)
        {
            // For each raw ingredient, the expected "used|left" pair is compared with the summed
            // QtyOut of SALE ledger rows for that item name, rounded to 6 places, plus the current
            // stock, so a wrong BOM amount shows up on either side.
            T("STK-" + x.ingredient.Replace(" ", ""), x.ingredient + ": used " + S(x.closing.used) + " " + x.unit + ", closing " + S(x.closing.left) + " " + x.unit,
              S(x.closing.used) + "|" + S(x.closing.left),
              S(Math.Round(Dq("select sum(QtyOut) from tblStockLedger L, tblItem I where L.ItemID=I.ID and I.ItemName='" + x.ingredient +
                  "' and L.Kind='SALE'"), 6)) + "|" + S(StockOf(x.ingredient)));
        }
        // Running sync again posts nothing: the ledger is the truth, not a flag.
        var again = BillStock.Sync();
        // Sync reports how many bills it posted and reversed; both must be zero because every
        // bill's consumption is already in the ledger.
        T("STK-002", "running the stock sync again posts nothing new (no double consumption)", "0|0", again.Posted + "|" + again.Reversed);

        // ---------- REP: daily sales / item / category / order type / payment / bill register ----------
        var day = Reports.DaySummary(Today, Today);
        // The helper object keeps the day report and each extracted table in fields; every lookup
        // reads the field assigned just before it, so assignments must precede their checks.
        var rc = new DayReportChecks { day = day };
        // CSVs go to the parent of OutDir, not OutDir itself, so they never inflate the file count
        // NEG-08 uses to detect a printed receipt.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(OutDir), "report_day_summary.csv"), day.ToCsv());
        // Worked figures: items before tax 600+560+360+450 = 1970, tax 76+81 = 157, total 2127;
        // servings 3+2+3+3 = 11; average 2127 / 4 bills = 531.75.
        T("REP-001", "sales summary: before tax / tax / incl. tax / bills / servings / average bill",
          "1970|157|2127|4|11|531.75", Money(day, "Sales before tax") + "|" + Money(day, "Tax") + "|" + Money(day, "Sales including tax") + "|" +
                                       Money(day, "Completed bills") + "|" + Money(day, "Menu servings sold") + "|" + Money(day, "Average bill value"), "report_day_summary.csv");
        T("REP-001b", "amount billed = sales incl. tax (no service charge / rounding difference)", "2127", Money(day, "Amount billed (bill totals)"));
        rc.items = rc.TableOf("Sales by item");
        // Unit prices follow from qty/value: veg burger 600/3 = 200, chicken 560/2 = 280, fries
        // 360/3 = 120, cold coffee 450/3 = 150.
        T("REP-002", "sales by item (qty / before tax)", "3/600|2/560|3/360|3/450",
          rc.ItemQtyAndValue("Veg Burger") + "|" + rc.ItemQtyAndValue("Chicken Burger") + "|" + rc.ItemQtyAndValue("French Fries") + "|" + rc.ItemQtyAndValue("Cold Coffee"));
        rc.cat = rc.TableOf("Sales by category");
        // Food is the three food items, 600+560+360 = 1520; beverages is cold coffee alone, 450.
        T("REP-003", "sales by category before tax: food / beverages", "1520|450", rc.CategoryValue("Food") + "|" + rc.CategoryValue("Beverages"));
        rc.tax = rc.TableOf("Tax");
        // Tax per slab: 5 % of 1520 = 76 and 18 % of 450 = 81, which together give the 157 in
        // REP-001.
        T("REP-004", "tax report: food 5 % taxable/tax, beverage 18 % taxable/tax", "1520/76|450/81", rc.TaxValue("GST 5 %") + "|" + rc.TaxValue("GST 18 %"));
        rc.ot = rc.TableOf("Sales by order type");
        // Table service plus counter sales must add back to the billed total: 1194 + 933 = 2127.
        T("REP-005", "order type incl. tax: table service / QSR", "1194|933", rc.OrderTypeTotal("Table service") + "|" + rc.OrderTypeTotal("QSR / counter"));
        rc.pay = rc.TableOf("Payment modes");
        T("REP-006", "payment modes: cash / UPI", "933|1194", rc.PaymentAmount("Cash") + "|" + rc.PaymentAmount("UPI"));
        var reg = rc.TableOf("Bill register");
        // The last register row is read as the totals row, so the bill count is the row count
        // minus one.
        T("REP-007", "bill register: 4 bills totalling 2127", "4|2127", (reg.Rows.Count - 1) + "|" + S(reg.Rows[reg.Rows.Count - 1]["Bill total"]));
        rc.tw = rc.TableOf("Table-wise sales");
        // The two tables add up to the table-service total: 546 + 648 = 1194.
        T("REP-008", "table-wise: Table 1 / Table 2", "546|648", rc.TableTotal("Table 1") + "|" + rc.TableTotal("Table 2"));
        var cr = rc.TableOf("Cashier report");
        // A single cashier row is expected because all four bills come from one login; its cash
        // and UPI must match REP-006.
        T("REP-009", "cashier report: one login, 4 bills, cash 933, UPI 1194", "1|4|933|1194",
          cr.Rows.Count + "|" + S(cr.Rows[0]["Bills"]) + "|" + S(cr.Rows[0]["Cash"]) + "|" + S(cr.Rows[0]["UPI"]),
          "login user = " + cr.Rows[0]["Cashier"] + " (the product has one login; 'Test Cashier' is the waiter / served-by)");
        // ---------- REP-010 / REP-012 / REP-013: cost and stock reports ----------
        T("REP-010", "COGS at the sample costs and gross margin", "402.5|1567.5", Money(day, "Ingredient cost of sales (COGS)") + "|" + Money(day, "Gross margin before overheads"));
        var del = Reports.Deleted(Today, Today);
        // The first summary entry of the deleted-bills report holds the count of deleted bills.
        T("REP-011", "void / refund report: none in the base scenario", "0", del.Summary[0].Value);
        var closing = Reports.ClosingStock(Today);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(OutDir), "report_closing_stock.csv"), closing.ToCsv());
        // Valuation is purchases less consumption at weighted average cost: 2870 - 402.50 =
        // 2467.5; the "Rs " prefix and thousands separators are stripped before comparing.
        T("REP-012", "inventory valuation (weighted average) = purchases 2870 - COGS 402.50", "2467.5",
          closing.Summary.First(s => s.Label == "Stock value").Value.Replace("Rs ", "").Replace(",", ""), "report_closing_stock.csv");
        var ledger = Reports.StockLedger(0, Today, Today);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(OutDir), "report_stock_ledger.csv"), ledger.ToCsv());
        var moves = ledger.Tables.First(t => t.Title == "Movement summary").Table;
        // Passes only if every raw material has a movement row whose in, out and closing
        // quantities all equal the expected purchase, usage and closing figures.
        TCheck("REP-013", "stock ledger: in = purchase, out = BOM consumption, closing as expected, for all 13",
               Raw.All(x => moves.Rows.Cast<DataRow>().Any(r => S(r["Raw material"]) == x.ingredient && (decimal)r["Qty in"] == x.qty
                           && (decimal)r["Qty out"] == x.closing.used && (decimal)r["Closing qty"] == x.closing.left)), "see report_stock_ledger.csv", "report_stock_ledger.csv");
        // The supplier ID is looked up by name because the purchase that created it is saved
        // elsewhere.
        var sup = (int)Num(Scalar("select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
        var spr = Reports.SupplierLedger(sup, Today, Today);
        T("REP-014", "supplier ledger: purchase 2870, balance owed 2870", "2870|2870", Money(spr, "Purchases") + "|" + Money(spr, "Balance owed at the end"));

        var audit = Reports.AuditLog(Today, Today).Tables[0].Table;
        var actions = audit.Rows.Cast<DataRow>().Select(r => ((string)r["Action"])).ToList();
        // At least four recipe saves are required, not an exact count, so extra recipe edits do
        // not fail the check; the detail lists each action with its frequency.
        TCheck("REP-015", "audit log: purchase draft and posting, recipes, raw materials, supplier traceable",
               actions.Contains("PURCHASE DRAFT SAVED") && actions.Contains("PURCHASE POSTED") && actions.Count((string a) => a == "RECIPE SAVED") >= 4
               && actions.Contains("SUPPLIER ADDED"), string.Join(", ", actions.GroupBy(a => a).Select(g => g.Key + " x" + g.Count())));

        // ---------- REP-016: dashboard agrees ----------
        var dash = new DashboardData().Load(Today, Today);
        T("REP-016", "dashboard sales (existing screen) = 2127", "2127", S(dash.Sales));

        // The date-range report screen runs end to end.
        Snap(await Open<InventoryReportsWindow>(), "reports_day_summary");
        await CloseAll();

        // ---------- PAY: supplier payments ----------
        var payWin = await Open<SupplierPaymentWindow>(sup);
        Field<TextBox>(payWin, "_amount").Text = "1000";
        Field<ComboBox>(payWin, "_mode").SelectedItem = "UPI";
        await Press(payWin, "_Save payment");
        var beforePay = MessageBox.SilentLog.Count;
        await Press(payWin, "_Save payment");                                // second tap must not record a second one
        // 2870 owed minus the 1000 payment leaves 1870.
        T("PAY-001", "supplier payment of 1000 reduces the balance to 1870", "1870", S(Stock.SupplierBalance(sup)));
        TCheck("NEG-03a", "pressing Save twice on a payment records it once",
               Num(Scalar("select count(*) from tblSupplierLedger where SupplierID=" + sup + " and Kind='PAYMENT'")) == 1 && LastMsg(beforePay).Contains("already been saved"),
               LastMsg(beforePay));
        await CloseAll();
        var overpay = "";
        // Paying 5000 against 1870 owed must throw; the balance is checked again afterwards to
        // show nothing was recorded.
        try { Stock.PaySupplier(sup, 5000, "CASH", Today, "", Guid.NewGuid().ToString("N")); }
        catch (InventoryException ex) { overpay = ex.Message; }
        TCheck("PAY-002", "a payment above the amount owed is refused", overpay.Contains("would be more than that") && Stock.SupplierBalance(sup) == 1870, overpay);
        spr = Reports.SupplierLedger(sup, Today, Today);
        // Purchases 2870 minus payments 1000 reconcile to the 1870 balance.
        T("PAY-003", "supplier ledger reconciles: purchases 2870, payments 1000, owed 1870", "2870|1000|1870",
          Money(spr, "Purchases") + "|" + Money(spr, "Payments and cancellations") + "|" + Money(spr, "Balance owed at the end"));
    }

    /// <summary>
    /// Closes the day through its window with opening cash 0 and counted cash 933, matching the
    /// cash takings, so the expected difference is 0.
    /// </summary>
    private static async Task PlanDayClose()
    {
        var day = await Open<DayCloseWindow>(Today);
        Field<TextBox>(day, "_opening").Text = "0";
        Field<TextBox>(day, "_counted").Text = "933";
        Snap(day, "day_close");
        await Press(day, "_Close day");
        await CloseAll();
        // A null row means the close was never stored, which is reported as "not closed" instead
        // of throwing.
        var row = Reports.DayClose(Today);
        T("DAY-001", "day closed: 4 bills, total 2127, cash 933, UPI 1194, counted 933, difference 0", "4|2127|933|1194|933|0",
          row == null ? "not closed" : S(Num(row["Bills"])) + "|" + S(Num(row["Total"])) + "|" + S(Num(row["Cash"])) + "|" + S(Num(row["Upi"])) + "|" +
          S(Num(row["CountedCash"])) + "|" + S(Num(row["Difference"])));
        var again = "";
        // The second close goes straight to the API, bypassing the window, to test that the
        // refusal is enforced below the screen.
        try { Reports.CloseDay(Today, 0, 933, "second close"); }
        catch (InventoryException ex) { again = ex.Message; }
        TCheck("NEG-09", "closing the day again is refused; one close row; report totals unchanged",
               again.Contains("already closed") && Num(Scalar("select count(*) from tblDayClose")) == 1
               && Reports.DaySummary(Today, Today).Summary.First(s => s.Label == "Amount billed (bill totals)").Value == "Rs 2,127.00", again);
    }

    /// <summary>
    /// Each case checks its effect, then voids or cancels what it created so the stock snapshot
    /// matches the baseline before the next case runs.
    /// </summary>
    private static async Task PlanNegatives(PlanBill[] bills, int purchase)
    {
        // Snapshot of stock, bills and totals taken before any negative case; every later undo is
        // compared with this exact value.
        var baseline = StockState();
        // Receipts are written as files into OutDir, so a higher file count afterwards proves a
        // reprint was produced.
        var printsBefore = Directory.GetFiles(OutDir).Length;

        // ---------- NEG-08: reprint a bill = print only, commits nothing ----------
        var tw = await Open<frmTableWiseSale>(0, 0);
        await Click(tw, "btnview");
        var bg = C<DataGridView>(tw, "dgvKotdetails");
        // The first column of the row holding the first plan bill's number is clicked to select
        // that bill for reprint.
        await GridClick(tw, "dgvKotdetails", 1, FindRow(bg, "BillNo", bills[0].No), true);
        await Click(tw, "button3", "SALE: Preview Bill (reprint of " + bills[0].No + ")");
        await CloseAll();
        // Sync runs before the comparison so that any consumption a reprint might wrongly trigger
        // would be posted and show in the snapshot.
        BillStock.Sync();
        TCheck("NEG-08", "reprint of a bill: a receipt is printed; no new bill, payment or ingredient use",
               StockState() == baseline && Directory.GetFiles(OutDir).Length > printsBefore,
               "prints " + printsBefore + " -> " + Directory.GetFiles(OutDir).Length);

        // ---------- NEG-03: double tap on Save -> one bill, one consumption ----------
        var qs = await Open<frmQsrSale>();
        await Idle(200);
        await Click(Tile(C<Panel>(qs, "panel4"), "Beverages"), "QSR: group Beverages");
        await Click(Tile(C<Panel>(qs, "panel5"), "Cold Coffee"), "QSR: Cold Coffee");
        // Bill count taken before saving; the two saves below fire back to back with no wait
        // between them.
        var before = (int)Num(Scalar("select count(*) from tblTranMaster where TranType=2"));
        var save = C<Button>(qs, "btnSave");
        await Do("QSR: Save", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
        await Do("QSR: Save again at once", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
        await Idle(300);
        await CloseAll();
        // The highest ID of this bill type is the bill just saved.
        var newBills = (int)Num(Scalar("select top 1 ID from tblTranMaster where TranType=2 order by ID desc"));
        // Cold coffee takes 200 ml of milk, so baseline 4400 drops to 4200 only once; four SALE
        // ledger rows are expected for the single bill.
        TCheck("NEG-03b", "double tap on Save: one bill, one consumption (milk -200 ml once)",
               Num(Scalar("select count(*) from tblTranMaster where TranType=2")) == before + 1 && StockOf("Milk") == 4200
               && Num(Scalar("select count(*) from tblStockLedger where Kind='SALE' and RefID=" + newBills)) == 4,
               "bills " + before + " -> " + Num(Scalar("select count(*) from tblTranMaster where TranType=2")) + ", milk " + S(StockOf("Milk")));
        // Voiding through the delete screen also sets up the NEG-05 checks that follow on the same
        // bill ID.
        await DeletePlanBill(newBills);

        // ---------- NEG-05: void bill (DEF-004 fixed) ----------
        TCheck("NEG-05a", "void: bill and ALL its lines removed, copies kept in the backup tables (DEF-004 fixed)",
               Num(Scalar("select count(*) from tblTranMaster where ID=" + newBills)) == 0
               && Num(Scalar("select count(*) from tblTranDetail where TranID=" + newBills)) == 0
               && Num(Scalar("select count(*) from Backup_tblTranDetail where TranID=" + newBills)) == 1,
               "lines left " + Num(Scalar("select count(*) from tblTranDetail where TranID=" + newBills)));
        // Eight lines is the base scenario's total across both bill types, so any extra deletion
        // caused by the void would lower it.
        TCheck("NEG-05b", "void: other bills' lines untouched (legacy deleted line ID = bill ID)",
               Num(Scalar("select count(*) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType in (2,3)")) == 8,
               Num(Scalar("select count(*) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType in (2,3)")) + " lines");
        T("NEG-05c", "void: ingredients put back once; stock, bills and totals back to the base scenario", baseline, StockState());
        var del = Reports.Deleted(Today, Today);
        // The detail cell of the first deleted-bill row must mention the bill; the fallback avoids
        // indexing an empty table.
        TCheck("NEG-05d", "void: deleted-bill report and audit trail show who deleted which bill",
               del.Summary[0].Value == "1" && Convert.ToString(del.Tables[0].Table.Rows[0]["Details"]).Contains("Bill"),
               Convert.ToString(del.Tables[0].Table.Rows.Count > 0 ? del.Tables[0].Table.Rows[0]["Details"] : ""));
        var after = Reports.DaySummary(Today, Today);
        T("NEG-05e", "void: sales summary and payment totals back to 4 bills / 2127", "4|Rs 2,127.00",
          after.Summary.First(s => s.Label == "Completed bills").Value + "|" + after.Summary.First(s => s.Label == "Amount billed (bill totals)").Value);

        // ---------- NEG-01 ingredient shortfall: bill IS saved, cashier is WARNED, it goes negative ----------
        qs = await Open<frmQsrSale>();
        await Idle(200);
        await Click(Tile(C<Panel>(qs, "panel4"), "Food"), "QSR: group Food");
        // Nine chicken burgers against a baseline of 8 patties: 8 - 9 = -1, the shortfall the
        // warning and closing stock must show.
        for (var i = 0; i < 9; i++)
            await Click(Tile(C<Panel>(qs, "panel5"), "Chicken Burger"), "QSR: Chicken Burger");
        var msgBefore = MessageBox.SilentLog.Count;
        save = C<Button>(qs, "btnSave");
        await Do("QSR: Save 9 chicken burgers", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
        await Idle(300);
        await CloseAll();
        var shortBill = (int)Num(Scalar("select top 1 ID from tblTranMaster where TranType=2 order by ID desc"));
        var closing = Reports.ClosingStock(Today).Tables[0].Table;
        // First throws if the closing-stock table has no chicken patty row, which would stop the
        // run instead of failing the check.
        var patty = closing.Rows.Cast<DataRow>().First(r => (string)r["Raw material"] == "Chicken patty");
        TCheck("NEG-01", "insufficient stock: documented policy - bill saved, cashier told 'Chicken patty: -1 pcs', closing stock shows -1 BELOW ZERO",
               LastMsg(msgBefore).Contains("Chicken patty: -1 pcs") && Same(-1, patty["Closing qty"]) && Convert.ToString(patty["Note"]).Contains("BELOW ZERO"),
               LastMsg(msgBefore));
        await DeletePlanBill(shortBill);
        T("NEG-01b", "the short bill voided: stock back to the base scenario", baseline, StockState());

        // ---------- NEG-04: order left before billing commits nothing ----------
        qs = await Open<frmQsrSale>();
        await Idle(200);
        await Click(Tile(C<Panel>(qs, "panel4"), "Food"), "QSR: group Food");
        await Click(Tile(C<Panel>(qs, "panel5"), "Veg Burger"), "QSR: Veg Burger");
        // The QSR order is closed without saving, then a KOT is saved for Table 1 but not billed;
        // neither may change stock.
        await Close(qs);
        await CloseAll();
        var kot = await Open<frmKot>(0, 0, "");
        await Click(Tile(C<Panel>(kot, "pnlTable"), "Table 1"), "KOT: Table 1 (order not billed)");
        await KotAddItem(kot, "Food", "Veg Burger");
        await Click(kot, "btnSave");
        await CloseAll();
        BillStock.Sync();
        T("NEG-04", "order cancelled before completion / KOT not billed: no bill, no payment, no ingredient use", baseline, StockState(),
          "documented: ingredients are taken when the BILL is saved; an open KOT keeps the table running");

        // The flag makes the next bill save skip its stock posting, leaving a completed bill with
        // no ledger rows.
        BillStock.SimulateCrashAfterNextBill = true;                        // power fails between the bill and its stock
        qs = await Open<frmQsrSale>();
        await Idle(200);
        await Click(Tile(C<Panel>(qs, "panel4"), "Food"), "QSR: group Food");
        await Click(Tile(C<Panel>(qs, "panel5"), "French Fries"), "QSR: French Fries");
        save = C<Button>(qs, "btnSave");
        await Do("QSR: Save (stock posting interrupted)", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
        await Idle(300);
        await CloseAll();
        var crashBill = (int)Num(Scalar("select top 1 ID from tblTranMaster where TranType=2 order by ID desc"));
        var savedNoStock = Num(Scalar("select count(*) from tblStockLedger where RefID=" + crashBill + " and Kind='SALE'")) == 0;
        // Opening and closing the main menu host stands in for a restart; the private flag is set
        // by reflection so closing does not wait on the exit prompt.
        var host = await Open<MenuTest>(new Window());
        typeof(MenuTest).GetField("exiting", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(host, true);   // suppress the "exit the program?" prompt
        await CloseAll();
        BillStock.Sync();                                                   // the bill is still there: the stock is posted now
        // Potatoes go from 4400 to 4200 for the fries, and three SALE ledger rows must appear only
        // after the sync, not before.
        TCheck("NEG-07", "interrupted save: the completed bill stays; its ingredients are posted exactly once when the program starts again",
               savedNoStock && Num(Scalar("select count(*) from tblStockLedger where RefID=" + crashBill + " and Kind='SALE'")) == 3
               && StockOf("Potatoes") == 4200,
               "before restart: no stock entries = " + savedNoStock + "; after: " + Num(Scalar("select count(*) from tblStockLedger where RefID=" + crashBill + " and Kind='SALE'")) +
               " entries, potatoes " + S(StockOf("Potatoes")) + " g");
        await DeletePlanBill(crashBill);

        // ---------- NEG-06: cancelled purchase reversed exactly once, history kept ----------
        var sup = (int)Num(Scalar("select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
        // The balance before the second invoice is kept so the cancel can be shown to restore it
        // exactly.
        var owed = Stock.SupplierBalance(sup);
        var b2 = new PurchaseDoc { SupplierId = sup, InvoiceNo = "FF2-" + _runId, InvoiceDate = Today, Credit = true };
        // Invoice value 2 × 50 + 1 × 80 = 180; stock rises 2000 g of potatoes (4400 to 6400) and
        // 1000 ml of milk (4400 to 5400).
        b2.Lines.Add(new PurchaseLine { ItemId = Stock.RawItems().First(x => x.Name == "Potatoes").Id, Qty = 2, Unit = "kg", Rate = 50 });
        b2.Lines.Add(new PurchaseLine { ItemId = Stock.RawItems().First(x => x.Name == "Milk").Id, Qty = 1, Unit = "L", Rate = 80 });
        var p2 = Stock.SaveDraft(b2);
        Stock.PostPurchase(p2);
        // Captured before the cancel so the check can prove the purchase really took effect first.
        var added = StockOf("Potatoes") == 6400 && StockOf("Milk") == 5400 && Stock.SupplierBalance(sup) == owed + 180;
        var pw = await Open<PurchaseWindow>();
        await Do("PURCHASE: open invoice 2", () => Invoke(pw, "ShowDoc", Stock.LoadPurchase(p2)));
        // The first cancel must succeed; the repeat must be refused as already cancelled, and the
        // first invoice must be refused because its stock has been consumed by sales.
        Stock.CancelPurchase(p2, "entered for the reversal test");
        var twice = ""; try { Stock.CancelPurchase(p2, "again"); } catch (InventoryException ex) { twice = ex.Message; }
        var used = ""; try { Stock.CancelPurchase(purchase, "first invoice"); } catch (InventoryException ex) { used = ex.Message; }
        await CloseAll();
        // Four ledger rows for the cancelled invoice (two lines in, two reversed) show history is
        // kept, and status 2 marks it cancelled.
        TCheck("NEG-06", "posted purchase reversed exactly once (stock and supplier balance), history kept; a second cancel and cancelling a used invoice are refused",
               added && StockState() == baseline && Stock.SupplierBalance(sup) == owed && twice.Contains("already cancelled") && used.Contains("cannot be cancelled")
               && Stock.LoadPurchase(p2).Status == 2
               && Num(Scalar("select count(*) from tblStockLedger where RefID=" + p2 + " and RefType='PURCHASE'")) == 4,
               "added=" + added + "; second cancel: " + twice + "; used invoice: " + used);
        var pl = Reports.PurchaseRegister(Today, Today);
        T("NEG-06b", "purchase register: invoice 1 posted, invoice 2 shown as cancelled", "1|1",
          pl.Summary.First(x => x.Label == "Posted invoices").Value + "|" + pl.Summary.First(x => x.Label == "Cancelled").Value);

        // ---------- NEG-02 (part): lettuce is not in the price list -> conversion refuses ----------
        var bad = new PurchaseDoc { SupplierId = sup, InvoiceNo = "BAD-" + _runId, Credit = true };
        bad.Lines.Add(new PurchaseLine { ItemId = Stock.RawItems().First(x => x.Name == "Lettuce").Id, Qty = 1, Unit = "L", Rate = 10 });
        var bmsg = ""; try { Stock.SaveDraft(bad); } catch (InventoryException ex) { bmsg = ex.Message; }
        TCheck("NEG-02b", "purchase of lettuce (kept in g) in litres is refused", bmsg.Contains("cannot be converted") && Num(Scalar("select count(*) from tblPurchaseInv where InvoiceNo='BAD-" + _runId + "'")) == 0, bmsg);
        // Final comparison with the snapshot from the start of the negative cases: every case
        // above must have left stock, bills and totals as they were.
        T("REG-001", "after all negative tests: stock, bills and totals equal the base scenario again", baseline, StockState());
        var finalDay = Reports.DaySummary(Today, Today);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(OutDir), "report_day_summary_final.csv"), finalDay.ToCsv());
    }

    /// <summary>Deletes a plan bill through the real delete screen, giving a reason when asked.</summary>
    private static async Task DeletePlanBill(int id)
    {
        // The month button name is "btn" plus the three-letter month in invariant culture,
        // lowercased; in March it is "btnmar".
        var win = await Open<frmDeleteMonthlySaleRegister>();
        await Click(win, "btn" + Today.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());
        await Click(win, "btnview");
        var grid = C<DataGridView>(win, "dgvSaleRegister");
        // First throws if no grid row's ID cell equals the bill ID, so a bill missing from the
        // register stops the run.
        var row = Enumerable.Range(0, grid.Rows.Count).First(i => (int)Num(grid.Rows[i].Cells["ID"].Value) == id);
        await GridClick(win, "dgvSaleRegister", 11, row);                    // the DELETE column
        await Click(win, "btnExport", "DELETE BILL: bill ID " + id);
        // The reason prompt may not appear; a reason is submitted only when the window is found.
        var why = Win<ReasonWindow>();                                       // void reason prompt
        if (why != null) await Do("DELETE BILL: reason", () => why.Submit("QA: void test"));
        await CloseAll();
    }
}
