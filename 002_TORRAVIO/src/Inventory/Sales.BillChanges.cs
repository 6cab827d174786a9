using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Changing a saved bill on its own day: its lines, payment and customer.
    /// </summary>
    public static partial class Sales
    {
        /// <summary>Why a saved bill may not be changed.</summary>
        /// <remarks>
        /// Only table and counter bills of today, on a day not yet closed, within the change
        /// rule, and never refunded, returned or split into shares paid by different guests.
        /// </remarks>
        /// <returns>The message for the cashier, or null when the bill may be changed.</returns>
        public static string WhyLocked(int tranId)
        {
            var rows = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId);

            if (rows.Rows.Count == 0) return "The bill does not exist.";

            var row = rows.Rows[0];

            var (rule, hours) = ChangeRule();

            if (rule == "NEVER")

                return "Saved bills are not changed (loyalty and bill settings). Use REFUND.";

            if (Db.Int(row["TranType"]) != 2 && Db.Int(row["TranType"]) != 3)

                return "Only table and counter bills can be changed.";

            var day = Convert.ToDateTime(row["BillDate"]).Date;

            // Compared with the PC's date, so a bill saved just before midnight is locked once
            // midnight passes.
            if (day != DateTime.Today)

                return "Bill " + Db.Str(row["BillNo"]) + " is of " + day.ToString("dd/MM/yyyy") + ". A bill can be changed only on its own day; use REFUND for an older bill.";

            if (Reports.DayClose(day) != null)

                return "The day " + day.ToString("dd/MM/yyyy") + " is closed. Use REFUND instead.";

            // The hour rule applies only where OpenedAt exists and is filled in; otherwise the
            // same-day rule is all that applies.
            if (rule == "HOURS" && row.Table.Columns.Contains("OpenedAt") && row["OpenedAt"] is DateTime opened)

                if (DateTime.Now - opened > TimeSpan.FromHours(hours))

                    return "Bill " + Db.Str(row["BillNo"]) + " was saved at " + opened.ToString("HH:mm") + "; a bill can be changed for " + hours + " hours only. Use REFUND.";

            if (Available && Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblRefund WHERE TranID=?", tranId)) > 0)

                return "This bill has been refunded.";

            if (Available30 && Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblReturn WHERE TranID=?", tranId)) > 0)

                return "Bill " + Db.Str(row["BillNo"]) + " has a return or refund; it cannot be changed. Use REFUND again.";

            if (Available26 && Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblBillShare WHERE TranID=?", tranId)) > 0)

                return "Bill " + Db.Str(row["BillNo"]) + " is split into shares paid by different guests; it cannot be changed. Use REFUND.";

            return null;
        }

        /// <summary>When a saved bill may still be changed: the same day, a number of hours after it was saved, or never.</summary>
        /// <remarks>The default is the same day; a database before update 8 has no setting for it.</remarks>
        public static (string Rule, int Hours) ChangeRule()
        {
            if (!Available26) return ("SAMEDAY", 0);
            var rule = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='BillChangeRule'"));
            int.TryParse(Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='BillChangeHours'")), out var hours);
            // An unknown or missing rule means the same day; unreadable hours become 0.
            return (rule == "HOURS" || rule == "NEVER" ? rule : "SAMEDAY", hours);
        }

        public static void SaveChangeRule(string rule, int hours)
        {
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the bill rules.");

            if (rule == "HOURS" && (hours < 1 || hours > 24))
                throw new InventoryException("Hours: 1 to 24 (a bill is never changed after its day is closed).");

            Db.Run(db =>
            {
                void Exec(string k, string v)
                {
                    if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", v, k) == 0)
                        db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", k, v);
                }

                Exec("BillChangeRule", rule);
                Exec("BillChangeHours", hours.ToString(Inv));

                Stock.Audit(db, "BILL RULE", "SETTINGS", 0, rule == "HOURS"
                    ? "a bill can be changed for " + hours + " hours (same day)"
                    : rule == "NEVER" ? "saved bills are not changed" : "a bill can be changed on its own day before the day close");
            });
        }

        public static List<BillLine> Lines(int tranId)
        {
            var master = Db.Read("SELECT TranType, disper FROM tblTranMaster WHERE ID=?", tranId).Rows.Cast<DataRow>().FirstOrDefault();

            bool counter = master != null && Db.Int(master["TranType"]) == 2;

            // A counter bill never has a bill-level discount.
            bool billDiscount = master != null && !counter && Db.Dec(master["disper"]) != decimal.Zero;

            return Db.Read("SELECT D.ID, D.ItemID, I.ItemName, D.Qty, D.Rate, D.DiscountPer, D.TaxPer, D.CGSTPer, D.SGSTPer, D.IGSTPer"
                           + (Taxes.HasS8 ? ", D.OtherTaxPer, D.OtherTaxUnit, D.OtherTaxName" : "")
                           + " FROM tblTranDetail D, tblItem I WHERE D.ItemID=I.ID AND D.TranID=? ORDER BY D.ID", tranId)
                .Rows.Cast<DataRow>()
                .Select(r => new BillLine
                {
                    DetailId = Db.Int(r["ID"]), ItemId = Db.Int(r["ItemID"]), Item = Db.Str(r["ItemName"]), Qty = Db.Dec(r["Qty"]),
                    Counter = counter, BillDiscount = billDiscount,

                    RateD = Dbl(r["Rate"]), DiscountPerD = Dbl(r["DiscountPer"]), TaxPerD = Dbl(r["TaxPer"]),
                    CgstPerD = Dbl(r["CGSTPer"]), SgstPerD = Dbl(r["SGSTPer"]), VatPerD = Dbl(r["IGSTPer"]),
                    OtherPerD = r.Table.Columns.Contains("OtherTaxPer") ? Dbl(r["OtherTaxPer"]) : 0,
                    OtherUnitD = r.Table.Columns.Contains("OtherTaxUnit") ? Dbl(r["OtherTaxUnit"]) : 0,
                    OtherName = r.Table.Columns.Contains("OtherTaxName") ? Db.Str(r["OtherTaxName"]) : ""
                }).ToList();
        }

        private static string Describe(DataRow b, IEnumerable<BillLine> lines)
        {
            var sb = new StringBuilder();
            sb.Append($"Bill {Db.Str(b["BillNo"])} pay {PayName(Db.Str(b["PaymentMode"]))} total {Db.Dec(b["GrandTotal"]):0.00} customer {Db.Str(b["customer_no"])}; ");
            foreach (var l in lines) sb.Append($"{l.Item} x{l.Qty:0.##} @ {l.Rate:0.##} = {l.Total:0.00}; ");
            return sb.ToString();
        }

        /// <summary>Change the lines and the payment of a saved bill, with the reason - the same day only.</summary>
        /// <remarks>Only while <see cref="WhyLocked"/> allows it; the change is recorded with the bill before and after.</remarks>
        public static void Modify(int tranId, IList<BillLine> lines, string payMode, string customerMobile, string customerName, string reason)
        {
            if (!Available) throw new InventoryException("The database has not been updated yet (update 7).");

            if (!Users.IsAdmin && !ApprovedThisAction)

                throw new InventoryException("Only the administrator can change a saved bill.");

            if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)

                throw new InventoryException("Give the reason for changing the bill.");

            var blocked = WhyLocked(tranId);

            if (blocked != null) throw new InventoryException(blocked);

            if (lines.Any(l => l.Qty < decimal.Zero)) throw new InventoryException("A quantity cannot be negative.");

            if (!lines.Any(l => l.Qty > decimal.Zero)) throw new InventoryException("A bill needs at least one item. To cancel the whole bill, delete it (DELETE A BILL) or refund it.");

            if (!new[] { "0", "1", "2", "3", "4" }.Contains(payMode)) throw new InventoryException("Choose the payment mode.");

            customerMobile = (customerMobile ?? "").Trim();

            if (payMode == "2")
            {
                var whyNo = CheckMobile(customerMobile);
                if (whyNo != null) throw new InventoryException("A credit bill needs its customer: " + whyNo);
            }

            var before = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId).Rows[0];
            var billNo = Db.Str(before["BillNo"]);
            var key = Key(tranId, billNo);
            var beforeText = Describe(before, Lines(tranId));
            bool counter = Db.Int(before["TranType"]) == 2;

            // A table bill with a bill-level discount keeps computing its lines that way.
            bool billDiscount = !counter && Db.Dec(before["disper"]) != decimal.Zero;

            foreach (var l in lines)
            {
                l.Counter = counter;
                l.BillDiscount = billDiscount;
            }

            double serv = Convert.ToDouble(Db.Dec(before["serv"]));

            double pointAmt = before["pointamt"] == DBNull.Value ? 0 : Convert.ToDouble(before["pointamt"], Inv);

            // Lines set to zero are deleted; the totals come from the rest.
            var keep = lines.Where(l => l.Qty > decimal.Zero).ToList();

            double goods = 0, taxable = 0, discount = 0;

            foreach (var l in keep)
            {
                goods += l.TotalD;
                taxable += l.TaxableD;
                discount += l.DiscountD;
            }

            // A table bill adds the service charge and 5% on it; the points used come off.
            double grand = counter ? Math.Round(goods - pointAmt, MidpointRounding.AwayFromZero) : Math.Round(goods + serv + Math.Round(serv * 5 / 100.0, 2) - pointAmt, MidpointRounding.AwayFromZero);

            // The sub-total is the taxable goods, rounded unless the bill carries a bill-level
            // discount and is not an imported document.
            var docKind = before.Table.Columns.Contains("DocKind") ? Db.Str(before["DocKind"]) : "";
            // A counter bill's subtotal is its total.
            double sub = counter ? grand : billDiscount && docKind == "" ? taxable : Math.Round(taxable, MidpointRounding.AwayFromZero);

            Db.Run(db =>
            {
                foreach (var l in lines)
                {
                    if (l.Qty == decimal.Zero)

                        db.Exec("DELETE FROM tblTranDetail WHERE ID=? AND TranID=?", l.DetailId, tranId);

                    else if (counter)
                    {
                        // A counter line's taxes are recomputed from its own rates.
                        db.Exec("UPDATE tblTranDetail SET Qty=?, DiscountAmount=?, TaxAmount=?, Amount=? WHERE ID=? AND TranID=?",
                            (double)l.Qty, l.DiscountD, l.TaxAmountD, l.TotalD, l.DetailId, tranId);

                        // The taxes are computed in SQL from the quantity, rate and discount just
                        // written, so this must run after the first update.
                        db.Exec("UPDATE tblTranDetail SET CGSTAmt=(Qty*Rate-DiscountAmount)*IIF(CGSTPer IS NULL,0,CGSTPer)/100, SGSTAmt=(Qty*Rate-DiscountAmount)*IIF(SGSTPer IS NULL,0,SGSTPer)/100, IGSTAmt=(Qty*Rate-DiscountAmount)*IIF(IGSTPer IS NULL,0,IGSTPer)/100 WHERE ID=?", l.DetailId);

                        if (Taxes.HasS8)
                            db.Exec("UPDATE tblTranDetail SET OtherTaxAmt=(Qty*Rate-DiscountAmount)*IIF(OtherTaxPer IS NULL,0,OtherTaxPer)/100+Qty*IIF(OtherTaxUnit IS NULL,0,OtherTaxUnit) WHERE ID=?", l.DetailId);
                    }
                    else
                    {
                        db.Exec("UPDATE tblTranDetail SET Qty=?, Amount=?, DiscountAmount=?, CGSTAmt=?, SGSTAmt=?, IGSTAmt=? WHERE ID=? AND TranID=?",
                            (double)l.Qty, l.GrossD, l.DiscountD, l.CgstD, l.SgstD, l.VatD, l.DetailId, tranId);

                        // The other tax, where the database has it.

                        if (Taxes.HasS8) db.Exec("UPDATE tblTranDetail SET OtherTaxAmt=? WHERE ID=?", l.OtherD, l.DetailId);
                    }
                }

                var customer = customerMobile == "" ? 0 : Db.Int(db.Scalar("SELECT TOP 1 ID FROM tblClient WHERE ContactMobile=? ORDER BY ID", customerMobile));

                // A counter sale keeps its discount; only table bills carry the line discounts as the bill's.
                if (!counter) db.Exec("UPDATE tblTranMaster SET DisAmt=? WHERE ID=?", discount, tranId);

                // A mobile that is not found stores a null customer.
                db.Exec("UPDATE tblTranMaster SET SubTotal=?, GrandTotal=?, PaymentMode=?, customer_no=?, customer_name=?, CustomerID=?, ModifiedAt=?, ModifiedBy=? WHERE ID=?",
                    sub, grand, payMode, customerMobile, (customerName ?? "").Trim(), customer == 0 ? (object)DBNull.Value : customer, DateTime.Now, User, tranId);

                // The payment is written again as one part; a split bill (5) has none here.

                db.Exec("DELETE FROM tblBillPayment WHERE TranID=?", tranId);

                if (Available28 && payMode != "5")
                    db.Exec(
                        "INSERT INTO tblBillPayment (TranID, BillKey, PayMode, Amount, Tendered, ChangeDue, CreatedAt, UserName, ShareNo, CustomerID, MethodID, Reference, Status, Terminal, [LineNo])"
                        + " VALUES (?, ?, ?, ?, 0, 0, ?, ?, 0, ?, ?, '', 'PAID', ?, 1)",
                        tranId, key, int.Parse(payMode), grand, DateTime.Now, User, payMode == "2" ? (object)customer : 0,
                        PaymentMethods.ForCode(int.Parse(payMode), null).Id, PrinterStore.Terminal);

                // The loyalty earn base follows the new total.
                if (Available26 && Db.Dec(before["GrandTotal"]) > decimal.Zero)

                    db.Exec("UPDATE tblBillLoyalty SET EarnBase=EarnBase*? WHERE TranID=?", grand / (double)Db.Dec(before["GrandTotal"]), tranId);

                // The stock is booked again for the new lines; what the old bill posted is
                // taken back and the bill is posted again by Sync.

                BillStock.Rebook(db, tranId, billNo, "bill changed", true);

                // TakeBack runs without the mark, because the posting row is deleted next, so that
                // Sync posts the changed bill again as new.
                TakeBack(db, key, tranId, billNo, "changed", false);

                db.Exec("DELETE FROM tblBillPost WHERE BillKey=?", key);

                var after = Describe(db.Query("SELECT * FROM tblTranMaster WHERE ID=?", tranId).Rows[0], keep);

                db.Exec("INSERT INTO tblBillChange (TranID, BillNo, ChangedAt, UserName, Reason, [Before], [After])"
                        + " VALUES (?, ?, ?, ?, ?, ?, ?)", tranId, billNo, DateTime.Now, User, reason.Trim(), beforeText, after);

                Stock.Audit(db, "BILL CHANGED", "BILL", tranId, $"Bill {billNo}: {Db.Dec(before["GrandTotal"]):0.00} -> {grand:0.00}; reason: {reason.Trim()}");
            });

            // Outside the transaction: the stock and the bill are posted again. Best effort.

            BillStock.SyncQuietly();

            // If Sync fails here, the bill is simply posted on a later Sync.
            try { Sync(); } catch { }
        }
    }
}
