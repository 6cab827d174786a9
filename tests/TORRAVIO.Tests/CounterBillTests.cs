/*
 * Tests counter bills that spend and earn loyalty points and take split payments, reading the
 * balance back through Sales.Points after each bill. Each test switches loyalty on with
 * SaveLoyalty. A local Plan helper builds a one-customer LoyaltyPlan from the customer's current
 * balance, so it must be called only after the earlier bills have posted.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class CounterBillTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public CounterBillTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void A_counter_bill_paid_in_cash_and_UPI_uses_and_earns_loyalty_points()
    {
        // With these settings a bill earns one point per whole 100: 1050 earns 10 points and 528
        // earns 5.
        Sales.SaveLoyalty(true, 100m, 1m);
        var asha = Sales.CustomerById(Sales.SaveCustomer(new Customer(0, "Asha", "9876543210", "", "")));
        LoyaltyPlan Plan(decimal used, decimal payable, decimal beforeTax)
        {
            var plan = new LoyaltyPlan();
            plan.Lines.Add(new LoyaltyLine { CustomerId = asha.Id, Name = asha.Name, Mobile = asha.Mobile, Balance = Sales.Points(asha.Id), PointsUsed = used });
            plan.Lines[0].EarnBase = Loyalty.Eligible(payable, beforeTax, plan.Value);
            return plan;
        }

        // 5 x 200 + 5 % = 1050 in cash earns 10 points.
        _shop.CounterBill([new PayPart(0, 1050m)], Plan(0, 1050m, 1000m), (_shop.Paneer, 5));
        Assert.Equal(10m, Sales.Points(asha.Id));

        // 2 x 200 + 5 % and 2 x 50 + 18 % = 538; the 10 points pay 10 of it.
        var plan = Plan(10, 528m, 500m);
        // Payable takes the plan's value off the bill: 538 - 10 = 528.
        Assert.Equal(528m, Loyalty.Payable(538m, plan.Value));
        PayPart[] pays = [new PayPart(0, 300m), new PayPart(4, 228m) { Reference = "UTR1" }];
        // The 200 returned equals the third argument, 500, less the 300 cash part.
        Assert.Equal(200m, Sales.CheckPayments(528m, pays, 500m));
        // Payments short of the bill are refused, with both amounts in the message.
        Assert.Equal("The payments add up to Rs 500.00; the bill is Rs 528.00.",
            Assert.Throws<InventoryException>(() => Sales.CheckPayments(528m, [new PayPart(0, 500m)], 0m)).Message);
        int bill = _shop.CounterBill(pays, plan, (_shop.Paneer, 2), (_shop.Cola, 2));

        // Method names come from the payment codes: 0 is Cash and 4 is UPI.
        var parts = Sales.PaymentParts(bill).Rows.Cast<System.Data.DataRow>().Select(r => $"{r["Method"]} {Db.Dec(r["Amount"]):0.00}");
        Assert.Equal(["Cash 300.00", "UPI 228.00"], parts);
        Assert.Equal("UPI", PaymentMethods.ForCode(4).Name);
        // The stored grand total is the amount after points, 528, not 538.
        Assert.Equal(528m, Db.Dec(Db.ReadScalar("SELECT GrandTotal FROM tblTranMaster WHERE ID=?", bill)));
        // 10 - 10 used + 5 earned on 528.
        Assert.Equal(5m, Sales.Points(asha.Id));
    }

    [Fact]
    public void Points_taken_back_with_a_refund_do_not_expire_again_from_the_points_left()
    {
        Sales.SaveLoyalty(true, 100m, 1m);
        var ravi = Sales.CustomerById(Sales.SaveCustomer(new Customer(0, "Ravi", "9876500001", "", "")));
        LoyaltyPlan Plan()
        {
            var plan = new LoyaltyPlan();
            plan.Lines.Add(new LoyaltyLine { CustomerId = ravi.Id, Name = ravi.Name, Mobile = ravi.Mobile, Balance = Sales.Points(ravi.Id) });
            // Both bills are the same 1050 with 1000 before tax, so the earn base uses fixed
            // figures.
            plan.Lines[0].EarnBase = Loyalty.Eligible(1050m, 1000m, plan.Value);
            return plan;
        }

        // Two bills of 1050 earn 10 points each, and the first is refunded whole.
        int first = _shop.CounterBill([new PayPart(0, 1050m)], Plan(), (_shop.Paneer, 5));
        _shop.CounterBill([new PayPart(0, 1050m)], Plan(), (_shop.Paneer, 5));
        // The single line is returned whole, all five, with the refund suggested for the full
        // 1050.
        ReturnQty[] all = [new ReturnQty(Assert.Single(Sales.ReturnableLines(first)).DetailId, 5)];
        Sales.Return(first, "ITEMS", all, 0, Sales.SuggestRefund(first, 1050m).Lines, "Order cancelled", "ravi-1");
        // The balance is 10: the two bills earned 20, and the refund took back 10.
        Assert.Equal(10m, Sales.Points(ravi.Id));

        // The first bill's points are three months old, past a one-month expiry.
        Db.Run(db => db.Exec("UPDATE tblLoyalty SET EntryDate=? WHERE Kind='EARN' AND TranID=?", DateTime.Today.AddMonths(-3), first));
        // A limit of 1 sets the one-month expiry. The finally puts back 0 so other tests sharing
        // the fixture are not affected.
        Loyalty.SaveLimits(0m, 100m, false, true, 1);
        try { Sales.Sync(); }
        finally { Loyalty.SaveLimits(0m, 100m, false, true, 0); }
        // Still 10: the first bill's points were already taken back, so Sync expires nothing from
        // the second bill's points.
        Assert.Equal(10m, Sales.Points(ravi.Id));
    }
}
