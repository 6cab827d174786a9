/*
 * Turns the open, un-billed KOT lines of a dine-in table into several saved bills, split equally
 * by shares, item by item by quantity, or by tax category. The dialog-side methods read the
 * running tables and their order, build the bills or shares and check each one. Finalize then
 * re-checks everything, writes every bill with its lines, payments, points and stock copy in a
 * single OleDb transaction, and closes the KOTs and frees the table. All bills of one split carry
 * the ID of the first bill as ParentOrderID, and a token in tblSplitRun keeps the same split from
 * being saved twice.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory
{
    /// <summary>Splits the open KOT order of a table into several bills.</summary>
    /// <remarks>
    /// Every bill is an ordinary saved bill with its own number, GST rows and payment.
    /// All of them point at the first bill of the split through ParentOrderID.
    /// </remarks>
    public static class SplitBills
    {
        /// <summary>Testing only: throws as soon as the first bill of a split has been written.</summary>
        internal static bool FailAfterFirstBill;
        /// <summary>
        /// Keeps number conversions and formatting independent of the machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Null and DBNull read as 0, so an empty rate, discount or tax column never throws.
        /// </summary>
        private static double D(object v) { return v == null || v == System.DBNull.Value ? 0 : System.Convert.ToDouble(v, Inv); }

        /// <summary>The tables that still have an open KOT, with nothing billed yet.</summary>
        public static DataTable RunningTables()
        {
            // The join yields one row per un-billed detail line, so DISTINCT leaves each table
            // once. TableStatus=0 marks a KOT that is still open.
            return Db.Read("SELECT DISTINCT T.ID, T.TableName FROM tblTableName T, tblTranMaster M, tblTranDetail D "
                + "WHERE M.TableIDNo=T.ID AND D.TranID=M.ID AND M.TranType=1 AND M.TableStatus=0 "
                + "AND (D.isbilled IS NULL OR D.isbilled=0) ORDER BY T.TableName");
        }

        /// <summary>The order of a table, with everything still un-billed on it.</summary>
        public static List<SplitItem> Order(int tableId)
        {
            // When HasS8 is false the other-tax columns are neither selected nor read, and those
            // fields stay 0 and empty.
            bool s8 = Taxes.HasS8;
            return Db.Read("SELECT D.ID, D.TranID, M.BillNo, D.ItemID, I.ItemName, D.Qty, D.Rate, D.DiscountPer, "
                    + "D.CGSTPer, D.SGSTPer, D.IGSTPer" + (s8 ? ", D.OtherTaxPer, D.OtherTaxUnit, D.OtherTaxName" : "")
                    + " FROM tblTranDetail D, tblTranMaster M, tblItem I WHERE D.TranID=M.ID AND D.ItemID=I.ID "
                    + "AND M.TranType=1 AND M.TableStatus=0 AND M.TableIDNo=? AND (D.isbilled IS NULL OR D.isbilled=0) "
                    + "ORDER BY D.ID", tableId)
                .Rows.Cast<DataRow>()
                .Select(r => new SplitItem
                {
                    DetailId = Db.Int(r["ID"]),
                    KotTranId = Db.Int(r["TranID"]),
                    KotNo = Db.Str(r["BillNo"]),
                    ItemId = Db.Int(r["ItemID"]),
                    Name = Db.Str(r["ItemName"]),
                    Qty = Db.Int(r["Qty"]),
                    Rate = D(r["Rate"]),
                    DiscPer = D(r["DiscountPer"]),
                    Cgst = D(r["CGSTPer"]),
                    Sgst = D(r["SGSTPer"]),
                    Vat = D(r["IGSTPer"]),
                    OtherPer = s8 ? D(r["OtherTaxPer"]) : 0,
                    OtherUnit = s8 ? D(r["OtherTaxUnit"]) : 0,
                    OtherName = s8 ? Db.Str(r["OtherTaxName"]) : ""
                })
                .ToList();
        }

        /// <summary>Equal split: the bill is never divided, only charged once per share.</summary>
        public static (SplitBill Invoice, List<SplitBill> Shares) Equal(List<SplitItem> order, int shares)
        {
            // Share counts outside 2 to 20 are refused before anything is built.
            if (shares < 2 || shares > 20) throw new InventoryException("Split equally between 2 and 20 shares.");
            var invoice = new SplitBill { No = 1 };
            // The single invoice holds every line at its full quantity. The shares get no lines
            // and are numbered 1 to n; they carry only payment, customer and points.
            foreach (var i in order) invoice.Lines.Add(new SplitLine(i, i.Qty));
            var list = Enumerable.Range(1, shares).Select(n => new SplitBill { No = n }).ToList();
            return (invoice, list);
        }

        /// <summary>
        /// The charge of EACH share of an equal split, after the points used on it.
        /// </summary>
        public static List<decimal> ShareAmounts(SplitBill invoice, IList<SplitBill> shares)
        {
            // Points are summed across all shares, so the invoice's payable is worked out once for
            // the whole table.
            decimal points = shares.Sum(s => s.PointsValue);
            decimal payable = Loyalty.Payable(invoice.Exact, points);
            // The amount before points is what gets divided. Each share then has only its own
            // points subtracted, so points used on one share lower only that share's charge.
            List<decimal> before = Loyalty.Shares(payable + points, shares.Count);
            return shares.Select((s, i) => before[i] - s.PointsValue).ToList();
        }

        /// <summary>Item-wise split: the lines are divided by quantity, never by amount.</summary>
        /// <remarks>Every ordered quantity must go to exactly one bill; a bill with nothing on it throws.</remarks>
        public static List<SplitBill> ItemWise(List<SplitItem> order, int bills, IDictionary<int, int[]> alloc)
        {
            // Bill counts outside 2 to 10 are refused.
            if (bills < 2 || bills > 10) throw new InventoryException("Split into 2 to 10 bills.");
            var list = Enumerable.Range(1, bills).Select(n => new SplitBill { No = n }).ToList();
            foreach (var i in order)
            {
                // A line with no allocation entry counts as all zeros, so unless its quantity is 0
                // it fails the check below as not given to any bill.
                int[] q = alloc.TryGetValue(i.DetailId, out var v) ? v : new int[bills];
                if (q.Length != bills) throw new InventoryException("The allocation does not match the bills.");
                if (q.Any(x => x < 0)) throw new InventoryException(i.Name + ": a quantity cannot be negative.");
                int sum = q.Sum();
                // Each line's allocation must add up exactly to its ordered quantity. For example,
                // Qty 3 with [2,1,0] puts 2 on bill 1 and 1 on bill 2; [2,2,0] throws as too many
                // and [1,1,0] as one left over.
                if (sum > i.Qty) throw new InventoryException($"{i.Name}: {sum} given to bills, but only {i.Qty} ordered (each quantity can go to one bill only).");
                if (sum < i.Qty) throw new InventoryException($"{i.Name}: {i.Qty - sum} of {i.Qty} not given to any bill.");
                // Only bills with a positive quantity get a line, so one order line can turn into
                // up to `bills` split lines.
                for (int b = 0; b < bills; b++)
                    if (q[b] > 0) list[b].Lines.Add(new SplitLine(i, q[b]));
            }
            // Checked after all lines are placed, because a bill can stay empty even when every
            // quantity is allocated.
            if (list.Any(b => b.Lines.Count == 0)) throw new InventoryException("Every bill needs at least one item (or choose fewer bills).");
            return list;
        }

        /// <summary>Tax split: one bill per tax category actually used, with everything that pays that tax on it.</summary>
        public static List<SplitBill> ByTaxCategory(List<SplitItem> order)
        {
            // Bills are numbered VAT first, then GST, then any other category in the order the
            // groups appear.
            var groups = order.GroupBy(i => i.Category)
                .OrderBy(g => g.Key == "VAT" ? 0 : g.Key == "GST" ? 1 : 2).ToList();
            // A single category, or an empty order, leaves nothing to split and throws.
            if (groups.Count < 2) throw new InventoryException("All the items have the same tax category (" + (groups.FirstOrDefault()?.Key ?? "none") + "): nothing to split by tax.");
            return groups.Select((g, n) => { var b = new SplitBill { No = n + 1 }; foreach (var i in g) b.Lines.Add(new SplitLine(i, i.Qty)); return b; }).ToList();
        }

        /// <summary>Checks the loyalty points, the payment parts, the cash tendered and the credit customer of one bill or share.</summary>
        public static string Check(SplitBill b, decimal payable, IDictionary<int, decimal> otherUse)
        {
            // Points already used by the same customers on earlier bills of this split come in
            // through otherUse, so the loyalty check counts them.
            string e = Loyalty.Check(b.Loyalty, payable + b.PointsValue, Loyalty.Eligible(payable, b.BeforeTax, b.PointsValue), otherUse);
            if (e != null) return e;
            // With no payment parts the whole payable is taken as a single mode-0 part.
            var pays = b.Payments ?? new List<PayPart> { new PayPart(0, payable) };
            // A separate credit customer takes precedence; otherwise the bill's own customer
            // serves.
            var credit = b.CreditCustomer ?? b.Customer;
            // Failures of CheckPayments come back as a message rather than an exception, so
            // Finalize can add the bill or share number.
            try { Sales.CheckPayments(payable, pays, b.Tendered, credit != null); } catch (InventoryException x) { return x.Message; }
            // Only a credit part (mode 2) with a non-zero amount needs a customer.
            if (pays.Any(p => p.Mode == 2 && p.Amount != 0) && credit == null) return "A credit part needs the customer of the bill.";
            return null;
        }

        /// <summary>Writes the bill(s), points, payment and stock in one transaction, fully atomic.</summary>
        /// <remarks>
        /// The bills are ordinary rows in tblTranMaster and tblTranDetail; each one points at the
        /// first bill of the split through ParentOrderID.
        /// </remarks>
        public static List<int> Finalize(int tableId, string mode, List<SplitItem> order, List<SplitBill> bills,
            List<SplitBill> shares, string token)
        {
            // Nothing is checked or written until the database has the split tables and columns.
            if (!Sales.Available26) throw new InventoryException("The database has not been updated yet (update 8).");
            string[] modes = ["EQUAL", "ITEM", "TAX"];
            if (!modes.Contains(mode)) throw new InventoryException("Choose how the bill is split.");

            // Every bill or share is checked before anything is written.
            var used = new Dictionary<int, decimal>();
            // In EQUAL mode the shares are what get paid and checked, against amounts from the
            // single invoice in bills[0]. In the other modes each bill is checked against its own
            // Payable.
            var items = mode == "EQUAL" ? shares : bills;
            List<decimal> charges = mode == "EQUAL" ? ShareAmounts(bills[0], shares) : bills.Select(b => b.Payable).ToList();
            for (int n = 0; n < items.Count; n++)
            {
                // Any bill or share that fails aborts the whole split before the connection is
                // opened.
                string e = Check(items[n], charges[n], used);
                if (e != null) throw new InventoryException($"{(mode == "EQUAL" ? "Share" : "Bill")} {items[n].No}: {e}");
                // Points are added up per customer as the loop runs, so each later Check sees what
                // the earlier ones already use.
                foreach (var l in items[n].Loyalty?.Lines ?? new List<LoyaltyLine>()) used[l.CustomerId] = (used.TryGetValue(l.CustomerId, out var u) ? u : 0) + l.PointsUsed;
            }
            var nums = new List<int>();
            // Every write below runs on this one connection and transaction; the local helpers
            // bind their commands to both.
            var con = new OleDbConnection(); con.Open(); var tran = con.BeginTransaction();

            object Scalar(string sql, params object[] args)
            {
                var cmd = new OleDbCommand(sql, con, tran);
                // OleDb binds ? placeholders by position, so the argument order has to follow the
                // SQL column order exactly.
                for (int k = 0; k < args.Length; k++) cmd.Parameters.AddWithValue("p" + k, args[k]);
                return cmd.ExecuteScalar();
            }

            int Exec(string sql, params object[] args)
            {
                var cmd = new OleDbCommand(sql, con, tran);
                for (int k = 0; k < args.Length; k++) cmd.Parameters.AddWithValue("p" + k, args[k]);
                return cmd.ExecuteNonQuery();
            }

            try
            {
                // The time is cut to whole seconds and reused for the run, the bills, the shares
                // and the audit row.
                var now = System.DateTime.Now; var openedAt = new System.DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                // Inserting the token first makes a second save of the same split hit a duplicate
                // error and stop before any bill is written. Bills is filled in at the end.
                try { Exec("INSERT INTO [tblSplitRun] ([Token], [TableID], [SplitMode], [Bills], [CreatedAt], [UserName]) VALUES (?, ?, ?, ?, ?, ?)", token, tableId, mode, "", openedAt, ClsUtility.UserName ?? ""); }
                catch (System.Exception ex) when (ex.Message.IndexOf("duplicate", System.StringComparison.OrdinalIgnoreCase) >= 0) { throw new InventoryException("This split has already been saved."); }
                // This writes the table row without changing it, inside the transaction, before
                // the order is read again.
                Exec("UPDATE tblTableName SET Status=Status WHERE ID=?", tableId);

                // Nothing of the order may have changed since it was shown.
                foreach (var i in order)
                {
                    var cur = new OleDbCommand("SELECT D.Qty, D.isbilled, M.TableStatus FROM tblTranDetail D, tblTranMaster M WHERE D.TranID=M.ID AND D.ID=?", con, tran);
                    cur.Parameters.AddWithValue("p0", i.DetailId);
                    var row = new DataTable(); new OleDbDataAdapter(cur).Fill(row);
                    // A missing line, a changed quantity, a line already billed or a closed KOT
                    // rolls back everything written so far.
                    if (row.Rows.Count == 0 || Db.Int(row.Rows[0]["Qty"]) != i.Qty || Db.Int(row.Rows[0]["isbilled"]) != 0 || Db.Int(row.Rows[0]["TableStatus"]) != 0)
                        throw new InventoryException("The order of this table has changed or was billed by another cashier. Open SPLIT BILL again.");
                }
                // The waiter comes from the earliest open KOT of the table.
                var waiter = Db.Int(Scalar("SELECT TOP 1 WaiterID FROM tblTranMaster WHERE TranType=1 AND TableStatus=0 AND TableIDNo=? ORDER BY ID", tableId));
                int firstNo = 0;
                for (int n = 0; n < bills.Count; n++)
                {
                    // In TAX mode a bill whose lines all have an IGSTPer above 0 becomes type 4
                    // with DocKind "VAT".
                    var b = bills[n]; bool gst = mode == "TAX" && b.Lines.All(l => l.Item.Vat > 0);
                    List<PayPart> billPays = mode == "EQUAL" ? null : b.Payments ?? new List<PayPart> { new PayPart(0, b.Payable) };
                    // In EQUAL mode the invoice gets the shares' common payment code when all
                    // shares agree, otherwise "5".
                    string pay = mode == "EQUAL" ? (shares.Select(s => PayOf(s.Payments)).Distinct().Count() == 1 ? PayOf(shares[0].Payments) : "5")
                        : PayOf(billPays);
                    // The type picks the tblBillNo counter that gets incremented once this bill is
                    // written: 4 as above, 1 for pay code "0", otherwise 3.
                    int type = gst ? 4 : (pay == "0" ? 1 : 3);
                    // The hook hands back, through t1 and the text box, the ID and the bill number
                    // used for this bill.
                    int t1 = 0; var t2 = new System.Windows.Controls.TextBox(); RedesignHooks.ClaimInSave(con, tran, type, ref t1, t2); int ch = t1; string ci = t2.Text;
                    // The first bill's ID becomes ParentOrderID for every bill of the split, the
                    // first one included.
                    if (firstNo == 0) firstNo = ch;
                    var plans = (mode != "EQUAL" ? new List<LoyaltyPlan> { b.Loyalty } : shares.Select(s => s.Loyalty)).Where(p => p != null).ToList();
                    // EQUAL puts the points of every share on the invoice; otherwise only the
                    // bill's own plan counts.
                    decimal ptsAmt = plans.Sum(p => p.PointsUsed), ptsVal = plans.Sum(p => p.Value);
                    decimal billAmt = mode == "EQUAL" ? charges.Sum() : b.Payable;
                    var cust = mode == "EQUAL" ? shares.Select(s => s.Customer).FirstOrDefault(c => c != null) : b.Customer;
                    // The sum of the line discounts is written to disamt.
                    decimal roundOff = (decimal)b.Lines.Sum(l => l.Discount);
                    decimal sub = b.BeforeTax;
                    // SubTotal is rounded to whole units with midpoints away from zero, so 152.5
                    // is stored as 153. GrandTotal keeps the exact payable.
                    Exec("INSERT INTO tblTranMaster (ID, BillNo, BillDate, TableIDNo, TableStatus, WaiterID, SubTotal, GrandTotal, TranType, LoginAutoID, PaymentMode, PointsApplied, disper, disamt, pointamt, customer_name, customer_no, serv, CustomerID, OrderType, OpenedAt, ParentOrderID, DocKind, SplitMode, SplitToken) VALUES (?, ?, ?, ?, 1, ?, ?, ?, 3, ?, ?, ?, 0, ?, ?, ?, ?, 0, ?, 'DineIn', ?, ?, ?, ?, ?)",
                        ch, ci, System.DateTime.Today, tableId, waiter, (double)System.Math.Round(sub, 0, System.MidpointRounding.AwayFromZero), (double)billAmt, ClsUtility.LoginAutoID, pay, (int)ptsAmt, (double)roundOff, (double)ptsVal, cust?.Name ?? "", cust?.Mobile ?? "", cust?.Id ?? 0, openedAt, firstNo, mode == "TAX" ? (gst ? "VAT" : "GST") : "", mode, token);
                    foreach (var l in b.Lines)
                    {
                        // Every new line is saved as already billed, and KotID keeps the ID of the
                        // KOT detail line it came from.
                        Exec("INSERT INTO tblTranDetail (TranId, ItemID, Qty, Rate, DiscountPer, DiscountAmount, Amount, KotNo, KotID, CGSTPer, CGSTAmt, SGSTPer, SGSTAmt, IGSTPer, IGSTAmt, isbilled) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 1)",
                            ch, l.Item.ItemId, l.Qty, l.Item.Rate, l.Item.DiscPer, l.Discount, l.Gross, l.Item.KotNo, l.Item.DetailId, l.Item.Cgst, l.CgstAmt, l.Item.Sgst, l.SgstAmt, l.Item.Vat, l.VatAmt);
                        // @@IDENTITY on this connection gives the ID of the detail row just
                        // inserted, which receives the other-tax values.
                        if (Taxes.HasS8) Exec("UPDATE tblTranDetail SET OtherTaxName=?, OtherTaxPer=?, OtherTaxUnit=?, OtherTaxAmt=? WHERE ID=?",
                            l.Item.OtherName, l.Item.OtherPer, l.Item.OtherUnit, l.OtherAmt, Db.Int(Scalar("SELECT @@IDENTITY")));
                    }
                    Exec(type == 4 ? "UPDATE tblBillNo SET BillNo=BillNo+1 WHERE Type=4" : $"UPDATE tblBillNo SET BillNo=BillNo+1 WHERE Type={type}");
                    RedesignHooks.OrderSaved(con, tran, ch, "DineIn");

                    if (mode == "EQUAL")
                    {
                        // Each share has its own payment parts, tendered amount and change.
                        for (int m = 0; m < shares.Count; m++)
                        {
                            var share = shares[m];
                            // A share with no parts pays its whole charge as a single mode-0 part.
                            var pays = share.Payments ?? new List<PayPart> { new PayPart(0, charges[m]) };
                            // Each share gets its own row, with its charge, customer and single
                            // payment code under the invoice's key.
                            Exec("INSERT INTO tblBillShare (TranID, BillKey, ShareNo, Amount, CustomerID, PayMode, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                                ch, Sales.Key(ch, ci), share.No, (double)charges[m], share.Customer?.Id ?? 0, int.Parse(PayOf(pays), Inv), openedAt, ClsUtility.UserName ?? "");
                            // Payments are saved per share number, with the credit customer
                            // falling back to the share's customer, then 0.
                            Sales.SavePayments(con, tran, ch, ci, pays, share.Tendered, share.Change, share.No, share.CreditCustomer?.Id ?? share.Customer?.Id ?? 0);
                            Loyalty.SavePlan(con, tran, ch, ci, share.No, share.Loyalty);
                        }
                    }
                    else
                    {
                        // Outside EQUAL the payments and points are saved under share number 0.
                        Sales.SavePayments(con, tran, ch, ci, billPays,
                            b.Tendered, b.Change, 0, b.CreditCustomer?.Id ?? b.Customer?.Id ?? 0);
                        Loyalty.SavePlan(con, tran, ch, ci, 0, b.Loyalty);
                    }
                    // Runs for every bill written, after its payments and points are saved.
                    PriceLists.CopyFromKot(con, tran, ch);
                    nums.Add(ch);
                    // The test hook throws after the first bill, so the rollback below must also
                    // undo that bill.
                    if (FailAfterFirstBill) throw new System.InvalidOperationException("TEST: failure after the first bill of the split.");
                }
                // Only after every bill is written are the source KOT lines marked billed, their
                // KOTs closed and the table freed.
                foreach (var i in order) Exec("UPDATE tblTranDetail SET isbilled=1 WHERE ID=?", i.DetailId);
                foreach (int kot in order.Select(i => i.KotTranId).Distinct()) Exec("UPDATE tblTranMaster SET TableStatus=1 WHERE ID=?", kot);
                Exec("UPDATE tblTableName SET Status=0 WHERE ID=?", tableId);
                // Records the saved bill IDs, comma-separated, against the token.
                Exec("UPDATE [tblSplitRun] SET [Bills]=? WHERE [Token]=?", string.Join(",", nums), token);
                Exec("INSERT INTO tblAuditLog ([At], UserID, UserName, [Action], RefType, RefID, Details) VALUES (?, ?, ?, ?, ?, ?, ?)",
                    openedAt, ClsUtility.LoginAutoID, ClsUtility.UserName ?? "", "SPLIT BILL", "BILL", firstNo,
                    BillNumbers.Trim(mode + " split of table " + tableId + ": bills " + string.Join(", ", nums) + (mode == "EQUAL" ? $", {shares.Count} shares " + string.Join(" + ", charges.Select(p => p.ToString("0.00", Inv))) : "")));
                // Commit is the last step; until then nothing of the split is visible.
                tran.Commit();
            }
            catch { try { tran.Rollback(); } catch { } throw; }
            finally { con.Close(); }
            // Runs only after a successful commit, because an exception above has already left the
            // method; a failing Sales.Sync is ignored.
            BillStock.SyncQuietly(); try { Sales.Sync(); } catch { }
            return nums;
        }

        /// <summary>
        /// Reduces payment parts to a single mode code.
        /// </summary>
        private static string PayOf(IList<PayPart> parts)
        {
            // No parts, or parts that are all zero, give "0". One non-zero part gives its mode,
            // and several give "5": [(0,50),(1,50)] yields "5", [(0,100),(1,0)] yields "0".
            if (parts == null || parts.Count == 0) return "0";
            var nz = parts.Where(p => p.Amount != 0).ToList();
            if (nz.Count == 0) return "0";
            return nz.Count == 1 ? nz[0].Mode.ToString(Inv) : "5";
        }
    }
}
