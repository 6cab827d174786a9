using System.Collections.Generic;
using System.Linq;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Settings of the loyalty scheme: whether it is on, how much spending earns a
    /// point, what a point is worth, the redemption limits, when points are earned
    /// and after how many months they expire.
    /// </summary>
    public sealed record LoyaltyRules(bool On, decimal SpendPerPoint, decimal PointValue,
                                      decimal MinPoints, decimal MaxPercent, bool EarnOnNet,
                                      bool EarnWhenRedeem, int ExpiryMonths);

    /// <summary>A customer whose points are credited or used on a bill.</summary>
    public sealed class LoyaltyLine
    {
        public int CustomerId { get; set; }
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        /// <summary>The points balance before this bill.</summary>
        public decimal Balance { get; set; }
        /// <summary>Points spent on this bill.</summary>
        public decimal PointsUsed { get; set; }
        /// <summary>The amount on which points are earned.</summary>
        public decimal EarnBase { get; set; }
        /// <summary>
        /// The worth follows from the points used; Loyalty's rules decide the amount, and the value
        /// is not stored.
        /// </summary>
        public decimal Value => Loyalty.Value(PointsUsed);
        /// <summary>
        /// The earned points are worked out each time from EarnBase, so changing EarnBase changes
        /// Earns.
        /// </summary>
        public decimal Earns => Loyalty.PointsFor(EarnBase);
    }

    /// <summary>The loyalty lines of a bill and what their points pay.</summary>
    public sealed class LoyaltyPlan
    {
        public List<LoyaltyLine> Lines { get; } = new();
        /// <summary>
        /// The totals are summed over all lines on each read and are 0 when the list is empty.
        /// </summary>
        public decimal PointsUsed => Lines.Sum(l => l.PointsUsed);
        public decimal Value => Lines.Sum(l => l.Value);
        /// <summary>The first customer on the bill, if any.</summary>
        public LoyaltyLine? Primary => Lines.FirstOrDefault();
        /// <summary>A copy that can be adjusted without changing the original.</summary>
        public LoyaltyPlan Clone()
        {
            // Each LoyaltyLine is copied field by field, so changing a copy's PointsUsed or
            // EarnBase leaves the original plan as it was.
            var c = new LoyaltyPlan();
            foreach (var l in Lines)
                c.Lines.Add(new LoyaltyLine { CustomerId = l.CustomerId, Name = l.Name,
                    Mobile = l.Mobile, Balance = l.Balance, PointsUsed = l.PointsUsed,
                    EarnBase = l.EarnBase });
            return c;
        }
    }
}
