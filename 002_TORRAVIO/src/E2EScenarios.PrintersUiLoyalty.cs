/*
 * Drives end-to-end UI scenarios for a point-of-sale program: the printers settings window and
 * print log, then a scripted test plan covering loyalty points, table bills, counter sales, credit
 * and split bills. Each check builds an expected and an actual string joined by '|' and passes
 * them to T, or a boolean to TCheck, along with the evidence text from LastMsg. Helpers open a
 * sale screen, click a table tile, fill the points window and save. They then find the new bill by
 * comparing max(ID) in tblTranMaster before and after the save. Qa26 runs the setup plans, seeds
 * fixtures and then the scenarios in a fixed order, because later steps look up customers by
 * mobile and items by name. Its finally block writes every collected PlanRows entry to a
 * tab-separated results file.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;
using static TORRAVIO.Inventory.Db;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        /// <summary>Printers UI scenarios: find the printers in PrintersWindow, add a network printer from the form
        /// after a test print, save, route a category there, and Print again on a failed receipt. Beverages is routed
        /// back to the bar printer at the end.</summary>
        private static async Task PrintersUi(FakePrinter kitchen, FakePrinter bar)
        {
            // Snapshot of the silent message log, so LastMsg(m0) reports only messages raised
            // during these steps and none from earlier scenarios.
            int m0 = MessageBox.SilentLog.Count;

            // settings > printers: the list, a form, a test print that reaches the printer, save, a route saved and shown.
            var pw = await E2E.Open<PrintersWindow>();
            // listed appears in both the expected and the actual string, so it is reported rather
            // than compared. unrouted is read before any route is added and is matched only on its
            // opening words.
            int listed = pw.Count; string unrouted = pw.Unrouted;
            // The fake printer's Port goes into the form, so both the test print and the saved
            // printer point at it. It is disposed at the end of the method.
            var extra = new FakePrinter("PASS");
            await E2E.Do("PRINTERS: new network printer 'Pass'", () => pw.FillForm(new TORRAVIO.Inventory.PrinterInfo { Name = "Pass", Purpose = "KOT", ConnType = "NETWORK", Host = "127.0.0.1", Port = extra.Port, PaperMM = 80 }));
            await E2E.Do("PRINTERS: Test print", () => pw.TestPrintNow());
            // testJob.Count must be 1, which proves the test print actually reached the fake
            // printer and not just that the window's status starts with "OK".
            string tested = pw.Status; var testJob = extra.Take(1, 3000);
            await E2E.Do("PRINTERS: Save", () => pw.SaveNow());
            string saved = pw.Status;
            // The route is read back from PrinterStore rather than from the window, so the check
            // proves it was persisted.
            await E2E.Do("PRINTERS: Beverages -> Pass", () => { pw.SetRoute("Beverages", "Pass"); pw.SaveRoutesNow(); });
            var routes = TORRAVIO.Inventory.PrinterStore.Routes();
            // If Beverages has no route, or its printer id no longer resolves, route becomes ""
            // and the Pass field of PRN-UI1 fails.
            string route = routes.TryGetValue(GroupId("Beverages"), out var pid) ? TORRAVIO.Inventory.PrinterStore.Find(pid)?.Name ?? "" : "";
            await E2E.CloseAll();
            T("PRN-UI1", "SETTINGS > PRINTERS: lists the printers, adds 'Pass' from the form after a test print that reached it, routes Beverages to Pass from the Kitchen routing tab; every category routed", $"{listed}|OK|1|Saved|Pass|yes", $"{listed}|{(tested.StartsWith("OK") ? "OK" : tested)}|{testJob.Count}|{(saved.StartsWith("Saved") ? "Saved" : saved)}|{route}|{(unrouted.StartsWith("Every menu category") ? "yes" : unrouted)}", LastMsg(m0));

            // print log: select the failed receipt, Print again: the saved receipt lands on the printer, logged OK, nothing saved anywhere.
            int failedBill = (int)E2E.Num(E2E.Scalar("select top 1 TranID from tblPrintJob where Kind='RECEIPT' and Status='FAILED' order by ID desc"));
            // Counts() is taken before the window opens. PRN-UI2 expects the same counts
            // afterwards, meaning Print again saved nothing.
            var c0 = Counts(); pw = await E2E.Open<PrintersWindow>();
            var jobs = TORRAVIO.Inventory.PrinterStore.Jobs(200);
            // The row index comes from the same Jobs(200) table that SelectJob indexes into;
            // FindIndex gives -1 if the failed receipt is not among those rows.
            int index = jobs.Rows.OfType<DataRow>().ToList().FindIndex(r => Int(r["TranID"]) == failedBill && Str(r["Status"]) == "FAILED");
            await E2E.Do("PRINT LOG: select the failed receipt", () => pw.SelectJob(index));
            await E2E.Do("PRINT LOG: Print again", () => pw.PrintAgainNow());
            await E2E.CloseAll();
            T("PRN-UI2", "Print log > Print again on a failed receipt prints the saved bill again (logged OK) and saves nothing", "yes|" + c0, (E2E.Num(E2E.Scalar($"select count(*) from tblPrintJob where TranID={failedBill} and Status='OK'")) >= 1 ? "yes" : "no") + "|" + Counts(), "");
            // Puts Beverages back on the bar printer, so later scenarios print there and not on
            // the fake printer disposed next.
            TORRAVIO.Inventory.PrinterStore.SetRoute(GroupId("Beverages"), _barId);
            extra.Dispose();
        }

        // Run exactly the QA 2.6 plan: its rows, its accounts, its dishes and its taxes.
        private static async Task Qa26()
        {
            // Timestamp to the second with invariant culture, so the run id has the same digits on
            // any locale.
            _runId = "QA26" + System.DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            PlanRows.Clear();
            // Any dialog matching "not registered" is answered No for the whole run; the finally
            // block removes this answer.
            E2E.AnswerWhen("not registered", DialogResult.No);
            string adminPassword = E2E.KnownAdminPassword; // restored in the finally — the side effect must not be session-dependent
            try
            {
                E2E.Log("  QA 2.6 test run " + _runId);
                // ENV26-001 expects zero bills at the start; the evidence records the assembly
                // version (three parts) and the highest schema version.
                T("ENV26-001", "clean test database, program version and schema recorded", "0", S(E2E.Num(E2E.Scalar(CountBills))),
                    $"version {typeof(E2E).Assembly.GetName().Version?.ToString(3)}, schema {E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion"))}");
                // The setup plans run with the "SET-" prefix, which is cleared before the fixtures
                // and scenarios.
                _idPrefix = "SET-";
                await PlanTaxes();
                await PlanRestaurant();
                await PlanUnitsAndItems();
                await PlanRecipes();
                await PlanPurchase();
                _idPrefix = "";
                // Runs after the setup plans because it looks up the 'Food' group and an existing
                // item with a TaxID.
                Qa26Fixtures();
                // Order matters: these scenarios use the fixture customers and tables, and
                // Qa26Defects leaves the loyalty settings at Rs 1 per point.
                await Qa26Defects(); await Qa26Split(); await LoyaltyAsync(); await Qa26Other();
                await Qa26Credit();
                // Reached only if every scenario finishes without throwing; the results file below
                // is written either way.
                ExportGolden26();
            }
            finally
            {
                E2E.AnswerWhen("not registered", null);
                _idPrefix = "";
                // restore the auth side effect a test may have changed.
                try { new ClsUtility().Verifyuser("admin", adminPassword); } catch { /* restore is best-effort */ }
                // The results file goes to the parent folder of OutDir, not into OutDir itself.
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(E2E.OutDir), "qa26_results.tsv");
                // A header row comes first, then one line per plan row; null cells become empty,
                // and tabs and newlines become spaces so each row stays on one TSV line.
                System.IO.File.WriteAllLines(path, new[] { "Test ID\tResult\tWhat\tExpected\tActual\tEvidence" }.Concat(
                    PlanRows.Select(r => string.Join("\t", r.Select(c => (c ?? "").Replace("\t", " ").Replace("\n", " "))))));
                // Column 1 holds the result; rows with any value other than PASS or FAIL count
                // only in the total.
                E2E.Log($"  qa26 results: {PlanRows.Count} rows, {PlanRows.Count(r => r[1] == "PASS")} PASS, {PlanRows.Count(r => r[1] == "FAIL")} FAIL -> {path}");
            }
        }

        /// <summary>
        /// Apostrophes are doubled to quote the mobile inside the SQL literal; a null mobile is
        /// treated as "".
        /// </summary>
        private static int Cust(string mobile) => (int)E2E.Num(E2E.Scalar("select ID from tblClient where ContactMobile='" + (mobile ?? "").Replace("'", "''") + "'"));
        /// <summary>
        /// Sums the tblLoyalty ledger for the customer rather than reading the RedemPoint column on
        /// tblClient.
        /// </summary>
        private static decimal PointsOf(string mobile) => (decimal)E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where CustomerID={Cust(mobile)}"));

        /// <summary>
        /// Seeds customers with opening points, tables L1 to P9, an exempt HSN and a liquor HSN
        /// taxed at VAT 20 %, and two items that use them.
        /// </summary>
        private static void Qa26Fixtures()
        {
            // Get-or-create: inserts the tax only when no row has that name, then returns its ID.
            int TaxId(string name)
            {
                string quoted = (name ?? "").Replace("'", "''");
                if (E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='" + quoted + "'")) == 0)
                    Exec($"insert into tblGSTTax (TaxName, TaxCode, Status) values ('{quoted}', '{quoted}', 1)");
                return (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='" + quoted + "'"));
            }
            // Customer C has 0 points, so no ledger row is written for C, but RedemPoint is still
            // set to 0.
            foreach (var (name, mobile, points) in new[] { ("Asha A", MobA, 100), ("Bala B", MobB, 30), ("Chitra C", MobC, 0) })
            {
                int id = Sales.SaveCustomer(new Customer(0, name, mobile, "", ""));
                if (points != 0)
                    Exec($"insert into tblLoyalty (CustomerID, EntryDate, Kind, Points, Narration, UserName, CreatedAt, Token) values ({id}, #{System.DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)}#, 'OPENING', {points}, 'QA fixture', 'qa', Now(), 'OPENING|QA|{id}')");
                // Keeps the RedemPoint column equal to the opening ledger entry.
                Exec($"update tblClient set RedemPoint={points} where ID={id}");
            }
            // 5 prefixes × 9 numbers = 45 tables (L1..L9, S1..S9, M1..M9, N1..N9, P1..P9), all
            // inserted with Status 0.
            foreach (string t in new[] { "L", "S", "M", "N", "P" }.SelectMany(p => Enumerable.Range(1, 9).Select(i => p + i)))
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('" + t + "', 0, 1)");
            Exec("update tblGSTTax set Status=1 where TaxName='VAT'");
            Exec("insert into tblTax_HSN (HSNName, HSNCode, Status) values ('QA EXEMPT', 'X0000', 1)");
            Exec("insert into tblTax_HSN (HSNName, HSNCode, Status) values ('QA LIQUOR', 'V2020', 1)");
            // The rate row stores the liquor HSN row's ID in its HSNCode column and links it to
            // the VAT tax at 20 %.
            Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({(int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='V2020'"))}, {TaxId("VAT")}, 20)");
            int groupId = (int)E2E.Num(E2E.Scalar("select ID from tblGroup where GroupName='Food'"));
            // Both new items reuse one existing TaxID; the HSN code is what separates QA Plain
            // (exempt) from QA Beer (VAT 20 %) in the FIX26-001 expectation.
            int gstId = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem where TaxID is not null"));
            foreach (var (name, price, hsn) in new[] { ("QA Plain", "200", "X0000"), ("QA Beer", "300", "V2020") })
                Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) values ({groupId}, '{name}', {gstId}, {price}, 0, 0, 1, '{hsn}', 0)");
            T("FIX26-001", "fixtures: customers A 100, B 30, C 0 points; QA Plain Rs 200 without tax; QA Beer Rs 300 + VAT 20 %", "100|30|0|200|300", $"{S(PointsOf(MobA))}|{S(PointsOf(MobB))}|{S(PointsOf(MobC))}|{S(E2E.Num(E2E.Scalar("select Rate from tblItem where ItemName='QA Plain'")))}|{S(E2E.Num(E2E.Scalar("select Rate from tblItem where ItemName='QA Beer'")))}", "");
        }

        private static async Task<frmTableWiseSale> TableBill(string table)
        {
            var sale = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Click(Tile(E2E.C<Panel>(sale, "pnlTableButtons"), table), "SALE: " + table);
            return sale;
        }

        /// <summary>
        /// Each tuple is (mobile, points to use, amount that earns points). The balance is read
        /// when the plan is built, and `!` assumes the mobile is registered.
        /// </summary>
        private static LoyaltyPlan PlanOf(params (string mobile, decimal use, decimal baseAmt)[] lines)
        {
            var plan = new LoyaltyPlan();
            foreach (var (mobile, use, baseAmt) in lines)
            {
                Customer c = Sales.CustomerByMobile(mobile)!;
                plan.Lines.Add(new LoyaltyLine { CustomerId = c.Id, Name = c.Name, Mobile = c.Mobile, Balance = Sales.Points(c.Id), PointsUsed = use, EarnBase = baseAmt });
            }
            return plan;
        }

        /// <summary>
        /// Sums the signed points for one bill, customer and kind; REDEEM rows are negative, as in
        /// the expected -50 and -1.
        /// </summary>
        private static decimal BillPoints(int tranId, string mobile, string kind)
            => (decimal)E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where TranID={tranId} and CustomerID={Cust(mobile)} and Kind='{(kind ?? "").Replace("'", "''")}'"));

        /// <summary>Open the CUSTOMERS AND POINTS window from a sale screen, fill it, OK it.</summary>
        private static async Task<string> TableLoyalty(frmTableWiseSale s, System.Action<LoyaltyWindow> fill)
        {
            // Taken before clicking btnReddem, so the returned text covers only messages from
            // opening, filling and OK.
            int m0 = MessageBox.SilentLog.Count;
            await E2E.Click(s, "btnReddem");
            var w = E2E.Win<LoyaltyWindow>();
            if (w == null) return "no CUSTOMERS AND POINTS window";
            await E2E.Do("POINTS: fill", () => fill(w));
            await E2E.Do("POINTS: OK", () => w.OkNow());
            // If OK left the window open, it is closed so the next step starts without it.
            var still = E2E.Win<LoyaltyWindow>();
            if (still != null) await E2E.Do("POINTS: close", () => still.Close());
            return LastMsg(m0);
        }

        /// <summary>Finalise the open sale: cash mode, SAVE; returns the saved bill's ID.</summary>
        private static async Task<int> SaveTable(frmTableWiseSale s, string pay = "btnCash")
        {
            // The save is found as the highest TranType 3 ID above lastId. A table that yields two
            // documents (as L4 does) returns the later one.
            int lastId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            await E2E.Click(s, pay);
            await E2E.Click(s, "btnSave");
            await E2E.CloseAll();
            return (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{lastId}"));
        }

        /// <summary>
        /// Open Split Bill, pick a table and a mode, optionally prepare the shares,
        /// then FINALISE through the same code as the button.
        /// Returns the saved TranMaster Ids, the save message, and the window.
        /// </summary>
        private static async Task<(List<int> ids, string msg, SplitBillWindow win)> Split(
            string table, string mode, int n, System.Action<SplitBillWindow>? setup, bool finalise = true)
        {
            var w = await E2E.Open<SplitBillWindow>();
            // Taken after the window opens, so messages raised while opening it are not part of
            // msg.
            int m0 = MessageBox.SilentLog.Count;
            await E2E.Do($"SPLIT: {table} {mode} {n}", () => { w.Choose(table); w.Mode(mode, n); });
            if (setup != null) await E2E.Do("SPLIT: bills", () => setup(w));
            if (finalise) await E2E.Do("SPLIT: FINALISE", () => w.FinaliseNow());
            // Copies Saved before CloseAll, so the IDs survive the window closing.
            var ids = w.Saved.ToList();
            string msg = LastMsg(m0);
            // without FINALISE the window stays open for the caller.
            if (finalise) await E2E.CloseAll();
            return (ids, msg, w);
        }

        /// <summary>
        /// Share amounts in ShareNo order joined by '+'; for example, shares 105 and 105 give
        /// "105+105".
        /// </summary>
        private static string Shares(int tranId) => string.Join("+", E2E.Q($"select Amount from tblBillShare where TranID={tranId} order by ShareNo").Rows.Cast<DataRow>().Select(r => S(E2E.Num(r["Amount"]))));

        private static decimal Owes(string mobile) => Sales.Balance(Cust(mobile));

        // ------------------------------------------------------------------
        //  D3, D4, D1, D9 — counter, round 3 and tables rounds 2 and 3
        // ------------------------------------------------------------------
        private static async Task Qa26Defects()
        {
            // Auto-answers OK to "ALREADY EXISTS" until the end of this method.
            E2E.AnswerWhen("ALREADY EXISTS", DialogResult.OK);
            E2E.AnswerWhen("Are you sure", DialogResult.Yes); // retrospective law: the void confirm
            // The counter check later expects 1 point earned on 190, i.e. 190 / 100. This reads
            // the 100 as the amount spent per point earned and the last value as the rupee worth
            // of one point.
            Sales.SaveLoyalty(true, 100, 0.01M);

            // QA 2.6 D3: 50 points on Rs 200 at Rs 0.01 per point = Rs 0.50 off, nothing lost to rounding (was Rs 1.00).
            await Kot("L1", ("Food", "QA Plain", 1));
            var sale = await TableBill("L1");
            string msg = await TableLoyalty(sale, w => { w.AddMobile(MobA); w.Use(MobA, 50); });
            // Screen values are read before saving, to check that the shown discount and total
            // match what is later saved.
            string shown = S(E2E.Num(E2E.GetText(sale, "txtPointsAmount"))) + "|" + S(E2E.Num(E2E.GetText(sale, "txtamt")));
            int d3 = await SaveTable(sale);
            var r = E2E.Q($"select * from tblTranMaster where ID={d3}").Rows[0];
            // Worked: 50 × 0.01 = 0.50 off; 200 − 0.50 = 199.50, rounded once to a 200 grand
            // total, with a -50 ledger entry worth 0.50.
            T("D3-001", "point value Rs 0.01: 50 points on Rs 200 = Rs 0.50 off (exact, not Rs 1.00), 199.50 rounded once = 200; saved 50 points / Rs 0.50; ledger -50 worth 0.50",
                "0.5|200|50|0.5|200|-50|0.5",
                $"{shown}|{S(E2E.Num(r["PointsApplied"]))}|{S(E2E.Num(r["pointamt"]))}|{S(E2E.Num(r["GrandTotal"]))}|{S(BillPoints(d3, MobA, "REDEEM"))}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblLoyalty where Kind='REDEEM' and TranID={d3}")))}", msg);

            // QA 2.6 D3: Rs 1 per point, 1 point of A on a Rs 200 bill -> Rs 199
            Sales.SaveLoyalty(true, 100, 1);
            await Kot("L2", ("Food", "QA Plain", 1));
            sale = await TableBill("L2");
            await TableLoyalty(sale, w => { w.AddMobile(MobA); w.Use(MobA, 1); });
            int pointBill = await SaveTable(sale);
            T("D3-002", "Rs 1 per point: 1 point of A on a Rs 200 bill -> Rs 199; A's ledger -1", "199|-1",
                S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={pointBill}"))) + "|" + S(BillPoints(pointBill, MobA, "REDEEM")), "");
            // Kept so a later scenario can refer to this bill.
            _d3Bill = pointBill;

            // QA 2.6 D4: TABLES
            await Kot("L3", ("Food", "QA Plain", 1));
            sale = await TableBill("L3");
            msg = await TableLoyalty(sale, w => { w.AddMobile(MobA); w.Use(MobA, 10); });
            string with = S(E2E.Num(E2E.GetText(sale, "txtamt")));
            // Clicking the same table reloads its bill. Applied points must be dropped, so the
            // total returns to 200 and txtRedemPoint is empty.
            await E2E.Click(Tile(E2E.C<Panel>(sale, "pnlTableButtons"), "L3"), "SALE: L3 again");
            string after = S(E2E.Num(E2E.GetText(sale, "txtamt"))) + "|" + E2E.GetText(sale, "txtRedemPoint");
            int d4 = await SaveTable(sale);
            T("D4-001", "10 points applied (190), table chosen again: points cleared (200, none); saved 200 with no points taken", "190|200||200|0|0",
                with + "|" + after + "|" + S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={d4}"))) + "|" + S(E2E.Num(E2E.Scalar($"select PointsApplied from tblTranMaster where ID={d4}"))) + "|" + S(E2E.Num(E2E.Scalar($"select count(*) from tblLoyalty where Kind='REDEEM' and TranID={d4}"))), "");

            // QA 2.6 D5: liquor + food on a table with points
            await Kot("L4", ("Food", "QA Beer", 1), ("Food", "Veg Burger", 1));
            // lastId lets both documents saved from L4 be listed: VAT 300 + 20 % = 360 with no
            // points, and GST 210 − 10 = 200.
            int lastId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            sale = await TableBill("L4");
            await TableLoyalty(sale, w => { w.AddMobile(MobB); w.Use(MobB, 10); });
            await SaveTable(sale);
            var bills = E2E.Q($"select ID, DocKind, GrandTotal, PointsApplied from tblTranMaster where TranType=3 and ID>{lastId} order by ID").Rows.Cast<DataRow>().ToList();
            T("D5-001", "liquor + food with 10 points: VAT invoice 360 (no points) + GST bill 200 (10 points), points taken once (-10), 560 in all",
                "VAT 360 0|GST 200 10|-10|560",
                string.Join("|", bills.Select(d => $"{d["DocKind"]} {S(E2E.Num(d["GrandTotal"]))} {S(E2E.Num(d["PointsApplied"]))}")) + "|" + S(E2E.Num(E2E.Scalar($"select sum(Points) from tblLoyalty where Kind='REDEEM' and TranID>{lastId}"))) + "|" + S(bills.Sum(d => E2E.Num(d["GrandTotal"]))), "");

            // QA 2.6 D6: DISCOUNT: 10 % + 5 points of B, then the discount removed — the taxes are counted once
            await Kot("L5", ("Food", "Veg Burger", 1), ("Beverages", "Cold Coffee", 1));
            sale = await TableBill("L5");
            // Cleared first so the typed 10 replaces the current discount instead of being
            // appended to it.
            await E2E.Do("SALE: clear discount", () => E2E.C<TextBox>(sale, "txtdisper").Clear());
            await E2E.Type(sale, "txtdisper", "10");
            string disc = S(E2E.Num(E2E.GetText(sale, "txtamt")));
            await TableLoyalty(sale, w => { w.AddMobile(MobB); w.Use(MobB, 5); });
            string discPts = S(E2E.Num(E2E.GetText(sale, "txtamt")));
            await E2E.Do("SALE: remove the discount", () => E2E.C<TextBox>(sale, "txtdisper").Clear());
            T("D6-001", "discount 10 % (189 + 159.30 = 348.30 -> 348), 5 points (343), discount removed: 387 - 5 = 382 (taxes counted once)", "348|343|382",
                $"{disc}|{discPts}|{S(E2E.Num(E2E.GetText(sale, "txtamt")))}", "");

            await E2E.CloseAll();

            // QA 2.6 D1: COUNTER SALE with a customer and points, on credit, and on credit without a customer
            decimal a0 = PointsOf(MobA);
            int m0 = MessageBox.SilentLog.Count;
            int counter = await QsrBill("Veg Burger", q => q.SetCounterLoyalty(PlanOf((MobA, 20m, 190m))));
            r = E2E.Q($"select * from tblTranMaster where ID={counter}").Rows[0];
            T("D1-001", "COUNTER SALE with customer A using 20 points: 210 - 20 = 190, bill linked to A, ledger -20 and +1 (190 / 100)",
                $"190|{Cust(MobA)}|20|-20|1|{S(a0 - 19)}",
                $"{S(E2E.Num(r["GrandTotal"]))}|{S(E2E.Num(r["CustomerID"]))}|{S(E2E.Num(r["PointsApplied"]))}|{S(BillPoints(counter, MobA, "REDEEM"))}|{S(BillPoints(counter, MobA, "EARN"))}|{S(PointsOf(MobA))}", LastMsg(m0));

            // Baseline for C's credit balance; the credit bill must raise it by exactly 210, use
            // PaymentMode 2, and get a BillNo not starting with 'C'.
            decimal c0 = Owes(MobC);
            counter = await QsrBill("Veg Burger", q =>
            {
                q.SetCounterLoyalty(PlanOf((MobC, 0m, 0m)));
                E2E.C<RadioButton>(q, "rbPayCredit").IsChecked = true;
            });
            T("D1-002", "COUNTER SALE on CREDIT for customer C: bill 210 in mode 2 (normal counter series), C owes 210 more", "2|" + S(c0 + 210) + "|1",
                $"{E2E.Scalar($"select PaymentMode from tblTranMaster where ID={counter}")}|{S(Owes(MobC))}|{S(E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where ID={counter} and BillNo NOT LIKE 'C%'")))}", "");

            // The refusal passes only if the message mentions the missing customer and the
            // TranType 2 count is unchanged.
            int before = (int)E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2"));
            m0 = MessageBox.SilentLog.Count;
            await QsrBill("Veg Burger", q => E2E.C<RadioButton>(q, "rbPayCredit").IsChecked = true);
            TCheck("D1-003", "COUNTER SALE on CREDIT without a customer is refused (nothing saved)",
                LastMsg(m0).Contains("needs its customer") && E2E.Num(E2E.Scalar("select count(*) from tblTranMaster where TranType=2")) == before, LastMsg(m0), "");

            // QA 2.6 D9: a split share on credit needs its customer
            await Kot("L6", ("Food", "Veg Burger", 2));
            // Equal split of two Veg Burgers; share 1 is paid with payment mode 2 for its full
            // amount and has no customer attached.
            var split = await Split("L6", "EQUAL", 2, w => w.SetPayment(1, new[] { new PayPart(2, w.Amount(1)) }));
            TCheck("D9-001", "SPLIT BILL: a share on CREDIT without a customer is refused; nothing saved, the table stays open",
                split.ids.Count == 0 && E2E.Num(E2E.Scalar($"select count(*) from tblTranDetail D, tblTranMaster M where D.TranID=M.ID and M.TranType=1 and M.TableStatus=0 and M.TableIDNo={TableId("L6")}")) == 1, split.msg, "");

            // QA 2.6 D8: split by tax category
            await Kot("L7", ("Food", "QA Beer", 1), ("Food", "Veg Burger", 1));
            // TAX mode with n 0; two documents are expected, checked by DocKind, the first two
            // letters of BillNo and the total, and the table must have Status 0 afterwards.
            split = await Split("L7", "TAX", 0, null);
            T("D8-001", "table with liquor and food, SPLIT BILL by tax category: VAT invoice 360 (VA series) + GST bill 210, the table free", "2|VAT VA 360|GST CA 210|0",
                $"{split.ids.Count}|" + string.Join("|", split.ids.Select(i => E2E.Q($"select DocKind, BillNo, GrandTotal from tblTranMaster where ID={i}").Rows[0])
                    .Select(x => $"{x["DocKind"]} {System.Convert.ToString(x["BillNo"]).Substring(0, 2)} {S(E2E.Num(x["GrandTotal"]))}"))
                + "|" + S(E2E.Num(E2E.Scalar($"select Status from tblTableName where ID={TableId("L7")}"))), split.msg);

            // Removes the auto-answer so later scenarios see "ALREADY EXISTS" dialogs again.
            E2E.AnswerWhen("ALREADY EXISTS", null);
        }
    }
}
