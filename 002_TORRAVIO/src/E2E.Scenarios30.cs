using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO
{
    // The combo / meal tile: one tile on the counter and on table bills, each
    // component takes its normal recipe/stock, the bill keeps the composition
    // (live and for recorded bills) and the receipt shows it. Validity by day
    // and time.
    static partial class E2EScenarios
    {
        static async Task Qa30Combos()
        {
            // The stock fixtures must exist before the item IDs and stock baselines below are
            // read.
            Qa30StockFixtures();
            int burger = ItemIdOf("Burger Meal");
            int puff = ItemIdOf("MacPuff");

            /// CMB30-01 - the combo definition in MASTER > COMBOS: Burger Meal
            /// = Aloo Tikki Burger, Meal Fries (or Large Meal Fries as an
            /// upgrade), optional MacPuff, Coke or Sprite. A choice with one
            /// alternative only is refused.
            ComboWindow cw = await E2E.Open<ComboWindow>();
            // LastMsg reads only messages logged after this count. Taking the count before the
            // step keeps messages from earlier steps out of the check.
            int m = MessageBox.SilentLog.Count;
            await E2E.Do("COMBOS: a choice with one alternative", () => {
                cw.Edit("Burger Meal");
                cw.ClearComponents();
                cw.Component("Aloo Tikki Burger", 1);
                // Meal Fries is the only member of choice group 1 here, so the save is expected to
                // be refused with a one-component message. The refusal text is read into bad
                // below.
                cw.Component("Meal Fries", 1, false, 1);
                cw.SaveNow();
            });
            string bad = LastMsg(m);
            m = MessageBox.SilentLog.Count;
            await E2E.Do("COMBOS: Burger Meal", () => {
                cw.ClearComponents();
                // Validity is reset to all seven days with no dates. A state left over from an
                // earlier run cannot then hide the combo.
                cw.Validity(null, null, "1111111");
                cw.Component("Aloo Tikki Burger", 1);
                cw.Component("Meal Fries", 1, false, 1);
                // Large Meal Fries shares choice group 1 with Meal Fries, so it is an alternative
                // to them rather than an extra. It also carries the upgrade label and price.
                cw.Component("Large Meal Fries", 1, false, 1, "Upgrade: Large Fries", "60");
                // The third argument marks MacPuff as optional. CMB30-01 counts exactly one such
                // row.
                cw.Component("MacPuff", 1, true);
                // Coke and Sprite form choice group 2. Together with group 1 this makes the two
                // distinct groups the check expects.
                cw.Component("Coke Can", 1, false, 2, "", "40");
                cw.Component("Sprite Can", 1, false, 2, "", "40");
                cw.SaveNow();
            });
            await E2E.Do("COMBOS: screenshot", () => E2E.Snap(cw, "manual30_combos"));
            // Closing all windows commits the combo before the checks read tblItem and
            // tblComboComponent.
            await E2E.CloseAll();
            T("CMB30-01",
                "combo defined in MASTER > COMBOS: Burger Meal (Rs 199, its own item and tax) = Aloo Tikki Burger + fries (or large fries, upgrade Rs 30) + MacPuff (optional) + Coke (or Sprite); a choice with one alternative is refused",
                "refused|COMBO|6|1|2|1",
                (bad.Contains("one component only") ? "refused" : bad) + "|"
                    + E2E.Scalar($"select ItemKind from tblItem where ID={burger}") + "|"
                    + E2E.Num(E2E.Scalar($"select count(*) from tblComboComponent where ComboItemID={burger}")) + "|"
                    + E2E.Num(E2E.Scalar($"select count(*) from tblComboComponent where ComboItemID={burger} and [Optional]=1")) + "|"
                    + E2E.Num(E2E.Scalar($"select count(*) from (select distinct ChoiceGroup from tblComboComponent where ComboItemID={burger} and ChoiceGroup>0)")) + "|"
                    + E2E.Num(E2E.Scalar($"select count(*) from tblComboComponent where ComboItemID={burger} and UpgradeItemID>0")),
                LastMsg(m));

            /// CMB30-02 - batch production of a finished item: 10 MacPuff take
            /// 10 x 60 g puff dough once (600 g, Rs 60) and go into finished
            /// stock.
            decimal puff0 = StockOf("Puff Dough");
            ProductionWindow pw = await E2E.Open<ProductionWindow>();
            await E2E.Do("PRODUCTION: MacPuff made in batches", () => pw.MakeFinished("MacPuff"));
            await E2E.Do("PRODUCTION: 10 MacPuff", () => {
                pw.Fill("MacPuff", "10", "B-MP1");
                pw.SaveNow();
            });
            await E2E.Do("PRODUCTION: screenshot", () => E2E.Snap(pw, "manual30_production"));
            await E2E.CloseAll();
            T("CMB30-02",
                "MacPuff made in batches: production of 10 takes 10 x 60 g puff dough once (600 g, Rs 60) and adds 10 MacPuff to finished stock",
                "FINISHED|-600|10|60",
                E2E.Scalar($"select StockMode from tblItem where ID={puff}") + "|"
                    + S(StockOf("Puff Dough") - puff0) + "|"
                    + S(Combos.OnHand(puff) ?? -1) + "|"
                    + S(E2E.Num(E2E.Scalar($"select [Value] from tblProduction where ItemID={puff}"))),
                "");

            /// CMB30-03 - a counter bill with the combo. 2 Burger Meals: one as
            /// it comes, one with the large-fries upgrade, a Sprite instead of
            /// a Coke and no MacPuff - plus the upgrade line, Rs 30. Each
            /// component takes its normal recipe/stock once (bun -2, patty
            /// -200 g, fries potato -400 g, Coke -1, Sprite -1, MacPuff -1
            /// from the finished stock, the dough not again); GrandTotal
            /// 2 x 199 + 30 = 428; the revenue 398 is split by standard price -
            /// the burger 160 of 400 -> 159.2; the composition kept with the
            /// bill line; the receipt lists the components.
            decimal bun0 = StockOf("Meal Bun"), patty0 = StockOf("Patty Mix");
            decimal fries0 = StockOf("Fries Potato"), coke0 = StockOf("Coke Can");
            decimal sprite0 = StockOf("Sprite Can"), mac0 = StockOf("MacPuff");
            // The dough baseline is taken again after production. The sale in CMB30-03 must leave
            // it unchanged, because MacPuff comes from finished stock and its dough was already
            // taken once at production.
            puff0 = StockOf("Puff Dough");
            frmQsrSale q = await E2E.Open<frmQsrSale>();
            // A short idle lets the form fill its group and item panels before tiles are clicked.
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
            await TapCombo(E2E.C<Panel>(q, "panel5"), "Burger Meal", null, "QSR: Burger Meal (as it comes)", null);
            await TapCombo(E2E.C<Panel>(q, "panel5"), "Burger Meal", w => {
                w.Choose("Large Meal Fries");
                w.Choose("Sprite Can");
                w.Leave("MacPuff");
            }, "QSR: Burger Meal (large fries, Sprite, no MacPuff)", "manual30_combo_choices");
            int billC = await SaveCounter(q);
            // Stock is synced before any stock is read. Without the sync the deltas could still
            // show the values from before the sale.
            Inventory.BillStock.SyncQuietly();
            string combos = string.Join(", ", E2E.Q(
                $"select I.ItemName, D.Qty, D.Rate from tblTranDetail D, tblItem I " +
                $"where D.ItemID=I.ID and D.TranID={billC} order by D.ID").Rows.Cast<DataRow>()
                .Select(r => $"{r[0]} {S(E2E.Num(r[1]))} x {S(E2E.Num(r[2]))}"));
            // The burger's share of the 398 combo revenue is split by standard price: 398 x 160 /
            // 400 = 159.2. The expected 159.2 depends on the fixture prices staying as they are.
            decimal burgerRev = (decimal)E2E.Num(E2E.Scalar(
                $"select B.Revenue from tblBillCombo B where B.TranID={billC} and B.ComponentItemID={ItemIdOf("Aloo Tikki Burger")}"));
            ReceiptModel rm = ReceiptModel.Load(billC);
            string parts = string.Join("; ", rm.ComboParts.Values.SelectMany(v => v).Select(p => S(p.Item2) + " " + p.Item1));
            T("CMB30-03",
                "counter sale: 2 x Burger Meal (one as it comes, one with large fries, Sprite, no MacPuff) + the upgrade line Rs 30 = 428; each component takes its stock once - bun -2, patty -200 g, fries potato -400 g (150 + 250), Coke -1, Sprite -1, MacPuff -1 from finished stock, puff dough not again (no double deduction); the composition kept with the bill line; revenue 398 split by standard price (burger 160 of 400 -> 159.20); the receipt lists the components",
                "Burger Meal 2 x 199, Upgrade: Large Fries 1 x 30|428|-2|-200|-400|-1|-1|-1|0|"
                    + "Aloo Tikki Burger 2, Coke Can 1, Large Meal Fries 1, MacPuff 1, Meal Fries 1, Sprite Can 1|398|159.2|yes",
                combos + "|" + S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={billC}"))) + "|"
                    + S(StockOf("Meal Bun") - bun0) + "|" + S(StockOf("Patty Mix") - patty0) + "|"
                    + S(StockOf("Fries Potato") - fries0) + "|" + S(StockOf("Coke Can") - coke0) + "|"
                    + S(StockOf("Sprite Can") - sprite0) + "|" + S(StockOf("MacPuff") - mac0) + "|"
                    + S(StockOf("Puff Dough") - puff0) + "|" + Composition(billC) + "|"
                    + S(E2E.Num(E2E.Scalar($"select sum(Revenue) from tblBillCombo where TranID={billC}"))) + "|" + S(burgerRev) + "|"
                    + (parts.Contains("Sprite Can") && parts.Contains("Aloo Tikki Burger") ? "yes" : parts),
                "");

            /// CMB30-04 - the combo on a table bill. The composition is chosen
            /// on the KOT: M5, Burger Meal with 'Sprite Can', slip saved. The
            /// bill settled later takes it as it comes out of the KOT -
            /// Sprite -1, the Coke untouched; the slip and the bill show the
            /// same composition.
            int waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
            frmKot k = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "M5"), "KOT: M5");
            await E2E.Do("KOT: waiter", () => { E2E.C<ComboBoxEx>(k, "cmbwaiter").SelectedValue = waiter; });
            await E2E.Click(Tile(E2E.C<Panel>(k, "panel4"), "Food"), "KOT: group Food");
            await TapCombo(E2E.C<Panel>(k, "panel5"), "Burger Meal", w => w.Choose("Sprite Can"), "KOT: Burger Meal with Sprite", null);
            await E2E.Click(k, "btnSave", null);
            await E2E.CloseAll();
            // The KOT just saved is taken to be the highest ID with TranType 1.
            int kotId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
            var slip = Combos.Contents(0, kotId, burger, 1, true).Select(x => x.Item1).ToList();
            // These baselines are taken after the KOT is saved and before the bill is settled. The
            // deltas therefore show only what settlement deducts: Sprite -1 and Coke 0.
            sprite0 = StockOf("Sprite Can"); coke0 = StockOf("Coke Can");
            int tableBill = await SaveTable(await TableBill("M5"), "btnCash");
            Inventory.BillStock.SyncQuietly();
            T("CMB30-04",
                "table service: Sprite chosen on the KOT (the KOT slip lists the components); the bill settled later takes the KOT's choice - Sprite -1, Coke unchanged",
                "yes|Aloo Tikki Burger 1, MacPuff 1, Meal Fries 1, Sprite Can 1|-1|0",
                (slip.Contains("Sprite Can") && !slip.Contains("Coke Can") ? "yes" : string.Join(",", slip)) + "|"
                    + Composition(tableBill) + "|"
                    + S(StockOf("Sprite Can") - sprite0) + "|" + S(StockOf("Coke Can") - coke0),
                "");

            /// CMB30-05 - validity. COMBOS carries the day list and the time
            /// window: a combo not offered today is hidden on the counter and
            /// refused, outside the time window or before its start date it is
            /// refused too.
            int today = ((int)DateTime.Today.DayOfWeek + 6) % 7;
            cw = await E2E.Open<ComboWindow>();
            await E2E.Do("COMBOS: not today", () => {
                cw.Edit("Burger Meal");
                cw.Validity(null, null, DayMask(today));
                cw.SaveNow();
            });
            await E2E.CloseAll();
            string notToday = Combos.WhyNotOffered(burger, DateTime.Now) ?? "";
            q = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
            // When the day is not valid, the tile has to be missing from the item panel, not
            // merely refused on tap.
            bool hidden = !Tiles(E2E.C<Panel>(q, "panel5")).Contains("Burger Meal");
            await E2E.CloseAll();
            // One moment is captured so that the time window and the start-date checks both judge
            // the same instant. The window is set from one to two hours ahead of it, so that
            // instant falls outside.
            DateTime at = DateTime.Now;
            cw = await E2E.Open<ComboWindow>();
            await E2E.Do("COMBOS: a later time window", () => {
                cw.Edit("Burger Meal");
                cw.Validity(null, null, "1111111",
                    at.AddHours(1).ToString("HH:mm"), at.AddHours(2).ToString("HH:mm"));
                cw.SaveNow();
            });
            // The window is queried after SaveNow and before the next edit, so it reflects only
            // the time-window rule.
            string window = Combos.WhyNotOffered(burger, at) ?? "";
            await E2E.Do("COMBOS: from tomorrow", () => {
                cw.Edit("Burger Meal");
                cw.Validity(DateTime.Today.AddDays(1), null, "1111111");
                cw.SaveNow();
            });
            string later = Combos.WhyNotOffered(burger, at) ?? "";
            // Validity is restored so that later scenarios and the report can sell the combo.
            // CMB30-05 then expects the combo to be offered again.
            await E2E.Do("COMBOS: always again", () => {
                cw.Edit("Burger Meal");
                cw.Validity(null, null, "1111111");
                cw.SaveNow();
            });
            await E2E.CloseAll();
            T("CMB30-05",
                "validity: not offered today -> the counter hides the tile and the combo is refused; outside its time window and before its start date it is refused; offered again afterwards",
                "yes|yes|yes|yes|offered",
                (notToday.Contains("not offered on") ? "yes" : notToday) + "|" + (hidden ? "yes" : "no") + "|"
                    + (window.Contains("offered between") ? "yes" : window) + "|"
                    + (later.Contains("offered from") ? "yes" : later) + "|"
                    + (Combos.WhyNotOffered(burger, DateTime.Now) == null ? "offered" : Combos.WhyNotOffered(burger, DateTime.Now)),
                "");

            /// CMB30-06 - no stock for a component: Coke is counted down to 0,
            /// a counter bill ordering a Burger Meal asks first - No keeps the
            /// combo off the order, Yes sells it and Coke slips under 0 (shown
            /// short, like any item).
            int coke = ItemIdOf("Coke Can");
            // A stock count to 0 makes Coke short for the next combo. Each call gets a fresh
            // reference string.
            Inventory.Stock.Adjust(coke, "STOCK COUNT", 0, "pcs", "QA: Coke sold out", DateTime.Today, Guid.NewGuid().ToString("N"));
            // The short-stock prompt is answered No automatically. The combo must then stay off
            // the order, so the grid row count expected below is 0.
            E2E.AnswerWhen("Short in stock", DialogResult.No);
            q = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
            m = MessageBox.SilentLog.Count;
            await TapCombo(E2E.C<Panel>(q, "panel5"), "Burger Meal", null, "QSR: Burger Meal (Coke sold out) - No", null);
            string warned = LastMsg(m);
            // Rows are counted right after the No answer, before the Yes attempt adds the combo.
            int rowsNo = E2E.C<DataGridView>(q, "dgvPurchase1").Rows.Count;
            E2E.AnswerWhen("Short in stock", DialogResult.Yes);
            await TapCombo(E2E.C<Panel>(q, "panel5"), "Burger Meal", null, "QSR: Burger Meal (Coke sold out) - Yes", null);
            int billB = await SaveCounter(q);
            // The canned answer is cleared. Later prompts in other scenarios are then not answered
            // silently.
            E2E.AnswerWhen("Short in stock", null);
            Inventory.BillStock.SyncQuietly();
            T("CMB30-06",
                "a component short in stock: the cashier is told (Coke: 0 in stock); No keeps the combo off the order; Yes sells it - the bill is saved and Coke goes to -1 (shown short)",
                "yes|0|199|-1",
                (warned.Contains("Coke Can: 0 in stock") ? "yes" : warned) + "|" + rowsNo + "|"
                    + S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={billB}"))) + "|"
                    + S(StockOf("Coke Can")),
                "");

            /// CMB30-07 - the composition history. MacPuff goes out of the combo
            /// (the optional line deleted) and Coke is counted up to 5: a new
            /// counter bill has no MacPuff; the earlier counter bill keeps the
            /// composition it was sold with; a change to a combo is audited
            /// ('COMBO SAVED').
            string before = Composition(billC);
            cw = await E2E.Open<ComboWindow>();
            await E2E.Do("COMBOS: MacPuff taken out", () => {
                cw.Edit("Burger Meal");
                cw.ClearComponents();
                cw.Component("Aloo Tikki Burger", 1);
                cw.Component("Meal Fries", 1, false, 1);
                cw.Component("Large Meal Fries", 1, false, 1, "Upgrade: Large Fries", "60");
                cw.Component("Coke Can", 1, false, 2, "", "40");
                cw.Component("Sprite Can", 1, false, 2, "", "40");
                cw.SaveNow();
            });
            await E2E.CloseAll();
            int coke2 = ItemIdOf("Coke Can");
            // After CMB30-06 Coke stands at -1. Counting it up to 5 lets the next bill go through
            // without a short-stock prompt.
            Inventory.Stock.Adjust(coke2, "STOCK COUNT", 5, "pcs", "QA: Coke delivered", DateTime.Today, Guid.NewGuid().ToString("N"));
            q = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
            await TapCombo(E2E.C<Panel>(q, "panel5"), "Burger Meal", null, "QSR: Burger Meal (new composition)", null);
            // This bill uses the new composition without MacPuff. It is also the fifth Burger Meal
            // that CMB30-10 counts.
            int billD = await SaveCounter(q);
            Inventory.BillStock.SyncQuietly();
            T("CMB30-07",
                "composition history: after MacPuff is taken out of the combo, the earlier bill still shows the composition it was sold with; a new bill has no MacPuff; the change is audited",
                before + "|Aloo Tikki Burger 1, Coke Can 1, Meal Fries 1|yes",
                Composition(billC) + "|" + Composition(billD) + "|"
                    + (E2E.Num(E2E.Scalar($"select count(*) from tblAuditLog where Action='COMBO SAVED' and RefID={burger}")) >= 3 ? "yes" : "no"),
                "");

            /// CMB30-08 - a refund returns the combo as a whole. The counter
            /// bill's two Burger Meals go back: worth 2 x 199 = 398 (the
            /// upgrade line 'Upgrade: Large Fries' stays sold); stock back as
            /// it was sold - bun +2, fries potato +400 g, Coke +1, Sprite +1,
            /// MacPuff +1.
            bun0 = StockOf("Meal Bun"); fries0 = StockOf("Fries Potato");
            sprite0 = StockOf("Sprite Can"); coke0 = StockOf("Coke Can"); mac0 = StockOf("MacPuff");
            // Both Burger Meals of the first counter bill go back. The upgrade line is not
            // returned, so 30 stays as what is left on the bill.
            var refC = await RefundBill(billC, w => {
                w.ReturnItem("Burger Meal", 2, true);
                w.Reason("QA: both meals returned unopened");
            }, true, false, null);
            T("CMB30-08",
                "the two combos of the counter bill returned to stock: worth 398 (the upgrade line stays sold); everything goes back as it was sold - bun +2, fries potato +400 g, Coke +1, Sprite +1, MacPuff +1",
                "398|2|400|1|1|1|30",
                refC.Item2 + "|" + S(StockOf("Meal Bun") - bun0) + "|" + S(StockOf("Fries Potato") - fries0) + "|"
                    + S(StockOf("Coke Can") - coke0) + "|" + S(StockOf("Sprite Can") - sprite0) + "|"
                    + S(StockOf("MacPuff") - mac0) + "|" + S(Sales.StateOf(billC).Left), refC.Item3);

            /// CMB30-09 - an Aloo Tikki Burger sold on its own is untouched: its
            /// recipe as ever (bun -1, patty -100 g), no combo rows.
            bun0 = StockOf("Meal Bun"); patty0 = StockOf("Patty Mix");
            // The burger is sold outside any combo. Its own recipe must apply (bun -1, patty -100
            // g) and no tblBillCombo rows may be written.
            q = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), "Aloo Tikki Burger"), "QSR: Aloo Tikki Burger");
            int billE = await SaveCounter(q);
            Inventory.BillStock.SyncQuietly();
            T("CMB30-09",
                "an Aloo Tikki Burger sold on its own: its recipe as before (bun -1, patty -100 g), no combo rows",
                "80|-1|-100|0",
                S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={billE}"))) + "|"
                    + S(StockOf("Meal Bun") - bun0) + "|" + S(StockOf("Patty Mix") - patty0) + "|"
                    + E2E.Num(E2E.Scalar($"select count(*) from tblBillCombo where TranID={billE}")),
                "");

            /// CMB30-10 - the combo sales report shows the combo as a line: 5
            /// Burger Meals sold (2 over the counter, 1 on the table, 1 over
            /// the short-stock prompt, 1 from the new composition) - revenue
            /// 5 x 199 = 995; its components' revenue shares add up to it; the
            /// cost is theirs (so margin shows up as revenue - cost).
            var rep = Reports30.ComboSales(DateTime.Today, DateTime.Today);
            // First throws if the report has no Burger Meal line, so the scenario stops there
            // instead of comparing.
            DataRow line = rep.Tables[0].Item2.Rows.Cast<DataRow>().First(r => (string)r["Combo"] == "Burger Meal");
            decimal revenue = (decimal)line["Revenue (before tax)"], cost = (decimal)line["Cost"];
            // The component shares come from the second report table. They must add up to the
            // combo revenue in the first table: 995 = 5 x 199.
            decimal shares = rep.Tables[1].Item2.Rows.Cast<DataRow>()
                .Where(r => (string)r["Combo"] == "Burger Meal").Sum(r => (decimal)r["Revenue share"]);
            // The five sales are two from CMB30-03, one from CMB30-04, one from the Yes answer in
            // CMB30-06 and one from CMB30-07. The refund in CMB30-08 is not expected to lower the
            // Sold count.
            T("CMB30-10",
                "combo sales report: 5 Burger Meals sold (2 counter, 1 table, 1 short-stock, 1 new) = 995 revenue; the components' revenue shares add up to it; cost > 0 and margin = revenue - cost",
                "5|995|995|yes|yes",
                S((decimal)line["Sold"]) + "|" + S(revenue) + "|" + S(shares) + "|"
                    + (cost > 0 ? "yes" : "no") + "|" + ((decimal)line["Margin"] == revenue - cost ? "yes" : "no"),
                "");
        }
    }
}
