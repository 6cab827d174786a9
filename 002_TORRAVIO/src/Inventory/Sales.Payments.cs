/*
 * Records how a bill was paid and keeps the customer's credit account. CheckPayments validates the
 * payment parts against the bill total. SavePayments and SaveSinglePayment then write
 * tblBillPayment rows inside the caller's OleDb transaction, keyed by Key, and run the credit
 * limit check there. The static CreditOverride flag links ApproveCredit, which sets it after an
 * approval, to CheckCreditLimit, which clears it when it runs. Receive writes receipts to
 * tblCustomerLedger and, with update 10, allocates them to bills in tblReceiptAlloc;
 * OpenCreditBills works out what is still due per bill from those rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Saving a bill's payment parts and the customer's credit account.
    /// </summary>
    public static partial class Sales
    {
        /// <summary>A credit bill still owed, with what was paid on it.</summary>
        public sealed record OpenBill(int TranId, string BillNo, DateTime Date, decimal Credit, decimal Paid, decimal Due);

        /// <summary>The cashier approved a credit limit for the bill being saved (set with the approval, used once).</summary>
        public static bool CreditOverride { get; set; }

        /// <summary>What the customer owes RIGHT NOW (credit bills and payments still in a pocket) - read inside the work transaction.</summary>
        private static decimal OwedNow(Func<string, object[], object> scalar, int customerId)
        {
            // A SUM over no rows is NULL, which becomes zero, so a customer with no rows owes 0.
            decimal Dec(object v) { return v == null || v == DBNull.Value ? decimal.Zero : Convert.ToDecimal(v); }
            // scalar is supplied by the caller: Db.ReadScalar in CreditLimitProblem, or the open
            // transaction in CheckCreditLimit.
            var credit = Dec(scalar("SELECT SUM(Debit) - SUM(Credit) FROM tblCustomerLedger WHERE CustomerID=?", new object[] { customerId }));

            // A credit part of a bill not posted yet: its credit row comes with the posting.
            var parts = Dec(scalar("SELECT SUM(P.Amount) FROM tblBillPayment P WHERE P.PayMode=2 AND P.CustomerID=?"
                                   + " AND P.BillKey NOT IN (SELECT BillKey FROM tblBillPost)", new object[] { customerId }));

            // A posted balance of 1,200 plus a 300 credit part on a bill Sync has not posted gives
            // 1,500. Parts of posted bills are left out because their CREDIT SALE row is already
            // in the ledger.
            return credit + parts;
        }

        /// <summary>The customer's limit on the debt they owe (zero means no limit).</summary>
        public static void SetCreditLimit(int customerId, decimal limit)
        {
            // Only the administrator may set a limit, and only with update 10; zero means no
            // limit.
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set a credit limit.");

            if (!Available28) throw new InventoryException("Credit limits need database update 10.");

            if (limit < decimal.Zero) throw new InventoryException("The credit limit cannot be negative (0 = no limit).");

            Db.Run(db =>
            {
                // An unchanged limit writes nothing, not even an audit row.
                var was = Db.Dec(db.Scalar("SELECT CreditLimit FROM tblClient WHERE ID=?", customerId));

                if (was == limit) return;

                db.Exec("UPDATE tblClient SET CreditLimit=? WHERE ID=?", limit, customerId);

                Stock.Audit(db, "CREDIT LIMIT", "CUSTOMER", customerId,
                    Stock.Money(was) + " -> " + Stock.Money(limit) + (limit == decimal.Zero ? " (no limit)" : ""));
            });
        }

        public static decimal CreditLimit(int customerId)
        {
            // Before update 10 every customer reads as having no limit (0).
            return Available28 ? Db.Dec(Db.ReadScalar("SELECT CreditLimit FROM tblClient WHERE ID=?", customerId)) : decimal.Zero;
        }

        /// <summary>Why the limit is broken by this credit - null when it is within it.</summary>
        /// <remarks>Counts what is owed NOW and the part of the bill just taken on credit.</remarks>
        public static string CreditLimitProblem(int customerId, decimal credit)
        {
            var limit = CreditLimit(customerId);

            // With no limit or no credit, nothing is checked.
            if (limit <= decimal.Zero || credit <= decimal.Zero) return null;

            // This reads outside any transaction, so it can differ from what CheckCreditLimit
            // later sees inside the save.
            var owed = OwedNow((sql, args) => Db.ReadScalar(sql, args), customerId);

            // Reaching the limit exactly is allowed: with a limit of 5,000 and 4,200 owed, a
            // credit of 800 passes and 801 fails.
            if (owed + credit <= limit) return null;

            return (CustomerById(customerId)?.Name ?? "The customer") + " owes " + Stock.Money(owed)
                   + "; with " + Stock.Money(credit) + " more it would be " + Stock.Money(owed + credit)
                   + ", above the credit limit of " + Stock.Money(limit) + ".";
        }

        /// <summary>Ask the administrator for a credit above the limit; the approval is valid for the next credit bill only.</summary>
        public static bool ApproveCredit(System.Windows.Window owner, int customerId, decimal credit)
        {
            // A bill with no customer id, or a credit within the limit, needs no approval.
            var problem = customerId == 0 ? null : CreditLimitProblem(customerId, credit);

            if (problem == null) return true;

            // A declined approval returns false and leaves CreditOverride as it was.
            if (!Users.Approve(owner, "credit above the limit: " + problem, "CREDIT")) return false;

            // The flag is static for the whole process. It stays set until CheckCreditLimit next
            // runs for a credit part with a customer.
            CreditOverride = true;

            // The audit row is best effort: the approval stands without it.

            try { Db.Run(db => Stock.Audit(db, "CREDIT OVER LIMIT", "CUSTOMER", customerId, BillNumbers.Trim(problem + " Approved for the next bill (signed in: " + ClsUtility.UserName + ")"))); }
            catch { }

            return true;
        }

        /// <summary>
        /// Reads on the caller's connection and transaction, so rows already written by the bill's
        /// own transaction are counted.
        /// </summary>
        private static void CheckCreditLimit(OleDbConnection con, OleDbTransaction tran, int customerId, decimal credit)
        {
            // OleDb binds ? markers by position, so the names p0, p1 … only need to follow the
            // argument order.
            object Scalar(string sql, object[] args)
            {
                var c = new OleDbCommand(sql, con, tran);
                for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("p" + i, args[i]);
                return c.ExecuteScalar();
            }

            var v = Scalar("SELECT CreditLimit FROM tblClient WHERE ID=?", new object[] { customerId });
            var limit = v == null || v == DBNull.Value ? decimal.Zero : Convert.ToDecimal(v);

            // A customer with no limit returns at once; the approval is cleared there too, so it
            // is never carried over to a later bill.
            if (limit <= decimal.Zero) { CreditOverride = false; return; }

            var owed = OwedNow(Scalar, customerId);

            // Without the override, going over the limit throws before any payment row is written.
            if (owed + credit > limit && !CreditOverride)
                throw new InventoryException("Credit limit: the customer owes " + Stock.Money(owed) + "; with " + Stock.Money(credit) + " more it would be "
                                             + Stock.Money(owed + credit) + ", above the limit of " + Stock.Money(limit) + ". The administrator must approve it.");

            // A check that passes also clears the flag, so one approval covers one bill.
            CreditOverride = false;
        }

        /// <summary>Checks the payment parts of a bill; returns the change due on the cash given.</summary>
        public static decimal CheckPayments(decimal billTotal, IList<PayPart> parts, decimal cashTendered, bool creditCustomer = false)
        {
            // Every rule here throws an InventoryException before anything is saved.
            if (parts.Count == 0) throw new InventoryException("Enter at least one amount.");

            if (parts.Any(x => x.Amount < decimal.Zero)) throw new InventoryException("Amounts cannot be negative.");

            // A non-zero credit part is allowed only for a credit customer on update 8. Otherwise
            // the message tells the cashier to make the whole bill credit.
            if (parts.Any(x => x.Mode == 2 && x.Amount != decimal.Zero) && (!creditCustomer || !Available26))
                throw new InventoryException(creditCustomer ? "A credit part needs database update 8." : "A credit bill is not split: choose CREDIT for the whole bill.");

            var sum = parts.Sum(x => x.Amount);

            // Both sides are rounded first: parts of 500 and 249.995 round to 750.00 and match a
            // 750 bill.
            if (R2(sum) != R2(billTotal))
                throw new InventoryException($"The payments add up to {Stock.Money(sum)}; the bill is {Stock.Money(billTotal)}.");

            var methods = PaymentMethods.All(false);

            foreach (var p in parts.Where(x => x.Amount != decimal.Zero))
            {
                // An explicit MethodId wins; otherwise the method is taken from the part's mode
                // code.
                var method = p.MethodId != 0 ? methods.FirstOrDefault(x => x.Id == p.MethodId) : PaymentMethods.ForCode(p.Mode, methods);

                if (method == null || !method.Active) throw new InventoryException("A payment method is switched off: choose another.");

                // A method chosen by id must belong to the part's mode, for example a card method
                // on a card part.
                if (method.PayMode != p.Mode) throw new InventoryException(method.Name + " is a " + method.Kind.ToLowerInvariant() + " method.");

                if (method.NeedsReference && string.IsNullOrWhiteSpace(p.Reference))
                    throw new InventoryException("Enter the reference of the " + method.Name + " payment (transaction ID, slip or cheque number).");

                if ((p.Reference ?? "").Trim().Length > 60) throw new InventoryException("A payment reference can have at most 60 characters.");

                if (p.Status != "PAID" && p.Status != "PENDING") throw new InventoryException("A payment is paid or pending.");

                // Cash and credit parts are always PAID; only other modes may wait.
                if (p.Status == "PENDING" && (p.Mode == 0 || p.Mode == 2))
                    throw new InventoryException("Only a UPI, card, cheque or other payment can be pending.");
            }

            // The cash due is the sum of all cash parts.
            var cash = parts.Where(x => x.Mode == 0).Sum(x => x.Amount);

            // Zero tendered means the cash given was not entered; it is not checked and no change
            // is worked out.
            if (cashTendered > decimal.Zero && cashTendered < cash)
                throw new InventoryException($"Cash given ({Stock.Money(cashTendered)}) is less than the cash part ({Stock.Money(cash)}).");

            // A cash part of 430 with 500 given returns 70.00 change.
            return cashTendered > decimal.Zero ? R2(cashTendered - cash) : decimal.Zero;
        }

        /// <summary>Writes the payment parts of a bill inside the bill's own transaction.</summary>
        public static void SavePayments(OleDbConnection con, OleDbTransaction tran, int tranId, string billNo, IList<PayPart> parts, decimal tendered, decimal change,
            int shareNo = 0, int creditCustomerId = 0)
        {
            // Before update 7, or with no parts, nothing is written.
            if (!Available || parts == null || parts.Count == 0) return;

            // With SimulateFailure set to "SALE", FailIf throws here once, inside the bill's
            // transaction.
            FailIf("SALE");

            // The shift is told of the bill in the same transaction, before the parts are written.
            Shifts.OnBillSaved(con, tran, tranId);

            // The update 10 path writes the full row and returns before the older insert below.
            if (Available28)
            {
                var credit = parts.Where(x => x.Mode == 2).Sum(x => x.Amount);

                // The limit check runs before any part is written. Its exception goes to the
                // caller with nothing from this method written.
                if (credit > decimal.Zero && creditCustomerId != 0) CheckCreditLimit(con, tran, creditCustomerId, credit);

                var methods = PaymentMethods.All(false);
                // lineNo counts the non-zero parts from 1, in the order given.
                var lineNo = 0;

                foreach (var p in parts.Where(x => x.Amount != decimal.Zero))
                {
                    lineNo++;

                    var method = p.MethodId != 0 ? methods.FirstOrDefault(x => x.Id == p.MethodId) : PaymentMethods.ForCode(p.Mode, methods);
                    var cmd = new OleDbCommand("INSERT INTO tblBillPayment (TranID, BillKey, PayMode, Amount, Tendered, ChangeDue, CreatedAt, UserName, ShareNo, CustomerID, MethodID, Reference, Status, Terminal, [LineNo])"
                                               + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", con, tran);
                    var now = DateTime.Now;

                    // The cash given and the change go on the first cash part only.
                    var firstCash = p.Mode == 0 && parts.Where(x => x.Amount != decimal.Zero).First(x => x.Mode == 0) == p;

                    // Only the first cash part carries tendered and change, so summing Tendered
                    // over a bill's parts counts the cash given once.
                    cmd.Parameters.AddWithValue("p0", tranId);
                    cmd.Parameters.AddWithValue("p1", Key(tranId, billNo));
                    cmd.Parameters.AddWithValue("p2", p.Mode);
                    cmd.Parameters.AddWithValue("p3", (double)p.Amount);
                    cmd.Parameters.AddWithValue("p4", firstCash ? (double)tendered : 0d);
                    cmd.Parameters.AddWithValue("p5", firstCash ? (double)change : 0d);
                    // CreatedAt is cut to whole seconds.
                    cmd.Parameters.AddWithValue("p6", new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
                    cmd.Parameters.AddWithValue("p7", User);
                    cmd.Parameters.AddWithValue("p8", shareNo);
                    // CustomerID is set only on a credit part; PostSeveral and OwedNow read it
                    // there.
                    cmd.Parameters.AddWithValue("p9", p.Mode == 2 ? creditCustomerId : 0);
                    // A method that is not found is stored as 0.
                    cmd.Parameters.AddWithValue("p10", method?.Id ?? 0);
                    cmd.Parameters.AddWithValue("p11", (p.Reference ?? "").Trim());
                    // A null status is saved as PAID.
                    cmd.Parameters.AddWithValue("p12", p.Status ?? "PAID");
                    cmd.Parameters.AddWithValue("p13", PrinterStore.Terminal);
                    cmd.Parameters.AddWithValue("p14", lineNo);
                    cmd.ExecuteNonQuery();
                }

                return;
            }

            // The path before update 10 has no method, reference, status, terminal or line
            // columns. ShareNo and CustomerID are added only with update 8.
            foreach (var p in parts.Where(x => x.Amount != decimal.Zero))
            {
                var shares = Available26;
                var cmd = new OleDbCommand("INSERT INTO tblBillPayment (TranID, BillKey, PayMode, Amount, Tendered, ChangeDue, CreatedAt, UserName"
                                           + (shares ? ", ShareNo, CustomerID" : "") + ") VALUES (?, ?, ?, ?, ?, ?, ?, ?" + (shares ? ", ?, ?" : "") + ")", con, tran);
                var now = DateTime.Now;

                cmd.Parameters.AddWithValue("p0", tranId);
                cmd.Parameters.AddWithValue("p1", Key(tranId, billNo));
                cmd.Parameters.AddWithValue("p2", p.Mode);
                cmd.Parameters.AddWithValue("p3", (double)p.Amount);
                // On this path every cash part carries tendered and change, not only the first.
                cmd.Parameters.AddWithValue("p4", p.Mode == 0 ? (double)tendered : 0d);
                cmd.Parameters.AddWithValue("p5", p.Mode == 0 ? (double)change : 0d);
                cmd.Parameters.AddWithValue("p6", new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
                cmd.Parameters.AddWithValue("p7", User);

                if (shares)
                {
                    cmd.Parameters.AddWithValue("p8", shareNo);
                    cmd.Parameters.AddWithValue("p9", p.Mode == 2 ? creditCustomerId : 0);
                }

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A bill paid whole by one mode gets its single payment part, unless it already has parts.</summary>
        public static void SaveSinglePayment(OleDbConnection con, OleDbTransaction tran, int tranId, string billNo, int customerId)
        {
            // Only with update 10, and only for a bill that has no payment rows yet.
            if (!Available28) return;

            FailIf("SALE");

            // The bill is read in the caller's transaction, so a bill saved moments ago is found.
            var read = new OleDbCommand("SELECT PaymentMode, GrandTotal FROM tblTranMaster WHERE ID=?", con, tran);
            read.Parameters.AddWithValue("p0", tranId);

            var bill = new DataTable();
            new OleDbDataAdapter(read).Fill(bill);

            // A split bill (5) writes its own parts.
            if (bill.Rows.Count == 0 || !int.TryParse(Db.Str(bill.Rows[0]["PaymentMode"]), out var mode) || mode == 5) return;

            var total = Db.Dec(bill.Rows[0]["GrandTotal"]);

            // A bill with a zero total gets no payment row.
            if (total == decimal.Zero) return;

            var count = new OleDbCommand("SELECT COUNT(*) FROM tblBillPayment WHERE TranID=?", con, tran);
            count.Parameters.AddWithValue("p0", tranId);

            // A bill that already has parts, such as one written by SavePayments, is left as it
            // is.
            if (Convert.ToInt32(count.ExecuteScalar()) > 0) return;

            // One part for the whole total, with no tendered or change and share 0. The customer
            // is passed only for a credit bill, so only a credit bill meets the limit check.
            SavePayments(con, tran, tranId, billNo, new List<PayPart> { new PayPart(mode, total) }, decimal.Zero, decimal.Zero, 0, mode == 2 ? customerId : 0);
        }

        /// <summary>A pending payment got money on it.</summary>
        public static void MarkReceived(int paymentId, string reference)
        {
            // Only with update 10; it turns one PENDING part into PAID.
            if (!Available28) throw new InventoryException("Payment status needs database update 10.");

            Db.Run(db =>
            {
                var row = db.Query("SELECT TranID, BillKey, Status, Reference, Amount FROM tblBillPayment WHERE ID=?", paymentId).Rows.Cast<DataRow>().FirstOrDefault()
                          ?? throw new InventoryException("The payment does not exist.");

                // A part that is not PENDING throws, so a payment is received once.
                if (Db.Str(row["Status"]) != "PENDING") throw new InventoryException("This payment is not pending.");

                // A blank reference keeps the stored one; a new reference is trimmed and cut to 60
                // characters.
                var note = string.IsNullOrWhiteSpace(reference) ? Db.Str(row["Reference"]) : reference.Trim();

                db.Exec("UPDATE tblBillPayment SET Status='PAID', Reference=? WHERE ID=?",
                    note.Length > 60 ? note.Substring(0, 60) : note, paymentId);

                Stock.Audit(db, "PAYMENT RECEIVED", "BILL", Db.Int(row["TranID"]),
                    Stock.Money(Db.Dec(row["Amount"])) + " pending payment received" + (note != "" ? ", reference " + note : ""));
            });
        }

        /// <summary>Every part of a bill, with its share and status - for the bill's day report and the refund screen.</summary>
        public static DataTable PaymentParts(int tranId)
        {
            // Before update 10 this returns an empty table with no columns.
            if (!Available28) return new DataTable();

            // The LEFT JOIN keeps parts whose method is not found; Method is then an empty string.
            return Db.Read("SELECT P.ID, P.ShareNo AS [Share], IIF(M.MethodName IS NULL, '', M.MethodName) AS Method, P.PayMode, P.Amount, P.Reference, P.Status, P.Terminal"
                           + " FROM tblBillPayment P LEFT JOIN tblPaymentMethod M ON P.MethodID=M.ID WHERE P.TranID=? ORDER BY P.ShareNo, P.[LineNo]", tranId);
        }

        /// <summary>The payment parts of many bills at once, for the day list.</summary>
        /// <returns>bill id -> how much of the bill was paid by each money way.</returns>
        /// <remarks>One IN query per 200 bills instead of one query per bill.</remarks>
        public static Dictionary<int, Dictionary<string, decimal>> PaymentsOf(IEnumerable<int> tranIds)
        {
            var result = new Dictionary<int, Dictionary<string, decimal>>();
            // Repeated ids are removed, and no ids returns an empty result without a query.
            var ids = tranIds.Distinct().ToList();

            if (!Available || ids.Count == 0) return result;

            // Index divided by 200 chunks the ids: 450 ids give queries of 200, 200 and 50.
            foreach (var part in ids.Select((id, i) => (id, i)).GroupBy(x => x.i / 200, x => x.id))
            {
                // The ids are integers joined straight into the IN list.
                var rows = Db.Read("SELECT TranID, PayMode, Amount FROM tblBillPayment WHERE TranID IN (" + string.Join(",", part) + ")");

                foreach (DataRow row in rows.Rows)
                {
                    var id = Db.Int(row["TranID"]);

                    if (!result.TryGetValue(id, out var d)) result[id] = d = new Dictionary<string, decimal>();

                    // Amounts are summed per display name: two cash parts of 200 and 100 give
                    // "Cash" 300.
                    var m = PayName(Db.Str(row["PayMode"]));
                    d[m] = (d.TryGetValue(m, out var a) ? a : decimal.Zero) + Db.Dec(row["Amount"]);
                }
            }

            return result;
        }

        /// <summary>The credit bills of a customer, for the account screen.</summary>
        public static DataTable CreditBills(int customerId)
        {
            // Every CREDIT SALE row is listed, including those later cancelled; Amount is the
            // debit.
            return Db.Read("SELECT L.EntryDate AS [Date], L.RefNo AS [Bill], L.Debit AS [Amount] FROM tblCustomerLedger L"
                           + " WHERE L.CustomerID=? AND L.Kind='CREDIT SALE' ORDER BY L.EntryDate, L.ID", customerId);
        }

        public static List<OpenBill> OpenCreditBills(int customerId)
        {
            // The public overload reads on its own connection.
            return OpenCreditBills((sql, args) => Db.Read(sql, args), customerId);
        }

        /// <summary>The customer's credit bills with what is still due on each.</summary>
        /// <remarks>Receipts allocated to a bill pay that bill; receipt money not allocated pays the oldest bills first.</remarks>
        private static List<OpenBill> OpenCreditBills(Func<string, object[], DataTable> read, int customerId)
        {
            // Per bill, credit sale debits minus BILL CANCELLED credits; only bills with a
            // positive net stay, oldest first.
            var bills = read("SELECT L.TranID, MIN(L.RefNo) AS Bill, MIN(L.EntryDate) AS D, SUM(L.Debit) - SUM(L.Credit) AS Net FROM tblCustomerLedger L"
                             + " WHERE L.CustomerID=? AND L.TranID>0 AND L.Kind IN ('CREDIT SALE','BILL CANCELLED') GROUP BY L.TranID ORDER BY MIN(L.EntryDate), L.TranID",
                    new object[] { customerId })
                .Rows.Cast<DataRow>()
                .Select(r => (TranId: Db.Int(r["TranID"]), Bill: Db.Str(r["Bill"]), Date: r["D"] is DateTime d ? d : DateTime.MinValue, Net: Db.Dec(r["Net"])))
                .Where(b => b.Net > decimal.Zero)
                .ToList();

            // Receipt money allocated to each bill; before update 10 nothing is allocated.
            var allocated = Available28
                ? read("SELECT TranID, SUM(Amount) AS A FROM tblReceiptAlloc WHERE CustomerID=? GROUP BY TranID", new object[] { customerId })
                    .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["TranID"]), r => Db.Dec(r["A"]))
                : new Dictionary<int, decimal>();

            // Free money is every receipt credit less what is allocated, spread below over the
            // bills in order.
            var free = Db.Dec(read("SELECT SUM(Credit) AS C FROM tblCustomerLedger WHERE CustomerID=? AND Kind='RECEIPT'", new object[] { customerId }).Rows[0]["C"])
                       - allocated.Values.Sum();

            var result = new List<OpenBill>();

            // Bills A of 500 and B of 300, with receipts of 600 of which 200 went to B, leave 400
            // free. A gets 400 and has 100 due; B has 200 paid, gets nothing more and has 100 due.
            foreach (var b in bills)
            {
                var paid = allocated.TryGetValue(b.TranId, out var a) ? a : decimal.Zero;
                // The Max keeps a bill whose allocations exceed its net from taking negative free
                // money.
                var more = Math.Max(decimal.Zero, Math.Min(free, b.Net - paid));
                free -= more;
                result.Add(new OpenBill(b.TranId, b.Bill, b.Date, b.Net, paid + more, R2(b.Net - paid - more)));
            }

            return result;
        }

        /// <summary>
        /// With no bills chosen, the receipt pays the oldest dues first.
        /// </summary>
        public static void Receive(int customerId, decimal amount, string mode, DateTime date, string note, string token)
        {
            Receive(customerId, amount, mode, date, note, token, null);
        }

        /// <summary>Money received on the customer's credit account, allocated to the bills chosen first, then to the oldest bills due.</summary>
        public static void Receive(int customerId, decimal amount, string mode, DateTime date, string note, string token, IList<int> bills)
        {
            if (amount <= decimal.Zero) throw new InventoryException("Enter the amount received.");

            // The mode is stored as text in the ledger, where StateOf reads it back as a refund
            // mode.
            if (!new[] { "CASH", "UPI", "CARD", "CHEQUE" }.Contains(mode)) throw new InventoryException("Choose how the customer paid.");

            if (date.Date > DateTime.Today) throw new InventoryException("The date cannot be in the future.");

            Db.Run(db =>
            {
                // The balance is read inside the same transaction as the receipt, so the check and
                // the write agree.
                var owed = Balance(db, customerId);

                if (owed <= decimal.Zero) throw new InventoryException("This customer owes nothing.");

                // A receipt can never take the balance below zero.
                if (amount > owed) throw new InventoryException("The customer owes " + Stock.Money(owed) + "; a receipt cannot be more than that.");

                // The caller's token becomes RC|token. A duplicate-key error on it means the same
                // receipt was saved already.
                try
                {
                    db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'RECEIPT', 0, '', 0, ?, ?, ?, ?, ?, ?)",
                        customerId, date.Date, amount, mode, (note ?? "").Trim(), User, DateTime.Now, "RC|" + token);
                }
                catch (Exception x) when (x.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InventoryException("This receipt has already been saved.");
                }

                // The new receipt's id is used below to leave it out of the dues and to name its
                // loyalty row.
                var id = db.LastId();

                if (Available28)
                {
                    // The dues as they were before this receipt.
                    var dues = OpenCreditBills((sql, args) => db.Query(sql.Replace("Kind='RECEIPT'", "Kind='RECEIPT' AND ID<>" + id), args), customerId)
                        .Where(b => b.Due > decimal.Zero).ToList();

                    // The chosen bills come first in the caller's order, skipping any with nothing
                    // due; then the other due bills, oldest first.
                    var order = (bills ?? new List<int>()).Select(t => dues.FirstOrDefault(b => b.TranId == t)).Where(b => b != null)
                        .Concat(dues.Where(b => bills == null || !bills.Contains(b.TranId)))
                        .ToList();

                    var left = amount;

                    foreach (var b in order)
                    {
                        if (left <= decimal.Zero) break;

                        // Each bill gets the smaller of what is left and what is due. Money beyond
                        // all dues stays unallocated and counts as free in OpenCreditBills.
                        var a = Math.Min(left, b.Due);
                        left -= a;

                        db.Exec("INSERT INTO tblReceiptAlloc (Token, CustomerID, TranID, BillKey, Amount, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?, ?)",
                            "RC|" + token, customerId, b.TranId, Key(b.TranId, b.BillNo), a, DateTime.Now, User);
                    }
                }

                // Money paid on credit earns points now, since Post gave a credit bill none: 450
                // at 100 per point gives 4.
                var points = PointsFor(amount);

                if (points > decimal.Zero)
                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'EARN', 0, ?, ?, ?, ?, ?, ?, ?)",
                        customerId, date.Date, "RCPT" + id, (double)points, amount, $"Credit paid: Rs {amount:0.##}", User, DateTime.Now, "ER|" + token);

                // RedemPoint is recomputed after the earn row, in the same transaction.
                SyncLegacyPoints(db, customerId);

                // The audit records the balance before this receipt.
                Stock.Audit(db, "CREDIT RECEIVED", "CUSTOMER", customerId, $"{Stock.Money(amount)} by {mode}; owed before {Stock.Money(owed)}");
            });
        }
    }
}
