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
        Assert.Equal(528m, Loyalty.Payable(538m, plan.Value));
        PayPart[] pays = [new PayPart(0, 300m), new PayPart(4, 228m) { Reference = "UTR1" }];
        Assert.Equal(200m, Sales.CheckPayments(528m, pays, 500m));
        Assert.Equal("The payments add up to Rs 500.00; the bill is Rs 528.00.",
            Assert.Throws<InventoryException>(() => Sales.CheckPayments(528m, [new PayPart(0, 500m)], 0m)).Message);
        int bill = _shop.CounterBill(pays, plan, (_shop.Paneer, 2), (_shop.Cola, 2));

        var parts = Sales.PaymentParts(bill).Rows.Cast<System.Data.DataRow>().Select(r => $"{r["Method"]} {Db.Dec(r["Amount"]):0.00}");
        Assert.Equal(["Cash 300.00", "UPI 228.00"], parts);
        Assert.Equal("UPI", PaymentMethods.ForCode(4).Name);
        Assert.Equal(528m, Db.Dec(Db.ReadScalar("SELECT GrandTotal FROM tblTranMaster WHERE ID=?", bill)));
        // 10 - 10 used + 5 earned on 528.
        Assert.Equal(5m, Sales.Points(asha.Id));
    }
}
