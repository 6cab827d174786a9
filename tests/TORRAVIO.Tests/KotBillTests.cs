/*
 * Follows one table KOT from open to billed. While open, it is listed with its table and items.
 * Billing it gives bill CA1 with GST worked out per line, and removes it from the open list.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class KotBillTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public KotBillTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void A_table_KOT_is_open_until_billed_with_GST_per_item_under_the_next_CA_number()
    {
        int kot = _shop.Kot((_shop.Paneer, 2), (_shop.Cola, 3));
        var open = Kots.Open();
        Assert.Equal(kot, (int)open.Rows[0]["_id"]);
        Assert.Equal("T1", open.Rows[0]["Table"]);
        Assert.Equal("2 x Paneer Tikka, 3 x Cola", open.Rows[0]["Items"]);

        int bill = _shop.TableBill([new PayPart(0, 597m)]);
        var lines = Sales.Lines(bill);
        // CGST is half of each line's tax: 400 at 2.5 % is 10, and 150 at 9 % is 13.5.
        Assert.Equal([10m, 13.5m], lines.Select(l => (decimal)l.CgstD));
        Assert.Equal([420m, 177m], lines.Select(l => (decimal)l.TotalD));
        // The first bill in series 1 is numbered CA1, and the next number offered is CA2.
        Assert.Equal("CA1", Db.Str(Db.ReadScalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", bill)));
        Assert.Equal("CA2", BillNumbers.Next(1));
        Assert.Equal(0, Kots.Open().Rows.Count);
        Assert.Equal("KOT 1 is already billed; it cannot be changed.", Kots.WhyNotOpen(kot));
    }
}
