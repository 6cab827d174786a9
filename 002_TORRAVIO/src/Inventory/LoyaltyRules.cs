/*
 * Loyalty points for a bill are handled here: limits read from and saved to tblSettings, whether a
 * redemption plan may be posted, the amount points may be earned on, bill splitting, and the
 * writing of tblBillLoyalty rows. Rules() assembles every limit fresh on each call, combining
 * Sales.Loyalty() with the stored settings, and Check, Eligible and Value all depend on it. Check
 * is the up-front validation, while SavePlan repeats the balance test inside the caller's
 * connection and transaction before inserting, so points spent by another bill meanwhile are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace TORRAVIO.Inventory
{

    public static class Loyalty
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static string S(string k)
        {
            return Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", k));
        }

        /// <summary>
        /// An unparseable or negative stored value falls back to def, so a corrupted setting cannot
        /// produce a negative limit.
        /// </summary>
        static decimal D(string k, decimal def)
        {
            decimal v;
            return decimal.TryParse(S(k), NumberStyles.Number, Inv, out v) && v >= 0 ? v : def;
        }

        /// <summary>
        /// Upsert: the insert runs only when the update touched no row, which creates the setting
        /// on first save.
        /// </summary>
        static void Set(Db db, string k, string v)
        {
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", v, k) == 0)
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", k, v);
        }

        public static LoyaltyRules Rules()
        {
            var (on, pointValue, earnPerAmount) = Sales.Loyalty();
            return new LoyaltyRules(on, pointValue, earnPerAmount,
                D("LoyaltyMinPoints", 0),
                Math.Min(100, D("LoyaltyMaxPercent", 100)),
                S("LoyaltyEarnBasis") == "NET",
                S("LoyaltyEarnWhenRedeem") != "0",
                (int)D("LoyaltyExpiryMonths", 0));
        }

        public static void SaveLimits(decimal minPoints, decimal maxPercent, bool earnOnNet,
            bool earnWhenRedeem, int expiryMonths)
        {
            // All inputs are validated before anything is written, so a rejected call changes no
            // setting.
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the loyalty rule.");
            if (minPoints < 0) throw new InventoryException("Minimum points to use: 0 or more.");
            if (maxPercent <= 0 || maxPercent > 100) throw new InventoryException("Points can pay at most: a % above 0 and up to 100.");
            if (expiryMonths < 0 || expiryMonths > 120) throw new InventoryException("Points expire after: 0 (never) to 120 months.");
            // All five settings and the audit entry are written inside one Db.Run call.
            Db.Run(db =>
            {
                Set(db, "LoyaltyMinPoints", minPoints.ToString(Inv));
                Set(db, "LoyaltyMaxPercent", maxPercent.ToString(Inv));
                Set(db, "LoyaltyEarnBasis", earnOnNet ? "NET" : "TOTAL");
                Set(db, "LoyaltyEarnWhenRedeem", earnWhenRedeem ? "1" : "0");
                Set(db, "LoyaltyExpiryMonths", expiryMonths.ToString(Inv));
                Stock.Audit(db, "LOYALTY RULE", "SETTINGS", 0,
                    $"min {minPoints:0.##} points, at most {maxPercent:0.##} % of a bill, earn on " +
                    $"{(earnOnNet ? "amount before tax" : "bill total")}, " +
                    $"earn when points are used: {(earnWhenRedeem ? "yes" : "no")}, " +
                    $"expiry {(expiryMonths == 0 ? "never" : expiryMonths + " months")}");
            });
        }

        public static decimal Value(decimal points)
        {
            return Sales.R2(points * Rules().PointValue);
        }

        public static decimal PointsFor(decimal amount) { return Sales.PointsFor(amount); }

        /// <summary>The amount to collect once points have paid part of the bill.</summary>
        public static decimal Payable(decimal exactTotal, decimal pointsValue)
        {
            // Rounds to whole rupees, midpoint away from zero: 1234.56 total less 100.40 of points
            // is 1134.16, collected as 1134.
            return Math.Round(exactTotal - pointsValue, 0, MidpointRounding.AwayFromZero);
        }

        public static List<LoyaltyLine> Find(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return new List<LoyaltyLine>();
            // Matches are capped at 20 customers, and each one's balance is looked up separately.
            return Sales.Customers(text).Take(20)
                .Select(c => new LoyaltyLine
                {
                    CustomerId = c.Id, Name = c.Name, Mobile = c.Mobile,
                    Balance = Sales.Points(c.Id),
                })
                .ToList();
        }

        /// <summary>Null when the plan can be posted.</summary>
        public static string Check(LoyaltyPlan plan, decimal payable, decimal eligibleEarn,
            IDictionary<int, decimal> otherUse = null)
        {
            var rules = Rules();
            if (plan == null) return null;

            // Each customer may appear only once, since balances are checked per line.
            if (plan.Lines.GroupBy(l => l.CustomerId).Any(g => g.Count() > 1))
                return "A customer is on the bill twice.";

            foreach (var l in plan.Lines)
            {
                if (l.PointsUsed < 0 || l.EarnBase < 0) return "Points and amounts cannot be negative.";
                if (l.PointsUsed != Math.Floor(l.PointsUsed)) return "Use whole points.";
                // Lines that only earn skip the switch, balance and minimum tests.
                if (l.PointsUsed == 0) continue;
                if (!rules.On) return "Loyalty is switched off.";

                decimal already;
                // Points this customer already has committed elsewhere in otherUse are subtracted:
                // a balance of 500 with 200 in use elsewhere leaves 300 free.
                decimal free = Sales.Points(l.CustomerId) - (otherUse != null && otherUse.TryGetValue(l.CustomerId, out already) ? already : 0);
                if (l.PointsUsed > free) return $"{l.Name} has {free:0.##} points; {l.PointsUsed:0.##} cannot be used.";
                if (l.PointsUsed < rules.MinPoints) return $"At least {rules.MinPoints:0.##} points must be used at a time.";
            }

            decimal value = plan.Value;
            // The cap is rounded before comparing: with a payable of 500 and 20 %, points may pay
            // up to 100.00.
            if (value > Sales.R2(payable * rules.MaxPercent / 100))
                return $"Points can pay at most {rules.MaxPercent:0.##} % of the bill " +
                       $"(Rs {Sales.R2(payable * rules.MaxPercent / 100):0.00}).";
            if (value > payable) return $"The points (Rs {value:0.00}) are more than the bill (Rs {payable:0.00}).";

            // The half-paisa tolerance absorbs rounding in shares produced by Shares.
            if (plan.Lines.Sum(l => l.EarnBase) > eligibleEarn + 0.005m)
                return $"The earning shares (Rs {plan.Lines.Sum(l => l.EarnBase):0.00}) are more than the bill (Rs {eligibleEarn:0.00}).";

            // Earning on any line is refused when points are used and the setting forbids it.
            if (plan.PointsUsed > 0 && !rules.EarnWhenRedeem
                && plan.Lines.Any(l => l.EarnBase > 0))
                return "Points are not earned on a bill where points are used (loyalty setting).";
            return null;
        }

        public static decimal Eligible(decimal grandTotal, decimal beforeTax, decimal pointsValue)
        {
            var r = Rules();
            if (!r.On) return 0;
            // With earning on net, the points' value comes off the pre-tax amount, floored at
            // zero: 1000 before tax with 150 of points gives 850; otherwise the grand total is
            // used unchanged.
            if (pointsValue > 0 && !r.EarnWhenRedeem) return 0;
            return r.EarnOnNet ? Math.Max(0, beforeTax - pointsValue) : grandTotal;
        }

        // == Shares ================================================================
        public static List<decimal> Shares(decimal amount, int n)
        {
            if (n < 1) throw new InventoryException("At least one share.");
            // The amount is split in whole paisa, and the leftover paisa go one each to the first
            // shares: 10.00 over 3 becomes 3.34, 3.33, 3.33, which add back exactly.
            long paisa = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);
            var each = paisa / n;
            var rest = paisa - each * n;
            return Enumerable.Range(0, n)
                .Select(i => (decimal)(each + (i < rest ? 1 : 0)) / 100)
                .ToList();
        }

        public static void SavePlan(Data.OleDbConnection con, Data.OleDbTransaction tran,
            int tranId, string billNo, int shareNo, LoyaltyPlan plan)
        {
            // Nothing is written when there is no plan or Sales.Available26 is false.
            if (plan == null || !Sales.Available26) return;

            // If another share, or a bill another user is finishing at the same moment,
            // has spent the points, refuse rather than post a negative balance.
            foreach (var l in plan.Lines.Where(l => l.PointsUsed > 0))
            {
                // The free balance is all points in tblLoyalty less points used on bills whose key
                // is not yet in tblBillPost, read inside the same transaction as the inserts.
                decimal free = Db.Dec(Q("SELECT SUM(Points) FROM tblLoyalty WHERE CustomerID=?", l.CustomerId))
                             - Db.Dec(Q("SELECT SUM(PointsUsed) FROM tblBillLoyalty WHERE CustomerID=? " +
                                        "AND BillKey NOT IN (SELECT BillKey FROM tblBillPost)", l.CustomerId));
                if (l.PointsUsed > free)
                    throw new InventoryException($"{l.Name} has {free:0.##} points now; {l.PointsUsed:0.##} cannot be used (another bill used them).");
            }
            // Local helper, run on the caller's connection and transaction with the customer id as
            // its one parameter.
            object Q(string sql, int id)
            {
                var q = new Data.OleDbCommand(sql, con, tran);
                q.Parameters.AddWithValue("p0", id);
                return q.ExecuteScalar();
            }

            // Lines that neither use nor earn points get no row.
            foreach (var l in plan.Lines.Where(l => l.PointsUsed != 0 || l.EarnBase != 0))
            {
                var c = new Data.OleDbCommand(
                    "INSERT INTO tblBillLoyalty (TranID, BillKey, ShareNo, CustomerID, PointsUsed, " +
                    "PointsValue, EarnBase, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", con, tran);
                c.Parameters.AddWithValue("p0", tranId);
                c.Parameters.AddWithValue("p1", Sales.Key(tranId, billNo));
                c.Parameters.AddWithValue("p2", shareNo);
                c.Parameters.AddWithValue("p3", l.CustomerId);
                c.Parameters.AddWithValue("p4", (double)l.PointsUsed);
                c.Parameters.AddWithValue("p5", (double)l.Value);
                c.Parameters.AddWithValue("p6", (double)l.EarnBase);
                var now = DateTime.Now;
                // Fractions of a second are dropped from the timestamp.
                c.Parameters.AddWithValue("p7", new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
                c.Parameters.AddWithValue("p8", ClsUtility.UserName ?? "");
                c.ExecuteNonQuery();
            }
        }
    }
}
