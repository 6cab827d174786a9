/*
 * These are end-to-end scenarios that drive the program's windows and its inventory calls, then
 * record each check with T or TCheck. Qa30MenuWaste wastes made-to-order dishes through the
 * WASTAGE window and through Finished.WasteMadeToOrder directly. It then compares stock, the
 * ledger, the reports and the bill count against values taken before the waste. Qa31 runs the
 * setup plans, then the fixtures, then a fixed chain of day-31 steps, and in its finally block
 * writes every row of PlanRows to a TSV file. Qa31Addons builds cheese add-ons and follows one
 * burger through the KOT, the table bill, returns, a counter sale and the validations, using the
 * TapDish and LinesOf helpers. The steps share _runId, _idPrefix, PlanRows and the
 * MessageBox.SilentLog position that LastMsg reads from.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        // Day 30 - what leaves the kitchen with no sale on it. WASTAGE / STOCK COUNT lists menu
        // items that are made per order: a burger wasted after cooking takes its recipe out once,
        // at the make cost, no sale. A combo and a dish without a recipe are refused, each with
        // the way to fix it.
        private static async Task Qa30MenuWaste()
        {
            // Stock levels are taken before any waste, so WST30-02 can compare the change rather
            // than absolute amounts.
            decimal bun0 = StockOf("Meal Bun"), patty0 = StockOf("Patty Mix");
            // Counts the transactions with TranType 2 or 3, which WST30-02 treats as sales;
            // wasting a dish must leave this count unchanged.
            int sales0 = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType in (2,3)"));

            // the WASTAGE window's item list
            StockAdjustWindow adjW = await E2E.Open<StockAdjustWindow>();
            // For each index 0, 1 and 2, selects that index in the _type combo box and then reads
            // the names in the window's private _byType list for it. WST30-01 treats the lists as
            // raw, batch and made to order, in that order.
            var types = new[] { 0, 1, 2 }.Select(t =>
            {
                E2E.C<ComboBox>(adjW, "_type").SelectedIndex = t;
                return E2E.Field<Dictionary<int, List<RawItem>>>(adjW, "_byType")[t].Select(i => i.Name).ToList();
            }).ToList();
            // The SilentLog position is taken before each save, so LastMsg(mark) returns only the
            // message that this save produced.
            int mark = MessageBox.SilentLog.Count;
            // A STOCK COUNT on a made-to-order dish is expected to be refused, and WST30-03 looks
            // for "no stock of its own" in the message.
            await E2E.Do("WASTAGE: Aloo Tikki Burger - stock count (refused)", () => { adjW.Fill("Aloo Tikki Burger", "STOCK COUNT", "1", "", "QA: counting a dish"); adjW.SaveNow(); });
            string noCount = LastMsg(mark);
            mark = MessageBox.SilentLog.Count;
            // "Burger" has no recipe, so the refusal must say "has no recipe" and point to MASTER
            // > RECIPES.
            await E2E.Do("WASTAGE: Burger (no recipe) - refused", () => { adjW.Fill("Burger", "WASTAGE", "1", "", "QA: dropped"); adjW.SaveNow(); });
            string noRecipe = LastMsg(mark);
            mark = MessageBox.SilentLog.Count;
            // This is the only window save expected to go through: two burgers wasted at their
            // make cost, which WST30-02 checks.
            await E2E.Do("WASTAGE: 2 Aloo Tikki Burger dropped", () => { adjW.Fill("Aloo Tikki Burger", "WASTAGE", "2", "", "QA: two burgers dropped after cooking"); adjW.SaveNow(); });
            string saved = LastMsg(mark);
            await E2E.CloseAll();

            // a combo is refused
            string combo = "";
            // The call is made directly, with a fresh 32-hex-digit key, and a combo must throw
            // InventoryException. If nothing is thrown, combo stays empty and WST30-03 fails.
            try { Finished.WasteMadeToOrder(ItemIdOf("Burger Meal"), "WASTAGE", 1m, "QA: combo", DateTime.Today, Guid.NewGuid().ToString("N")); }
            catch (InventoryException ex) { combo = ex.Message; }

            // Ledger amounts for MENUWASTE are summed and negated. The expected 60 therefore means
            // the ledger rows sum to -60.
            decimal mealWaste = -(decimal)E2E.Num(E2E.Scalar("select sum(Amount) from tblStockLedger where RefType='MENUWASTE'"));
            // Keeps only the wastage report rows of type "Menu item (made to order)". WST30-02
            // expects 2 of them, all naming Aloo Tikki Burger.
            var wasteRows = Enumerable.Cast<DataRow>(Inventory.Reports.Wastage(DateTime.Today, DateTime.Today).Tables[0].Item2.Rows)
                                .Where(r => (string)r["Type"] == "Menu item (made to order)").ToList();
            // The summary entry whose label starts with "Made-to-order" is read in WST30-02 and
            // expected as "Rs 60.00".
            var pvs = Reports30.ProductionVsSales(DateTime.Today, DateTime.Today);
            // Each part becomes yes or no, joined with |. The last part must be "no", because
            // Burger Meal may not appear in the made-to-order list.
            T("WST30-01", "WASTAGE / STOCK COUNT lists raw materials, batch items and dishes made per order: Meal Bun (raw), Samosa (batch), Aloo Tikki Burger (made to order); a combo is not a dish of its own",
                "yes|yes|yes|no", $"{(types[0].Contains("Meal Bun") ? "yes" : "no")}|{(types[1].Contains("Samosa") ? "yes" : "no")}|{(types[2].Contains("Aloo Tikki Burger") ? "yes" : "no")}|{(types[2].Contains("Burger Meal") ? "yes" : "no")}");
            // Worked cost: 2 x (10 + 100 g x 0.20) = 2 x 30 = 60. A bill count still equal to
            // sales0 shows that no sale was written.
            T("WST30-02", "2 Aloo Tikki Burgers wasted after cooking: their recipe taken once (bun -2, patty -200 g) at cost Rs 60 (2 x (10 + 100 g x 0.20)), no sale; wastage report: 'Menu item (made to order)' rows naming the dish; production and wastage report: made-to-order wastage Rs 60",
                "-2|-200|60|" + sales0 + "|2|Aloo Tikki Burger|Rs 60.00",
                $"{S(StockOf("Meal Bun") - bun0)}|{S(StockOf("Patty Mix") - patty0)}|{S(mealWaste)}|{E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType in (2,3)"))}|{wasteRows.Count}|{string.Join(",", wasteRows.Select(r => (string)r["Item"]).Distinct())}|{pvs.Summary.First(x => x.Item1.StartsWith("Made-to-order")).Item2}", saved);
            // The three refusal messages are joined with || as evidence, so whichever one is wrong
            // can be seen in the result.
            TCheck("WST30-03", "no STOCK COUNT for a dish made per order (it has no stock of its own); a dish without a recipe and a combo are refused with how to fix it",
                noCount.Contains("no stock of its own") && noRecipe.Contains("has no recipe") && noRecipe.Contains("MASTER > RECIPES") && combo.Contains("is a combo"),
                noCount + " || " + noRecipe + " || " + combo);

            // the approval limit applies to dishes made per order too
            if (E2E.Num(E2E.Scalar("select count(*) from tblUserLogin where UserName='qa.stock'")) == 0)
                Users.AddCashier("qa.stock", "stock123");
            // Logs in as qa.stock, which is created only when absent so reruns do not add it
            // twice. The next two waste calls then run as a cashier.
            new ClsUtility().Verifyuser("qa.stock", "stock123");
            string cashier = "", big = "";
            // One burger costs Rs 30, under the Rs 50 limit, so it should save. Only
            // InventoryException is caught here.
            try { Finished.WasteMadeToOrder(ItemIdOf("Aloo Tikki Burger"), "DAMAGED", 1m, "QA: cashier, one burger", DateTime.Today, Guid.NewGuid().ToString("N")); cashier = "saved"; }
            catch (InventoryException ex) { cashier = ex.Message; }
            // Two burgers cost Rs 60, over the limit, so Finished.NeedsApproval is expected. Its
            // message is kept after the "approval: " prefix.
            try { Finished.WasteMadeToOrder(ItemIdOf("Aloo Tikki Burger"), "DAMAGED", 2m, "QA: cashier, two burgers", DateTime.Today, Guid.NewGuid().ToString("N")); big = "saved"; }
            catch (Finished.NeedsApproval ex) { big = "approval: " + ex.Message; }
            // Logs back in as admin, so the steps that follow do not run as the cashier.
            new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);
            // Any result other than approval keeps big's full text in the actual value, which
            // shows what happened instead.
            T("WST30-04", "approval (D-7, limit Rs 50) applies to dishes made per order: a cashier's 1 burger (Rs 30) is saved; 2 burgers (Rs 60) need the administrator",
                "saved|approval", cashier + "|" + (big.StartsWith("approval") ? "approval" : big), big);
        }

        // ============================ DAY 31 ===================================
        // Every part of the system together in one day of trading, driven through the screens.

        private static async Task Qa31()
        {
            // The run id is "QA31" followed by a 14-digit yyyyMMddHHmmss local timestamp,
            // formatted with the invariant culture.
            _runId = "QA31" + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // PlanRows is cleared, so the TSV file holds only this run's rows.
            PlanRows.Clear();
            // Any dialog containing "not registered" is answered No for the whole run. The finally
            // block removes this answer again.
            E2E.AnswerWhen("not registered", DialogResult.No);
            try
            {
                // Expects zero bills at the start and a schema version equal to ExpectedSchema.
                // The assembly version, cut to three parts, is kept as evidence.
                T("ENV31-001", "clean test database, program version and schema recorded",
                    "0|" + ExpectedSchema, $"{S(E2E.Num(E2E.Scalar(CountBills)))}|{E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}",
                    "version " + typeof(E2E).Assembly.GetName().Version?.ToString(3));

                // The "SET-" prefix is set only around the five Plan steps and is cleared before
                // the fixtures run.
                _idPrefix = "SET-";
                // The plans are awaited one after another, so each one runs on whatever data the
                // previous ones left.
                await PlanTaxes(); await PlanRestaurant(); await PlanUnitsAndItems(); await PlanRecipes(); await PlanPurchase();
                _idPrefix = "";
                // The day-26 and day-30 fixtures run synchronously, after the plans and before any
                // day-31 step.
                Qa26Fixtures();
                Qa30Fixtures();
                Qa30StockFixtures();
                // The day-31 steps are awaited in this fixed order, and a throw in any of them
                // skips every step after it.
                await Qa31Addons();
                await Qa31Sizes();
                await Qa31PriceLists();
                await Qa31Shifts();
                await Qa31Upi();
                await Qa31Tables();
                await Qa31ManagerPin();
                await Qa31Known();
                await Qa31Stock();
                await Qa31Kitchen();
                await Qa31Reach();
                await Qa31PinLockout();
            }
            finally
            {
                // The finally block runs even when a step throws: it removes the auto-answer,
                // resets the prefix and writes whatever rows exist.
                E2E.AnswerWhen("not registered", null);
                _idPrefix = "";
                // The file goes into the parent folder of E2E.OutDir, not into OutDir itself.
                string txt = Path.Combine(Path.GetDirectoryName(E2E.OutDir), "qa31_results.tsv");
                // Writes a header and then one line per row. Tabs and newlines inside cells become
                // spaces so each row stays on one line, and null cells are written empty.
                File.WriteAllLines(txt, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }.Concat(
                    PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
                // PASS and FAIL are counted from column 1 of each row; rows with any other result
                // count only toward the total.
                E2E.Log($"  qa31 results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {txt}");
            }
        }

        /// <summary>Tap a dish and, if the menu asks its add-ons, choose then OK (or Cancel). Returns
        /// the picker's status after OK, or "none" when no picker came up or it was cancelled.</summary>
        private static async Task<string> TapDish(Panel tiles, string item, Action<ModPickWindow> pick,
                                                  string step, bool cancel = false, string snap = null)
        {
            // The tap is started but not awaited, so the picker can be handled while the click is
            // still pending. It is awaited at the end.
            var tile = Tile(tiles, item);
            // Raises ButtonBase.ClickEvent on the tile directly, which runs the Click handlers
            // without pointer input.
            var tap = E2E.Do(step, () => tile.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent, tile)));
            // Waits 500 ms so a picker has time to open before ShownModPick looks for it.
            await E2E.Idle(500);
            ModPickWindow w = ShownModPick();
            var status = "none";
            // With no picker, status stays "none"; cancelling also leaves it "none".
            if (w != null)
            {
                // pick may be null, in which case the defaults are kept. The snapshot is taken
                // after the choices are made.
                await E2E.Do("ADD-ONS: choices", () => { pick?.Invoke(w); if (snap != null) E2E.Snap(w, snap); });
                if (cancel) await E2E.Do("ADD-ONS: Cancel", () => w.Close());
                else
                {
                    // Status is read from the picker after OK. If the OK was refused, it is then
                    // replaced by the still-open picker's status.
                    await E2E.Do("ADD-ONS: OK", () => w.OkNow());
                    status = w.Status;
                    var still = ShownModPick();                                 // a refusal ("Cheese: choose one.") keeps the picker up
                    // The refused picker is cancelled so the next tap starts with none open.
                    // MOD31-02 expects "Cheese: choose one." here when No Cheese is cleared.
                    if (still != null) { status = still.Status; await E2E.Do("ADD-ONS: Cancel", () => still.Close()); }
                }
            }
            await tap;
            // After the tap completes, 400 ms of idle time lets the window update before the
            // caller reads it.
            await E2E.Idle(400);
            return status;
        }

        /// <summary>
        /// Lists a transaction's lines in tblTranDetail order as "Name qty x rate", joined with
        /// commas, for example "Aloo Tikki Burger 2 x 80, Cheese Topping 1 x 20".
        /// </summary>
        private static string LinesOf(int tranId) => string.Join(", ",
            Enumerable.Cast<DataRow>(E2E.Q($"select I.ItemName, D.Qty, D.Rate from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={tranId} order by D.ID").Rows)
                .Select(r => (string)$"{r[0]} {S(E2E.Num(r[1]))} x {S(E2E.Num(r[2]))}"));

        // -- 31.1 the add-on groups on the menu, and on the till screens -------------------------

        private static async Task Qa31Addons()
        {
            // Tables AD1 and AD2 are inserted only when missing, so reruns do not add duplicate
            // rows.
            if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='AD1'")) == 0)
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('AD1', 0, 1)");
            if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='AD2'")) == 0)
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('AD2', 0, 1)");

            // A credit purchase of 2 kg of cheese at 400 is saved as a draft and then posted, so
            // cheese is in stock before any add-on uses it.
            var feeds = new PurchaseDoc { SupplierId = Stock.Suppliers().First().Id, InvoiceNo = "QA31-CHEESE",
                                          InvoiceDate = DateTime.Today, Credit = true };
            int cheese = Stock.SaveRawItem(0, "Cheese", "g");
            feeds.Lines.Add(new PurchaseLine { ItemId = cheese, ItemName = "Cheese", Qty = 2m, Unit = "kg", Rate = 400m });
            Stock.PostPurchase(Stock.SaveDraft(feeds));

            // The two add-on items reuse the Food group and a TaxID taken from any existing item.
            int grp = (int)E2E.Num(E2E.Scalar("select ID from tblGroup where GroupName='Food'"));
            int taxId = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem where TaxID is not null"));
            // Inserts Cheese Topping at 20 and Double Cheese Topping at 35, both with RawMaterial
            // 0.
            foreach (var (nm, pr) in new[] { ("Cheese Topping", "20"), ("Double Cheese Topping", "35") })
                Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) values ({grp}, '{nm}', {taxId}, {pr}, 0, 0, 1, 'X0000', 0)");
            // The recipes use 20 g and 40 g of cheese. This is why MOD31-03 expects cheese to fall
            // by 60 g (40 + 20).
            Stock.SaveRecipe(ItemIdOf("Cheese Topping"), new List<RecipeLine> { new RecipeLine(cheese, "Cheese", 20m, "g") });
            Stock.SaveRecipe(ItemIdOf("Double Cheese Topping"), new List<RecipeLine> { new RecipeLine(cheese, "Cheese", 40m, "g") });

            int burger = ItemIdOf("Aloo Tikki Burger");

            var aw = await E2E.Open<AddonsWindow>();
            int mark = MessageBox.SilentLog.Count;
            // Minimum 2 with maximum 1 must be refused with "cannot be more than the most"; only
            // that message is kept from this save.
            await E2E.Do("ADD-ONS: Cheese, at least 2 of at most 1", () =>
            {
                aw.Edit("Cheese"); aw.Rules(2, 1); aw.ClearOptions();
                aw.Option("No Cheese", "", true); aw.Option("Single Cheese", "Cheese Topping");
                aw.SaveNow();
            });
            string refused = LastMsg(mark);
            mark = MessageBox.SilentLog.Count;
            await E2E.Do("ADD-ONS: Cheese", () =>
            {
                // Edits the same Cheese group again and clears its options first, so the three
                // options are rebuilt. No Cheese is marked with true, which MOD31-01 describes as
                // chosen at first.
                aw.Edit("Cheese"); aw.Rules(1, 1); aw.ClearOptions();
                aw.Option("No Cheese", "", true); aw.Option("Single Cheese", "Cheese Topping"); aw.Option("Double Cheese", "Double Cheese Topping");
                // NoDishes followed by Dish leaves the Aloo Tikki Burger as the only dish that
                // asks this group.
                aw.NoDishes(); aw.Dish("Aloo Tikki Burger");
                aw.SaveNow();
            });
            await E2E.Do("ADD-ONS: Extras", () =>
            {
                // Extras allows 0 to 2 choices, and both of its options have no add-on item, so
                // they are free.
                aw.Edit("Extras"); aw.Rules(0, 2); aw.ClearOptions();
                aw.Option("No Onion", ""); aw.Option("Extra Spicy", "");
                aw.NoDishes(); aw.Dish("Aloo Tikki Burger");
                aw.SaveNow();
            });
            await E2E.Do("ADD-ONS: screenshot", () => E2E.Snap(aw, "manual31_addons"));
            // Read after both saves and the screenshot, from the mark set before the Cheese save,
            // and kept as evidence.
            string saved = LastMsg(mark);
            await E2E.CloseAll();

            // These groups feed MOD31-01, and groups[0].Id is reused in the validations at the
            // end.
            var groups = Modifiers.ForItem(burger);
            // An option's price is shown only when it is above 0, for example "Single Cheese 20".
            // Both add-on items are expected to have ItemKind ADDON.
            T("MOD31-01", "MASTER > ADD-ONS: Cheese (choose 1: No Cheese at first, Single Cheese = add-on item Cheese Topping Rs 20, Double Cheese = Double Cheese Topping Rs 35) and Extras (up to 2, free: No Onion, Extra Spicy), both asked by the Aloo Tikki Burger; the add-on items become ADDON items; 'at least 2 of at most 1' is refused",
                "refused|Cheese:choose 1:No Cheese,Single Cheese 20,Double Cheese 35; Extras:up to 2:No Onion,Extra Spicy|ADDON|ADDON",
                $"{(refused.Contains("cannot be more than the most") ? "refused" : refused)}|{string.Join("; ", groups.Select(g => $"{g.Name}:{g.Rule}:{string.Join(",", g.Options.Select(o => o.Name + (o.Price > 0 ? " " + S(o.Price) : "")))}"))}|{E2E.Scalar("select ItemKind from tblItem where ItemName='Cheese Topping'")}|{E2E.Scalar("select ItemKind from tblItem where ItemName='Double Cheese Topping'")}",
                saved);

            // -- the till: the burger asks, the add-on items never get a tile, KOT and slip lines
            int waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
            var k = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "AD1"), "KOT: AD1");
            // The combo box is set through Selector.SelectedValue, using the waiter's ID.
            await E2E.Do("KOT: waiter", () => ((Selector)E2E.C<ComboBoxEx>(k, "cmbwaiter")).SelectedValue = waiter);
            await E2E.Click(Tile(E2E.C<Panel>(k, "panel4"), "Food"), "KOT: group Food");
            // The tile text is checked so that neither add-on item appears as a menu tile.
            string shown = Tiles(E2E.C<Panel>(k, "panel5"));
            string noTiles = shown.Contains("Cheese Topping") || shown.Contains("Double Cheese Topping") ? "add-on tiles shown" : "no add-on tiles";
            // Clearing No Cheese leaves the required Cheese group empty, so TapDish should return
            // "Cheese: choose one.".
            string required = await TapDish(E2E.C<Panel>(k, "panel5"), "Aloo Tikki Burger", p => p.Clear("No Cheese"),
                "KOT: Aloo Tikki Burger - no cheese option chosen");
            await TapDish(E2E.C<Panel>(k, "panel5"), "Aloo Tikki Burger", p => { p.Choose("Double Cheese"); p.Choose("No Onion"); },
                "KOT: Aloo Tikki Burger - Double Cheese, No Onion", snap: "manual31_addon_pick");
            await TapDish(E2E.C<Panel>(k, "panel5"), "Aloo Tikki Burger", p => p.Choose("Single Cheese"), "KOT: Aloo Tikki Burger - Single Cheese");
            // Grid rows are counted before the cancelled tap; MOD31-02 expects the difference to
            // be 0.
            int before = E2E.C<DataGridView>(k, "dgvPurchase").Rows.Count;
            await TapDish(E2E.C<Panel>(k, "panel5"), "Aloo Tikki Burger", p => p.Choose("Double Cheese"),
                "KOT: Aloo Tikki Burger - cancelled", cancel: true);
            string afterCancel = $"{E2E.C<DataGridView>(k, "dgvPurchase").Rows.Count - before}";
            await E2E.Click(k, "btnSave", null);
            await E2E.CloseAll();

            // The newest TranType 1 row is taken as the KOT just saved.
            int kot = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
            // Builds one KotItem per detail line (item id, name, group, quantity) to pass to
            // SlipItems.
            var order = Enumerable.Cast<DataRow>(E2E.Q($"select D.ItemID, D.Qty, I.GroupID from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={kot} order by D.ID").Rows)
                            .Select(r => new TORRAVIO.Printing.KotItem((int)E2E.Num(r["ItemID"]), Convert.ToString(E2E.Scalar($"select ItemName from tblItem where ID={E2E.Num(r["ItemID"])}")), (int)E2E.Num(r["GroupID"]), (decimal)E2E.Num(r["Qty"]))).ToList();
            // The expected slip is "Aloo Tikki Burger 2; > Double Cheese, No Onion 1; > Single
            // Cheese 1", with no add-on printed as a line of its own.
            var kotSlip = TORRAVIO.Printing.KotPrint.SlipItems(kot, order).Select(i => i.Name.Trim() + " " + S(i.Qty)).ToList();

            T("MOD31-02", "KOT: add-on items are not menu tiles; the burger asks its add-ons - with no cheese option (required) the picker refuses; burger 1 Double Cheese + No Onion, burger 2 Single Cheese; Cancel adds nothing; the KOT has the burgers and the priced add-ons as lines; the slip prints the choices under the burger and no add-on line of its own",
                "no add-on tiles|Cheese: choose one.|0|Aloo Tikki Burger 2 x 80, Double Cheese Topping 1 x 35, Cheese Topping 1 x 20|Aloo Tikki Burger 2; > Double Cheese, No Onion 1; > Single Cheese 1",
                $"{noTiles}|{required}|{afterCancel}|{LinesOf(kot)}|{string.Join("; ", kotSlip)}");

            // -- the table bill from that KOT: priced lines, stock taken once, the slip ---------
            decimal cheese0 = StockOf("Cheese"), bun0 = StockOf("Meal Bun"), patty0 = StockOf("Patty Mix");
            // The table bill for AD1 is paid by cash, and stock is then synced before the cheese,
            // bun and patty levels are read.
            int bill = await SaveTable(await TableBill("AD1"), "btnCash");
            Inventory.BillStock.SyncQuietly();
            var slip = TORRAVIO.Printing.ReceiptModel.Load(bill);
            // The first burger line's ID is the key into ComboParts, which holds the choices
            // printed under it.
            int burgerLine = (int)E2E.Num(E2E.Scalar($"select top 1 ID from tblTranDetail where TranID={bill} and ItemID={burger}"));
            string billed = slip.ComboParts.TryGetValue(burgerLine, out var under)
                                ? string.Join("; ", under.Select(p => p.Item1 + " " + S(p.Item2))) : "(nothing under the burger)";
            // Worked total: 2 x 80 + 35 + 20 = 215.
            T("MOD31-03", "table bill from the KOT: Aloo Tikki Burger 2 x 80 + Double Cheese Topping 35 + Cheese Topping 20 = 215; stock taken once - cheese -60 g (40 + 20), bun -2, patty -200 g; the receipt prints the choices under the burger",
                "215|-60|-2|-200|Double Cheese, No Onion 1; Single Cheese 1",
                $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={bill}")))}|{S(StockOf("Cheese") - cheese0)}|{S(StockOf("Meal Bun") - bun0)}|{S(StockOf("Patty Mix") - patty0)}|{billed}",
                LinesOf(bill));

            // -- returns: one unit returned takes the burger and the add-on that travels with it.
            cheese0 = StockOf("Cheese");
            // One burger returned should be the one with Cheese Topping, worth 80 + 20 = 100,
            // bringing back 20 g of cheese.
            var first = await RefundBill(bill, r => { r.ReturnItem("Aloo Tikki Burger", 1m, true); r.Reason("QA: guest changed mind"); }, true, false, null);
            decimal back1 = StockOf("Cheese") - cheese0;
            // Sums the returned quantity per item across all returns on the bill, so the second
            // list is cumulative.
            string ret1 = string.Join(", ", Enumerable.Cast<DataRow>(E2E.Q($"select I.ItemName, sum(L.Qty) from tblReturnLine L, tblTranDetail D, tblItem I where L.DetailID=D.ID and D.ItemID=I.ID and L.TranID={bill} group by I.ItemName order by I.ItemName").Rows)
                .Select(r => (string)$"{r[0]} {S(E2E.Num(r[1]))}"));
            // The second burger should bring its Double Cheese Topping with it, worth 80 + 35 =
            // 115.
            var second = await RefundBill(bill, r => { r.ReturnItem("Aloo Tikki Burger", 1m, true); r.Reason("QA: second burger back"); }, true, false, null);
            string ret2 = string.Join(", ", Enumerable.Cast<DataRow>(E2E.Q($"select I.ItemName, sum(L.Qty) from tblReturnLine L, tblTranDetail D, tblItem I where L.DetailID=D.ID and D.ItemID=I.ID and L.TranID={bill} group by I.ItemName order by I.ItemName").Rows)
                .Select(r => (string)$"{r[0]} {S(E2E.Num(r[1]))}"));
            T("MOD31-04", "returns follow the line: 1 burger returned = the last one sold with its Cheese Topping (worth 100, cheese +20 g back); the second burger takes its Double Cheese Topping (worth 115); nothing else",
                "100|20|Aloo Tikki Burger 1, Cheese Topping 1|115|Aloo Tikki Burger 2, Cheese Topping 1, Double Cheese Topping 1",
                $"{first.Item2}|{S(back1)}|{ret1}|{second.Item2}|{ret2}", first.Item3 + " || " + second.Item3);

            // -- the counter: Single Cheese, No Onion, Extra Spicy = 80 + 20
            var qk = await E2E.Open<frmQsrSale>();
            // Waits 200 ms after opening the counter window before clicking anything in it.
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(qk, "panel4"), "Food"), "QSR: group Food");
            // Extra Spicy and No Onion are free, so only Single Cheese adds 20 to the 80 burger.
            await TapDish(E2E.C<Panel>(qk, "panel5"), "Aloo Tikki Burger", p => { p.Choose("Single Cheese"); p.Choose("Extra Spicy"); p.Choose("No Onion"); },
                "QSR: Aloo Tikki Burger - Single Cheese, Extra Spicy, No Onion");
            int counter = await SaveCounter(qk);
            var counterSlip = TORRAVIO.Printing.ReceiptModel.Load(counter);
            // Like the table bill, the receipt's ComboParts for this line must list the three
            // choices.
            int counterLine = (int)E2E.Num(E2E.Scalar($"select top 1 ID from tblTranDetail where TranID={counter} and ItemID={burger}"));
            T("MOD31-05", "counter sale: Aloo Tikki Burger with Single Cheese, No Onion, Extra Spicy = 80 + 20 = 100; the bill keeps its choices; the receipt shows them under the burger",
                "Aloo Tikki Burger 1 x 80, Cheese Topping 1 x 20|100|Single Cheese, No Onion, Extra Spicy 1",
                $"{LinesOf(counter)}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={counter}")))}|{(counterSlip.ComboParts.TryGetValue(counterLine, out var co) ? string.Join("; ", co.Select(p => p.Item1 + " " + S(p.Item2))) : "(none)")}");

            // -- the validations: an add-on cannot ask add-ons; a combo cannot ask add-ons --------
            Exec("update tblItem set ItemKind='COMBO' where ItemName='Burger Meal'");
            // Burger Meal is set to COMBO by SQL before this check. Each call must throw
            // InventoryException; a message left empty fails MOD31-06.
            string on = "", oc = "";
            try { Modifiers.SetItemGroups(ItemIdOf("Cheese Topping"), new[] { groups[0].Id }); } catch (InventoryException ex) { on = ex.Message; }
            try { Modifiers.SetItemGroups(ItemIdOf("Burger Meal"), new[] { groups[0].Id }); } catch (InventoryException ex) { oc = ex.Message; }
            TCheck("MOD31-06", "an add-on cannot ask add-ons and a combo cannot ask add-ons (its choices are in COMBOS)",
                on.Contains("an add-on cannot ask add-ons") && oc.Contains("is a combo"), on + " || " + oc);
        }
    }
}
