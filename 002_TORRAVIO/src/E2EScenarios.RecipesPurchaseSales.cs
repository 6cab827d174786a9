/*
 * Drives the recipe, purchase and sales screens through their UI helpers, then checks the database
 * and the inventory, report and ledger calls against fixed expected values. PlanRecipes saves a
 * recipe for each Menu dish and then tests editing a line and refusing a bad unit. PlanPurchase
 * creates a supplier, enters and posts one invoice of the Raw lines and returns its ID. PlanSales
 * settles two table orders and two QSR orders and returns the four bills. Several checks count
 * whole tables such as tblStockLedger, so their expected values depend on recipes running before
 * the purchase and the purchase before sales.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TORRAVIO.Inventory;
using static TORRAVIO.E2E;

namespace TORRAVIO
{
    /// <summary>Business and POS scenarios against the real business logic.</summary>
    internal static partial class E2EScenarios
    {
        /// <summary>
        /// Opens a fresh RecipeWindow for each Menu dish, finds the dish by typing part of its
        /// name, enters its ingredient lines and saves; afterwards it checks the saved rows and the
        /// recipe edit screen's handling of a unit change.
        /// </summary>
        private static async Task PlanRecipes()
        {
            foreach (var item in Menu)
            {
                var rw = await Open<RecipeWindow>();
                var find = Field<TORRAVIO.Controls.TypeAssistBox>(rw, "_find");
                var search = "RECIPES: find " + item.dish;
                // The typed text is the first word in lower case plus, for a two-word name, a
                // space and the first two letters of the second word; "Veg Burger" gives "veg Bu".
                // Each dish's second word needs at least two letters for Substring.
                await TypeAssist(find, item.dish.Split(' ')[0].ToLowerInvariant()
                    + (item.dish.Contains(' ') ? " " + item.dish.Split(' ')[1].Substring(0, 2) : ""), search);
                // The `as` cast gives null when nothing or a non-MenuDish is selected, so a failed
                // search shows up as a null actual value rather than an exception.
                T("REC-" + item.dish.Replace(" ", ""),
                    "menu item found by typing part of its name",
                    item.dish, (Field<ListBox>(rw, "_menu").SelectedItem as TORRAVIO.Inventory.MenuDish)?.Name);

                var entry = Field<LineEntry>(rw, "_entry");
                foreach (var bom in item.recipe)
                    await TypeLine(entry, bom.ingredient, bom.qty, bom.unit, null, null);

                await Press(rw, "_Save recipe (Ctrl+S)");
                await CloseAll();
            }

            // Quantities and units saved, nothing deducted.
            LogTable("select M.ItemName as Menu, I.ItemName as Ingredient, R.Qty, R.Unit from tblRecipe R, " +
                     "tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID order by M.ItemName, R.SortOrder", 30);
            // The expected text is built from the Menu recipe and the actual text from
            // Stock.Recipe of the dish's ID, both in "ingredient qty unit" form joined by commas,
            // so order and formatting must match.
            foreach (var item in Menu)
                T("BOM-" + item.dish.Replace(" ", ""),
                    item.dish + ": recipe linked to the menu item, ingredients, quantities and units saved",
                    string.Join(", ", item.recipe.Select(b => $"{b.ingredient} {b.qty} {b.unit}")),
                    string.Join(", ", Stock.Recipe((int)Num(Scalar("select ID from tblItem where ItemName='" + item.dish + "'")))
                        .Select(l => $"{l.RawName} {S(l.Qty)} {l.Unit}")));
            // Counts every ledger row, not only this run's recipes, so it expects an empty stock
            // ledger at this point.
            T("BOM-002", "saving recipes does not create or use stock",
                0, Num(Scalar("select count(*) from tblStockLedger")));
            // Each half runs the same pair of queries for quantity and unit, giving "qty unit" for
            // Veg Burger lettuce and Cold Coffee milk, joined by "|".
            T("BOM-003", "fractional quantity and conversion stored as entered (0.02 kg lettuce, 0.2 L milk)",
                "0.02 kg|0.2 L",
                $"{S(Num(Scalar("select R.Qty from tblRecipe R, tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID and M.ItemName='Veg Burger' and I.ItemName='Lettuce'")))} {Scalar("select R.Unit from tblRecipe R, tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID and M.ItemName='Veg Burger' and I.ItemName='Lettuce'")}" +
                "|" +
                $"{S(Num(Scalar("select R.Qty from tblRecipe R, tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID and M.ItemName='Cold Coffee' and I.ItemName='Milk'")))} {Scalar("select R.Unit from tblRecipe R, tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID and M.ItemName='Cold Coffee' and I.ItemName='Milk'")}");

            // ----- edge cases on the recipe screen
            var w = await Open<RecipeWindow>();
            // "fries" is meant to find French Fries, whose saved recipe holds the Potatoes line
            // edited below.
            await TypeAssist(Field<TORRAVIO.Controls.TypeAssistBox>(w, "_find"), "fries", "RECIPES: find French Fries");
            var en = Field<LineEntry>(w, "_entry");
            // Selects the line object directly, then raises PreviewKeyDown with Enter on the list,
            // using the list's presentation source and a zero timestamp, so the window's key
            // handling runs as if the key were pressed.
            await Do("RECIPES: select the Potatoes line and press Enter", () =>
            {
                en.List.SelectedItem = en.Lines.First(x => x.Item == "Potatoes");
                en.List.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
                    PresentationSource.FromVisual(en.List), 0, System.Windows.Input.Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
            });
            // The fields should hold the saved Potatoes line, 200 g, after Enter pulls it back for
            // editing.
            T("REC-EDIT", "Enter on a recipe line takes it back into the fields to change it",
                "Potatoes|200|g", $"{en.Item.ChosenText}|{en.Qty.Text}|{en.Unit.ChosenText}");
            await TypeAssist(en.Unit, "ml", "RECIPES: unit ml, Enter");
            await Idle(200);
            // The message count is taken before saving, so LastMsg(log) reads only what the save
            // reports.
            var log = MessageBox.SilentLog.Count;
            await Press(w, "_Save recipe (Ctrl+S)");
            // Passes only if the message mentions "cannot be converted" and the stored unit is
            // still g, showing the save changed nothing.
            TCheck("NEG-02", "invalid BOM unit (200 ml of potatoes kept in g) is refused with a clear message; recipe unchanged",
                LastMsg(log).Contains("cannot be converted") &&
                Convert.ToString(Scalar("select R.Unit from tblRecipe R, tblItem M, tblItem I where R.MenuItemID=M.ID and R.RawItemID=I.ID and M.ItemName='French Fries' and I.ItemName='Potatoes'")) == "g",
                LastMsg(log));
            await CloseAll();
        }

        /// <summary>
        /// Runs the purchase flow in the UI and by direct Stock calls, and returns the posted
        /// invoice's ID.
        /// </summary>
        private static async Task<int> PlanPurchase()
        {
            // A new supplier is added from the supplier screen.
            var sup = await Open<SuppliersWindow>();
            Field<TextBox>(sup, "_name").Text = "Fresh Foods Supplier";
            Field<TextBox>(sup, "_phone").Text = "9111111111";
            Field<TextBox>(sup, "_address").Text = "Test Market, New Delhi";
            await Press(sup, "_Save");
            await CloseAll();

            // The new supplier is found by name; PUR-001 turns a positive ID into 1 and pairs it
            // with the supplier balance, expecting "1|0".
            var supId = (int)Num(Scalar("select ID from tblSupplier where SupplierName='Fresh Foods Supplier'"));
            T("PUR-001", "supplier created with zero balance",
                "1|0", $"{(supId > 0 ? 1 : 0)}|{S(Stock.SupplierBalance(supId))}");

            // Adding _runId keeps the invoice number unique per run, which the ID lookup after
            // saving relies on.
            var invoice = "FF-" + _runId;
            var pw = await Open<PurchaseWindow>();
            await TypeAssist(Field<TORRAVIO.Controls.TypeAssistBox>(pw, "_supplier"), "fresh", "PURCHASE: supplier (type assist)");
            T("PUR-001b", "supplier chosen by typing part of its name", "Fresh Foods Supplier",
                Field<TORRAVIO.Controls.TypeAssistBox>(pw, "_supplier").ChosenText);
            Field<TextBox>(pw, "_invoice").Text = invoice;
            T("PUR-002", "credit purchase is the default", true, Field<RadioButton>(pw, "_credit").IsChecked == true);

            // All thirteen product lines, one by one, with the keyboard only.
            var pe = Field<LineEntry>(pw, "_entry");
            // Each Raw entry is typed in its buying unit with its rate, and "0" for the last
            // field.
            foreach (var r in Raw)
                await TypeLine(pe, r.ingredient, S(r.buyQty), r.buyUnit, S(r.rate), "0");
            T("PUR-011", "13 purchase lines entered with the keyboard only", 13, pe.Lines.Count);

            await Press(pw, "_Save draft (Ctrl+S)");
            Snap(pw, "purchase_draft");
            var id = (int)Num(Scalar("select ID from tblPurchaseInv where InvoiceNo='" + invoice + "'"));
            // Status 0 is the draft; the ledger count and supplier balance must still be 0 because
            // a draft neither moves stock nor creates a debt.
            T("PUR-003", "draft saved: status Draft, total Rs 2,870, no stock and no amount owed yet",
                "0|2870|0|0", $"{Num(Scalar($"select Status from tblPurchaseInv where ID={id}"))}|{Num(Scalar($"select Total from tblPurchaseInv where ID={id}"))}|{Num(Scalar("select count(*) from tblStockLedger"))}|{S(Stock.SupplierBalance(supId))}");

            await Press(pw, "_Post to stock");
            Snap(pw, "purchase_posted");
            // After posting, status becomes 1, this invoice has one ledger row per line (13), and
            // the supplier balance equals the total.
            T("PUR-004", "posted once: status Posted, 13 stock entries, supplier owed Rs 2,870",
                "1|13|2870", $"{Num(Scalar($"select Status from tblPurchaseInv where ID={id}"))}|{Num(Scalar($"select count(*) from tblStockLedger where RefType='PURCHASE' and RefID={id}"))}|{S(Stock.SupplierBalance(supId))}");

            // Stock now shows the received quantities.
            foreach (var r in Raw)
                T("PUR-QTY-" + r.ingredient.Replace(" ", ""), $"{r.ingredient}: stock after purchase ({S(r.buyQty)} {r.buyUnit} bought)",
                    S(r.qty) + " " + r.unit, S(StockOf(r.ingredient)) + " " + r.unit);

            // A posted invoice is read-only.
            T("PUR-005", "Post button disabled on the posted invoice", false,
                Field<Button>(pw, "_post").IsEnabled);

            // Reopen and edge cases.
            await CloseAll();
            // A new window reloads the list so the invoice is opened the way a user would open a
            // saved one.
            pw = await Open<PurchaseWindow>();
            var list = Field<DataGrid>(pw, "_list");
            var view = (DataView)list.ItemsSource;
            await Do("PURCHASE: open the invoice from the list", () =>
            {
                // Finds the grid row whose ID column equals the invoice ID; First throws if the
                // posted invoice is not listed.
                list.SelectedIndex = Enumerable.Range(0, view.Count).First(i => (int)view[i]["ID"] == id);
                Invoke(pw, "ShowDoc", Stock.LoadPurchase(id));
            });
            T("PUR-006", "reopened invoice shows its 13 lines and is read-only",
                "13|Posted|False",
                $"{Field<ObservableCollection<EditLine>>(pw, "_lines").Count}|{Stock.LoadPurchase(id).StatusText}|{Field<LineEntry>(pw, "_entry").Item.IsEnabled}");

            // Posting it again must be refused and must not add stock again.
            var msg = "";
            // Calls the inventory layer directly; only InventoryException is caught, so msg stays
            // empty and PUR-007 fails when no exception is thrown.
            try { Stock.PostPurchase(id); }
            catch (InventoryException x) { msg = x.Message; }
            TCheck("PUR-007", "posting again is refused and stock is not added twice",
                msg.Contains("already posted") &&
                Num(Scalar($"select count(*) from tblStockLedger where RefType='PURCHASE' and RefID={id}")) == 13,
                msg);
            await CloseAll();

            // Purchase register and the supplier ledger must tie out.
            var reg = Reports.PurchaseRegister(DateTime.Today, DateTime.Today);
            // The register runs from today to today, so only today's posted invoices are included.
            T("PUR-008", "purchase register: one posted invoice of Rs 2,870 before charges",
                "1|2870", reg.Summary.First(s => s.Label == "Posted invoices").Value + "|" + Money(reg, "Posted, before tax"));
            // The three totals come from the stock ledger, the register's "Posted, total" summary
            // and the supplier ledger credits, and all must equal 2870.
            T("PUR-009", "stock ledger value = purchase register = supplier ledger credit (Rs 2,870)",
                "2870|2870|2870",
                $"{S(Dq("select sum(Amount) from tblStockLedger"))}|{Money(reg, "Posted, total")}|{S(Dq($"select sum(Credit) from tblSupplierLedger where SupplierID={supId}"))}");

            // Unit, cost and conversion preserved on the invoice and on the stock entry.
            var line = E2E.Q("select L.Qty, L.Unit, L.Rate, L.BaseQty from tblPurchaseLine L, tblItem I where L.ItemID=I.ID and I.ItemName='Potatoes' and L.PurchaseID=" + id).Rows[0];
            // The ledger rate is cost per base unit: 5 kg at 50 is 250 for 5000 g, so 250 / 5000 =
            // 0.05, rounded to six places before formatting.
            T("PUR-010", "unit, cost and conversion preserved: potatoes 5 kg @ 50 = 5000 g at 0.05 per g",
                "5|kg|50|5000|0.05",
                $"{S(Num(line["Qty"]))}|{line["Unit"]}|{S(Num(line["Rate"]))}|{S(Num(line["BaseQty"]))}|{S(Math.Round(Dq("select L.Rate from tblStockLedger L, tblItem I where L.ItemID=I.ID and I.ItemName='Potatoes'"), 6))}");
            return id;
        }

        /// <summary>
        /// Takes the summary value for the label, strips "Rs " and thousands commas and parses it
        /// invariantly; "Rs 2,870" becomes 2870. First throws if the label is missing.
        /// </summary>
        private static string Money(Report r, string label)
        {
            return S(decimal.Parse(r.Summary.First(s => s.Label == label).Value.Replace("Rs ", "").Replace(",", ""),
                CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns four bills: slots 0 and 1 are the Table 1 and Table 2 bills, slots 2 and 3 the
        /// two QSR bills.
        /// </summary>
        private static async Task<PlanBill[]> PlanSales()
        {
            var waiter = (int)Num(Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
            var t1 = (int)Num(Scalar("select ID from tblTableName where TableName='Table 1'"));
            var t2 = (int)Num(Scalar("select ID from tblTableName where TableName='Table 2'"));
            var bills = new PlanBill[4];

            // Joins "item xqty" over all KOT rows (TranType 1) for the table, ordered by item
            // name, so the expected strings below are alphabetical.
            string KotItems(int tableId) =>
                Convert.ToString(Scalar("select string_agg(I.ItemName + ' x' + convert(varchar(10),D.Qty), ', ') within group (order by I.ItemName) from tblTranMaster M, tblTranDetail D, tblItem I where M.TranType=1 and D.TranID=M.ID and D.ItemID=I.ID and M.TableIDNo=" + tableId));

            // ----- Table 1 and Table 2: one KOT each, then the restaurant bill screen
            foreach (var order in new[]
            {
                (Table: "Table 1", Lines: new[] { (Dept: "Food", Item: "Veg Burger", Qty: 2), (Dept: "Food", Item: "French Fries", Qty: 1) }),
                (Table: "Table 2", Lines: new[] { (Dept: "Food", Item: "Chicken Burger", Qty: 1), (Dept: "Beverages", Item: "Cold Coffee", Qty: 2) }),
            })
            {
                // One KOT per table: choose the table tile, set the waiter by ID, add each item
                // and save.
                var k = await Open<frmKot>(0, 0, "");
                await Click(Tile(C<Panel>(k, "pnlTable"), order.Table), "KOT: " + order.Table);
                await Do("KOT: waiter Test Cashier", () => { C<TORRAVIO.Controls.ComboBoxEx>(k, "cmbwaiter").SelectedValue = waiter; });
                foreach (var l in order.Lines)
                    await KotAddItem(k, l.Dept, l.Item, l.Qty);
                Snap(k, "kot_" + order.Table.Replace(" ", ""));
                await Click(k, "btnSave");
                await CloseAll();
            }
            T("KOT-001", "kitchen ticket Table 1: items and quantities", "French Fries x1, Veg Burger x2",
                KotItems(t1));
            T("KOT-002", "kitchen ticket Table 2: items and quantities", "Chicken Burger x1, Cold Coffee x2",
                KotItems(t2));
            // Sale ledger rows must still be absent after both KOTs; stock is expected to move
            // only when a bill is saved.
            T("KOT-003", "no ingredients used by a KOT (stock is taken when the bill is saved)",
                0, Num(Scalar("select count(*) from tblStockLedger where Kind='SALE'")));

            // Story indexes the bills array and the test IDs (Story 0 gives BILL-01a and so on);
            // Pay is the button name clicked. Table 1's 546 is 520 plus 5 % tax of 26.
            foreach (var order in new[]
            {
                (Story: 0, Table: "Table 1", TableId: t1, Pay: "btnCash", Total: 546m, Gst: 26m),
                (Story: 1, Table: "Table 2", TableId: t2, Pay: "btnUpi",  Total: 648m, Gst: 68m),
            })
            {
                var s = await Open<frmTableWiseSale>(0, 0);
                await Click(Tile(C<Panel>(s, "pnlTableButtons"), order.Table), "SALE: " + order.Table);
                LogSaleTotals(s);
                T($"BILL-0{order.Story + 1}a", order.Table + ": total on screen incl. tax", order.Total, GetText(s, "txtamt"));
                T($"BILL-0{order.Story + 1}b", order.Table + ": tax on screen", order.Gst, GetText(s, "GSTAMT"));
                await Click(s, order.Pay);
                Snap(s, $"bill{order.Story + 1}_before_save");
                await Click(s, "btnSave");

                // Takes the newest table bill (TranType 3) for this table, which is the one just
                // saved.
                var r = E2E.Q($"select top 1 ID, BillNo, GrandTotal, PaymentMode, TranType, OrderType, TableIDNo from tblTranMaster where TranType=3 and TableIDNo={order.TableId} order by ID desc").Rows[0];
                bills[order.Story] = new PlanBill { Id = (int)Num(r["ID"]), No = Convert.ToString(r["BillNo"]), Total = (decimal)Num(r["GrandTotal"]), Pay = Convert.ToString(r["PaymentMode"]) };
                // Expects one bill for the table, TranType 3, DineIn and payment mode 0 for cash
                // or 4 for UPI.
                T($"BILL-0{order.Story + 1}c", order.Table + ": saved once as table bill, payment " + (order.Pay == "btnCash" ? "Cash (0)" : "UPI (4)") + ", total",
                    "1|3|DineIn|" + (order.Pay == "btnCash" ? "0" : "4") + "|" + S(order.Total),
                    $"{Num(Scalar($"select count(*) from tblTranMaster where TranType=3 and TableIDNo={order.TableId}"))}|{Num(r["TranType"])}|{r["OrderType"]}|{r["PaymentMode"]}|{S(Num(r["GrandTotal"]))}");
                // Table status 0 means released; a minimum KOT status of 1 means no KOT row for
                // the table is left at a lower status.
                T($"BILL-0{order.Story + 1}d", order.Table + ": table released after settlement, KOT closed",
                    "0|1",
                    $"{Num(Scalar($"select Status from tblTableName where ID={order.TableId}"))}|{Num(Scalar($"select min(TableStatus) from tblTranMaster where TranType=1 and TableIDNo={order.TableId}"))}");
                await CloseAll();
            }
            // Chicken Burger 280 at 5 % gives 14 and two Cold Coffees totalling 300 at 18 % give
            // 54; with the 580 net this makes Table 2's 648.
            T("BILL-02e", "Table 2 tax per category: food 5 % = 14, beverage 18 % = 54", "14|54",
                S(Dq($"select sum(CGSTAmt+SGSTAmt) from tblTranDetail D, tblItem I where D.ItemID=I.ID and I.ItemName='Chicken Burger' and D.TranID={bills[1].Id}")) + "|" +
                S(Dq($"select sum(CGSTAmt+SGSTAmt) from tblTranDetail D, tblItem I where D.ItemID=I.ID and I.ItemName='Cold Coffee' and D.TranID={bills[1].Id}")));

            // ----- QSR bills with no table, one cash and one UPI
            foreach (var story in new[]
            {
                (Tid: 2, Lines: new[] { (Group: "Food", Item: "Veg Burger", Qty: 1), (Group: "Beverages", Item: "Cold Coffee", Qty: 1) }, Upi: false, Gst: 387m),
                (Tid: 3, Lines: new[] { (Group: "Food", Item: "French Fries", Qty: 2), (Group: "Food", Item: "Chicken Burger", Qty: 1) }, Upi: true,  Gst: 546m),
            })
            {
                // Each QSR story picks a group tile before clicking the item tile once per unit;
                // Tid is its bills slot.
                var q = await Open<frmQsrSale>();
                await Idle(200);
                foreach (var l in story.Lines)
                {
                    await Click(Tile(C<Panel>(q, "panel4"), l.Group), "QSR: group " + l.Group);
                    for (var i = 0; i < l.Qty; i++)
                        await Click(Tile(C<Panel>(q, "panel5"), l.Item), "QSR: " + l.Item);
                }
                // Gst holds the expected grand total including tax, compared here with txtamt and
                // later with GrandTotal.
                T($"BILL-0{story.Tid + 1}a", $"QSR {story.Tid - 1}: total on screen incl. tax", story.Gst, Num(E2E.GetText(q, "txtamt")));
                TCheck($"BILL-0{story.Tid + 1}b", $"QSR {story.Tid - 1}: no table needed, Cash preselected",
                    C<Panel>(q, "pnlTable").IsVisible == false && C<RadioButton>(q, "rbPayCash").IsChecked == true, "");
                if (story.Upi)
                    await Do("QSR: pay by UPI", () => { C<RadioButton>(q, "rbPayUpi").IsChecked = true; });
                Snap(q, $"bill{story.Tid + 1}_before_save");
                // Counting QSR bills (TranType 2) before saving lets the check require exactly one
                // new row.
                var before = (int)Num(Scalar("select count(*) from tblTranMaster where TranType=2"));
                var save = C<Button>(q, "btnSave");
                // The Click event is raised on the button object itself instead of going through
                // the Click helper.
                await Do("QSR: Save", () => { save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, save)); });

                // The pause lets the save finish before the newest QSR bill is read back.
                await Idle(300);
                var r = E2E.Q("select top 1 ID, BillNo, GrandTotal, PaymentMode, OrderType, TableIDNo from tblTranMaster where TranType=2 order by ID desc").Rows[0];
                bills[story.Tid] = new PlanBill { Id = (int)Num(r["ID"]), No = Convert.ToString(r["BillNo"]), Total = (decimal)Num(r["GrandTotal"]), Pay = Convert.ToString(r["PaymentMode"]) };
                T($"BILL-0{story.Tid + 1}c", $"QSR {story.Tid - 1}: saved once, no table, order type QSR, payment {(story.Upi ? "UPI (4)" : "Cash (0)")}, total",
                    $"{before + 1}|0|QSR|{(story.Upi ? "4" : "0")}|{S(story.Gst)}",
                    $"{Num(Scalar("select count(*) from tblTranMaster where TranType=2"))}|{Num(r["TableIDNo"])}|{r["OrderType"]}|{r["PaymentMode"]}|{S(Num(r["GrandTotal"]))}");
                await CloseAll();
            }
            T("BILL-005", "four unique bill numbers", 4, bills.Select(b => b.No).Distinct().Count());
            // Counts every file in OutDir, so pages left there from elsewhere also count toward
            // the four.
            TCheck("BILL-006", "a receipt was printed (rendered) for every bill", Directory.GetFiles(E2E.OutDir).Length >= 4,
                $"{Directory.GetFiles(E2E.OutDir).Length} printed pages in {E2E.OutDir}", E2E.OutDir);
            E2E.Log("  bills: " + string.Join(", ", bills.Select(b => $"{b.No} (ID {b.Id}) {S(b.Total)} pay {b.Pay}")));
            // Each bill is paired with its 1-based position; exactly one non-reversed tblBillStock
            // row per bill shows its ingredients were taken once.
            foreach (var bill in bills.Select((b, i) => (Bill: b, Story: i + 1)))
                T($"STK-BILL-0{bill.Story}", "bill " + bill.Bill.No + ": ingredients taken once when the bill was saved", 1,
                    Num(Scalar($"select count(*) from tblBillStock where TranID={bill.Bill.Id} and ReversedAt is null")));
            return bills;
        }
    }
}
