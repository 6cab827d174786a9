/*
 * End-to-end scenarios drive the production, stock-adjustment, approval and customer-receipt
 * windows through the E2E helpers, then compare what the database and reports hold against
 * expected strings. Each T call joins actual values with "|" in the same order as its expected
 * text. Qa30Production logs in as a cashier for the wastage step and logs back in as admin at its
 * end, so later steps run under the admin session. ExportGolden30 reads the resulting tables into
 * six JSON files. The small helpers at the end turn queries into sums, counts or text for other
 * scenarios' checks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        // ---------------------------------------------------------------- requirement v3 Sections 15-19 (qa30)
        //   finished goods (D-1): 50 samosas made, 40 sold from the stock, 10 wasted, the approval limit (D-3)
        // ---------------------------------------------------------------------------------------------
        private static async Task Qa30Production()
        {
            // Dough and filling are measured as changes from these baselines, while the samosa
            // stock is checked as an absolute figure, so the expected 50 only holds if no samosas
            // were in stock before.
            int sam = ItemIdOf("Samosa");
            decimal dough0 = StockOf("Samosa Dough");
            decimal fill0 = StockOf("Samosa Filling");

            // the samosa is made in batches; one batch of 50 (B-S1) - the dough and the filling are used up
            // by QUANTITY (D-4), and their value in money is recorded (D-2).
            var pw = await E2E.Open<ProductionWindow>();
            // The item is switched to finished-goods handling before the batch is entered, so the
            // 50 pieces are booked as samosa stock.
            await E2E.Do("PRODUCTION: Samosa made in batches", () => { pw.MakeFinished("Samosa"); });
            await E2E.Do("PRODUCTION: 50 samosas", () => { pw.Fill("Samosa", "50", "B-S1"); pw.SaveNow(); });
            // The Rs 50 limit is what the wastage step later exceeds: the batch value of Rs 350
            // over 50 pieces gives Rs 7 each, so 10 wasted are worth Rs 70.
            await E2E.Do("PRODUCTION: approval limit Rs 50", () => { pw.Limit("50"); });
            await E2E.CloseAll();
            // With only batch B-S1 saved at this point, the scalar query reads that batch's value,
            // expected to be 350.
            T("PRD30-01", "production: 50 samosas made - recipe x 50 taken once (dough -2,500 g, filling -2,000 g = Rs 350) and 50 samosas in finished stock",
              "-2500|-2000|50|350",
              $"{S(StockOf("Samosa Dough") - dough0)}|{S(StockOf("Samosa Filling") - fill0)}|{S(StockOf("Samosa"))}|{S(E2E.Num(E2E.Scalar($"select [Value] from tblProduction where ItemID={sam}")))}");

            // sells 40 samosas from the finished stock - like any item, ONLY the item is taken (D-5);
            // the dough and the filling are not deducted a second time.
            dough0 = StockOf("Samosa Dough"); fill0 = StockOf("Samosa Filling");
            // The baselines are re-read just before the sale, so the next check sees only what the
            // sale itself moved.
            await Kot("M6", [("Food", "Samosa", 40)]);
            // SaveTable returns the saved bill's ID, which is then used to read its GrandTotal; 40
            // samosas giving 800 implies Rs 20 each.
            int sale = await SaveTable(await TableBill("M6"), "btnCash");
            // Bill stock is synced before StockOf is read, so the check sees stock after the
            // bill's movements.
            BillStock.SyncQuietly();
            T("PRD30-02", "40 samosas sold (table bill 800): finished stock 50 -> 10; the dough and filling are NOT taken again (no double deduction)",
              "800|10|0|0",
              $"{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={sale}")))}|{S(StockOf("Samosa"))}|{S(StockOf("Samosa Dough") - dough0)}|{S(StockOf("Samosa Filling") - fill0)}");

            // wastage of a FINISHED item goes to the finished-goods report by type and by reason kind
            // (D-6/D-7), and - above Rs 50 - asks the administrator (D-3).
            if (E2E.Num(E2E.Scalar("select count(*) from tblUserLogin where UserName='qa.stock'")) == 0)
                Users.AddCashier("qa.stock", "stock123");
            // Switching to a cashier session is what makes the Rs 70 wastage need an
            // administrator's approval.
            new ClsUtility().Verifyuser("qa.stock", "stock123");          // the wastage is entered by a cashier
            var aw = await E2E.Open<StockAdjustWindow>();
            // Messages logged after this count are the ones LastMsg returns, which isolates the
            // refusal message of this save.
            int before = MessageBox.SilentLog.Count;
            // The task is held rather than awaited because the save waits on the approval window;
            // the scenario idles, finds the window, closes it, and only then awaits the save.
            var first = E2E.Do("WASTAGE: 10 samosas (cashier)", () => { aw.Fill("Samosa", "WASTAGE", "10", "pcs", "QA: unsold at closing"); aw.SaveNow(); });
            await E2E.Idle(600);
            var approval = E2E.Win<AdminApprovalWindow>();
            // If no approval window appeared, nothing is closed and the check later shows "no
            // approval window" in place of "yes".
            if (approval != null) await E2E.Do("APPROVAL: cancel", () => { approval.Close(); });
            await first;
            string refused = LastMsg(before);
            // Expected 10: the refused save must leave the 10 samosas left after the sale
            // untouched.
            decimal afterRefusal = StockOf("Samosa");
            // The second save reuses the fields still filled in the same window.
            var second = E2E.Do("WASTAGE: 10 samosas again", () => { aw.SaveNow(); });
            await E2E.Idle(600);
            var approval2 = E2E.Win<AdminApprovalWindow>();
            // Submitting the known admin password approves the write-off, which is expected to
            // leave an ADMIN APPROVED row in the audit log.
            if (approval2 != null) await E2E.Do("APPROVAL: administrator", () => { approval2.Submit(E2E.KnownAdminPassword); });
            await second;
            await E2E.CloseAll();
            // Restores the admin session so the steps after this scenario are not run as the
            // cashier.
            new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);    // the password the e2e session starts with

            T("PRD30-03", "10 samosas wasted by a cashier: worth Rs 70, above the Rs 50 limit - the administrator is asked; refused, nothing is saved; approved, they are written off: 50 made - 40 sold - 10 wasted = 0 left",
              "yes|refused|10|0|yes",
              $"{(approval != null ? "yes" : "no approval window")}|{(refused.Contains("did not approve") ? "refused" : refused)}|{S(afterRefusal)}|{S(StockOf("Samosa"))}|{(E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where Action='ADMIN APPROVED'")) > 0 ? "yes" : "no")}");

            // WASTAGE of a RAW material (the filling) is a different thing - it goes to the accountant
            // under inventory (D-6) and is apart from the finished-goods wastage on the report.
            Stock.Adjust(ItemIdOf("Samosa Filling"), "WASTAGE", 100m, "g", "QA: filling spilt", DateTime.Today, Guid.NewGuid().ToString("N"));

            // a batch entered wrongly and not yet used can be cancelled; one already sold cannot
            var pw2 = await E2E.Open<ProductionWindow>();
            // A second batch of 5 exists only to be cancelled; at 2,500 g of dough for 50 pieces,
            // i.e. 50 g each, its cancellation returns 5 x 50 = 250 g.
            await E2E.Do("PRODUCTION: 5 more samosas", () => { pw2.Fill("Samosa", "5", "B-S2"); pw2.SaveNow(); });
            await E2E.CloseAll();
            // The lowest and highest production IDs for the samosa are taken as batches B-S1 and
            // B-S2, which holds when these are its only two production rows.
            int first1 = (int)E2E.Num(E2E.Scalar($"select min(ID) from tblProduction where ItemID={sam}"));
            int second2 = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblProduction where ItemID={sam}"));
            string refuse = "";
            // Cancelling B-S1 is expected to throw an InventoryException mentioning "still in
            // stock"; if nothing is thrown, refuse stays empty and the check shows it.
            try { Finished.CancelProduction(first1, "QA: entered twice?"); } catch (InventoryException e) { refuse = e.Message; }
            // The dough baseline is taken after the refused cancellation, so the delta reflects
            // only the B-S2 cancellation.
            dough0 = StockOf("Samosa Dough");
            Finished.CancelProduction(second2, "QA: batch B-S2 entered by mistake");
            // Report tables are name and DataTable pairs: table 0 holds one row per item for the
            // day, and table 2 holds the movements, here reduced to WASTAGE rows as "Type
            // Reason-kind Value".
            var report = Reports30.ProductionVsSales(DateTime.Today, DateTime.Today);
            var day = report.Tables[0].Item2.Rows.Cast<DataRow>().First(r => (string)r["Item"] == "Samosa");
            var moves = report.Tables[2].Item2.Rows.Cast<DataRow>().Select(r => $"{r["Type"]} {r["Reason kind"]} {S((decimal)r["Value"])}").Where(x => x.Contains("WASTAGE")).ToList();
            // The day row must balance: opening 0 + produced 55 - sold 40 - wasted 10 - cancelled
            // 5 = closing 0.
            T("PRD30-04", "the first production cannot be cancelled (its samosas were sold and wasted); batch B-S2 is cancelled (dough back +250 g, 0 samosas); finished-goods report: opening 0 + produced 55 - sold 40 - wasted 10 - cancelled 5 = 0, adds up; wastage by type: finished 70, raw 5 (filling) - kept apart",
              "yes|250|0|55|40|10|-5|0|adds up|Finished item WASTAGE 70, Raw material WASTAGE 5",
              $"{(refuse.Contains("still in stock") ? "yes" : refuse)}|{S(StockOf("Samosa Dough") - dough0)}|{S((decimal)day["Opening"])}|{S((decimal)day["Produced"])}|{S((decimal)day["Sold"])}|{S((decimal)day["Wasted"])}|{S((decimal)day["Cancelled"])}|{S((decimal)day["Closing"])}|{day["Check"]}|{string.Join(", ", moves)}");
        }

        /// <summary>
        /// Collections are read per payment mode through Reconciled; the checks only use the
        /// difference between two calls, so any earlier amounts cancel out.
        /// </summary>
        private static decimal Collected(string mode) => Reconciled(mode, 2);

        // ---------------------------------------------------------------- requirement v3 Section 7 (qa30money)
        //   the collection taken against a bill that was partly on credit (D-13: what is owed is the
        //   balance, not the bill total), and the guard that stops over-collecting it (D-14)
        // ---------------------------------------------------------------------------------------------
        private static async Task Qa30Collections()
        {
            // Sales are synced before the baselines, so later differences come only from the
            // receipts entered here.
            Sales.Sync();
            int c = Cust(MobR);
            // The bill count is kept to show at the end that receipts create no new sale.
            int sales0 = (int)E2E.Num(E2E.Scalar(CountBills));
            decimal upi0 = Collected("UPI");
            decimal cash0 = Collected("Cash");
            // Expected 100: invoice A of 520 left 100 on credit.
            decimal due0 = Due(_payA);

            // Part 3: a part payment of 60 by UPI against invoice A (520, 100 on credit) - what was still
            // owed on receiving the payment is recorded and the bill changes by NOTHING (D-13); then the
            // rest - 40 - in cash.
            var w = await E2E.Open<CustomerReceiptWindow>(c);
            // ChooseBill ties the receipt to invoice A by its bill number, so the 60 reduces that
            // invoice's balance rather than being left unallocated.
            await E2E.Do("CREDIT COLLECTION: 60 UPI for invoice A", () => { w.Enter("60", "UPI"); w.ChooseBill(No(_payA)); w.SaveNow(); });
            await E2E.CloseAll();
            // Expected 40 still due, i.e. 100 - 60, while the invoice total stays 520.
            decimal dueAfter60 = Due(_payA);
            decimal upi60 = Collected("UPI") - upi0;
            w = await E2E.Open<CustomerReceiptWindow>(c);
            await E2E.Do("CREDIT COLLECTION: 40 cash for invoice A", () => { w.Enter("40", "CASH"); w.ChooseBill(No(_payA)); w.SaveNow(); });
            await E2E.CloseAll();
            // Synced again before the report, so both receipts appear in it.
            Sales.Sync();
            var report = Reports26.OutstandingByInvoice(DateTime.Today, DateTime.Today);
            // The collections table is picked by its name prefix, and its rows for invoice A are
            // formatted as "Method Amount" for the check.
            var rows = report.Tables.First(t => t.Item1.StartsWith("Collections")).Item2;
            var forA = rows.Rows.Cast<DataRow>().Where(x => (string)x["Bill"] == No(_payA)).Select(x => $"{x["Method"]} {S(E2E.Num(x["Amount"]))}");
            // Allocations against invoice A must add up to 100, i.e. 60 by UPI plus 40 in cash.
            T("CR30-01", "Part 3: invoice A (520, 100 on credit): 60 collected by UPI - invoice still 520, collection 60, 40 still due, UPI collections +60, no new sale; then 40 in cash - nothing due, cash collections +40, UPI stays 60; the collections against this invoice total 100 and the report lists them",
              $"100|520|40|60|0|40|60|100|UPI 60, CASH 40|{sales0}",
              $"{S(due0)}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_payA}")))}|{S(dueAfter60)}|{S(upi60)}|{S(Due(_payA))}|{S(Collected("Cash") - cash0)}|{S(Collected("UPI") - upi0)}|{S(E2E.Num(E2E.Scalar($"select sum(Amount) from tblReceiptAlloc where TranID={_payA}")))}|{string.Join(", ", forA)}|{E2E.Num(E2E.Scalar(CountBills))}");

            // and the same collection AGAIN must be refused - the customer owes nothing now (D-14)
            string again = "";
            // This receipt is not tied to any bill; with nothing owed, the save is expected to
            // show a message containing "owes nothing".
            w = await E2E.Open<CustomerReceiptWindow>(c);
            int before = MessageBox.SilentLog.Count;
            await E2E.Do("CREDIT COLLECTION: 10 more (nothing owed)", () => { w.Enter("10", "CASH"); w.SaveNow(); });
            again = LastMsg(before);
            await E2E.CloseAll();
            // The check passes on the message text alone and shows the full message when it fails.
            TCheck("CR30-02", "no collection beyond what is owed: a further 10 is refused (the customer owes nothing)",
                again.Contains("owes nothing"), again);
        }

        // ---------------------------------------------------------------- golden_30.json (Android)
        // payment panel rules (Part 2), the refund + credit + combo + production principles (Parts 4-6),
        // with shares/refunds linked to bills and refunds (v29 - one consolidated refund per bill).
        // ---------------------------------------------------------------------------------------------
        private static void ExportGolden30()
        {
            // Each row becomes a name-to-value dictionary, with DBNull turned into null and dates
            // into fixed "yyyy-MM-dd HH:mm:ss" text for the JSON.
            List<Dictionary<string, object?>> Rows(string sql)
                => E2E.Q(sql).Rows.Cast<DataRow>().Select(r => r.Table.Columns.Cast<DataColumn>()
                    .ToDictionary(c => c.ColumnName, c => r[c] == DBNull.Value ? null : r[c] is DateTime d ? (object)d.ToString("yyyy-MM-dd HH:mm:ss") : r[c]))
                    .ToList();
            // Stock and sales are synced first, so the exported ledgers include every bill.
            BillStock.Sync(); Sales.Sync();
            // The files go to the parent folder of the E2E output folder.
            string dir = Path.GetDirectoryName(E2E.OutDir)!;
            // Three version components are kept; if no version is found, the source text is built
            // with an empty string there.
            string ver = typeof(E2E).Assembly.GetName().Version?.ToString(3);
            var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            int files = 0;
            // Write puts a "source" entry first, then copies each property of the anonymous object
            // by reflection, writes indented JSON, and counts the file for the final check.
            void Write(string name, string what, object content)
            {
                var obj = new Dictionary<string, object?> { ["source"] = $"Windows RetailKey {ver} scenario qa30 ({what})" };
                foreach (var p in content.GetType().GetProperties()) obj[p.Name] = p.GetValue(content);
                File.WriteAllText(Path.Combine(dir, name), System.Text.Json.JsonSerializer.Serialize(obj, opts));
                files++;
            }
            // Only transactions of types 2 and 3 are exported, in ID order.
            var ids = Rows("select ID from tblTranMaster where TranType in (2,3) order by ID").Select(r => (int)E2E.Num(r["ID"])).ToList();
            // Bill gathers one transaction with its lines, payment shares, allocations, ledger,
            // loyalty, stock moves, returns, refunds and combo parts, each ordered by ID or
            // sequence so the output has a fixed order; bill is null if the ID has no master row.
            object Bill(int id) => new
            {
                bill = Rows($"select ID, BillNo, TranType, GrandTotal, PaymentMode, CustomerID, PointsApplied, pointamt from tblTranMaster where ID={id}").FirstOrDefault(),
                detail = Rows($"select D.ID, I.ItemName, D.Qty, D.Rate, D.DiscountAmount, D.CGSTAmt, D.SGSTAmt, D.IGSTAmt, D.Amount from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={id} order by D.ID"),
                shares = Rows($"select P.ShareNo, P.[LineNo], P.PayMode, M.MethodName, M.Kind, P.Amount, P.Reference, P.Status, P.CustomerID, P.Tendered, P.ChangeDue from tblBillPayment P LEFT JOIN tblPaymentMethod M ON P.MethodID=M.ID where P.TranID={id} order by P.ShareNo, P.[LineNo]"),
                allocs = Rows($"select CustomerID, Amount, Token from tblReceiptAlloc where TranID={id} order by ID"),
                ledger = Rows($"select CustomerID, Kind, Debit, Credit, PayMode from tblCustomerLedger where TranID={id} order by ID"),
                loyalty = Rows($"select CustomerID, Kind, Points, Amount from tblLoyalty where TranID={id} order by ID"),
                stockMoves = Rows($"select I.ItemName, L.Kind, L.QtyIn, L.QtyOut, L.Amount from tblStockLedger L, tblItem I where L.ItemID=I.ID and L.RefType='BILL' and L.RefID={id} order by L.ID"),
                returns = Rows($"select ID, Seq, Kind, Amount, Tax, CreditCancelled, Reason from tblReturn where TranID={id} order by Seq"),
                returnLines = Rows($"select L.ReturnID, I.ItemName, L.Qty, L.Amount, L.Tax, L.[Condition] from tblReturnLine L, tblItem I where L.ItemID=I.ID and L.TranID={id} order by L.ID"),
                refundParts = Rows($"select ReturnID, [LineNo], PayMode, Amount, Reference, Status, [Error], Attempts from tblRefundPart where TranID={id} order by ReturnID, [LineNo]"),
                refund = Rows($"select PayMode, Amount from tblRefund where TranID={id}"),
                combo = Rows($"select B.DetailID, C.ItemName AS Combo, I.ItemName AS Component, B.Qty, B.Revenue, B.Cost, B.Model from (tblBillCombo B INNER JOIN tblItem C ON B.ComboItemID=C.ID) INNER JOIN tblItem I ON B.ComponentItemID=I.ID where B.TranID={id} and B.DetailID>0 order by B.ID")
            };
            // bills is built in the same order as ids, which the filters below rely on when they
            // look up ids at a bill's position.
            var bills = ids.Select(Bill).ToList();
            // The payments file keeps only bills with at least one payment share row.
            Write("golden_payments30.json", "Part 2 payment panel Examples A-G, Part 3 credit collections by invoice", new
            {
                paymentMethods = Rows("select ID, MethodName, Kind, PayMode, NeedsReference, Active, SortOrder from tblPaymentMethod order by SortOrder, ID"),
                customers = Rows("select ID, MainName, ContactMobile, CreditLimit from tblClient order by ID"),
                customerLedger = Rows("select CustomerID, EntryDate, Credit, PayMode, Token from tblCustomerLedger where Kind='RECEIPT' order by ID"),
                bills = bills.Where(_ => E2E.Num(E2E.Scalar($"select count(*) from tblBillPayment where TranID={ids[bills.IndexOf(_)]}")) > 0).ToList()
            });
            // The refunds file keeps only bills with at least one return.
            Write("golden_refunds30.json", "Part 4 returns and refunds, Examples H-L: refund policy, partial returns, provider status, DB failures", new
            {
                bills = bills.Where((_, i) => E2E.Num(E2E.Scalar($"select count(*) from tblReturn where TranID={ids[i]}")) > 0).ToList()
            });
            // Combo bills are rebuilt from ids directly, keeping those with combo rows.
            Write("golden_combos30.json", "Part 5 combos: definition, choices per order, composition per bill line, stock per component", new
            {
                combos = Combos.ComboItems().Select(c => { var d = Combos.Load(c.Id); return new { c.Name, c.Price, d.From, d.To, d.Days, d.TimeFrom, d.TimeTo, components = d.Components }; }).ToList(),
                picks = Rows("select P.TranID, C.ItemName AS Combo, P.UnitNo, I.ItemName AS Component, P.Qty from (tblComboPick P INNER JOIN tblItem C ON P.ItemID=C.ID) INNER JOIN tblItem I ON P.ComponentItemID=I.ID order by P.ID"),
                bills = Enumerable.Where(ids, id => E2E.Num(E2E.Scalar($"select count(*) from tblBillCombo where TranID={id}")) > 0).Select(Bill).ToList()
            });
            // Wastage rows are labelled RAW or FINISHED from the item's RawMaterial flag, which is
            // what keeps raw and finished wastage apart in the file.
            Write("golden_production30.json", "Part 6 finished goods: production, sales from finished stock, wastage (finished and raw), approval limit", new
            {
                approvalAbove = Finished.ApprovalAbove(),
                items = Rows("select ID, ItemName, ItemUnit, StockMode from tblItem where StockMode='FINISHED' order by ID"),
                production = Rows("select P.ID, I.ItemName, P.Qty, P.ProdDate, P.Batch, P.[Value], P.Status, P.CancelReason from tblProduction P, tblItem I where P.ItemID=I.ID order by P.ID"),
                productionMoves = Rows("select L.RefID AS Production, I.ItemName, L.Kind, L.QtyIn, L.QtyOut, L.Rate, L.Amount from tblStockLedger L, tblItem I where L.ItemID=I.ID and L.RefType='PROD' order by L.ID"),
                wastage = Rows("select I.ItemName, IIF(I.RawMaterial=1, 'RAW', 'FINISHED') AS Type, L.Kind, L.QtyIn, L.QtyOut, L.Amount, L.[Note] from tblStockLedger L, tblItem I where L.ItemID=I.ID and L.RefType='ADJUST' order by L.ID"),
                dayReport = Reports30.ProductionVsSales(DateTime.Today, DateTime.Today).Tables[0].Item2.Rows.Cast<DataRow>()
                    .Select(r => r.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c])).ToList()
            });
            // The reservation summary covers today through tomorrow.
            Write("golden_reservations30.json", "reservations (D-9: 90 min slot, 15 min no-show grace)", new
            {
                slotMinutes = Reservations.SlotMinutes,
                graceMinutes = Reservations.GraceMinutes,
                rows = Rows("select R.ID, R.StartAt, R.Minutes, R.Party, T.TableName, R.GuestName, R.Mobile, R.Status, R.Source, R.BillTranID, R.CancelReason from tblReservation R LEFT JOIN tblTableName T ON R.TableID=T.ID order by R.ID"),
                summary = Reservations.Report(DateTime.Today, DateTime.Today.AddDays(1)).Summary.Select(s => new { label = s.Item1, value = s.Item2 }).ToList()
            });
            // Each voucher line is a (ledger, debit, credit) triple, written out under named
            // fields.
            var vouchers = AccountsExport.Vouchers(DateTime.Today, DateTime.Today);
            Write("golden_accounts30.json", "accountant / Tally export (D-10): balanced vouchers of the day", new
            {
                ledgers = AccountsExport.Ledgers,
                vouchers = vouchers.Select(v => new { type = v.Type, no = v.No, date = v.Date.ToString("yyyy-MM-dd"), party = v.Party, narration = v.Narration, lines = v.Lines.Select(l => new { ledger = l.Item1, dr = l.Item2, cr = l.Item3 }).ToList() }).ToList()
            });
            E2E.Log($"  golden 3.0 written: {files} files, {bills.Count} bills -> {dir}");
            // Passes only when all six Write calls ran.
            TCheck("GOLD30", "golden files for Android 4.0 exported (payments, refunds, combos, production, reservations, accounts)", files == 6, $"{files} files");
        }

        /// <summary>
        /// Sums refunds for today through tomorrow whose PayMode equals the given text exactly.
        /// </summary>
        private static decimal Back(string mode)
            => Sales.RefundsByMode(DateTime.Today, DateTime.Today.AddDays(1)).Rows.Cast<DataRow>()
                .Where(r => (string)r["PayMode"] == mode).Sum(r => (decimal)r["Amt"]);

        /// <summary>
        /// Lists a bill's refund parts as "mode amount status", in return then line order.
        /// </summary>
        private static string RefundRows(int tranId)
            => string.Join(", ", E2E.Q($"select PayMode, Amount, Status from tblRefundPart where TranID={tranId} order by ReturnID, [LineNo]").Rows.Cast<DataRow>()
               .Select(r => $"{r[0]} {S(E2E.Num(r[1]))} {r[2]}"));
        /// <summary>
        /// The table name and condition are inserted into the SQL text as given, so callers pass
        /// complete SQL fragments.
        /// </summary>
        private static int Count(string table, string where) => (int)E2E.Num(E2E.Scalar($"select count(*) from {table} where {where}"));
    }
}
