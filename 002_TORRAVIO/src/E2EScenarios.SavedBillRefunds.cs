using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TORRAVIO.Inventory;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    #region QA scenarios 30 - refunds

    // Opens Saved bills, selects the bill, presses Refund, fills / saves the window, and
    // writes a named screenshot of it when asked. Save twice presses Refund a second time.
    private static async Task<(string suggested, string worth, string message)> RefundBill(
        int tranId, Action<RefundWindow> fill, bool save = true, bool saveTwice = false,
        string snap = null)
    {
        // The bill list is kept in a local so the lambdas below act on the same window that was
        // opened.
        var bills = await E2E.Open<SavedBillsWindow>(); SavedBillsWindow w = bills;
        await E2E.Do("SAVED BILLS: find " + No(tranId), () => w.Select(No(tranId)));
        // The message log count is taken before Refund is pressed, so LastMsg returns only
        // messages raised by this refund and not by earlier scenarios.
        int before = MessageBox.SilentLog.Count;
        await Press(w, "_Refund");
        var r = E2E.Win<RefundWindow>();
        // No Refund window means the refund was refused before the window opened, for example an
        // already refunded bill. The refusal message is returned with empty suggested and worth
        // values so callers can test its text.
        if (r == null)
        {
            var why = LastMsg(before);
            await E2E.CloseAll();
            return ("", "", why);
        }
        string suggested = "", worth = "";
        // Suggested and Worth are read right after filling and before saving, so they show what
        // the window proposed rather than its state after the save.
        await E2E.Do("RETURN / REFUND: fill", () => { fill(r); suggested = r.Suggested; worth = S(r.Worth); });
        if (snap != null) await E2E.Do("RETURN / REFUND: screenshot", () => E2E.Snap(r, snap));
        if (save) await E2E.Do("RETURN / REFUND: Refund", () => r.SaveNow());
        // The second press checks that one Refund window records only one return; the caller then
        // expects an "already been saved" message and a single row.
        if (saveTwice) await E2E.Do("RETURN / REFUND: Refund pressed again", () => r.SaveNow());
        string got = LastMsg(before);
        var open = E2E.Win<RefundWindow>();
        // If the window is still open after saving, its status is appended, so a save that stayed
        // open shows up in the message.
        string msg = got + (open != null ? " || window: " + open.Status : "");
        // Every window is closed so the next call starts from a fresh Saved bills window.
        await E2E.CloseAll();
        return (suggested, worth, msg);
    }

    /// <summary>
    /// Later steps depend on earlier ones. H2 and L reuse bill H's refund parts, and K continues on
    /// J's bill, so the order of these steps cannot change.
    /// </summary>
    private static async Task Qa30Refunds()
    {
        // The sales data is synced first so the balance and points baselines match the database.
        Sales.Sync();
        int mob = Cust(MobR);
        decimal owes0 = Sales.Balance(mob), pts0 = Sales.Points(mob);

        // RF30-H: reverse invoice H (cash 100, card 20, UPI 300, credit 100 - 520) in full.
        // The suggestion is the bill's cash 100 refunded 100 + each kept paid method at its
        // own face (UPI 300, card 20); the unpaid 100 is a credit note.
        var hH = await PanelTable("P6", new[] { ("Burger", 1), ("Chowmein", 1), ("Chhole Bhature", 1) }, p =>
        {
            // Here 100 cash, 300 UPI and 20 card come to 420. The remaining 100 goes on account
            // below, which is what makes the full reversal issue a 100 credit note.
            p.Fill("100", "300", "20", "");                        // 100 cash, 300 UPI, 20 card = 420
            // The reference is set on the UPI payment only, matching the expected refund parts.
            p.SetReference(4, "UPI-H-300", false);                 // UPI reference - the card has none
            p.FillCredit("100");                                   // + 100 on account = 520 total
            p.Customer(MobR, "");
        });
        Sales.Sync();
        decimal owes1 = Sales.Balance(mob);
        // The refund totals are baselines. Every check compares differences, so totals left by
        // earlier scenarios do not matter.
        decimal cash0 = Back("CASH"), upi0 = Back("UPI"), card0 = Back("CARD"), note0 = Back("CREDIT NOTE");
        // The expected owes1 - owes0 is 100, the credit this bill added. After the reversal the
        // balance must equal owes0 again.
        var a = await RefundBill(hH.tranId, w => { w.Full(); w.Reason("QA: Example H - the whole order sent back"); }, saveTwice: false, snap: "manual30_refund_full");
        Sales.Sync();
        string h = "RF30-H";
        string hWant = "Example H: full reversal of 520 (cash 100, card 20, UPI 300, credit 100 unpaid): suggested credit note 100 + cash 100 + UPI 300 + card 20 (provider refunds requested); the unpaid 100 cancelled (the customer owes what he owed before the bill), cash refunds +100 only (never 520 in cash), UPI / card not counted until confirmed; the bill is kept (520, 3 lines) and marked refunded once; points back to what they were";
        string hGot = "CREDIT NOTE 100; CASH 100.00; UPI 300.00 requested; CARD 20.00 requested|100|" + S(owes0) + "|0|100|0|0|100|CREDIT NOTE 100 DONE, CASH 100 DONE, UPI 300 REQUESTED, CARD 20 REQUESTED|520|3|1|" + S(pts0);
        T(h, hWant, hGot, a.suggested + "|" + S(owes1 - owes0) + "|" + S(Sales.Balance(mob)) + "|" + S(Due(hH.tranId)) +
            "|" + S(Back("CASH") - cash0) + "|" + S(Back("UPI") - upi0) + "|" + S(Back("CARD") - card0) +
            "|" + S(Back("CREDIT NOTE") - note0) + "|" + RefundRows(hH.tranId) +
            "|" + S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={hH.tranId}"))) +
            "|" + Count("tblTranDetail", $"TranID={hH.tranId}") + "|" + Count("tblRefund", $"TranID={hH.tranId}") +
            "|" + S(Sales.Points(mob)), a.message);

        // RF30-H1: the same reversal again - refunded once, never more
        var aDup = await RefundBill(hH.tranId, w => { w.Full(); w.Reason("QA: again"); });
        // The duplicate must be refused by message, and tblReturn must still hold exactly one row
        // for bill H.
        TCheck("RF30-H1", "duplicate reversal prevented: the refunded bill cannot be reversed again (nothing more recorded)", aDup.message.Contains("already been refunded") && Count("tblReturn", $"TranID={hH.tranId}") == 1, aDup.message, "");

        // RF30-H2: the UPI refund is confirmed by the provider (a reference is required)
        var upiPart = Sales.RefundParts30(hH.tranId).First(p => p.Mode == "UPI").Id;
        // The UPI baseline is taken again because a requested UPI refund is counted only once it
        // is confirmed; the +300 must appear here and not earlier.
        upi0 = Back("UPI");
        RefundStatusWindow st = await E2E.Open<RefundStatusWindow>(hH.tranId);
        // A bare confirmation without the reference is refused...
        bool noRef = false;
        // Act returns false when the action is refused, so noRef is true when a confirmation
        // without a reference is rejected.
        await E2E.Do("REFUND STATUS: confirm UPI without a reference", () => { noRef = !st.Act(upiPart, "CONFIRM", ""); });
        await E2E.Do("REFUND STATUS: screenshot", () => E2E.Snap(st, "manual30_refund_status"));
        // ...and with the reference it goes through
        await E2E.Do("REFUND STATUS: confirm UPI", () => { st.Act(upiPart, "CONFIRM", "UPIREF-H-300"); });
        await E2E.CloseAll();
        // The part is read again after the confirmation to get its new status and reference.
        var upiRow = Sales.RefundParts30(hH.tranId).First(p => p.Id == upiPart);
        string h2 = "RF30-H2";
        string h2Want = "Example H: the UPI refund confirmed by the provider (a reference is required): CONFIRMED with its reference and only now counted in UPI refunds (+300); the card 20 is still requested";
        string h2Got = "refused|CONFIRMED UPIREF-H-300|300|REQUESTED";
        T(h2, h2Want, h2Got,
            (noRef ? "refused" : "accepted") + "|" + upiRow.Status + " " + upiRow.Reference + "|" + S(Back("UPI") - upi0) +
            "|" + Sales.RefundParts30(hH.tranId).First(p => p.Mode == "CARD").Status, "");

        // RF30-I: refund invoice A AFTER its credit was collected - nothing to cancel any more
        decimal owesA = Sales.Balance(mob);
        // These baselines are reset after H so that only invoice A's refund is measured.
        cash0 = Back("CASH"); note0 = Back("CREDIT NOTE");
        // The BILL CANCELLED count before the refund must stay unchanged, because A's credit was
        // already collected and there is nothing to cancel.
        int cancelled0 = Count("tblCustomerLedger", $"Kind='BILL CANCELLED' and TranID={_payA}");
        var a2 = await RefundBill(_payA, w => { w.Full(); w.Reason("QA: Example I - refund after the credit was paid"); });
        Sales.Sync();
        string i = "RF30-I";
        string iWant = "Example I: invoice A (520) after its 100 credit was collected (UPI 60 + cash 40): nothing to cancel - no credit note, the receivable is not cancelled a second time (balance unchanged, no BILL CANCELLED entry); the collection is refunded by its own methods - suggested cash 140, UPI 360, card 20; cash refunds +140";
        string iGot = $"CASH 140.00; UPI 360.00 requested; CARD 20.00 requested|{S(owesA)}|{cancelled0}|0|140|0|1";
        T(i, iWant, iGot, a2.suggested + "|" + S(Sales.Balance(mob)) + "|" +
            Count("tblCustomerLedger", $"Kind='BILL CANCELLED' and TranID={_payA}") + "|" + S(Back("CREDIT NOTE") - note0) +
            "|" + S(Back("CASH") - cash0) + "|" + S(Due(_payA)) + "|" + Count("tblRefund", $"TranID={_payA}"), a2.message);

        // RF30-J / RF30-K: line-based returns and amount refunds through the Return / Refund
        // window on a bill of 520.
        var hJ = await PanelTable("P7", new[] { ("Burger", 1), ("Chowmein", 1), ("Chhole Bhature", 1) }, p =>
        {
            // Cash is taken before UPI (220 then 300), so the Burger's 200 line value is expected
            // to come back fully in cash.
            p.Fill("220", "300", "", "");                          // cash 220 + UPI 300 = 520
        });
        // RF30-J: return the Burger unopened; the cash refund is the cash actually taken
        decimal cashJ0 = Back("CASH");
        var aJ = await RefundBill(hJ.tranId, w => { w.ReturnItem("Burger", 1m, true); w.Reason("QA: Example J - the burger returned"); }, snap: "manual30_refund_item");
        // The return line is read with its item name, to check there is one Burger x1 at 200.
        var jLine = E2E.Q($"select I.ItemName, L.Qty, L.Amount from tblReturnLine L, tblItem I where L.ItemID=I.ID and L.TranID={hJ.tranId}")
            .Rows.Cast<System.Data.DataRow>().Select(x => $"{x[0]} {S(E2E.Num(x[1]))} {S(E2E.Num(x[2]))}");
        // the same Burger again - refused, not a second return line
        var aJ2 = await RefundBill(hJ.tranId, w => { w.ReturnItem("Burger", 1m, true); w.Reason("QA: the same burger again"); });
        T("RF30-J", "Example J: only the Burger returned from 520 (cash 220 + UPI 300): worth its own line value 200 (not a third of 520), refunded in cash 200 (cash came in first); one return line Burger x1 = 200; the other two items stay sold (bill not refunded, 320 left); the same Burger cannot be returned again (no duplicate return)",
            "200|CASH 200.00|1|Burger 1 200|320|0|200|refused|1",
            $"{aJ.worth}|{aJ.suggested}|{Count("tblReturn", $"TranID={hJ.tranId}")}|{string.Join(", ", jLine)}|{S(Sales.StateOf(hJ.tranId).Left)}|{Count("tblRefund", $"TranID={hJ.tranId}")}|{S(Back("CASH") - cashJ0)}|{(aJ2.message.Contains("can still be returned") ? "refused" : aJ2.message)}|{Count("tblReturn", $"TranID={hJ.tranId}")}",
            aJ.message + " // " + aJ2.message);

        // RF30-K: two AMOUNT refunds add up to 100, then the full return reclaims only what is
        // left (220, the refunded amounts are deducted); a further refund is refused
        cashJ0 = Back("CASH");
        // Here 100 is split as cash 20 (220 - 200 already refunded) plus UPI 80. Refund is pressed
        // twice and must be recorded once.
        var aK1 = await RefundBill(hJ.tranId, w => { w.AmountOnly(100m); w.Reason("QA: Example K - goodwill 100"); }, saveTwice: true);
        // The amount left after the first refund is 520 - 200 (Burger) - 100 = 220.
        var leftK = Sales.StateOf(hJ.tranId).Left;
        var aK2 = await RefundBill(hJ.tranId, w => { w.Full(); w.Reason("QA: Example K - the rest of the bill"); });
        // Once the bill is fully refunded, even a 10 amount refund must be refused.
        var aK3 = await RefundBill(hJ.tranId, w => { w.AmountOnly(10m); w.Reason("QA: one more"); });
        T("RF30-K", "Example K: a refund of 100 only (Refund pressed twice - recorded once): cash 20 (what is left of the cash) + UPI 80 requested; 220 left; then the full reversal refunds only what is left - 220 (= 520 - 200 - 100), never the same 100 twice; 520 refunded in all, the bill marked refunded once; a further refund is refused",
            "CASH 20.00; UPI 80.00 requested|saved once|220|220|UPI 220.00 requested|520|1|refused|20",
            $"{aK1.suggested}|{(aK1.message.Contains("already been saved") && Count("tblReturn", $"TranID={hJ.tranId} and Kind='AMOUNT'") == 1 ? "saved once" : aK1.message)}|{S(leftK)}|{aK2.worth}|{aK2.suggested}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblReturn where TranID={hJ.tranId}")))}|{Count("tblRefund", $"TranID={hJ.tranId}")}|{(aK3.message.Contains("already been refunded") ? "refused" : aK3.message)}|{S(Back("CASH") - cashJ0)}", aK1.message + " // " + aK2.message);
        #endregion

        #region QA scenarios 30 - refunds - stock, card failure, audit
        // RF30-J2 - the returned line's stock condition. A taxed line (Cold Coffee 150 at
        // 18 % = 177 line value): its own tax (27) comes off the return and is counted in
        // the sales summary's "Tax reversed by returns" row. Returned to stock, the milk is
        // restored (+200 ml); the same line flagged wasted puts nothing back.
        decimal milk0 = StockOf("Milk");
        await Kot("P8", new[] { ("Beverages", "Cold Coffee", 2), ("Food", "Burger", 1) });
        var dlgJ2 = await TableBill("P8");
        // The highest bill ID before the save is taken, so the new bill is the next TranType 3 ID
        // above it. That bill is then found without relying on the table name.
        int lastJ2 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        await E2E.Click(dlgJ2, "btnSave");
        await E2E.CloseAll();
        int tJ2 = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{lastJ2}"));
        // Stock is synced before reading milk. The expected change of -400 is two Cold Coffees at
        // 200 ml each.
        BillStock.SyncQuietly();
        decimal milkJ1 = StockOf("Milk");
        // The true flag returns the item to stock, so milk should rise by 200. The false flag
        // below marks it wasted, so milk should not change.
        var a17 = await RefundBill(tJ2, w => { w.ReturnItem("Cold Coffee", 1m, true); w.Reason("QA: cold coffee returned unopened"); });
        decimal milkJ2 = StockOf("Milk");
        var b17 = await RefundBill(tJ2, w => { w.ReturnItem("Cold Coffee", 1m, false); w.Reason("QA: cold coffee spilled - wasted"); });
        decimal milkJ3 = StockOf("Milk");
        // The sales summary must contain the "Tax reversed by returns" row. The expected total is
        // 27 x 2 = 54 in tblReturn.Tax.
        bool taxRow = Reports.DaySummary(DateTime.Today, DateTime.Today).Summary
            .Any(x => x.Item1 == "Tax reversed by returns");
        T("RF30-J2", "a taxed line returned (Cold Coffee 150 + 18 % = 177; bill 2 x 177 + Burger 200 = 554): each Cold Coffee refunds 177 with its tax 27 reversed (54 in all, shown in the sales summary); returned to stock puts its milk back (+200 ml), the wasted one puts nothing back; the Burger stays sold (200 left)",
            "554|-400|177|200|177|0|54|STOCK, WASTED|200|yes",
            S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={tJ2}"))) + "|" + S(milkJ1 - milk0) + "|" + a17.worth + "|" + S(milkJ2 - milkJ1) + "|" + b17.worth + "|" + S(milkJ3 - milkJ2) +
            "|" + S(E2E.Num(E2E.Scalar($"select sum(Tax) from tblReturn where TranID={tJ2}"))) +
            "|" + string.Join(", ", E2E.Q($"select [Condition] from tblReturnLine where TranID={tJ2} order by ID").Rows.Cast<System.Data.DataRow>().Select(x => (object)x[0])) +
            "|" + S(Sales.StateOf(tJ2).Left) + "|" + (taxRow ? "yes" : "no"), a17.message + " // " + b17.message);

        // RF30-L - a failed card refund: FAILED (nothing refunds to the customer), tried
        // again (same bill, new attempt), failed again, given in cash instead; a late
        // provider confirmation of the REPLACED card refund is refused
        int card = Sales.RefundParts30(hH.tranId).First(p => p.Mode == "CARD").Id;
        card0 = Back("CARD");
        decimal cashL0 = Back("CASH");
        // The part count is taken before the failure. RETRY must not add a row, and giving cash
        // must add exactly one.
        int rows0 = Count("tblRefundPart", $"TranID={hH.tranId}");
        st = await E2E.Open<RefundStatusWindow>(hH.tranId);
        await E2E.Do("REFUND STATUS: card refund failed", () => { st.Act(card, "FAIL", "card terminal: refund declined (code 05)"); });
        var l1 = Sales.RefundParts30(hH.tranId).First(p => p.Id == card);
        decimal cardAfterFail = Back("CARD") - card0;
        // RETRY on the same row
        await E2E.Do("REFUND STATUS: try again", () => { st.Act(card, "RETRY", ""); });
        // The expected result after a retry is the same ID, status REQUESTED and Attempts 2.
        var l2 = Sales.RefundParts30(hH.tranId).First(p => p.Id == card);
        int rows1 = Count("tblRefundPart", $"TranID={hH.tranId}");
        // fails again, then the customer is given the cash instead (Give in cash)
        await E2E.Do("REFUND STATUS: failed again", () => { st.Act(card, "FAIL", "card terminal: declined again"); });
        await E2E.Do("REFUND STATUS: give cash instead", () => { st.Act(card, "CASH", ""); });
        // A late provider confirmation of the now-REPLACED card refund is refused
        bool late = true;
        await E2E.Do("REFUND STATUS: a late confirmation of the card refund", () => { late = st.Act(card, "CONFIRM", "LATE-REF-20"); });
        await E2E.CloseAll();
        // The newest refund part (ID desc) is the cash row created by "give cash instead".
        var cashRow = E2E.Q($"select PayMode, Amount, Status from tblRefundPart where TranID={hH.tranId} order by ID desc").Rows[0];
        T("RF30-L", "Example L: the card refund of 20 fails (the provider's error kept) - FAILED is not refunded (card refunds +0); tried again on the same row (attempt 2, no new row); it fails again and is given in cash instead: the card row REPLACED, a cash 20 row DONE (cash refunds +20, card +0); a late confirmation of the replaced card refund is refused",
            $"FAILED card terminal: refund declined (code 05)|0|REQUESTED 2|{rows0}|REPLACED|CASH 20 DONE|20|0|refused|{rows0 + 1}",
            $"{l1.Status} {l1.Error}|{S(cardAfterFail)}|{l2.Status} {l2.Attempts}|{rows1}|{Sales.RefundParts30(hH.tranId).First(p => p.Id == card).Status}|{cashRow[0]} {S(E2E.Num(cashRow[1]))} {cashRow[2]}|{S(Back("CASH") - cashL0)}|{S(Back("CARD") - card0)}|{(late ? "accepted" : "refused")}|{Count("tblRefundPart", $"TranID={hH.tranId}")}", "");

        // RF30-DB1 - a database failure during a REVERSAL: refused, and nothing is recorded
        // anywhere: no return row, no refund part, no ledger row, no points, no stock
        // movement, no audit row. Invoice C's 2,500 still has its 500 due. RF30-DB2 - a
        // database failure while a BILL is saved: the save fails and is undone - no bill,
        // line or payment kept, the KOT stays open; saved again, the bill is saved exactly
        // once (one bill, one payment).
        string before = TenantRowCounts();
        decimal dueC = Due(_payC);
        Sales.SimulateFailure = "RETURN";
        // The expected due stays at 500 after the failed reversal and drops to 0 after the retry.
        var dbC1 = await RefundBill(_payC, w => { w.Full(); w.Reason("QA: reversal while the database fails"); });
        string afterFail = TenantRowCounts();
        decimal dueFail = Due(_payC);
        // The same reversal then goes through.
        var dbC2 = await RefundBill(_payC, w => { w.Full(); w.Reason("QA: reversal after the failure"); });
        Sales.Sync();
        T("RF30-DB1", "database failure during a reversal (invoice C 2,500: card 1,000 + UPI 1,000 + credit 500): refused with the failure, nothing posted - no return, refund part, ledger, loyalty, stock or audit row; the 500 still due; the same reversal then goes through once (500 cancelled, card 1,000 + UPI 1,000 requested)",
            $"failed|{before}|500|500|0|CREDIT NOTE 500 DONE, UPI 1000 REQUESTED, CARD 1000 REQUESTED",
            $"{(dbC1.message.Contains("Simulated database failure") ? "failed" : dbC1.message)}|{afterFail}|{S(dueC)}|{S(dueFail)}|{S(Due(_payC))}|{RefundRows(_payC)}",
            dbC1.message + " // " + dbC2.message);
        // ---- RF30-DB2
        int bills0 = Count("tblTranMaster", "TranType=3"), pays0 = (int)E2E.Num(E2E.Scalar("select count(*) from tblBillPayment"));
        await Kot("P9", new[] { ("Food", "Burger", 1) });
        Sales.SimulateFailure = "SALE";
        var dlgDB = await TableBill("P9");
        // The message log position is taken before Save so failMsg holds only this save's message.
        int msgAt = MessageBox.SilentLog.Count;
        await E2E.Click(dlgDB, "btnSave");
        await E2E.CloseAll();
        string failMsg = LastMsg(msgAt);
        int bills1 = Count("tblTranMaster", "TranType=3"), pays1 = (int)E2E.Num(E2E.Scalar("select count(*) from tblBillPayment"));
        // The failure is cleared before saving again; otherwise the retry would fail as well.
        Sales.SimulateFailure = null;
        // Still open with the same KOT - saved once
        dlgDB = await TableBill("P9");
        await E2E.Click(dlgDB, "btnSave");
        await E2E.CloseAll();
        // The detail message is cut to 300 characters to keep the report readable.
        T("RF30-DB2", "database failure while a bill is saved (after its lines were written): the save fails and rolls back - no bill, line or payment kept, the KOT stays open; saved again, the bill is saved once with its payment", $"failed|{bills0}|{pays0}|{bills0 + 1}|{pays0 + 1}",
            $"{(failMsg.Contains("Simulated database failure") ? "failed" : failMsg)}|{bills1}|{pays1}|{Count("tblTranMaster", "TranType=3")}|{E2E.Num(E2E.Scalar("select count(*) from tblBillPayment"))}",
            failMsg.Length > 300 ? failMsg[..300] : failMsg);
        #endregion
    }

    // The latest booking status for a guest.
    private static string BookingStatus(string name) =>
        Convert.ToString(E2E.Scalar($"select top 1 Status from tblReservation where GuestName='{name?.Replace("'", "''")}' order by ID desc"))!;

}
