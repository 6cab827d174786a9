using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class RefundTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public RefundTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void One_of_three_dishes_sent_back_refunds_its_share_in_cash_and_leaves_the_rest()
    {
        // A table's 3 x 200 + 5 % = 630, paid 330 cash and 300 UPI.
        _shop.Kot((_shop.Paneer, 3));
        int bill = _shop.TableBill([new PayPart(0, 330m), new PayPart(4, 300m)]);
        var line = Assert.Single(Sales.ReturnableLines(bill));
        Assert.Equal((3m, 630m, 30m), (line.Sold, line.LineValue, line.LineTax));

        ReturnQty[] one = [new ReturnQty(line.DetailId, 1)];
        Assert.Equal((210m, 10m), Sales.ValueOf(bill, one, 0));
        var (unpaid, suggested) = Sales.SuggestRefund(bill, 210m);
        Assert.Equal(0m, unpaid);
        Sales.Return(bill, "ITEMS", one, 0, suggested, "Sent back cold", "refund-1");

        var state = Sales.StateOf(bill);
        Assert.Equal((630m, 210m, 420m, false), (state.Total, state.Returned, state.Left, state.FullyReversed));
        Assert.Equal(2m, Sales.ReturnableLines(bill)[0].Left);
        Assert.Equal(210m, state.Caps.Sum(c => c.Refunded));
        Assert.Equal("Give the reason for the refund.", Assert.Throws<InventoryException>(() =>
            Sales.Return(bill, "ITEMS", one, 0, suggested, "", "refund-2")).Message);
    }
}
