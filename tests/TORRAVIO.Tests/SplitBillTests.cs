/*
 * Bills one table order two ways, an equal three-way split and an item-wise two-bill split, and
 * checks the amounts, the per-bill check, and the error raised when a quantity is left unassigned.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class SplitBillTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    /// <summary>
    /// GatewayClient is set statically, so each class points it back at its own fixture's host.
    /// </summary>
    public SplitBillTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void A_table_order_splits_equally_to_the_paisa_and_item_wise_by_quantity()
    {
        _shop.Kot((_shop.Paneer, 1), (_shop.Cola, 2));
        var order = SplitBills.Order(_shop.Table);
        Assert.Equal(["GST", "GST"], order.Select(i => i.Category));

        // 210 + 118 = 328 in three shares: the paisa left over goes to the first.
        var (invoice, shares) = SplitBills.Equal(order, 3);
        Assert.Equal(328m, invoice.Exact);
        // 32800 paise split three ways gives 10933 each with 1 paisa left over.
        Assert.Equal([109.34m, 109.33m, 109.33m], SplitBills.ShareAmounts(invoice, shares));

        // The dish to the first bill, one cola to each.
        var cola = order.Single(i => i.ItemId == _shop.Cola).DetailId;
        var paneer = order.Single(i => i.ItemId == _shop.Paneer).DetailId;
        var bills = SplitBills.ItemWise(order, 2, new Dictionary<int, int[]> { [paneer] = [1, 0], [cola] = [1, 1] });
        // Bill one holds Paneer 210 plus one cola at 59, which makes 269. Bill two holds the other
        // cola, 59.
        Assert.Equal([269m, 59m], bills.Select(b => b.Payable));
        Assert.Null(SplitBills.Check(bills[1], 59m, new Dictionary<int, decimal>()));
        Assert.Equal("Cola: 1 of 2 not given to any bill.", Assert.Throws<InventoryException>(() =>
            SplitBills.ItemWise(order, 2, new Dictionary<int, int[]> { [paneer] = [1, 0], [cola] = [1, 0] })).Message);
    }
}
