using TORRAVIO.Inventory;
using TORRAVIO.Printing;
using Xunit;

namespace TORRAVIO.Tests;

public class PrintTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public PrintTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void The_KOT_and_the_receipt_reach_their_network_printers_as_ESC_POS()
    {
        using var kitchen = new FakePrinter("kitchen");
        using var counter = new FakePrinter("counter");
        // IsDefaultKot and IsDefaultReceipt decide which printer each job reaches.
        PrinterStore.Save(new PrinterInfo { Name = "Kitchen", Purpose = "KOT", ConnType = "NETWORK", Host = "127.0.0.1", Port = kitchen.Port, IsDefaultKot = true });
        PrinterStore.Save(new PrinterInfo { Name = "Counter", Purpose = "RECEIPT", ConnType = "NETWORK", Host = "127.0.0.1", Port = counter.Port, IsDefaultReceipt = true });

        int kot = _shop.Kot((_shop.Paneer, 2), (_shop.Cola, 1));
        // Send takes the ticket and the printers saved for this KOT, and returns outcomes that
        // must all be Ok.
        var sent = KotPrint.Send(KotTicket.For(kot, "KOT"), "KOT", KotPrint.Saved(kot).Values);
        Assert.All(sent, o => Assert.True(o.Ok, o.Message));
        var slip = Assert.Single(kitchen.Take());
        // Centred, bold, double size; the dishes in large print; the cut.
        Assert.StartsWith("cbd|KOT\n", slip);
        Assert.Equal(["|Table: T1 Waiter: Ramesh", "h|Paneer Tikka x2", "h|Cola x1", "<CUT>"],
            Lines(slip).Where(l => l.StartsWith("|Table") || l.StartsWith("h|") || l == "<CUT>"));

        // 2 x 200 + 5 % = 420 and 50 + 18 % = 59 give 479, on a taxable 450.
        int bill = _shop.TableBill([new PayPart(0, 479m)]);
        var printed = PrintCenter.Receipt(bill, false);
        Assert.True(printed.Ok, printed.Message);
        var receipt = Assert.Single(counter.Take());
        var lines = Lines(receipt).ToList();
        Assert.Contains("|Taxable amount 450.00", lines);
        // Each rate's tax is printed in halves: 20 at 5 % as 10 + 10, and 9 at 18 % as 4.50 +
        // 4.50. The total follows in bold, large print.
        Assert.Equal(["|CGST 2.5% 10.00", "|SGST 2.5% 10.00", "|CGST 9% 4.50", "|SGST 9% 4.50", "bh|TOTAL Rs 479.00"],
            lines.SkipWhile(l => !l.StartsWith("|CGST")).Take(5));
        Assert.Contains("|Paid Cash 479.00", lines);
        Assert.StartsWith("|Bill: CA1 ", lines.Single(l => l.StartsWith("|Bill")));
    }

    static IEnumerable<string> Lines(string job) => job.Split('\n').Select(l => string.Join(" ", l.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
}
