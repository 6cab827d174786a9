/*
 * Places two table bills through the shared Shop fixture, then checks the highest bill number
 * issued and the number-gap report. The constructor calls Use on the fixture.
 */
using System.Data;
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class BillNumberTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public BillNumberTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void Two_table_bills_are_the_highest_CA_number_issued_and_leave_no_number_gap()
    {
        // Each pass sends a KOT for one Paneer and bills it at 210, paid with one cash part.
        for (int i = 0; i < 2; i++)
        {
            _shop.Kot((_shop.Paneer, 1));
            _shop.TableBill([new PayPart(0, 210m)]);
        }

        // Series 1 has issued 2 numbers, and the gap report has no rows at all.
        Assert.Equal(2, BillNumbers.HighestIssued(1));
        Assert.Empty(Reports26.NumberGaps().Tables[0].Table.Rows.Cast<DataRow>().Select(r => r["Number"] + ": " + r["Status"]));
    }
}
