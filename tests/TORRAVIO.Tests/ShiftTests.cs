/*
 * Opens a shift with 500 in the drawer, takes a cash bill, a UPI bill and a cash payout, and then
 * checks the shift totals and closes it on a drawer count.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class ShiftTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public ShiftTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void A_shift_takes_its_bills_by_method_and_closes_on_the_drawer_count()
    {
        Shifts.Open(500m, "morning");
        _shop.CounterBill([new PayPart(0, 420m)], null, (_shop.Paneer, 2));
        _shop.CounterBill([new PayPart(4, 177m)], null, (_shop.Cola, 3));
        Shifts.CashMove("OUT", 100m, "milk");

        var shift = Shifts.Current()!;
        var t = Shifts.Totals(shift.Id);
        Assert.Equal((2, 597m, 420m, 177m, 100m), (t.Bills, t.Sales, t.Cash, t.Upi, t.CashOut));
        // Expected cash is 500 + 420 - 100 = 820. The UPI 177 is not counted as cash.
        Assert.Equal(820m, t.ExpectedCash);

        // 500 + 300 + 10 = 810, which is ten short.
        var counts = new Dictionary<int, int> { [500] = 1, [100] = 3, [10] = 1 };
        Assert.Equal("Expected Rs 820.00, counted Rs 810.00 (-10.00): write a note.",
            Assert.Throws<InventoryException>(() => Shifts.Close(counts, 500m, "")).Message);
        // The 500 passed here is what PendingHandover reports as left in the drawer for the next
        // shift.
        var closed = Shifts.Close(counts, 500m, "10 short");
        Assert.Equal(("CLOSED", 820m, 810m, -10m, "500x1, 100x3, 10x1"), (closed.Status, closed.Expected, closed.Counted, closed.Difference, closed.Denominations));
        Assert.Null(Shifts.Current());
        Assert.Equal(500m, Shifts.PendingHandover()!.LeftInDrawer);
    }
}
