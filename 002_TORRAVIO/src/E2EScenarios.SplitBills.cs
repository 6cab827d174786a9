/*
 * Runs end-to-end checks SPL-01 to SPL-30 of bill splitting against a live database. Each scenario
 * places an order on a table with Kot, splits it through the split window (equally, item-wise or
 * by tax category), and then queries tblTranMaster, tblTranDetail, tblBillShare, tblBillPayment
 * and the loyalty and credit balances to compare results with the expected values. Bill IDs from
 * early scenarios are kept in the _spl fields, because the reprint, traceability and refund checks
 * at the end reuse them, so the scenarios must run in this order. Confirmation dialogs are
 * auto-answered Yes from the start of the method until the last line clears that answer.
 */
using TORRAVIO.Inventory;
using TORRAVIO.Reporting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>Split-bill verification (SPL-01..30): bills are split item-wise and equally
        /// between up to three customers, with item tax split, combined payments, per-share
        /// loyalty earning and redemption, table section, stocks and the reports.</summary>
        private static async Task Qa26Split()
        {
            // -- equal split between two customers --------------------------------
            // 1. 1,000 -> A 500 + B 500 : one invoice, each share earns on their own share
            Sales.SaveLoyalty(true, 100, 1);
            // Every prompt containing "Are you sure" is answered Yes until the same call with null
            // at the end, so saves and refunds run without a person at the window.
            E2E.AnswerWhen("Are you sure", DialogResult.Yes);
            await Kot("S1", ("Food", "QA Plain", 5));
            // Balances are read before the split; each check then compares the difference, so
            // points earned in earlier runs do not matter.
            decimal ptsA = PointsOf(MobA), ptsB = PointsOf(MobB);
            // Split returns the saved bill IDs, the window's message text and the window itself;
            // the lambda sets up the shares before finalising.
            var (ids, info, _) = await Split("S1", "EQUAL", 2, w =>
            {
                // A plan tuple holds the mobile, the points to redeem and the amount to earn on;
                // here share 1 redeems nothing and earns on 500.
                w.SetLoyalty(1, PlanOf((MobA, 0m, 500m)));
                w.SetLoyalty(2, PlanOf((MobB, 0m, 500m)));
            });
            // Kept in a field because the reprint check does not use it, but later lookups by ID
            // may; the first ID is the single shared invoice.
            _spl01 = ids.FirstOrDefault();
            // The expected values assume one point per 100 rupees, so each 500 share earns 5; the
            // actual string joins bill count, total, shares and both point gains with "|".
            T("SPL-01", "Rs 1,000 split equally between A and B: ONE invoice of 1,000, shares 500 + 500, each earns on their share (+5, +5)",
              "1|1000|500+500|5|5", $"{ids.Count}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_spl01}")))}|{Shares(_spl01)}|{S(PointsOf(MobA) - ptsA)}|{S(PointsOf(MobB) - ptsB)}", info);

            // 2. 1,000 among three : 333.34 + 333.33 + 333.33 = 1,000.00
            await Kot("S2", ("Food", "QA Plain", 5));
            (ids, info, _) = await Split("S2", "EQUAL", 3, w =>
            {
                // 333.34 + 333.33 + 333.33 = 1,000.00, so the extra paisa goes to share 1 and the
                // shares still add up to the invoice.
                w.SetLoyalty(1, PlanOf((MobA, 0m, 333.34m)));
                w.SetLoyalty(2, PlanOf((MobB, 0m, 333.33m)));
                w.SetLoyalty(3, PlanOf((MobC, 0m, 333.33m)));
            });
            // The sum of the tblBillShare rows is checked separately, so rounding that loses a
            // paisa is caught even if the share text looks right.
            T("SPL-02", "Rs 1,000 equally among three customers: 333.34 + 333.33 + 333.33 = 1,000.00 (exact to the paisa, one invoice)",
              "1000|333.34+333.33+333.33|1000", $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={ids.FirstOrDefault()}")))}|{Shares(ids.FirstOrDefault())}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillShare where TranID={ids.FirstOrDefault()}")))}", info);

            // -- item-wise split between two customers ----------------------------
            // 3. two bills: bill 1 to A = Veg Burger rs 210, bill 2 to B = French Fries rs 126
            await Kot("S3", ("Food", "Veg Burger", 1), ("Food", "French Fries", 1));
            (ids, info, _) = await Split("S3", "ITEM", 2, w =>
            {
                // Allocate takes the item, the bill number and the quantity; MakeNow builds the
                // bills so that loyalty can then be set per bill.
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("French Fries", 2, 1);
                w.MakeNow();
                // Each item-wise bill gets its own customer; 210 earns 2 points and 126 earns 1 at
                // one point per 100.
                w.SetLoyalty(1, PlanOf((MobA, 0m, 210m)));
                w.SetLoyalty(2, PlanOf((MobB, 0m, 126m)));
            });
            // ElementAtOrDefault gives 0 when fewer bills were made, so the queries still run and
            // the check fails on the count instead of throwing.
            _spl03a = ids.ElementAtOrDefault(0);
            _spl03b = ids.ElementAtOrDefault(1);
            // Expected: two separate bills, unlike the single invoice of an equal split.
            T("SPL-03", "item-wise between two customers: bill 1 Veg Burger 210, bill 2 French Fries 126", "2|210|126",
              $"{ids.Count}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_spl03a}")))}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_spl03b}")))}", info);
            // 7. the linked customers are the right ones
            T("SPL-07", "each resulting bill has its own customer: bill 1 A, bill 2 B",
              $"{Cust(MobA)}|{Cust(MobB)}",
              S(E2E.Num(E2E.Scalar($"select CustomerID from tblTranMaster where ID={_spl03a}"))) + "|" + S(E2E.Num(E2E.Scalar($"select CustomerID from tblTranMaster where ID={_spl03b}"))), "");

            // 4. quantity split of ONE line between two bills : x3 -> 2 + 1
            await Kot("S4", ("Food", "Veg Burger", 3));
            (ids, info, _) = await Split("S4", "ITEM", 2, w =>
            {
                // One line of 3 is split as 2 on bill 1 and 1 on bill 2; at 210 each, bill 1
                // totals 420.
                w.Allocate("Veg Burger", 1, 2);
                w.Allocate("Veg Burger", 2, 1);
                w.MakeNow();
            });
            _spl04a = ids.ElementAtOrDefault(0);
            // _spl04a is a field because SPL-30 later checks that this item-wise bill may still be
            // changed; the second bill is only needed here.
            int s4b = ids.ElementAtOrDefault(1);
            T("SPL-04", "Veg Burger x3: 2 on bill 1 (420), 1 on bill 2 (210)", "2|1|420|210",
              $"{S(E2E.Num(E2E.Scalar($"select Qty from tblTranDetail where TranID={_spl04a}")))}|{S(E2E.Num(E2E.Scalar($"select Qty from tblTranDetail where TranID={s4b}")))}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_spl04a}")))}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={s4b}")))}", info);

            // 5. items with different taxes keep their rates on the two tax tabs
            await Kot("S5", ("Food", "Veg Burger", 1), ("Beverages", "Cold Coffee", 1));
            (ids, info, _) = await Split("S5", "ITEM", 2, w =>
            {
                // Expected totals: 200 + 5 + 5 = 210 for the burger, and 150 + 13.5 + 13.5 = 177
                // for the coffee at 18 %.
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("Cold Coffee", 2, 1);
                w.MakeNow();
            });
            // The IDs are read in returned order, so the expected string lists bill 1 then bill 2.
            T("SPL-05", "two tax rates: bill 1 Veg Burger CGST 5 + SGST 5 = 210; bill 2 Cold Coffee CGST 13.5 + SGST 13.5 = 177",
              "5|5|210|13.5|13.5|177",
              string.Join("|", ids.Select(i => $"{S(E2E.Num(E2E.Scalar($"select CGSTAmt from tblTranDetail where TranID={i}")))}|{S(E2E.Num(E2E.Scalar($"select SGSTAmt from tblTranDetail where TranID={i}")))}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={i}")))}")), info);

            // 6. auto split by tax category : liquor = VAT bill, food+beverage = GST bill
            await Kot("S6", ("Food", "QA Beer", 1), ("Food", "Veg Burger", 1), ("Beverages", "Cold Coffee", 1));
            (ids, info, _) = await Split("S6", "TAX", 0, null);
            // With mode TAX no count or setup is passed; the tax category decides the bills, and
            // the GST bill is 210 + 177 = 387 while the beer goes to a VAT bill of 360.
            T("SPL-06", "by tax category: VAT bill (liquor) 360, GST bill (food 5 % + beverage 18 %) 387",
              "VAT 360|GST 387",
              string.Join("|", ids.Select(i => $"{E2E.Scalar($"select DocKind from tblTranMaster where ID={i}")} {S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={i}")))}")), info);

            // -- loyalty earning per share ----------------------------------------
            // 8. earning is for the whole order : A belongs to both item-bills -> one customer
            await Kot("S7", ("Food", "Veg Burger", 1), ("Food", "French Fries", 1));
            // Reread because the earlier scenarios already changed A's balance.
            ptsA = PointsOf(MobA);
            (ids, info, _) = await Split("S7", "ITEM", 2, w =>
            {
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("French Fries", 2, 1);
                w.MakeNow();
                // The same customer on both bills earns on each: 2 for 210 plus 1 for 126.
                w.SetLoyalty(1, PlanOf((MobA, 0m, 210m)));
                w.SetLoyalty(2, PlanOf((MobA, 0m, 126m)));
            });
            T("SPL-08", "loyalty earning for the whole order to one customer: A earns 2 (210) + 1 (126) = 3",
              "3", $"{S(PointsOf(MobA) - ptsA)}", info);

            // 9. earning is across customers : A gets rs 300, B rs 200, C rs 500 (1,000)
            await Kot("S8", ("Food", "QA Plain", 5));
            // All three balances are taken before the split so each gain can be checked on its
            // own.
            ptsA = PointsOf(MobA); var ptsBb = PointsOf(MobB); var ptsC = PointsOf(MobC);
            (ids, info, _) = await Split("S8", "EQUAL", 2, w =>
            {
                // One share of 500 is divided between two customers, 300 for A and 200 for B; C
                // alone takes share 2.
                w.SetLoyalty(1, PlanOf((MobA, 0m, 300m), (MobB, 0m, 200m)));
                w.SetLoyalty(2, PlanOf((MobC, 0m, 500m)));
            });
            T("SPL-09", "earning across customers: share 1 A on 300 (+3) and B on 200 (+2), share 2 C on 500 (+5)",
              "3|2|5", $"{S(PointsOf(MobA) - ptsA)}|{S(PointsOf(MobB) - ptsBb)}|{S(PointsOf(MobC) - ptsC)}", info);

            // 10. loyalty redemption per share : A redeems 20 (rs 20) on share 1, B 10 (rs 10)
            await Kot("S9", ("Food", "QA Plain", 5));
            ptsA = PointsOf(MobA); ptsBb = PointsOf(MobB);
            (ids, info, _) = await Split("S9", "EQUAL", 2, w =>
            {
                // Redeemed points lower the share: 500 - 20 = 480 for A and 500 - 10 = 490 for B,
                // so the invoice becomes 970.
                w.SetLoyalty(1, PlanOf((MobA, 20m, 0m)));
                w.SetLoyalty(2, PlanOf((MobB, 10m, 0m)));
                // Amount is read after SetLoyalty, so the payment covers the reduced share; mode 0
                // is cash and 4 is UPI, as the SPL-12 and SPL-13 queries show.
                w.SetPayment(1, new TORRAVIO.Inventory.PayPart(0, w.Amount(1)));
                w.SetPayment(2, new TORRAVIO.Inventory.PayPart(4, w.Amount(2)));
            });
            // Kept in a field: the reprint check and SPL-30 use this shared invoice again.
            _spl10 = ids.FirstOrDefault();
            T("SPL-10", "A redeems 20 points on share 1, B 10 on share 2: invoice 1,000 - 30 = 970, shares 480 + 490; A -20, B -10",
              "970|480+490|-20|-10",
              $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_spl10}")))}|{Shares(_spl10)}|{S(BillPoints(_spl10, MobA, "REDEEM"))}|{S(BillPoints(_spl10, MobB, "REDEEM"))}", info);
            // The payment rows carry ShareNo, so each share's cash and UPI can be checked apart on
            // the one invoice.
            T("SPL-12", "loyalty redemption with cash: share 1 paid 480 in cash (payment row of share 1)",
              "480", $"{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillPayment where TranID={_spl10} and ShareNo=1 and PayMode=0")))}", "");
            T("SPL-13", "loyalty redemption with UPI: share 2 paid 490 by UPI (payment row of share 2)",
              "490", $"{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillPayment where TranID={_spl10} and ShareNo=2 and PayMode=4")))}", "");

            // 11. the ordinary table bill covers several customers at the same table
            await Kot("L8", ("Food", "QA Plain", 1));
            // This uses the ordinary table bill, not the split window, to show several customers
            // redeeming on one bill.
            frmTableWiseSale s8 = await TableBill("L8");
            await TableLoyalty(s8, w => { w.AddMobile(MobA); w.AddMobile(MobB); w.Use(MobA, 1); w.Use(MobB, 1); });
            // Saving presses the window's cash button; the bill is 200 - 1 - 1 = 198, and pointamt
            // holds the combined 2.
            int billA = await SaveTable(s8, "btnCash");
            T("SPL-11", "A and B both redeem 1 point on a Rs 200 bill: 198; each ledger -1 (combined discount 2 reconciled)",
              "198|-1|-1|2", $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={billA}")))}|{S(BillPoints(billA, MobA, "REDEEM"))}|{S(BillPoints(billA, MobB, "REDEEM"))}|{S(E2E.Num(E2E.Scalar($"select pointamt from tblTranMaster where ID={billA}")))}", "");

            // -- payment sections -------------------------------------------------
            // 14. cash + UPI + credit -> the share's customer carries the credit
            await Kot("M1", ("Food", "QA Plain", 5));
            // The credit balance is read before the split so that only the new 150 is measured.
            decimal owesA = Owes(MobA);
            (ids, info, _) = await Split("M1", "EQUAL", 2, w =>
            {
                w.SetLoyalty(1, PlanOf((MobA, 0m, 0m)));
                // One share is paid three ways: 200 cash + 150 UPI + 150 credit (mode 2) = 500;
                // with share 2's 500 in cash, the invoice's cash total is 700.
                w.SetPayment(1, new TORRAVIO.Inventory.PayPart(0, 200), new TORRAVIO.Inventory.PayPart(4, 150), new TORRAVIO.Inventory.PayPart(2, 150));
                w.SetPayment(2, new TORRAVIO.Inventory.PayPart(0, 500));
            });
            int spl14 = ids.FirstOrDefault();
            T("SPL-14", "share of 500 paid cash 200 + UPI 150 + credit 150: A owes 150 more; payments of the invoice cash 700, UPI 150, credit 150",
              "150|700|150|150", $"{S(Owes(MobA) - owesA)}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillPayment where TranID={spl14} and PayMode=0")))}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillPayment where TranID={spl14} and PayMode=4")))}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblBillPayment where TranID={spl14} and PayMode=2")))}", info);

            // 15. item-wise with different payments : bill 1 (C) paid cash + credit, bill 2 paid in full
            await Kot("M2", ("Food", "Veg Burger", 1), ("Food", "French Fries", 1));
            // C's outstanding balance before the split; only bill 1 uses credit.
            decimal owesC = Owes(MobC);
            (ids, info, _) = await Split("M2", "ITEM", 2, w =>
            {
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("French Fries", 2, 1);
                w.MakeNow();
                w.SetLoyalty(1, PlanOf((MobC, 0m, 0m)));
                // Bill 1's 210 is paid 100 in cash and 110 on credit, so C should owe 110 more;
                // bill 2 gets no payment set here.
                w.SetPayment(1, new TORRAVIO.Inventory.PayPart(0, 100), new TORRAVIO.Inventory.PayPart(2, 110));
            });
            T("SPL-15", "bill 1 (C) 210 paid 100 now + 110 on credit, bill 2 126 paid in full: C owes 110 more",
              "2|110", $"{ids.Count}|{S(Owes(MobC) - owesC)}", info);

            // -- split rules: every item once, quantity available -------------------
            await Kot("M3", ("Food", "Veg Burger", 1));
            (ids, info, var win) = await Split("M3", "ITEM", 2, w => { w.Allocate("Veg Burger", 1, 1); w.Allocate("Veg Burger", 2, 1); w.MakeNow(); }, false);
            // The message and the bill count are read while the window is still open, before
            // CloseAll disposes it.
            string twice = win.Info;
            int made = win.Results;
            // A second try on the same window puts 2 on bill 1 and 0 on bill 2, which is still
            // more than the 1 ordered.
            await E2E.Do("SPLIT: Veg Burger 2 on bill 1", () => { win.Allocate("Veg Burger", 1, 2); win.Allocate("Veg Burger", 2, 0); win.MakeNow(); });
            string more = win.Info;
            await E2E.CloseAll();
            // made == 0 proves the refused allocation produced no bills, not only a message.
            TCheck("SPL-16", "the same quantity given to two bills (1 ordered, 1 + 1) is refused: no bills", twice.Contains("only 1 ordered") && made == 0, twice, "");
            TCheck("SPL-17", "more than ordered (2 of 1) is refused", more.Contains("only 1 ordered"), more, "");

            // Two are ordered but only one is given to bill 1, leaving one unallocated.
            await Kot("M4", ("Food", "Veg Burger", 2));
            (ids, info, win) = await Split("M4", "ITEM", 2, w => { w.Allocate("Veg Burger", 1, 1); w.MakeNow(); }, false);
            string missing = win.Info;
            await E2E.CloseAll();
            TCheck("SPL-18", "an item not fully given to bills (1 of 2) is refused", missing.Contains("not given to any bill"), missing, "");
            // After the window closes, the open order (TranType 1, TableStatus 0) must still hold
            // both burgers, and no split bill (TranType 3) may exist for M4.
            TCheck("SPL-21", "split cancelled (window closed) before FINALISE: no bill saved; table M4 still has its open order (2 Veg Burger)",
              E2E.Num(E2E.Scalar($"select sum(D.Qty) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1 and M.TableStatus=0 and M.TableIDNo={TableId("M4")}")) == 2 &&
              E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=3 and TableIDNo={TableId("M4")}")) == 0, "", "");

            // -- loyalty checks ---------------------------------------------------
            await Kot("M5", ("Food", "QA Plain", 2));
            (ids, info, _) = await Split("M5", "EQUAL", 2, w => w.SetLoyalty(1, PlanOf((MobB, 500m, 0m))));
            // B cannot redeem 500 points, so nothing is saved; the same M5 order is split again
            // below.
            TCheck("SPL-19", "redeeming more points than the customer has (B: 500) is refused; nothing saved",
                   ids.Count == 0 && info.Contains("cannot be used"), info, "");
            // Each share alone is allowed but both together are not: with 41 points, half is 20 +
            // 1 = 21 and 21 + 21 = 42 is more than 41.
            decimal half = Math.Floor(PointsOf(MobB) / 2) + 1;
            (ids, info, _) = await Split("M5", "EQUAL", 2, w =>
            {
                w.SetLoyalty(1, PlanOf((MobB, half, 0m)));
                w.SetLoyalty(2, PlanOf((MobB, half, 0m)));
            });
            TCheck("SPL-20", "the same points used twice (B " + S(half) + " on each share, more than B has together) is refused; nothing saved",
                   ids.Count == 0 && info.Contains("cannot be used"), info, "");

            // -- a partial failure rolls everything back -----------------------------
            await Kot("M7", ("Food", "Veg Burger", 1), ("Food", "French Fries", 1));
            // The window is opened directly, not through Split, so that finalise can be called
            // several times on the same allocation.
            var w7 = await E2E.Open<SplitBillWindow>();
            await E2E.Do("SPLIT: M7 item-wise", () =>
            {
                w7.Choose("M7"); w7.Mode("ITEM", 2);
                w7.Allocate("Veg Burger", 1, 1); w7.Allocate("French Fries", 2, 1);
                w7.MakeNow();
            });
            // Baseline count of split bills, so the rollback and the retry can be measured against
            // it.
            int bills0 = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3"));
            // The message log count marks where LastMsg starts reading, so only messages from the
            // failing finalise are shown.
            int m0 = MessageBox.SilentLog.Count;
            // The flag is reset in finally so that the retry below, and every later split, runs
            // normally even if this finalise throws.
            SplitBills.FailAfterFirstBill = true;
            try { await E2E.Do("SPLIT: FINALISE (failing)", () => w7.FinaliseNow()); }
            finally { SplitBills.FailAfterFirstBill = false; }
            // Rollback is proved three ways: no new bills, no tblSplitRun row for M7, and the two
            // open order lines still there.
            TCheck("SPL-22", "a failure after the first bill of the split: everything rolled back - no bill, no split record, the order still open",
                   E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3")) == bills0 &&
                   E2E.Num(E2E.Scalar("select count(*) from tblSplitRun where TableID=" + TableId("M7"))) == 0 &&
                   E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1 and M.TableStatus=0 and M.TableIDNo={TableId("M7")}")) == 2, LastMsg(m0), "");

            // The retry uses the same window and allocation after the failure flag has been
            // cleared.
            await E2E.Do("SPLIT: FINALISE (retry)", () => w7.FinaliseNow());
            // Copied to a list for the traceability checks; the first ID is expected as
            // ParentOrderID of both bills.
            _spl23 = w7.Saved.ToList();
            _spl23a = _spl23.FirstOrDefault();
            int m1 = MessageBox.SilentLog.Count;
            // A third finalise on the same window must be refused with 'already been saved' and
            // leave the bill count at baseline + 2.
            await E2E.Do("SPLIT: FINALISE again", () => w7.FinaliseNow());
            TCheck("SPL-23", "the retry saves the two bills once; FINALISE again is refused ('already been saved'): still 2 bills",
                   _spl23.Count == 2 && E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=3")) == bills0 + 2 && LastMsg(m1).Contains("already been saved"), LastMsg(m1), "");

            // Closes every window before the two-cashier scenario opens new ones.
            await E2E.CloseAll();

            // -- two cashiers on the same table: never two bills for one order ------
            await Kot("M8", ("Food", "Veg Burger", 1));
            // Both windows choose table M8 before either finalises, which is the race being
            // tested.
            var w1 = await E2E.Open<SplitBillWindow>();
            var w2 = await E2E.Open<SplitBillWindow>();
            await E2E.Do("SPLIT: two cashiers on M8", () =>
            {
                w1.Choose("M8"); w1.Mode("EQUAL", 2);
                w2.Choose("M8"); w2.Mode("EQUAL", 2);
            });
            // Only cashier 2's messages are read for the refusal, so the log mark is taken after
            // cashier 1 has saved.
            await E2E.Do("SPLIT: cashier 1 FINALISE", () => w1.FinaliseNow());
            int m2 = MessageBox.SilentLog.Count;
            await E2E.Do("SPLIT: cashier 2 FINALISE", () => w2.FinaliseNow());
            // One invoice in total for M8: w1 saved one bill, w2 saved none and was told 'another
            // cashier'.
            TCheck("SPL-24", "two cashiers split the same table: the first is saved, the second is refused ('billed by another cashier'); one invoice",
                   w1.Saved.Count == 1 && w2.Saved.Count == 0 && LastMsg(m2).Contains("another cashier") &&
                   E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=3 and TableIDNo={TableId("M8")}")) == 1, LastMsg(m2), "");
            await E2E.CloseAll();
            // Sync runs here and again after the reprint, so both row-count snapshots are taken
            // under the same conditions.
            BillStock.Sync();
            Sales.Sync();

            // -- reprint: duplicate, no effect on anything --------------------------
            string stateBefore = RowCounts();
            // RenderOnlyText sends the rendered text to this list; it is set back to null right
            // after, so later prints are not captured.
            var printed = new List<string>();
            ReportPrinter.RenderOnlyText = t => printed.Add(t);
            // Only reprints when SPL-10 actually produced an invoice.
            if (_spl10 > 0) Sales.PrintDuplicate(_spl10);
            ReportPrinter.RenderOnlyText = null;
            BillStock.Sync();
            Sales.Sync();
            string view = string.Join("\n", printed);
            // Equal row counts before and after show the reprint added no payment, points, stock
            // or bill rows.
            TCheck("SPL-25", "reprint of the split invoice: marked DUPLICATE with its shares; payments, points, stock and bills not duplicated",
                   view.Contains("DUPLICATE") && view.Contains("Share 1") && view.Contains("Share 2") &&
                   RowCounts() == stateBefore, stateBefore + " -> " + RowCounts(), view.Replace("\n", " / "));

            // -- bill numbering and traceability ------------------------------------
            var bills = Enumerable.ToList(Enumerable.Cast<DataRow>(E2E.Q($"select ID, ParentOrderID, SplitToken, SplitMode from tblTranMaster where ID in ({string.Join(",", (IEnumerable<int>)_spl23.DefaultIfEmpty(0))}) order by ID").Rows));
            string token = bills.Count > 0 ? Convert.ToString(bills[0]["SplitToken"]) : "";
            // DefaultIfEmpty(0) keeps the IN list valid when no bills were saved; each detail line
            // must point through KotID to a line of an order (TranType 1).
            TCheck("SPL-26", "traceability: both bills point to the first (ParentOrderID), carry the split token and mode ITEM; the split record lists them; each line keeps its KOT line",
                   bills.Count == 2 && bills.All(x => E2E.Num(x["ParentOrderID"]) == _spl23a && Convert.ToString(x["SplitToken"]) == token && Convert.ToString(x["SplitMode"]) == "ITEM") &&
                   Convert.ToString(E2E.Scalar("select Bills from tblSplitRun where Token='" + token + "'")) == string.Join(",", (IEnumerable<int>)_spl23) &&
                   E2E.Num(E2E.Scalar("select count(*) from tblTranDetail L where L.TranID in (" + string.Join(",", (IEnumerable<int>)_spl23.DefaultIfEmpty(0)) + ") and L.KotID in (select D.ID from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1)")) == 2, token, "");
            // The table must be free (Status 0), have no open order left, and be missing from
            // SplitBills.RunningTables.
            TCheck("SPL-27", "after the split the table M7 is free, its KOTs are closed and it is no longer listed as running",
              E2E.Num(E2E.Scalar($"select Status from tblTableName where ID={TableId("M7")}")) == 0 &&
              E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=1 and TableStatus=0 and TableIDNo={TableId("M7")}")) == 0 &&
              !Enumerable.Any(Enumerable.Cast<DataRow>(SplitBills.RunningTables().Rows), x => Convert.ToString(x["TableName"]) == "M7"), "", "");

            // -- reports ------------------------------------------------------------
            Report day = Reports.DaySummary(DateTime.Today, DateTime.Today), recon = Reports26.PaymentReconciliation(DateTime.Today, DateTime.Today);
            // Sums today's grand totals of types 2 and 3; the #...# date literal uses a
            // month-first date in the invariant culture so the query does not depend on local
            // settings.
            decimal billed = (decimal)E2E.Num(E2E.Scalar($"select sum(GrandTotal) from tblTranMaster where TranType in (2,3) and BillDate=#{DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)}#"));
            // All three report figures are compared with Stock.Money of the same total, so split
            // bills counted twice would show as a mismatch.
            TCheck("SPL-28", "reports: sales summary and payment reconciliation equal the bills (split bills once); billed by mode adds up to the bill totals",
                   SummaryValue(day, "Amount billed") == Stock.Money(billed) && SummaryValue(recon, "Billed (bill totals)") == Stock.Money(billed) && SummaryValue(recon, "Billed by mode") == Stock.Money(billed),
                   "bills " + Stock.Money(billed) + ", summary " + SummaryValue(day, "Amount billed") + ", reconciliation " + SummaryValue(recon, "Billed (bill totals)") + " / by mode " + SummaryValue(recon, "Billed by mode"), "");
            // Only bills with a split token are read, to check the number prefix for each.
            var numbers = Enumerable.ToList(Enumerable.Cast<DataRow>(E2E.Q("select BillNo, TranType, PaymentMode, DocKind from tblTranMaster where SplitToken is not null and SplitToken<>''").Rows));
            // Counts bill numbers used more than once among types 2 and 3; zero is expected.
            int dup = (int)E2E.Num(E2E.Scalar("select count(*) from (select BillNo from tblTranMaster where TranType in (2,3) group by BillNo having count(*) > 1)"));
            // VAT bills must start with VA; otherwise payment mode "0" (cash) gives CA and any
            // other mode CD.
            TCheck("SPL-29", "split bills are numbered like any table bill: unique numbers, cash CA, other modes CD, VAT invoices VA; no number twice",
                   dup == 0 && numbers.All(x => Convert.ToString(x["DocKind"]) == "VAT" ? Convert.ToString(x["BillNo"]).StartsWith("VA") : Convert.ToString(x["PaymentMode"]) == "0" ? Convert.ToString(x["BillNo"]).StartsWith("CA") : Convert.ToString(x["BillNo"]).StartsWith("CD")),
                   string.Join(", ", numbers.Select(x => x["BillNo"] + "/" + x["PaymentMode"] + "/" + x["DocKind"])), "");

            // -- change / refund of a share of a split bill -------------------------
            decimal bToUse = PointsOf(MobB);
            // The approval flag is reset in finally so later actions are not approved by this one.
            Sales.ApprovedThisAction = true;
            // Bill 2 of SPL-03 earned B 1 point on 126, so the refund should take that point back.
            try { Sales.Refund(_spl03b, "QA: refund of a split bill", "CASH"); }
            finally { Sales.ApprovedThisAction = false; }
            Sales.Sync();
            // WhyLocked returning null means the item-wise bill may be changed, while the shared
            // invoice gives a reason mentioning shares.
            TCheck("SPL-30", "split bills follow the existing rules: refunding bill 2 of SPL-03 takes back B's point (-1), bill 1 untouched; an item-wise bill can be changed (admin, same day); a shared invoice cannot (refund instead)",
              PointsOf(MobB) == bToUse - 1 && E2E.Num(E2E.Scalar($"select count(*) from tblRefund where TranID={_spl03a}")) == 0 && Sales.WhyLocked(_spl04a) == null && (Sales.WhyLocked(_spl10) ?? "").Contains("shares"),
              $"B {S(bToUse)} -> {S(PointsOf(MobB))}; change of share invoice: {Sales.WhyLocked(_spl10)}", "");
            // Clears the auto-answer set at the start, so later scenarios see the prompt again.
            E2E.AnswerWhen("Are you sure", null);
        }
    }
}
