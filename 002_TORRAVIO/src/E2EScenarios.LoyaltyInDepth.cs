/*
 * Runs the loyalty points feature end to end through the sale, loyalty and split screens and the
 * Sales engine, and records each result as a test row through T and TCheck. The steps run in a
 * fixed order. The loyalty rule is set, dialog auto-answers are installed, tables are billed, and
 * the points are then read back from window state or from tblLoyalty and compared with expected
 * values. _loy01 is saved here and refunded later, and _d3Bill is read but never assigned here.
 * Several rows only copy the outcome of SPL scenarios from PlanRows.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>
        /// LOYALTY, deeply. The question here is whether the real screens carry the engine's
        /// numbers and whether a second thing done to a bill can take points the customer never had.
        /// </summary>
        static async Task LoyaltyAsync()
        {
            // LOY-01/02 — the basic arithmetic through the product's own screens.
            Inventory.Sales.SaveLoyalty(true, 100m, 1m);
            // These dialog auto-answers stay active for the whole method and are removed by
            // passing null at its end.
            E2E.AnswerWhen("Are you sure", DialogResult.Yes);
            E2E.AnswerWhen("ALREADY EXISTS", DialogResult.OK);
            await Kot("L9", new (string, string, int)[] { ("Food", "Veg Burger", 1) });
            var t = await TableBill("L9");
            await TableLoyalty(t, w => w.AddMobile(MobA));
            // The bill id is kept because LOY-12 refunds this same bill further down, so this save
            // has to come first.
            _loy01 = await SaveTable(t);                                   // bill 210
            // Worked example: 210 / 100 = 2.1, which floors to 2 points in A's EARN rows for the
            // bill.
            T("LOY-01", "earning: a 210 bill with A earns floor(210 / 100) = 2 points",
                "2", S(BillPoints(_loy01, MobA, "EARN")));

            // From the expected values below, the third argument is the value of one point. At
            // 0.5, 10 points come to Rs 5.
            Inventory.Sales.SaveLoyalty(true, 100m, 0.5m);                 // a point worth 50 paise
            await Kot("N1", new (string, string, int)[] { ("Food", "QA Plain", 1) });   // 200
            t = await TableBill("N1");
            await TableLoyalty(t, w => { w.AddMobile(MobA); w.Use(MobA, 10m); });
            // The discount field and the bill amount are joined with "|" so one comparison checks
            // both: 200 - 10 × 0.5 = 195.
            T("LOY-02", "redemption conversion: point value Rs 0.50, 10 points = Rs 5.00 off, 200 -> 195",
                "5|195", S(E2E.Num(E2E.GetText(t, "txtPointsAmount"))) + "|" + S(E2E.Num(E2E.GetText(t, "txtamt"))));
            await SaveTable(t);                                            // bill 195
            // Puts the point value back to 1 so the checks that follow use the original rate.
            Inventory.Sales.SaveLoyalty(true, 100m, 1m);

            // LOY-03 — C has zero points: refused outright with the balance.
            await Kot("N2", new (string, string, int)[] { ("Food", "QA Plain", 1) });   // 200
            t = await TableBill("N2");
            // The request is C's balance plus one and at least 1, so it exceeds whatever C holds
            // and must be refused; even a zero balance asks for 1. The refusal text is returned
            // for the check.
            string refusedC = await TableLoyalty(t, w => { w.AddMobile(MobC); w.Use(MobC, Math.Max(1m, PointsOf(MobC) + 1m)); });
            // B's balance is read before the attempt so the expected message can quote the exact
            // figure.
            decimal bPts = PointsOf(MobB);

            // LOY-04 — insufficient: B has fewer points than asked.
            string refusedB = await TableLoyalty(t, w => { w.AddMobile(MobB); w.Use(MobB, bPts + 1m); });
            // Both refusals were attempted on the same bill window, which is only closed after the
            // second.
            await E2E.CloseAll();
            TCheck("LOY-03", "a customer without enough points (C) cannot use any: refused with the balance",
                refusedC.Contains("cannot be used"), refusedC, "");
            // The 0.## format drops trailing zeros, so a balance of 12.50 is matched as "has 12.5
            // points".
            TCheck("LOY-04", $"insufficient points: B has {S(bPts)}, {S(bPts + 1m)} refused",
                refusedB.Contains($"has {bPts:0.##} points"), refusedB, "");

            // LOY-05 — found by mobile; LOY-06 — found by part of the name.
            await Kot("N3", new (string, string, int)[] { ("Food", "QA Plain", 1) });
            t = await TableBill("N3");
            await E2E.Click(t, "btnReddem");
            var win = E2E.Win<LoyaltyWindow>();
            // One comma-separated search holds B's mobile number and a partial name for C, so a
            // single plan yields both lines.
            await E2E.Do("POINTS: B by mobile, C by name", () =>
                LoyaltyWindow.DriveTable((LoyaltyWindow)win, MobB + ", Chitra"));
            // The plan is read by reflection before the windows close. The null checks below turn
            // a missing plan or line into "none" or -1, so the check fails instead of throwing.
            LoyaltyPlan plan = (LoyaltyPlan)win.GetType().GetProperty("Plan").GetValue(win);
            await E2E.CloseAll();
            T("LOY-05", "customer found by mobile number: B", "Bala B",
                plan?.Lines.ElementAtOrDefault(0)?.Name ?? "none", "");
            T("LOY-06", "customer found by part of the name ('Chitra'): C", "Chitra C",
                plan?.Lines.ElementAtOrDefault(1)?.Name ?? "none", "");
            T("LOY-08", "points to one primary customer: the first (B) earns on the whole bill (200), the second (C) on nothing",
                "200|0", S(plan?.Lines.ElementAtOrDefault(0)?.EarnBase ?? -1m) + "|" +
                         S(plan?.Lines.ElementAtOrDefault(1)?.EarnBase ?? -1m));
            // These rows repeat the SPL results already stored in PlanRows, and they read "not
            // run" when that scenario left no row.
            T("LOY-07", "several customers' earning on one bill (SPL-09: A +3, B +2 on one share, C +5 on the other)",
                "PASS", PlanRows.FirstOrDefault(x => x[0] == "SPL-09")?[1] ?? "not run", "");
            T("LOY-09", "several customers redeeming on one bill (SPL-11: A and B 1 point each, bill 198)",
                "PASS", PlanRows.FirstOrDefault(x => x[0] == "SPL-11")?[1] ?? "not run", "");
            T("LOY-10", "split first, loyalty chosen afterwards for each share (SPL-10: A 20 / B 10 on shares 1 / 2)",
                "PASS", PlanRows.FirstOrDefault(x => x[0] == "SPL-10")?[1] ?? "not run", "");

            // LOY-11 — a split share's primary chosen on the split window survives a later
            // change of the allocation grid.
            await Kot("N4", new (string, string, int)[] { ("Food", "Veg Burger", 2) });
            // Each of the two burgers goes to its own bill. Item3 of the returned tuple is the
            // split window, which is used after the callback.
            var r = await Split("N4", "ITEM", 2, w =>
            {
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("Veg Burger", 2, 1);
                w.MakeNow();
                w.SetLoyalty(1, PlanOf((MobA, 0, 0)));   // A earns on bill 1
            });
            await E2E.Do("SPLIT: allocation changed after the customer was chosen",
                () => SplitBillWindow.DriveGrid((SplitBillWindow)r.Item3, "50*0 150*1"));
            // The primary is read while the split window is still open, before CloseAll.
            string b1BeforeEdit = r.Item3.Bill(1).Loyalty?.Primary?.Name ?? "none";
            await E2E.CloseAll();
            T("LOY-11", "loyalty chosen on bill 1 before the quantities were changed stays on bill 1 (A)",
                "Asha A", b1BeforeEdit, "");

            // LOY-12 — refund after earning takes the points back.
            Inventory.Sales.ApprovedThisAction = true;
            try { Inventory.Sales.Refund(_loy01, "QA: refund after earning", "CASH"); }
            finally { Inventory.Sales.ApprovedThisAction = false; }
            Inventory.Sales.Sync();
            T("LOY-12", "refund of LOY-01's bill: the 2 points A earned are taken back (net 0 for the bill)",
                "0", S(E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where TranID={_loy01} and CustomerID={Cust(MobA)}"))));

            // LOY-13 — deleting the bill takes back the points it used and the points it earned.
            await DeletePlanBill(_d3Bill);
            Inventory.Sales.Sync();
            T("LOY-13", "bill of D3-002 deleted (admin, same day): A's -1 used and +1 earned are taken back (net 0)",
                "0", S(E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where TranID={_d3Bill} and CustomerID={Cust(MobA)}"))));

            // LOY-14 — double add. Receiving the same payment twice in credit sale records it once.
            decimal owesC = Owes(MobC);
            // Both receipts carry the same token. The second is expected to throw
            // InventoryException; if it does not, dupErr stays empty and the check fails.
            string recToken = Guid.NewGuid().ToString("N"), dupErr = "";
            Inventory.Sales.Receive(Cust(MobC), 10m, "CASH", DateTime.Today, "QA", recToken);
            try { Inventory.Sales.Receive(Cust(MobC), 10m, "CASH", DateTime.Today, "QA", recToken); }
            catch (InventoryException e) { dupErr = e.Message; }
            TCheck("LOY-14", "the same payment submitted twice (credit receipt, same token) is recorded once: C owes 10 less, not 20",
                Owes(MobC) == owesC - 10m && dupErr.Contains("already been saved"), dupErr, "");

            // LOY-15 — a duplicate finalisation of the split saves nothing twice.
            T("LOY-15", "duplicate finalisation of a split saves nothing twice (SPL-23)",
                "PASS", PlanRows.FirstOrDefault(x => x[0] == "SPL-23")?[1] ?? "not run", "");

            // LOY-16 — double use. Two bills prepared with the same points: the first is saved,
            // the second is refused at save.
            await Kot("N5", new (string, string, int)[] { ("Food", "QA Plain", 1) });   // 200
            await Kot("N6", new (string, string, int)[] { ("Food", "QA Plain", 1) });
            // The amount is capped at 150 and at one below A's balance. For example, a balance of
            // 40 gives 39.
            decimal use = Math.Min(150m, PointsOf(MobA) - 1m);
            t = await TableBill("N5");
            await TableLoyalty(t, w => { w.AddMobile(MobA); w.Use(MobA, use); });
            // A second sale screen lets both bills hold the same points before either is saved.
            var second = await E2E.Open<frmTableWiseSale>(new object[] { 0, 0 });   // a second sale screen for the other bill
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(second, "pnlTableButtons"), "N6"), "SALE: N6");
            await TableLoyalty(second, w => { w.AddMobile(MobA); w.Use(MobA, use); });
            // The highest id before the saves is the baseline. Exactly one new TranType 3 row
            // above it means only one bill was saved.
            int lastId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            // The log position marks where this step starts, so LastMsg only looks at messages
            // raised by these two saves.
            int dupStart = MessageBox.SilentLog.Count;
            // The first bill is saved completely before the second, which was prepared against the
            // same balance.
            await E2E.Click(t, "btnCash");
            await E2E.Click(t, "btnSave");
            await E2E.Click(second, "btnCash");
            await E2E.Click(second, "btnSave");
            await E2E.CloseAll();
            TCheck("LOY-16", "two bills prepared with the same " + S(use) + " points of A: the first is saved, the second refused at save (points already used); A never below 0",
                E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=3 and ID>{lastId}")) == 1 &&
                    PointsOf(MobA) >= 0 && LastMsg(dupStart).Contains("cannot be used"),
                LastMsg(dupStart), "");

            // LOY-17 — a saved bill (earn applied) modified afterwards: the points follow the new total.
            await Kot("N7", new (string, string, int)[] { ("Food", "QA Plain", 2) });   // modify changes it below
            t = await TableBill("N7");
            await TableLoyalty(t, w => w.AddMobile(MobA));
            // Two plain items at 200 make 400, which earns floor(400 / 100) = 4 points.
            int edBill = (await SaveTable(t));          // A earns 4
            var edPlan = Inventory.Sales.Lines(edBill);
            // Lowering the first line to one item brings the bill to 200, which earns 2 points.
            edPlan[0].Qty = 1m;
            Inventory.Sales.ApprovedThisAction = true;
            try { Inventory.Sales.Modify(edBill, edPlan, "0", MobA, "Asha A", "QA: one plain less"); }
            finally { Inventory.Sales.ApprovedThisAction = false; }
            // The ledger for the bill should read +4 - 4 + 2 = 2, and GrandTotal should be 200.
            T("LOY-17", "bill 400 (A earns 4) changed to 200: the 4 points are taken back and 2 posted for the new total (net 2 for the bill)",
                "2|200", S(E2E.Num(E2E.Scalar("select sum(Points) from tblLoyalty where TranID=" + edBill + " and CustomerID=" + Cust(MobA)))) + "|" +
                    S(E2E.Num(E2E.Scalar("select GrandTotal from tblTranMaster where ID=" + edBill))));
            Inventory.Sales.Sync();

            // LOY-18 — reconciliation: ledger balances = balances shown; liability = all points held.
            var held = E2E.Q("select C.ID, C.MainName, C.RedemPoint, (select sum(Points) from tblLoyalty L where L.CustomerID=C.ID) as P from tblClient C").Rows.Cast<DataRow>()
                .Where(x => E2E.Num(x["RedemPoint"]) != E2E.Num(x["P"])).Select(x => $"{x["MainName"]} {E2E.Num(x["RedemPoint"])} vs {E2E.Num(x["P"])}").ToList();
            var lia = Reports26.LoyaltyLiability();
            // All three conditions must hold: no mismatches, the "Points held" summary equals the
            // ledger total, and no customer's ledger sum is below zero.
            TCheck("LOY-18", "loyalty ledger and balances reconcile: every customer's points = the sum of their ledger; the liability report = all points held; nobody below 0",
                held.Count == 0 && lia.Summary.First(x => x.Item1.StartsWith("Points held")).Item2 == S(E2E.Num(E2E.Scalar("select sum(Points) from tblLoyalty"))) &&
                    E2E.Num(E2E.Scalar("select count(*) from (select CustomerID from tblLoyalty group by CustomerID having sum(Points) < 0)")) == 0,
                string.Join("; ", held), "");
            // Removes the auto-answers installed at the start.
            E2E.AnswerWhen("Are you sure", null);
            E2E.AnswerWhen("ALREADY EXISTS", null);
        }
    }
}
