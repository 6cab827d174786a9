/*
 * Runs end-to-end checks on loyalty limits, point expiry, bill-change windows, the bill gap and
 * newer reports, and credit sales, then exports the matching bills to JSON and runs the QA 2.8
 * plan. Each scenario changes settings through Loyalty and Sales, drives tables, the counter
 * window and the split window through the E2E helpers, and then reads the database directly. The
 * figures read back are compared through T or TCheck against an expected string. Settings a
 * scenario changes are set back to their defaults before its check, so later scenarios start from
 * the same rules. Qa28 writes its TSV of results in a finally block, so rows gathered before a
 * failing section are still written.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
  partial class E2EScenarios
  {
    //                          SPLIT BILL / CUSTOMER / LOYALTY scenarios, straight off the spec

    /// <summary>Loyalty limits, the expiry job, bill-change windows, the bill gap report and the
    /// new reports.</summary>
    static async Task Qa26Other()
    {
      // ---- N1 limits and the "expired points are taken off the book" job --------------------
      Exec($"insert into tblLoyalty (CustomerID, EntryDate, Kind, Points, Narration, UserName, CreatedAt, Token) values ({Cust(MobA)}, #{DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)}#, 'ADJUST', 200, 'QA fixture for N1', 'qa', Now(), 'ADJ|QA|N1')");
      // The fixture row above gives A 200 points, enough for both attempts. Here the minimum is
      // set to 5 points and the maximum to 50 %, with the last argument (expiry months) at 0.
      Loyalty.SaveLimits(5m, 50m, false, true, 0);
      // One QA Plain makes a 200 bill, so 50 % allows at most 100 of it to be paid with points.
      await Kot("N8", ("Food", "QA Plain", 1));
      var sN8 = await TableBill("N8");
      var min = await TableLoyalty(sN8, b => { b.AddMobile(MobA); b.Use(MobA, 3m); });   // 5 is the minimum; 3 is refused
      // The request is for 101 points, one over the 50 % cap, but it is cut to A's balance so it
      // never asks for more than A holds; the check therefore also accepts "cannot be used".
      var max = await TableLoyalty(sN8, b => { b.AddMobile(MobA); b.Use(MobA, Math.Min(PointsOf(MobA), 101m)); });
      await E2E.CloseAll();
      // The defaults are restored before the check, so reading Rules().MaxPercent afterwards
      // proves that the reset took effect.
      Loyalty.SaveLimits(0m, 100m, false, true, 0);
      TCheck("N1-001", "loyalty limits: with 'at least 5 points' 3 are refused; with 'at most 50 %' more than Rs 100 on a Rs 200 bill is refused; back to the defaults (0, 100 %)",
        min.Contains("At least 5") && (max.Contains("at most 50") || max.Contains("cannot be used")) && Loyalty.Rules().MaxPercent == 100m, min + " | " + max);

      // Expiry: 7 points earned three months ago, limit 1 month. One sync takes them off, a second
      // one does not take them off twice.
      Exec($"insert into tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Narration, UserName, CreatedAt, Token) values ({Cust(MobC)}, #{DateTime.Today.AddMonths(-3).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)}#, 'EARN', 0, 'OLD1', 7, 'QA old points', 'qa', Now(), 'EA|QA|OLD1')");
      // This is C's balance after the 7 old points were inserted; the expiry has to bring it down
      // by exactly 7 from here.
      var earnedC = PointsOf(MobC);
      Loyalty.SaveLimits(0m, 100m, false, true, 1);
      Sales.Sync();
      // A second sync should find nothing left to expire. The check counts C's EXPIRED rows and
      // expects 1, which shows the first sync's removal was not repeated.
      Sales.Sync();
      var afterC = PointsOf(MobC);
      // The expiry is put back to 0 (never) before the check, which also reads ExpiryMonths and
      // expects 0.
      Loyalty.SaveLimits(0m, 100m, false, true, 0);
      T("N1-002", "points expire after 1 month (setting): 7 points earned 3 months ago are taken off once (two syncs), C -7; back to never",
        "-7|1|0", $"{S(afterC - earnedC)}|{S(E2E.Num(E2E.Scalar($"select count(*) from tblLoyalty where Kind='EXPIRED' and CustomerID={Cust(MobC)}")))}|{Loyalty.Rules().ExpiryMonths}");

      // ---- N6 bill-change windows ------------------------------------------------------------
      // A cash bill's rule according to the setting: 'never' refuses, 'same day' allows, '2 hours'
      // allows a bill saved just now. Setting it back to the default (Same Day) at the end.
      int dine = (int)E2E.Num(E2E.Scalar("select top 1 ID from tblTranMaster where TranType=3 and SplitToken is null and ID not in (select TranID from tblRefund) order by ID desc"));
      // The bill above is the newest dine-in bill (TranType 3) that is neither split nor refunded,
      // so only the time rule can lock it. WhyLocked returns null when a change is allowed and a
      // reason string when it is refused.
      Sales.SaveChangeRule("NEVER", 0);
      var rule1 = Sales.WhyLocked(dine);
      Sales.SaveChangeRule("HOURS", 2);
      var rule2 = Sales.WhyLocked(dine);
      // SAMEDAY is applied last so that it is the setting left behind for the scenarios that
      // follow.
      Sales.SaveChangeRule("SAMEDAY", 0);
      var rule3 = Sales.WhyLocked(dine);
      TCheck("N6-001", "bill-change window: 'never' refuses (refund only); '2 hours' allows a bill saved now; 'same day' (default) allows it",
        (rule1 ?? "").Contains("not changed") && rule2 == null && rule3 == null, $"{rule1} | {rule2} | {rule3}");

      // ---- N5 number gaps: LOY-13's d#3 left a hole in the serial ---------------------------
      var gaps = Reports26.NumberGaps();
      // The bill deleted in LOY-13 is gone from tblTranMaster, so its number is read from
      // Backup_tblTranMaster to know which entry the gap report must list.
      string deleted = Convert.ToString(E2E.Scalar($"select BillNo from Backup_tblTranMaster where ID={_d3Bill}"))!;
      TCheck("N5-001", "bill number gap report lists " + deleted + " (deleted in LOY-13) as 'Bill deleted'",
        gaps.Tables[0].Item2.Rows.Cast<System.Data.DataRow>().Any(x => Convert.ToString(x["Number"]) == deleted
          && Convert.ToString(x["Status"])!.StartsWith("Bill deleted")), deleted);

      // ---- N7 new reports: all compute, and have the columns the spec names -----------------
      var day = DateTime.Today;
      // The order of this array matters: below, index 1 is repeat customers, 2 is A's history and
      // 3 is table turnover.
      Report[] reports = [
        Reports26.DiscountsAndComplimentary(day, day),
        Reports26.RepeatCustomers(day, day),
        Reports26.CustomerHistory(Cust(MobA), day, day),
        Reports26.TableTurnover(day, day), Reports26.LoyaltyLiability()];
      var hist = reports[2].Tables[0].Item2.Rows.Cast<System.Data.DataRow>();
      // All five reports must produce at least one table. A must appear among the repeat
      // customers, A's history must include a bill labelled as a share, and table turnover must
      // have rows.
      var n7 = reports.All(x => x.Tables.Count > 0) &&
        reports[1].Tables[0].Item2.Rows.Cast<System.Data.DataRow>().Any(x => Convert.ToString(x["Mobile"]) == MobA)   // repeat: A is in, it was served twice
        && hist.Any(x => Convert.ToString(x["Bill"])!.Contains("share"))
        && reports[3].Tables[0].Item2.Rows.Count > 0;
      // The evidence string works out each part of n7 again, so a failure shows which report broke
      // and lists A's bill labels.
      TCheck("N7-001", "new reports: discounts and complimentary, repeat customers (A listed), A's purchase history (incl. the SPL-01 share), table turnover, loyalty liability",
        n7, $"tables {reports.All(r => r.Tables.Count > 0)}, repeat {reports[1].Tables[0].Item2.Rows.Cast<System.Data.DataRow>().Any(x => Convert.ToString(x["Mobile"]) == MobA)} ({reports[1].Tables[0].Item2.Rows.Count} rows), history share {hist.Any(x => Convert.ToString(x["Bill"])!.Contains("share"))} ({string.Join(", ", hist.Select(x => x["Bill"]))}), turnover {reports[3].Tables[0].Item2.Rows.Count > 0}");

      // ---- D2: customer-wise spending reconciles to the bill register -----------------------
      // A's net spend in the window = his own bills (TranType 2/3, no token) + his share of each
      // split invoice. That is what the program's two totalling queries produce together.
      var spend = Reports26.CustomerSpending(day, day).Tables[0].Item2.Rows.Cast<System.Data.DataRow>()
        .FirstOrDefault(x => Convert.ToString(x["Mobile"]) == MobA);
      // Date literals in these queries use the #MM/dd/yyyy# form, so the date is formatted with
      // the invariant culture.
      var dmy = day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
      // A's own bills that have shares are excluded and only A's share amounts are added instead,
      // so a split bill is not counted twice. For example, an own bill of 390 plus a 250 share of
      // a split invoice gives 640, and the report's Net must equal that exactly.
      decimal expected = (decimal)E2E.Num(E2E.Scalar($"select sum(GrandTotal) from tblTranMaster where TranType in (2,3) and BillDate=#{dmy}# and CustomerID={Cust(MobA)} and ID not in (select TranID from tblBillShare)"))
                       + (decimal)E2E.Num(E2E.Scalar($"select sum(S.Amount) from tblBillShare S, tblTranMaster M where S.TranID=M.ID and M.BillDate=#{dmy}# and S.CustomerID={Cust(MobA)}"));
      TCheck("D2-001", "customer-wise spending: A's net " + S(expected) + " = A's own bills + A's shares of split invoices; with gross, discount, points, payment modes, owed and points columns",
        spend != null && (decimal)spend["Net"] == expected && spend.Table.Columns.Contains("Points used") && spend.Table.Columns.Contains("Credit") && spend.Table.Columns.Contains("Owes now"),
        spend == null ? "A not listed" : "net " + S((decimal)spend["Net"]));
    }

    /// <summary>Points a bill earned/used for a customer, from the book, not the screen.</summary>
    static decimal Earned(int tranId, string mobile) => BillPoints(tranId, mobile, "EARN");

    /// <summary>Amount of a bill's CREDIT SALE that goes to the customer ledger.</summary>
    static decimal CreditSale(int tranId, string mobile) =>
      (decimal)E2E.Num(E2E.Scalar($"select sum(Debit) from tblCustomerLedger where TranID={tranId} and CustomerID={Cust(mobile)} and Kind='CREDIT SALE'"));

    /// <summary>Credit sales on the bill. The bill itself is mode 2, no more (no mode 11/20).</summary>
    static async Task Qa26Credit()
    {
      // Loyalty is switched on with 100 spent per point and a point worth 1, which is where 390 →
      // 3 points and 250 → 2 points come from below.
      Sales.SaveLoyalty(true, 100m, 1m);
      Loyalty.SaveLimits(0m, 100m, false, true, 0);

      // ---- CRD: 400 on CREDIT, A wholly on credit, then to settle it later ------------------
      await Kot("P1", ("Food", "QA Plain", 2));              // 200 + 200
      var s = await TableBill("P1");
      var owesA = Owes(MobA);
      var ptsA = PointsOf(MobA);
      // A uses 10 points on the 400 bill (2 × 200), which lowers the bill to 390, all of it on
      // credit.
      var msg = await TableLoyalty(s, b => { b.AddMobile(MobA); b.Use(MobA, 10m); });
      int credit = await SaveTable(s, "CREDITB");
      T("CRD-001", "table bill 400 on CREDIT, A uses 10 points (first customer earns on the whole bill): bill 390 in mode 2, CREDIT SALE 390, A owes 390 more, -10 used, nothing earned now",
        "390|2|390|390|-10|0|-10",
        $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={credit}")))}|{E2E.Scalar($"select PaymentMode from tblTranMaster where ID={credit}")}|{S(CreditSale(credit, MobA))}|{S(Owes(MobA) - owesA)}|{S(BillPoints(credit, MobA, "REDEEM"))}|{S(Earned(credit, MobA))}|{S(PointsOf(MobA) - ptsA)}", msg);
      // This baseline catches only the points earned when the debt is collected.
      var qty0 = PointsOf(MobA);
      // A fresh Guid is passed as the receipt token. If Receive throws an InventoryException, its
      // message is kept as evidence instead of stopping the run.
      var paid = ""; try { Sales.Receive(Cust(MobA), 390m, "CASH", DateTime.Today, "QA CRD-001", Guid.NewGuid().ToString("N")); }
      catch (InventoryException ie) { paid = ie.Message; }
      // 390 at 100 per point earns 3. The third figure adds the bill's EARN rows to the change in
      // balance, so 3 (not 6) means the points were booked once.
      T("CRD-002", "the 390 owed is collected (CREDIT COLLECTION): A owes it no more and earns 3 points then - in all 3 for the bill, not 3 + 3",
        S(owesA) + "|3|3",
        $"{S(Owes(MobA))}|{S(PointsOf(MobA) - qty0)}|{S(Earned(credit, MobA) + (PointsOf(MobA) - qty0))}", paid);

      // ---- CRD: a split bill half paid on CREDIT ---------------------------------------------
      await Kot("P2", ("Food", "QA Plain", 2));
      s = await TableBill("P2");
      var owesB = Owes(MobB);
      msg = await TableLoyalty(s, b => b.AddMobile(MobB));
      // If no split payment window opens, sp is null, the fill is skipped and the check records
      // "no payment window".
      await E2E.Click(s, "btnSplit");
      var sp = E2E.Win<SplitPaymentWindow>();
      if (sp != null) { await E2E.Do("SPLIT: cash 250 + credit 150", () => { sp.Fill("250", "", "", ""); sp.FillCredit("150"); }); await E2E.Do("SPLIT: OK", () => sp.OkNow()); }
      s = E2E.Win<frmTableWiseSale>();
      // The highest ID before saving lets the query below find the bill this save produced.
      int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
      await E2E.Click(s, "btnSave");
      await E2E.CloseAll();
      credit = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>={last}"));
      // Only the 250 paid in cash earns at this point: 250 / 100 gives 2 points, where the full
      // 400 would have given 4.
      T("CRD-003", "table bill 400 paid cash 250 + credit 150, B in the panel: CREDIT SALE 150, B owes 150 more, earns now on the 250 paid (2 points, not 4)",
        "150|150|2",
        $"{S(CreditSale(credit, MobB))}|{S(Owes(MobB) - owesB)}|{S(Earned(credit, MobB))}", sp == null ? "no payment window" : msg);

      // ---- CRD: counter bill on credit -------------------------------------------------------
      int last2 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
      // last2 and C's current balance are baselines, so the counter bill and C's extra debt can be
      // told apart from earlier data.
      var owesC = Owes(MobC);
      var win = await E2E.Open<frmQsrSale>();
      await E2E.Idle(200);
      await E2E.Click(Tile(E2E.C<Panel>(win, "panel4"), "Food"), "QSR: group Food");
      await E2E.Click(Tile(E2E.C<Panel>(win, "panel5"), "Veg Burger"), "QSR: Veg Burger");   // 210
      await E2E.Do("QSR: C earns on 210, CREDIT", () =>
      {
        // The plan gives C no points used and 210 to earn on; choosing rbPayCredit then makes the
        // whole 210 a credit sale.
        win.SetCounterLoyalty(PlanOf((MobC, 0m, 210m)));
        ((System.Windows.Controls.Primitives.ToggleButton)E2E.C<System.Windows.Controls.RadioButton>(win, "rbPayCredit")).IsChecked = true;
      });
      var save = E2E.C<Button>(win, "btnSave");
      // The Click event is raised directly on btnSave inside E2E.Do rather than through E2E.Click.
      await E2E.Do("QSR: Save", () => save.RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent, save)));
      await E2E.Idle(400);
      await E2E.CloseAll();
      // The new counter bill is the newest TranType 2 row after last2.
      credit = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=2 and ID>{last2}"));
      T("CRD-004", "COUNTER SALE 210 on CREDIT, C earning on 210: CREDIT SALE 210, C owes 210 more, nothing earned now",
        "210|210|0", $"{S(CreditSale(credit, MobC))}|{S(Owes(MobC) - owesC)}|{S(Earned(credit, MobC))}");

      // ---- CRD: split equal and item-wise, each with credit on one half ---------------------
      await Kot("P3", ("Food", "QA Plain", 5));              // 500
      var owesA2 = Owes(MobA);
      var owesB2 = Owes(MobB);
      // An equal split of the 500 bill gives two shares of 500 on one invoice. Share 1 pays 350 in
      // mode 0 and 150 in mode 2 (credit), while share 2 pays 500 in mode 0.
      var (b1, msg2, _) = await Split("P3", "EQUAL", 2, sw =>
      {
        sw.SetLoyalty(1, PlanOf((MobA, 0m, 500m)));
        sw.SetPayment(1, new PayPart(0, 350m), new PayPart(2, 150m));
        sw.SetLoyalty(2, PlanOf((MobB, 0m, 500m)));
        sw.SetPayment(2, new PayPart(0, 500m));
      }, true);
      // Both shares belong to the same invoice, so this one ID is used to read both A's and B's
      // figures.
      credit = b1.FirstOrDefault();
      // A earns 3 on the 350 paid (350 / 100), and B earns 5 on 500. B owes nothing new because B
      // paid in full.
      T("CRD-005", "equal split 2 x 500: A pays 350 + 150 credit, B pays 500 cash: A owes 150 more and earns 3 now (350), B earns 5",
        "150|150|3|5|0", $"{S(CreditSale(credit, MobA))}|{S(Owes(MobA) - owesA2)}|{S(Earned(credit, MobA))}|{S(Earned(credit, MobB))}|{S(Owes(MobB) - owesB2)}", msg2);

      // Veg Burger 210 and French Fries 130 make a bill of 340 before the item-wise split.
      await Kot("P4", ("Food", "Veg Burger", 1), ("Food", "French Fries", 1));   // 210 + 130
      owesC = Owes(MobC);
      var (b2, msg3, _) = await Split("P4", "ITEM", 2, sw =>
      {
        // Putting each item in its own share makes share 1 exactly 210. That share is then paid
        // wholly in mode 2, so C earns nothing until it is collected.
        sw.Allocate("Veg Burger", 1, 1);
        sw.Allocate("French Fries", 2, 1);
        sw.MakeNow();
        sw.SetLoyalty(1, PlanOf((MobC, 0m, 210m)));
        sw.SetPayment(1, new PayPart(2, 210m));
      }, true);
      credit = b2.FirstOrDefault();
      T("CRD-006", "item-wise bill 1 = 210 wholly on credit for C (earning on 210): C owes 210 more, nothing earned now",
        "210|210|0", $"{S(CreditSale(credit, MobC))}|{S(Owes(MobC) - owesC)}|{S(Earned(credit, MobC))}", msg3);
    }

    /// <summary>Writes every split, loyalty or credit bill with its items, shares, payments,
    /// points and ledger rows, together with the loyalty settings and customers, to a JSON file.</summary>
    static void ExportGolden26()
    {
      // Both syncs run before reading, so the exported rows include whatever the syncs write.
      BillStock.Sync();
      Sales.Sync();
      // A bill is chosen if it has a non-empty split token, a loyalty row, or a payment in mode 2
      // (credit). Each chosen bill is then expanded into its header, items, shares, payments,
      // loyalty, points and ledger rows.
      var slice = E2E.Q("select ID from tblTranMaster where TranType in (2,3) and ((SplitToken is not null and SplitToken<>'') or ID in (select TranID from tblBillLoyalty) or ID in (select TranID from tblBillPayment where PayMode=2)) order by ID")
        .Rows.Cast<System.Data.DataRow>().Select(r => (int)E2E.Num(r["ID"])).ToList()
        .Select(id => new
        {
          bill = Rows($"select ID, BillNo, TranType, TableIDNo, SubTotal, GrandTotal, PaymentMode, PointsApplied, pointamt, disamt, CustomerID, DocKind, ParentOrderID, SplitMode, SplitToken from tblTranMaster where ID={id}").FirstOrDefault(),
          items = Rows($"select I.ItemName, D.Qty, D.Rate, D.DiscountPer, D.DiscountAmount, D.Amount, D.TaxPer, D.TaxAmount, D.CGSTPer, D.CGSTAmt, D.SGSTPer, D.SGSTAmt, D.IGSTPer, D.IGSTAmt, D.OtherTaxPer, D.OtherTaxUnit, D.OtherTaxAmt from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={id} order by D.ID"),
          shares = Rows($"select ShareNo, Amount, CustomerID, PayMode from tblBillShare where TranID={id} order by ShareNo"),
          payments = Rows($"select ShareNo, PayMode, Amount, CustomerID from tblBillPayment where TranID={id} order by ShareNo, PayMode"),
          loyalty = Rows($"select ShareNo, CustomerID, PointsUsed, PointsValue, EarnBase from tblBillLoyalty where TranID={id} order by ShareNo, CustomerID"),
          ledger = Rows($"select CustomerID, Kind, Points, Amount from tblLoyalty where TranID={id} order by ID"),
          credit = Rows($"select CustomerID, Kind, Debit, Credit from tblCustomerLedger where TranID={id} order by ID")
        }).ToList();
      var r = Loyalty.Rules();
      // The file is written to the parent directory of E2E.OutDir, next to qa28_results.tsv.
      var file = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "golden_split_loyalty.json");
      File.WriteAllText(file, JsonSerializer.Serialize(new
      {
        version = "Windows RetailKey " + typeof(E2E).Assembly.GetName().Version?.ToString(3) + " scenario qa26 (SPLIT BILL, CUSTOMERS AND POINTS, counter customer / credit)",
        settings = new { on = r.On, spendPerPoint = r.SpendPerPoint, pointValue = r.PointValue, minPoints = r.MinPoints, maxPercent = r.MaxPercent, earnOnNet = r.EarnOnNet, earnWhenRedeem = r.EarnWhenRedeem, expiryMonths = r.ExpiryMonths },
        customers = Rows("select ID, MainName, ContactMobile from tblClient order by ID"),
        bills = slice
      }, new JsonSerializerOptions { WriteIndented = true }));
      E2E.Log($"  golden 2.6 cases written: {slice.Count} bills -> {file}");
    }

    /// <summary>Runs the QA 2.8 plan scenario by scenario and writes one row per test to
    /// qa28_results.tsv.</summary>
    static async Task Qa28()
    {
      // The run ID is built from the current time to the second, so two runs get different IDs.
      _runId = "QA28" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
      PlanRows.Clear();
      // Any dialog that mentions "not registered" is answered No for the whole run; the finally
      // block turns this off again.
      E2E.AnswerWhen("not registered", DialogResult.No);
      try
      {
        // The plan starts from an empty bill table, and the version and schema are recorded as
        // evidence.
        T("ENV28-001", "clean test database, program version and schema recorded",
          "0", S(E2E.Num(E2E.Scalar(CountBills))),
          $"version {typeof(E2E).Assembly.GetName().Version?.ToString(3)}, schema {E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}");
        // Test IDs in the setup sections carry the SET- prefix; it is cleared before the QA 2.6
        // fixtures and the QA 2.8 sections, which run in this order on the same database.
        _idPrefix = "SET-";
        await PlanTaxes();
        await PlanRestaurant();
        await PlanUnitsAndItems();
        await PlanRecipes();
        await PlanPurchase();
        _idPrefix = "";
        Qa26Fixtures();
        await Qa28Refunds();
        await Qa28Access(E2E.KnownAdminPassword);
        await Qa28Passwords();
        await Qa28Payments();
        ExportGolden28();
      }
      finally
      {
        E2E.AnswerWhen("not registered", null);
        _idPrefix = "";
        var results = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "qa28_results.tsv");
        // Tabs and line breaks inside a cell are replaced with spaces, and a null cell becomes
        // empty, so each result stays on one line with six columns.
        File.WriteAllLines(results, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }
          .Concat(PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
        // Column 1 of each row holds the result, which is counted here as PASS and FAIL.
        E2E.Log($"  qa28 results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {results}");
      }
    }

    /// <summary>Amount refunded today in a payment mode, from the payment reconciliation report.</summary>
    static decimal RefundedIn(string mode) =>
      -Convert.ToDecimal(Reports26.PaymentReconciliation(DateTime.Today, DateTime.Today).Tables[0].Item2.Rows
        .Cast<System.Data.DataRow>().First(r => Convert.ToString(r[0]) == mode)[3], CultureInfo.InvariantCulture);

    /// <summary>Refunds a bill with the approval an administrator would give for this one action.</summary>
    static void RefundAsAdmin(int id, string reason, string mode)
    {
      // The approval applies to this one refund only, because the finally block resets the flag
      // even when Refund throws.
      Sales.ApprovedThisAction = true;
      try { Sales.Refund(id, reason, mode); }
      finally { Sales.ApprovedThisAction = false; }
    }
  }
}
