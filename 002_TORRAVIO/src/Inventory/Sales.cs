using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using TORRAVIO.Data;
using TORRAVIO.Printing;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Day-to-day operations on a saved bill: who paid what way, an item returned in
    /// the middle of the day, the whole bill refunded, and the customer's credit.
    /// </summary>
    /// <remarks>
    /// A saved bill is never edited in place once it is refunded or returned: everything
    /// that happens afterwards is an add-on - a return with its lines, the refund parts
    /// by money mode, the credit cancelled on the customer's account, the stock put back.
    /// </remarks>
    public static partial class Sales
    {
        /// <summary>
        /// Each flag remembers only a successful check: once the schema is seen at the version, it
        /// is not read again, but a failed or low read is tried again on the next call.
        /// </summary>
        private static bool _available30;
        private static bool _available;
        private static bool _available26;
        private static bool _available28;

        internal static bool ApprovedThisAction;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly object Gate = new object();

        public static bool Available30
        {
            get
            {
                if (_available30) return true;
                // An error reading the version table counts as not available, so an old copy of
                // the database falls back to the older paths instead of failing.
                try { _available30 = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 11; }
                catch { _available30 = false; }
                return _available30;
            }
        }


        /// <summary>
        /// Names the step that fails once: FailIf throws only when it matches, then clears it, so
        /// the next call goes through.
        /// </summary>
        internal static string SimulateFailure;

        private static void FailIf(string where)
        {
            if (SimulateFailure != where) return;
            SimulateFailure = null;
            // Thrown before the work returns, so the surrounding transaction is rolled back and
            // nothing of it is kept.
            throw new InventoryException("Simulated database failure (test) - nothing was saved.");
        }

        /// <summary>A money mode whose refund goes through a provider and may have to be confirmed later.</summary>
        public static bool IsProvider(string mode)
        {
            return mode == "UPI" || mode == "CARD" || mode == "OTHER";
        }

        /// <summary>
        /// Credit (2) and split (5) are not in this map and come back as CASH; StateOf leaves
        /// credit parts out before it calls this.
        /// </summary>
        private static string ModeOf(int payMode)
        {
            switch (payMode)
            {
                case 0: return "CASH";
                case 1: return "CARD";
                case 4: return "UPI";
                case 3: return "CHEQUE";
                case 6: return "OTHER";
                default: return "CASH";
            }
        }

        /// <summary>Reads on the open connection when there is one, otherwise on a connection of its own.</summary>
        private static Func<string, object[], DataTable> Reader(Db db)
        {
            // A null db means each read opens its own connection; inside a return the open
            // connection is passed, so the reads see the rows of the same transaction.
            return (sql, args) => db == null ? Db.Read(sql, args) : db.Query(sql, args);
        }

        /// <summary>
        /// Lines that can still be given back: what was sold, minus what WE already
        /// gave back, and what their share of the bill is in rupees.
        /// </summary>
        public static List<ReturnableLine> ReturnableLines(int tranId)
        {
            return ReturnableLines((Db)null, tranId);
        }

        private static List<ReturnableLine> ReturnableLines(Db db, int tranId)
        {
            var read = Reader(db);
            // A bill id with no master row throws here, because Rows[0] does not exist.
            var grand = Db.Dec(read("SELECT GrandTotal FROM tblTranMaster WHERE ID=?", new object[] { tranId }).Rows[0]["GrandTotal"]);
            var s8 = Taxes.HasS8;

            var sold = read("SELECT D.ID, D.ItemID, D.Qty, D.Rate, D.DiscountAmount, D.CGSTAmt, D.SGSTAmt, D.IGSTAmt"
                                + (s8 ? ", D.OtherTaxAmt" : "") + ", I.ItemName FROM tblTranDetail D LEFT JOIN tblItem I ON D.ItemID=I.ID WHERE D.TranID=? ORDER BY D.ID", new object[] { tranId })
                .Rows.Cast<DataRow>()
                .Select(r =>
                {
                    var qty = Db.Dec(r["Qty"]);
                    // The other tax is read only when the database has that column (Taxes.HasS8);
                    // otherwise it adds zero.
                    var tax = Db.Dec(r["CGSTAmt"]) + Db.Dec(r["SGSTAmt"]) + Db.Dec(r["IGSTAmt"])
                              + (s8 ? Db.Dec(r["OtherTaxAmt"]) : decimal.Zero);
                    return (
                        Id: Db.Int(r["ID"]), ItemId: Db.Int(r["ItemID"]), Name: Db.Str(r["ItemName"]),
                        Qty: qty, Rate: Db.Dec(r["Rate"]),
                        // What the line cost the customer on this bill, its discount and tax included.
                        Value: qty * Db.Dec(r["Rate"]) - Db.Dec(r["DiscountAmount"]) + tax,
                        Tax: tax);
                })
                .Where(x => x.Qty > decimal.Zero)
                .ToList();

            // The sum of the line values before the bill's own adjustments, such as service
            // charge, points used and rounding.
            var raw = sold.Sum(x => x.Value);

            // The scale from line value to what the bill actually took: lines worth 1000 on a bill
            // of 950 give 0.95, so a line worth 200 refunds 190. With no value at all, every line
            // is worth zero.
            var share = raw > decimal.Zero ? grand / raw : decimal.Zero;

            // Before update 11 there are no return lines, so nothing counts as returned earlier.
            var back = Available30
                ? read("SELECT DetailID, SUM(Qty) AS Q FROM tblReturnLine WHERE TranID=? GROUP BY DetailID", new object[] { tranId })
                      .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["DetailID"]), r => Db.Dec(r["Q"]))
                : new Dictionary<int, decimal>();

            return sold.Select(x => new ReturnableLine(
                x.Id, x.ItemId, x.Name, x.Qty, back.TryGetValue(x.Id, out var b) ? b : decimal.Zero,
                x.Rate, R2(x.Value * share), R2(x.Tax))).ToList();
        }

        public static RefundState StateOf(int tranId)
        {
            return StateOf((Db)null, tranId);
        }

        private static RefundState StateOf(Db db, int tranId)
        {
            var read = Reader(db);
            var master = read("SELECT BillNo, GrandTotal, PaymentMode, CustomerID FROM tblTranMaster WHERE ID=?", new object[] { tranId });
            if (master.Rows.Count == 0) throw new InventoryException("The bill does not exist.");

            var row = master.Rows[0];
            var billNo = Db.Str(row["BillNo"]);
            var total = Db.Dec(row["GrandTotal"]);
            // SUM over no rows is NULL, which Db.Dec is relied on to read as zero.
            var returned = Available30
                ? Db.Dec(read("SELECT SUM(Amount) AS A FROM tblReturn WHERE TranID=?", new object[] { tranId }).Rows[0]["A"])
                : decimal.Zero;

            // A bill refunded whole has its row in tblRefund.

            bool refunded = Db.Int(read("SELECT COUNT(*) AS N FROM tblRefund WHERE TranID=?", new object[] { tranId }).Rows[0]["N"]) > 0;

            // What the bill was actually paid with, by money-mode - a bill paid both in cash
            // and by card has its parts in tblBillPayment. A bill with no part rows was paid
            // whole by the mode on the bill.
            var recv = new Dictionary<string, decimal>();

            // Zero parts are dropped, so a bill whose part rows are all zero is treated like a
            // bill with no parts.
            var payments = read("SELECT PayMode, SUM(Amount) AS A FROM tblBillPayment WHERE TranID=? GROUP BY PayMode", new object[] { tranId })
                .Rows.Cast<DataRow>()
                .Select(r => (Mode: Db.Int(r["PayMode"]), Amount: Db.Dec(r["A"])))
                .Where(p => p.Amount != decimal.Zero).ToList();

            if (payments.Count == 0)
            {
                int pm;
                // A PaymentMode that is not a number counts as cash (0) for the whole total.
                payments.Add((int.TryParse(Db.Str(row["PaymentMode"]), out pm) ? pm : 0, total));
            }

            void Add(string m, decimal a)
            {
                // A mode can come from both a bill part and a receipt; their amounts are added
                // together.
                recv[m] = (recv.TryGetValue(m, out var v) ? v : decimal.Zero) + a;
            }

            // What came in by each money mode is a cap on a refund by it; a credit part
            // brought no money in.
            foreach (var p in payments.Where(p => p.Mode != 2))
                Add(ModeOf(p.Mode), p.Amount);

            // Receipts that paid this credit bill later count under the mode they came in by.
            if (Available28)
                foreach (DataRow r in read(
                    "SELECT L.PayMode, SUM(A.Amount) AS S FROM tblReceiptAlloc A"
                    + " INNER JOIN tblCustomerLedger L ON L.Token=A.Token"
                    + " WHERE A.TranID=? AND L.Kind='RECEIPT' GROUP BY L.PayMode", new object[] { tranId }).Rows)
                {
                    // A receipt mode outside RefundModes counts as cash.
                    var m = Db.Str(r["PayMode"]).ToUpperInvariant();
                    Add(RefundModes.Contains(m) ? m : "CASH", Db.Dec(r["S"]));
                }

            // What went back out, so nothing is given back twice by two modes.
            var out_ = new Dictionary<string, decimal>();

            // A part REPLACED by a cash refund no longer counts; the cash row that replaced it
            // does.
            if (Available30)
                foreach (DataRow r in read("SELECT PayMode, SUM(Amount) AS S FROM tblRefundPart WHERE TranID=?"
                                       + " AND (Status IS NULL OR Status<>'REPLACED') GROUP BY PayMode", new object[] { tranId }).Rows)
                    out_[Db.Str(r["PayMode"])] = Db.Dec(r["S"]);

            // Only modes that brought money in get a cap, so a refund by any other mode has a
            // limit of zero. They are listed in RefundModes order, and SuggestRefund fills them in
            // that order.
            var caps = recv.Select(kv =>
                {
                    out_.TryGetValue(kv.Key, out var r);
                    return new RefundCap(kv.Key, R2(kv.Value), R2(r));
                })
                .OrderBy(c => Array.IndexOf(RefundModes, c.Mode))
                .ToList();

            // A credit bill is paid LATER: the payment comes as a receipt on
            // the customer's account. What is still owed on this bill is the
            // unpaid credit a refund cancels first.
            decimal unpaid = 0;

            int customer = 0;

            // A bill whose credit went to several customers adds up what is still due to each; the
            // first one found is the customer of the refund.
            foreach (DataRow r in read("SELECT DISTINCT CustomerID FROM tblCustomerLedger WHERE TranID=? AND Kind='CREDIT SALE'", new object[] { tranId }).Rows)
            {
                var id = Db.Int(r["CustomerID"]);
                if (customer == 0) customer = id;
                // What is due comes from the customer's whole account, with unallocated receipts
                // paying the oldest bills first, so a bill that was paid later shows no unpaid
                // credit.
                unpaid += OpenCreditBills(read, id).FirstOrDefault(b => b.TranId == tranId)?.Due ?? decimal.Zero;
            }

            if (customer == 0) customer = Db.Int(row["CustomerID"]); // no credit row: the bill's own customer

            // A bill is fully reversed when it has a tblRefund row or nothing is left to refund; a
            // total of zero therefore counts as fully reversed.
            return new RefundState(tranId, billNo, total, R2(returned), R2(total - returned), R2(Math.Max(decimal.Zero, unpaid)), caps, customer,
                refunded || total - returned <= decimal.Zero);
        }

        /// <summary>What a return is worth: the goods, and the part of that which is tax.</summary>
        /// <remarks>
        /// Goods at their share of what the bill actually took in (see <see cref="ReturnableLine"/>),
        /// never more than is left to refund. An amount alone carries its pro-rata part of the
        /// bill's tax; the return that gives back everything left carries what is left of the tax.
        /// </remarks>
        public static (decimal Amount, decimal Tax) ValueOf(int tranId, IList<ReturnQty> qty, decimal amountOnly)
        {
            return ValueOf((Db)null, tranId, qty, amountOnly);
        }

        private static (decimal Amount, decimal Tax) ValueOf(Db db, int tranId, IList<ReturnQty> qty, decimal amountOnly)
        {
            var state = StateOf(db, tranId);
            var lines = ReturnableLines(db, tranId);
            var taxOfBill = lines.Sum(l => l.LineTax);

            // Lines with zero or negative quantities are dropped before modifiers are added.
            qty = (qty ?? new List<ReturnQty>()).Where(x => x.Qty > decimal.Zero)
                .ToList();

            // Modifier lines follow the dish they belong to.
            qty = db == null
                ? Db.Run(d => Modifiers.FollowLines(d, tranId, qty, lines))
                : Modifiers.FollowLines(db, tranId, qty, lines);

            if (qty.Count == 0)
            {
                if (amountOnly <= decimal.Zero) return (0, 0);

                // An amount alone carries tax in the ratio of the bill's tax to its total: 500 of
                // a 1000 bill with 100 tax carries 50.
                return (R2(Math.Min(amountOnly, state.Left)),
                    state.Total == decimal.Zero ? decimal.Zero : R2(Math.Min(amountOnly, state.Left) * taxOfBill / state.Total));
            }

            decimal goods = 0, tax = 0;
            foreach (var x in qty)
            {
                var l = lines.FirstOrDefault(y => y.DetailId == x.DetailId);
                // A detail id that is not on the bill adds nothing.
                if (l == null) continue;
                goods += l.ValueOf(x.Qty);
                tax += l.TaxOf(x.Qty);
            }

            // When this return empties every line, it takes all that is left and whatever tax
            // earlier returns did not take, so rounding across several returns does not leave
            // pennies behind.
            if (lines.All(l => l.Left - qty.Where(x => x.DetailId == l.DetailId).Sum(x => x.Qty) <= decimal.Zero))
            {
                var changed = Available30
                    ? Db.Dec(Reader(db)("SELECT SUM(Tax) AS T FROM tblReturn WHERE TranID=?", new object[] { tranId }).Rows[0]["T"])
                    : decimal.Zero;

                return (state.Left, R2(Math.Max(decimal.Zero, taxOfBill - changed)));
            }

            // The goods are capped at what is left, but the tax is not capped with them.
            return (R2(Math.Min(goods, state.Left)), R2(tax));
        }

        /// <summary>How a refund could be split between money-modes: the credit part first.</summary>
        /// <remarks>A credit bill (or any part of it unpaid) comes back out of the
        /// debt first, in the credit note the return writes; what is left over is
        /// split over the modes the money came in by, in the order of the refund
        /// modes, never more than came in on each.</remarks>
        public static (decimal Unpaid, List<RefundLine> Lines) SuggestRefund(int tranId, decimal amount)
        {
            var state = StateOf(tranId);
            // The unpaid credit is taken first: on a 300 refund with 200 unpaid, 200 is cancelled
            // and 100 is spread over the modes.
            var unpaid = Math.Min(amount, state.UnpaidCredit);
            var left = amount - unpaid;
            var lines = new List<RefundLine>();

            foreach (var c in state.Caps)
            {
                if (left <= decimal.Zero) break;
                var a = Math.Min(left, c.Left);
                if (a <= decimal.Zero) continue;
                // A cash or cheque line is done at once; a provider line is only requested until
                // someone confirms it.
                lines.Add(new RefundLine { Mode = c.Mode, Amount = a, DoneNow = !IsProvider(c.Mode) });
                left -= a;
            }

            // What no mode can carry is given back in cash.

            if (left > decimal.Zero) lines.Add(new RefundLine { Mode = "CASH", Amount = left, DoneNow = true });

            return (unpaid, lines);
        }

        public static bool Available
        {
            get
            {
                if (_available) return true;
                try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 7; }
                catch { _available = false; }
                return _available;
            }
        }

        public static bool Available26
        {
            get
            {
                if (_available26) return true;
                try { _available26 = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 8; }
                catch { _available26 = false; }
                return _available26;
            }
        }

        /// <summary>
        /// TranType 2 and 3 are the only kinds of bill that can be refunded; the same test is in
        /// WhyNoRefund and WhyLocked.
        /// </summary>
        public static string WhyNoReturn(int tranId)
        {
            var rows = Db.Read("SELECT BillNo, TranType FROM tblTranMaster WHERE ID=?", tranId);

            if (rows.Rows.Count == 0) return "The bill does not exist.";

            if (Db.Int(rows.Rows[0]["TranType"]) != 2
                && Db.Int(rows.Rows[0]["TranType"]) != 3)
                return "Only table and counter bills can be refunded.";

            if (StateOf(tranId).FullyReversed)
                return "Bill " + Db.Str(rows.Rows[0]["BillNo"]) + " has already been refunded in full.";

            return null;
        }

        /// <summary>Give back, take back or refund part of a bill a day (or several) after it was saved.</summary>
        /// <remarks>
        /// Everything a return changes, in ONE transaction: the return and its lines (the
        /// bill itself never changes), the unpaid credit cancelled on the customer's account,
        /// the refund parts by money mode, the goods put back in stock and the loyalty points
        /// taken back.
        /// </remarks>
        public static int Return(int tranId, string kind, IList<ReturnQty> qty, decimal amountOnly, IList<RefundLine> refund,
            string reason, string token, bool capByMethod = true)
        {
            if (!Available30) throw new InventoryException("The database has not been updated yet (update 11). Restart the EvnoRix Dine service.");

            // The approval flag lets a non-admin pass for the action approved; nothing in this
            // method clears it.
            if (!Users.IsAdmin && !ApprovedThisAction)

                throw new InventoryException("Only the administrator can refund a bill.");

            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)

                throw new InventoryException("Give the reason for the refund.");

            if (string.IsNullOrEmpty(token)) throw new InventoryException("The refund has no token.");

            if (kind != "FULL" && kind != "ITEMS" && kind != "AMOUNT")
                throw new InventoryException("Choose a full reversal, items returned or an amount.");

            var blocked = WhyNoReturn(tranId);

            if (blocked != null) throw new InventoryException(blocked);

            // The stock booking is brought up to date first, so ReturnToStock finds the bill's
            // stock rows when they exist.
            BillStock.SyncQuietly();

            // Bills saved on another PC are posted first, so the customer's account is
            // up to date. Best effort.

            try { Sync(); } catch { }

            // A refund line of zero carries nothing.

            refund = (refund ?? new List<RefundLine>()).Where(r => r.Amount != decimal.Zero).ToList();

            // Everything after the checks runs in one Db.Run, so a failure anywhere, including
            // FailIf, saves nothing.
            return Db.Run(db => ReturnCore(db, tranId, kind, qty, amountOnly, refund, reason, token, capByMethod));
        }

        /// <summary>Everything a return changes, on one open connection.</summary>
        private static int ReturnCore(Db db, int tranId, string kind, IList<ReturnQty> qty, decimal amountOnly,
            IList<RefundLine> refund, string reason, string token, bool capByMethod)
        {
            // The state is read again inside the transaction, because what the caller checked may
            // have changed since.
            var state = StateOf(db, tranId);

            if (state.FullyReversed)
                throw new InventoryException("Bill " + state.BillNo + " has already been refunded in full.");

            // The key joins id and trimmed bill number, for example "42|B-17"; the posting, refund
            // and stock tables all match rows on it.
            var key = Key(tranId, state.BillNo);

            // The lines go back totalled over the return, so the same line is not given
            // back twice on several small returns.

            var lines = ReturnableLines(db, tranId);
            var back = new List<ReturnQty>();
            decimal amt, tax;

            if (kind == "FULL")
            {
                // What one full reversal gives back: everything left per line. BackToStock
                // is what the caller arranged per line; a line it did not mention goes back
                // to stock.

                var stock = (qty ?? new List<ReturnQty>()).ToDictionary(x => x.DetailId, x => x.BackToStock);

                back = lines.Where(l => l.Left > decimal.Zero)
                    .Select(l => new ReturnQty(l.DetailId, l.Left, !stock.TryGetValue(l.DetailId, out var b) || b))
                    .ToList();
            }
            else if (kind == "ITEMS")
            {
                // Modifier lines follow the dish they belong to.

                qty = Modifiers.FollowLines(db, tranId, (qty ?? new List<ReturnQty>()).Where(x => x.Qty > decimal.Zero).ToList(), lines);

                // The lines are grouped, so two entries for the same line are added together
                // before they are checked against what is left.
                foreach (var g in (qty ?? new List<ReturnQty>()).Where(x => x.Qty != decimal.Zero).GroupBy(x => x.DetailId))
                {
                    var line = lines.FirstOrDefault(l => l.DetailId == g.Key) ?? throw new InventoryException("That line is not on this bill.");
                    var q = g.Sum(x => x.Qty);

                    if (q < decimal.Zero) throw new InventoryException("A returned quantity cannot be negative.");

                    if (q > line.Left) throw new InventoryException(line.Item + ": only " + line.Left.ToString("0.###")
                        + " of " + line.Sold.ToString("0.###") + " can still be returned (" + line.Returned.ToString("0.###") + " returned earlier).");

                    // The stock flag of the first entry in the group applies to the whole
                    // quantity.
                    back.Add(new ReturnQty(g.Key, q, g.First().BackToStock));
                }

                if (back.Count == 0) throw new InventoryException("Enter the quantity returned of at least one item.");
            }

            // This is a separate if: an ITEMS return falls into the last else.
            if (kind == "AMOUNT")
            {
                if (amountOnly <= decimal.Zero) throw new InventoryException("Enter the amount to refund.");

                if (amountOnly > state.Left)
                    throw new InventoryException("Only " + Stock.Money(state.Left) + " of this bill can still be refunded ("
                        + Stock.Money(state.Returned) + " refunded earlier).");

                (amt, tax) = ValueOf(db, tranId, null, amountOnly);
            }
            else if (kind == "FULL")
            {
                // A full reversal refunds exactly what is left, not the value of the lines, so the
                // rounding and service charge of the bill go back too.
                amt = state.Left; // exactly what is left to refund, tax and credit included
                (_, tax) = back.Count > 0 ? ValueOf(db, tranId, back, 0) : (0, 0);
            }
            else
            {
                (amt, tax) = ValueOf(db, tranId, back, 0);
            }

            if (amt <= decimal.Zero) throw new InventoryException("Nothing is left to refund on this bill.");

            var unpaid = Math.Min(amt, state.UnpaidCredit);
            var moneyPart = R2(amt - unpaid);

            foreach (var r in refund)
            {
                if (!RefundModes.Contains(r.Mode)) throw new InventoryException("Choose how the money is given back.");

                if (r.Amount < decimal.Zero) throw new InventoryException("A refund amount cannot be negative.");
            }

            // The comparison is rounded to two places, so refund lines that differ only below a
            // paisa still match.
            if (R2(refund.Sum(r => r.Amount)) != moneyPart)
            {
                throw new InventoryException(unpaid > decimal.Zero
                    ? Stock.Money(unpaid) + " cancels the unpaid credit of the bill; the refund lines must add up to the other " + Stock.Money(moneyPart)
                      + " (they add up to " + Stock.Money(refund.Sum(r => r.Amount)) + ")."
                    : "The refund lines must add up to " + Stock.Money(moneyPart) + " (they add up to " + Stock.Money(refund.Sum(r => r.Amount)) + ").");
            }

            // A mode gives back at most what came in by it and was not given back yet;
            // cash and the customer's account are not capped.

            if (capByMethod)
                foreach (var g in refund.Where(r => r.Mode != "CASH" && r.Mode != "ACCOUNT").GroupBy(r => r.Mode))
            {
                var cap = state.Caps.FirstOrDefault(c => c.Mode == g.Key);
                var allow = cap?.Left ?? decimal.Zero;

                if (g.Sum(r => r.Amount) > allow)
                    throw new InventoryException("Only " + Stock.Money(cap?.Received ?? decimal.Zero) + " came in by " + g.Key
                        + " for this bill (" + Stock.Money(cap?.Refunded ?? decimal.Zero) + " given back by it already): "
                        + "at most " + Stock.Money(allow) + " can go back by " + g.Key + ". Give the rest in cash or to the customer's account.");
            }

            if (refund.Any(r => r.Mode == "ACCOUNT") && state.CustomerId == 0)
                throw new InventoryException("The bill has no customer: an account adjustment needs one.");

            // The next number is MAX + 1 per bill. Two terminals can compute the same number, and
            // the duplicate error below is what catches that.
            var seq = Db.Int(db.Scalar("SELECT MAX(Seq) FROM tblReturn WHERE BillKey=?", key)) + 1;

            try
            {
                db.Exec("INSERT INTO tblReturn (TranID, BillKey, BillNo, Seq, ReturnDate, Kind, Amount, Tax, CreditCancelled, Reason, UserName, CreatedAt, Token, Terminal)"
                        + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    tranId, key, state.BillNo, seq, DateTime.Today, kind, amt, tax, unpaid, reason.Trim(), User, DateTime.Now, token, Environment.MachineName);
            }
            catch (Exception x) when (x.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Two PCs pressed the button at the same moment, each computing the same next seq. Nothing of the
                // second one was saved; it can open the bill again and see the first refund.

                throw new InventoryException("This refund has already been saved (or another refund of this bill was saved at the same moment). Open the bill again.");
            }

            var ret = db.LastId();

            foreach (var x in back)
            {
                var l = lines.First(y => y.DetailId == x.DetailId);

                // The condition is STOCK or WASTED; only STOCK lines go to ReturnToStock.
                db.Exec("INSERT INTO tblReturnLine (ReturnID, TranID, DetailID, ItemID, Qty, Amount, Tax, [Condition])"
                        + " VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                    ret, tranId, x.DetailId, l.ItemId, (double)x.Qty, l.ValueOf(x.Qty), l.TaxOf(x.Qty), x.BackToStock ? "STOCK" : "WASTED");
            }

            // The credit is given back first - on the customer's account (it is debt
            // that no longer exists). A credit bill with two customers gives it back
            // to each of them.

            decimal left = unpaid;
            int lineNo = 0;

            if (unpaid > decimal.Zero)
            {
                foreach (DataRow r in db.Query("SELECT DISTINCT CustomerID FROM tblCustomerLedger WHERE TranID=? AND Kind='CREDIT SALE'", tranId).Rows)
                {
                    var customer = Db.Int(r["CustomerID"]);

                    // Its share of what is still owed, each bill first in first out - a fully
                    // paid bill of the same customer is never credited a second time.

                    var mine = OpenCreditBills(db.Query, customer).FirstOrDefault(b => b.TranId == tranId)?.Due ?? decimal.Zero;
                    var s = Math.Min(left, mine);

                    if (s <= decimal.Zero) continue;

                    db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'BILL CANCELLED', ?, ?, 0, ?, '', ?, ?, ?, ?)",
                        customer, DateTime.Today, tranId, state.BillNo, s,
                        "Bill " + state.BillNo + " refund " + seq + ": unpaid credit cancelled", User, DateTime.Now, "XR|" + ret + "|" + customer);

                    left -= s;
                }

                // One CREDIT NOTE part holds the whole unpaid amount, so the parts add up to the
                // return amount even when several customers shared the credit.
                AddRefund(db, tranId, key, ret, ref lineNo, "CREDIT NOTE", unpaid, "DONE", "");
            }

            // Each refund line: a provider refund made now is confirmed, otherwise it is
            // requested; an ACCOUNT line is credited to the customer's account.

            foreach (var r in refund)
            {
                // Non-provider modes, ACCOUNT among them, are DONE at once; DoneDate is set only
                // for DONE and CONFIRMED parts.
                var status = IsProvider(r.Mode) ? (r.DoneNow ? "CONFIRMED" : "REQUESTED") : "DONE";

                AddRefund(db, tranId, key, ret, ref lineNo, r.Mode, r.Amount, status, r.Reference);

                if (r.Mode == "ACCOUNT")
                    db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'REFUND TO ACCOUNT', ?, ?, 0, ?, 'ACCOUNT', ?, ?, ?, ?)",
                        state.CustomerId, DateTime.Today, tranId, state.BillNo, r.Amount, "Bill " + state.BillNo + " refund " + seq + ": credited to the account", User, DateTime.Now, "XA|" + ret + "|" + lineNo);
            }

            // The goods given back are put back in stock.

            var stockRows = ReturnToStock(db, key, tranId, state.BillNo, ret, back.Where(x => x.BackToStock).ToList(), lines, reason.Trim());

            // The loyalty points of the bill go back in proportion to how much of it is
            // refunded in all, capped at the whole bill.

            TakeBackPoints(db, key, tranId, state.BillNo, ret, state.Total == decimal.Zero ? decimal.One : Math.Min(decimal.One, (state.Returned + amt) / state.Total));

            // This is measured against the state read before this return.
            var complete = state.Left - amt <= decimal.Zero;

            // A bill refunded to the end gets its tblRefund row, by the modes the money
            // went back by, and its posting is marked reversed.
            if (complete) {
                // The modes are read after this return's parts are written, so this return's modes
                // are included.
                var modes = db.Query("SELECT DISTINCT PayMode FROM tblRefundPart WHERE TranID=? AND (Status IS NULL OR Status<>'REPLACED')", tranId)
                    .Rows.Cast<DataRow>().Select(r => Db.Str(r["PayMode"])).ToList();
                db.Exec(
                    "INSERT INTO tblRefund (TranID, BillKey, BillNo, RefundDate, Amount, PayMode, Reason, UserName, CreatedAt)"
                    + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    tranId, key, state.BillNo, DateTime.Today, state.Total,
                    modes.Count == 1 ? modes[0] : "SPLIT", reason.Trim(), User, DateTime.Now);
                // Once the posting is marked reversed, Sync does not post it again, and a later
                // TakeBack finds nothing to do.
                db.Exec("UPDATE tblBillPost SET ReversedAt=? WHERE BillKey=? AND ReversedAt IS NULL", DateTime.Now, key);
            }

            var amounts = string.Join(" + ", new[] { unpaid > decimal.Zero ? "credit cancelled " + Stock.Money(unpaid) : null }
                .Where(v => v != null)
                .Concat(refund.Select(r => r.Mode + " " + Stock.Money(r.Amount) + (IsProvider(r.Mode) && !r.DoneNow ? " requested" : ""))));

            Stock.Audit(db, complete ? "BILL REFUNDED" : "BILL RETURN", "BILL", tranId, "Bill " + state.BillNo + " refund " + seq + " (" + kind + "): " + Stock.Money(amt)
                                                                                        + " - " + amounts + "; " + back.Count + " line(s), " + stockRows + " stock row(s); reason: " + reason.Trim());

            // The simulated failure comes after every write, so a test shows that the whole return
            // is rolled back.
            FailIf("RETURN");
            return ret;
        }

        /// <summary>Puts the ingredients of the lines given back into stock again, for a bill whose stock was booked.</summary>
        private static int ReturnToStock(Db db, string key, int tranId, string billNo, int ret, List<ReturnQty> back, List<ReturnableLine> lines, string reason)
        {
            // Stock goes back only for a bill whose stock was booked and has not been reversed.
            if (!BillStock.Available || back.Count == 0) return 0;

            if (db.Query("SELECT BillKey FROM tblBillStock WHERE BillKey=? AND ReversedAt IS NULL", key).Rows.Count == 0) return 0;

            var units = Units.All();
            int rows = 0;

            foreach (var x in back)
            {
                var l = lines.First(y => y.DetailId == x.DetailId);
                var raw = new Dictionary<int, decimal>();

                // A combo line comes back as the items it was sold with, in proportion to what is returned.
                var parts = Combos.SoldWith(db, x.DetailId);
                IEnumerable<(int Item, decimal Qty)> items = parts == null
                    ? new[] { (l.ItemId, x.Qty) }
                    : parts.Select(kv => (kv.Key, kv.Value * x.Qty / l.Sold));

                foreach (var (item, qty) in items)
                    foreach (var n in Ingredients(db, units, item, qty))
                        raw[n.Key] = (raw.TryGetValue(n.Key, out var o) ? o : decimal.Zero) + n.Value;

                foreach (var kv in raw)
                {
                    var itemId = kv.Key;
                    // Rounded to six places, so tiny leftovers from the ratios are dropped.
                    var q = Math.Round(kv.Value, 6);
                    if (q <= decimal.Zero) continue;

                    // At the rate the sale took it out, or the average rate when that is not found.
                    var sale = db.Query("SELECT TOP 1 Rate FROM tblStockLedger WHERE Kind='SALE' AND (Token=? OR Token LIKE ?)",
                        $"SALE|{key}|{itemId}", $"SALE|{key}|{itemId}|%");
                    var rate = sale.Rows.Count > 0 ? Db.Dec(sale.Rows[0]["Rate"]) : Stock.AverageRate(db, itemId);
                    var note = "returned: " + reason;

                    db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token)"
                            + " VALUES (?, ?, 'SALE REVERSAL', 'BILL', ?, ?, ?, 0, ?, ?, ?, ?, ?, ?)",
                        itemId, DateTime.Today, tranId, billNo, q, (double)rate, Math.Round(q * rate, 2, MidpointRounding.AwayFromZero),
                        ClsUtility.LoginAutoID, DateTime.Now, note.Length > 255 ? note.Substring(0, 255) : note, $"RET|{ret}|{x.DetailId}|{itemId}");
                    rows++;
                }
            }

            if (rows > 0)
                Stock.Audit(db, "BILL STOCK RETURNED", "BILL", tranId,
                    $"Bill {billNo} refund: the ingredients of the items returned to stock were put back ({rows} row(s))");

            return rows;
        }

        /// <summary>What one item is in stock terms: itself for a raw material or a finished good, otherwise its recipe.</summary>
        private static Dictionary<int, decimal> Ingredients(Db db, List<Unit> units, int item, decimal qty)
        {
            var result = new Dictionary<int, decimal>();
            var row = db.Query("SELECT * FROM tblItem WHERE ID=?", item).Rows.Cast<DataRow>().FirstOrDefault();

            // A raw material or finished good is stocked as itself, but only when Combos is
            // available; otherwise it goes through the recipe.
            if (row != null && Combos.Available && (Db.Int(row["RawMaterial"]) == 1 || Db.Str(row["StockMode"]) == "FINISHED"))
            {
                var unit = Units.Find(units, Db.Str(row["ItemUnit"]));
                // An item whose unit is unknown puts nothing back.
                if (unit != null && unit.Known) result[item] = Units.ToBase(qty, unit);
                return result;
            }

            foreach (DataRow r in db.Query("SELECT R.RawItemID, R.Qty, R.Unit, I.ItemUnit FROM tblRecipe R, tblItem I WHERE R.RawItemID=I.ID AND R.MenuItemID=?", item).Rows)
            {
                var raw = Db.Int(r["RawItemID"]);
                var stockUnit = Units.Find(units, Db.Str(r["ItemUnit"]));
                var recipeUnit = Units.Find(units, Db.Str(r["Unit"]));

                // A recipe row with a unit that cannot be found is skipped.
                if (stockUnit == null || !stockUnit.Known || recipeUnit == null) continue;

                result[raw] = (result.TryGetValue(raw, out var v) ? v : decimal.Zero)
                              + Units.ToBase(Units.Convert(Db.Dec(r["Qty"]), recipeUnit, stockUnit), stockUnit) * qty;
            }

            return result;
        }

        /// <summary>Takes back the points the bill gave (and gives back those it used) up to the fraction refunded in all.</summary>
        private static void TakeBackPoints(Db db, string key, int tranId, string billNo, int ret, decimal fraction)
        {
            var customers = new HashSet<int>();

            foreach (var prefix in new[] { "RD|", "EA|" })
            {
                // This matches the bill's own row and its per-share rows (key#...). It leaves out
                // rows whose token already has a reversal stamp (#...|...), but a plain key row
                // with a stamp still matches.
                foreach (DataRow r in db.Query("SELECT * FROM tblLoyalty WHERE Token=? OR (Token LIKE ? AND Token NOT LIKE ?)",
                             prefix + key, prefix + key + "#%", prefix + key + "#%|%").Rows)
                {
                    var id = Db.Int(r["ID"]);
                    var points = Db.Dec(r["Points"]);

                    // What earlier returns of the bill already took back of this row.
                    var taken = -Db.Dec(db.Scalar("SELECT SUM(Points) FROM tblLoyalty WHERE Token LIKE ?", $"XL|{id}|%"));
                    // A whole refund takes back the exact points, without rounding.
                    var change = (fraction >= decimal.One ? points : R2(points * fraction)) - taken;

                    // A redeem row has negative points, so its change is negative and the points
                    // used are given back.
                    if (change == decimal.Zero) continue;

                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'TAKEN BACK', ?, ?, ?, 0, ?, ?, ?, ?)",
                        Db.Int(r["CustomerID"]), DateTime.Today, tranId, billNo, -(double)change,
                        $"Bill {billNo} refunded ({fraction:P0} of it in all)", User, DateTime.Now, $"XL|{id}|{ret}");

                    customers.Add(Db.Int(r["CustomerID"]));
                }
            }

            foreach (var c in customers) SyncLegacyPoints(db, c);
        }

        /// <summary>The refund parts of one bill, or every provider refund still requested or failed.</summary>
        public static List<RefundPartRow> RefundParts30(int tranId = 0)
        {
            if (!Available30) return new List<RefundPartRow>();

            var rows = tranId > 0
                ? Db.Read("SELECT P.*, R.BillNo FROM tblRefundPart P LEFT JOIN tblReturn R ON P.ReturnID=R.ID WHERE P.TranID=? ORDER BY P.ReturnID, P.[LineNo]", tranId)
                : Db.Read("SELECT P.*, R.BillNo FROM tblRefundPart P LEFT JOIN tblReturn R ON P.ReturnID=R.ID WHERE P.Status IN ('REQUESTED','FAILED') ORDER BY P.CreatedAt, P.ID");

            return rows.Rows.Cast<DataRow>()
                .Select(r => new RefundPartRow(
                    Db.Int(r["ID"]), Db.Int(r["ReturnID"]), Db.Int(r["TranID"]), Db.Str(r["BillNo"]), Db.Str(r["PayMode"]),
                    Db.Dec(r["Amount"]), Db.Str(r["Reference"]), Db.Str(r["Status"]), Db.Str(r["Error"]), Db.Int(r["Attempts"]),
                    r["CreatedAt"] is DateTime created ? created : DateTime.MinValue))
                .ToList();
        }

        /// <summary>Moves a provider refund on: confirmed, failed, tried again, or given in cash instead.</summary>
        public static void ResolveRefund(int partId, string action, string text)
        {
            if (!Available30) throw new InventoryException("The database has not been updated yet (update 11).");

            if (!Users.IsAdmin && !ApprovedThisAction)
                throw new InventoryException("Only the administrator can change a refund.");

            text = (text ?? "").Trim();

            Db.Run(db =>
            {
                var part = db.Query("SELECT * FROM tblRefundPart WHERE ID=?", partId).Rows.Cast<DataRow>().FirstOrDefault()
                           ?? throw new InventoryException("The refund does not exist.");

                var status = Db.Str(part["Status"]);
                var mode = Db.Str(part["PayMode"]);
                var tranId = Db.Int(part["TranID"]);
                var billNo = Db.Str(db.Scalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", tranId));

                // Moves the part on only from the statuses given: another PC may have moved it first.
                void Move(string from, string set, params object[] args)
                {
                    var all = args.ToList();
                    all.Add(partId);

                    // The status test in the WHERE clause makes the change conditional: if another
                    // terminal already moved the part, no row is updated and this throws.
                    if (db.Exec($"UPDATE tblRefundPart SET {set}, UpdatedAt=Now() WHERE ID=? AND Status IN ({from})", all.ToArray()) != 1)
                        throw new InventoryException("This refund was changed meanwhile (on another PC?). Open it again.");
                }

                switch (action)
                {
                    case "CONFIRM":
                        if (status != "REQUESTED" && status != "FAILED")
                            throw new InventoryException("This refund is " + status + "; only a requested or failed refund can be confirmed.");

                        if (text.Length < 3) throw new InventoryException("Enter the provider's refund reference.");

                        Move("'REQUESTED','FAILED'", "Status='CONFIRMED', Reference=?, DoneDate=?, [Error]=''",
                            text.Length > 60 ? text.Substring(0, 60) : text, DateTime.Today);
                        break;

                    case "FAIL":
                        if (status != "REQUESTED")
                            throw new InventoryException("This refund is " + status + "; only a requested refund can fail.");

                        if (text.Length < 3) throw new InventoryException("Enter what the provider said (the error).");

                        Move("'REQUESTED'", "Status='FAILED', [Error]=?", text.Length > 255 ? text.Substring(0, 255) : text);
                        break;

                    case "RETRY":
                        if (status != "FAILED")
                            throw new InventoryException("This refund is " + status + "; only a failed refund is tried again.");

                        Move("'FAILED'", "Status='REQUESTED', Attempts=Attempts+1");
                        break;

                    case "CASH":
                        if (status != "FAILED" && status != "REQUESTED")
                            throw new InventoryException("This refund is " + status + "; only a requested or failed refund can be given in cash instead.");

                        // The provider part is kept as REPLACED, so it no longer counts, and a
                        // DONE cash part for the same amount is added to the same return.
                        Move("'REQUESTED','FAILED'", "Status='REPLACED'");

                        var lineNo = Db.Int(db.Scalar("SELECT MAX([LineNo]) FROM tblRefundPart WHERE ReturnID=?", Db.Int(part["ReturnID"]))) + 1;

                        db.Exec("INSERT INTO tblRefundPart (TranID, BillKey, PayMode, Amount, CreatedAt, UserName, ReturnID, MethodID, Reference, Status, [LineNo], DoneDate, Attempts, UpdatedAt)"
                                + " VALUES (?, ?, 'CASH', ?, ?, ?, ?, 0, ?, 'DONE', ?, ?, 1, ?)",
                            tranId, Db.Str(part["BillKey"]), Db.Dec(part["Amount"]), DateTime.Now, User, Db.Int(part["ReturnID"]),
                            $"instead of {mode} refund #{partId}", lineNo, DateTime.Today, DateTime.Now);

                        // A whole-bill refund listed by the replaced mode now has more than one
                        // mode.
                        if (Db.Str(db.Scalar("SELECT PayMode FROM tblRefund WHERE TranID=?", tranId)) == mode)
                            db.Exec("UPDATE tblRefund SET PayMode='SPLIT' WHERE TranID=?", tranId);
                        break;

                    default:
                        throw new InventoryException("Unknown action.");
                }

                Stock.Audit(db, "REFUND " + action, "BILL", tranId,
                    $"Bill {billNo}: {mode} refund {Stock.Money(Db.Dec(part["Amount"]))} ({status} -> {action}){(text != "" ? ": " + text : "")}");
            });
        }

        public static string WhyNoRefund(int tranId)
        {
            // With update 11 a bill can be given back in parts - a refund is one
            // part of that, validated by WhyNoReturn. The whole-bill REFUNDED lock
            // stays for an old copy of the database, where a bill is refunded
            // whole only.

            if (Available30) return WhyNoReturn(tranId);

            var rows = Db.Read("SELECT BillNo, TranType FROM tblTranMaster WHERE ID=?", tranId);

            if (rows.Rows.Count == 0) return "The bill does not exist.";

            if (Db.Int(rows.Rows[0]["TranType"]) != 2 && Db.Int(rows.Rows[0]["TranType"]) != 3)
                return "Only table and counter bills can be refunded.";

            // Before update 11, one tblRefund row locks the bill.
            if (Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblRefund WHERE TranID=?", tranId)) > 0)
                return "Bill " + Db.Str(rows.Rows[0]["BillNo"]) + " has already been refunded.";

            return null;
        }

        public static bool Available28
        {
            get
            {
                if (_available28) return true;
                try { _available28 = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 10; }
                catch { _available28 = false; }
                return _available28;
            }
        }

        private static string RefundMode(int payMode)
        {
            switch (payMode)
            {
                case 0: return "CASH";
                case 1: return "CARD";
                case 4: return "UPI";
                case 3: return "CHEQUE";
                case 2: return "CREDIT NOTE";
                case 6: return "OTHER";
                default: return "CASH";
            }
        }

        public static readonly string[] RefundModes = { "CASH", "UPI", "CARD", "CHEQUE", "OTHER", "ACCOUNT" };

        /// <summary>
        /// What a bill was paid with, as the money ways a refund can be given back (a
        /// bill paid half in cash and half on card has its refund come back the same
        /// two ways). A bill paid whole - with the mode on the bill and nothing in the
        /// payment table - refunds the way chosen, or as a credit note for a credit bill.
        /// </summary>
        public static List<(string Mode, decimal Amount)> RefundParts(int tranId, string chosen)
        {
            var bill = Db.Read("SELECT PaymentMode, GrandTotal FROM tblTranMaster WHERE ID=?", tranId).Rows[0];

            var parts = Db.Read("SELECT PayMode, SUM(Amount) AS A FROM tblBillPayment WHERE TranID=? GROUP BY PayMode", tranId)
                .Rows.Cast<DataRow>()
                .Select(r => (Mode: Db.Int(r["PayMode"]), Amount: Db.Dec(r["A"])))
                .Where(p => p.Amount != decimal.Zero).ToList();

            if (parts.Count == 0)
            {
                int pm;
                parts.Add((int.TryParse(Db.Str(bill["PaymentMode"]), out pm) ? pm : 0, Db.Dec(bill["GrandTotal"])));
            }

            // A bill paid one way refunds by the mode chosen, except credit, which becomes a
            // credit note.
            if (parts.Count == 1) return new List<(string, decimal)> { (parts[0].Mode == 2 ? "CREDIT NOTE" : chosen, parts[0].Amount) };

            // A bill paid several ways: one part per refund mode.
            return parts.GroupBy(p => RefundMode(p.Mode)).Select(g => (g.Key, g.Sum(p => p.Amount))).ToList();
        }

        public static DataTable RefundsByMode(DateTime from, DateTime toExclusive)
        {
            var t = new DataTable();
            t.Columns.Add("PayMode");
            t.Columns.Add("Amt", typeof(decimal));
            t.Columns.Add("N", typeof(int));

            // Before update 7 there are no refund tables, so the table comes back empty.
            if (!Available) return t;

            var sums = new Dictionary<string, (decimal Amount, int Count)>(StringComparer.OrdinalIgnoreCase);

            void Add(string mode, decimal a)
            {
                var v = sums.TryGetValue(mode, out var x) ? x : (decimal.Zero, 0);
                sums[mode] = (v.Item1 + a, v.Item2 + 1);
            }

            // After update 11 a part is counted on the day it was done; requested and failed parts
            // are not counted. The count column counts parts, not bills.
            if (Available30)
            {
                // With update 11 a refund counts on the day each part was given back
                // (done or confirmed).
                foreach (DataRow r in Db.Read("SELECT PayMode, Amount FROM tblRefundPart WHERE Status IN ('DONE','CONFIRMED') AND DoneDate>=? AND DoneDate<?",
                    from.Date, toExclusive).Rows) Add(Db.Str(r["PayMode"]), Db.Dec(r["Amount"]));

                foreach (var kv in sums)
                    t.Rows.Add(kv.Key, kv.Value.Amount, kv.Value.Count);

                return t;
            }

            var whole = Db.Read("SELECT BillKey, PayMode, Amount FROM tblRefund WHERE RefundDate>=? AND RefundDate<?", from.Date, toExclusive);
            var parts = Available28 ? Db.Read("SELECT P.BillKey, P.PayMode, P.Amount FROM tblRefundPart P, tblRefund R WHERE P.BillKey=R.BillKey AND R.RefundDate>=? AND R.RefundDate<?",
                from.Date, toExclusive).Rows.Cast<DataRow>().ToList() : new List<DataRow>();
            // A bill with refund parts is counted by its parts only, so its whole row would not
            // count it a second time.
            var inParts = parts.Select(p => Db.Str(p["BillKey"])).ToHashSet();

            foreach (DataRow r in whole.Rows)
                if (!inParts.Contains(Db.Str(r["BillKey"]))) Add(Db.Str(r["PayMode"]), Db.Dec(r["Amount"]));

            foreach (var r in parts)
                Add(Db.Str(r["PayMode"]), Db.Dec(r["Amount"]));

            foreach (var kv in sums) t.Rows.Add(kv.Key, kv.Value.Amount, kv.Value.Count);
            return t;
        }

        /// <summary>Give the bill back whole: the unpaid credit (if any) is written off and the paid money given back.</summary>
        /// <remarks>
        /// With update 11 this is a full return of what is left, split the way the money came in.
        /// </remarks>
        public static decimal Refund(int tranId, string reason, string mode)
        {
            if (!Available) throw new InventoryException("The database has not been updated yet (update 7).");

            if (!Users.IsAdmin && !ApprovedThisAction)

                throw new InventoryException("Only the administrator can refund a bill.");

            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)

                throw new InventoryException("Give the reason for the refund.");

            var blocked = WhyNoRefund(tranId);

            if (blocked != null) throw new InventoryException(blocked);

            if (Available30)
            {
                // A mode other than cash, UPI or card becomes cash.
                if (!new[] { "CASH", "UPI", "CARD" }.Contains(mode)) mode = "CASH";

                var state = StateOf(tranId);
                var suggested = SuggestRefund(tranId, state.Left);

                // When the money came in by one way only and one line gives it back, it
                // goes back the way chosen here; otherwise the suggested split is kept.

                var cash = state.Caps.Count(c => c.Received > decimal.Zero) == 1 && suggested.Lines.Count == 1;

                if (cash) suggested.Lines[0].Mode = mode;

                // Marked done, so provider parts are CONFIRMED at once, not left requested.
                foreach (var r in suggested.Lines) r.DoneNow = true;

                // The ticks make the token different on each call.
                Return(tranId, "FULL", null, decimal.Zero, suggested.Lines, reason, "FULL|" + tranId + "|" + DateTime.Now.Ticks, false);
                // This returns what was left before the return, which includes the unpaid credit
                // cancelled.
                return state.Left;
            }

            var row = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId).Rows[0];
            var billNo = Db.Str(row["BillNo"]);
            var key = Key(tranId, billNo);
            decimal amount = Db.Dec(row["GrandTotal"]);

            // A credit bill is refunded as a credit note.

            if (Db.Str(row["PaymentMode"]) == "2") mode = "CREDIT NOTE";
            else if (!new[] { "CASH", "UPI", "CARD" }.Contains(mode)) throw new InventoryException("Choose how the money is given back.");

            var parts = RefundParts(tranId, mode);

            if (parts.Count > 1) mode = "SPLIT";
            else mode = parts[0].Mode;

            Db.Run(db =>
            {
                try
                {
                    db.Exec("INSERT INTO tblRefund (TranID, BillKey, BillNo, RefundDate, Amount, PayMode, Reason, UserName, CreatedAt)"
                            + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        tranId, key, billNo, DateTime.Today, amount, mode, reason.Trim(), User, DateTime.Now);
                }
                catch (Exception x)
                    when (x.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The duplicate is taken to mean this bill was refunded already, on this
                    // terminal or another.
                    throw new InventoryException("Bill " + billNo + " has already been refunded.");
                }

                // Each mode the bill came in by is written as its own refund part,
                // so the refunds of the day add up by mode.
                if (Available28)
                    foreach (var p in parts)
                        db.Exec("INSERT INTO tblRefundPart (TranID, BillKey, PayMode, Amount, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?)",
                            tranId, key, p.Mode, p.Amount, DateTime.Now, User);

                // The stock of the bill is put back.
                BillStock.Rebook(db, tranId, billNo, "bill refunded", false);

                // The money went back, so the loyalty points and the credit the bill gave go back too.
                TakeBack(db, key, tranId, billNo, "refunded", true);

                Stock.Audit(db, "BILL REFUNDED", "BILL", tranId, "Bill " + billNo + ": " + Stock.Money(amount)
                                                                  + " - " + string.Join(" + ", parts.Select(p => p.Mode + " " + Stock.Money(p.Amount))) + "; reason: " + reason.Trim());
            });

            return amount;
        }

        /// <summary>A refund already recorded against the bill. Read inside the work transaction.</summary>
        internal static bool IsRefunded(Db db, int tranId)
        {
            return Available && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblRefund WHERE TranID=?", tranId)) > 0;
        }

        /// <summary>Print a copy of the bill again.</summary>
        public static void PrintDuplicate(int tranId)
        {
            PrintSaved(tranId, true);
        }

        /// <summary>
        /// Print the saved bill on the receipt printer; a failure comes back as an
        /// <see cref="InventoryException"/> with the printer's message.
        /// </summary>
        public static PrintOutcome PrintSaved(int tranId, bool duplicate)
        {
            var outcome = PrintCenter.Receipt(tranId, duplicate, null, 1);
            if (!outcome.Ok) throw new InventoryException(outcome.Message);
            return outcome;
        }


        private static void AddRefund(Db db, int tranId, string key, int ret, ref int lineNo, string mode, decimal amount, string status, string reference)
        {
            db.Exec("INSERT INTO tblRefundPart (TranID, BillKey, PayMode, Amount, CreatedAt, UserName, ReturnID, MethodID, Reference, Status, [LineNo], DoneDate, Attempts, UpdatedAt)"
                    + " VALUES (?, ?, ?, ?, ?, ?, ?, 0, ?, ?, ?, ?, 1, ?)",
                tranId, key, mode, amount, DateTime.Now, User, ret, (reference ?? "").Trim().Length > 60 ? (reference ?? "").Trim().Substring(0, 60) : (reference ?? "").Trim(),
                status, ++lineNo, status == "DONE" || status == "CONFIRMED" ? (object)DateTime.Today : DBNull.Value, DateTime.Now);
        }

        /// <summary>
        /// Money is rounded half away from zero: 2.345 becomes 2.35.
        /// </summary>
        internal static decimal R2(decimal v)
        {
            return Math.Round(v, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The key of a bill in the posting, refund and ledger tables.</summary>
        internal static string Key(int id, string billNo)
        {
            // A null bill number is treated as empty, so the key becomes "id|".
            return id + "|" + (billNo ?? "").Trim();
        }

        private static string User
        {
            get { return ClsUtility.UserName ?? ""; }
        }

        public static string PayName(string code)
        {
            switch (code)
            {
                case "0": return "Cash";
                case "1": return "Card";
                case "2": return "Credit";
                case "3": return "Cheque";
                case "4": return "UPI";
                case "5": return "Split";
                case "6": return "Other";
                default: return "Not recorded";
            }
        }

        internal static double Dbl(object v)
        {
            return v == null || v == DBNull.Value ? 0 : Convert.ToDouble(v, Inv);
        }
    }
}
