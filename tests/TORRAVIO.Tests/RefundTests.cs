/*
 * Covers returns against table bills. The first test refunds part of a bill in cash and checks the
 * bill's state afterwards. The second refunds a bill in full by UPI, confirms it on the next day,
 * and checks it through the accounts vouchers. Each Return call is given a different last string.
 */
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
        // The line value includes tax: 630, of which 30 is tax on 600.
        Assert.Equal((3m, 630m, 30m), (line.Sold, line.LineValue, line.LineTax));

        ReturnQty[] one = [new ReturnQty(line.DetailId, 1)];
        // One of three dishes is a third: 210 of 630, with 10 of the 30 tax.
        Assert.Equal((210m, 10m), Sales.ValueOf(bill, one, 0));
        // SuggestRefund spreads 210 over the bill's payments. Nothing is left unpaid, and the caps
        // refunded afterwards add up to 210.
        var (unpaid, suggested) = Sales.SuggestRefund(bill, 210m);
        Assert.Equal(0m, unpaid);
        Sales.Return(bill, "ITEMS", one, 0, suggested, "Sent back cold", "refund-1");

        var state = Sales.StateOf(bill);
        // Left is 630 - 210 = 420, and the bill is not fully reversed while two dishes remain.
        Assert.Equal((630m, 210m, 420m, false), (state.Total, state.Returned, state.Left, state.FullyReversed));
        Assert.Equal(2m, Sales.ReturnableLines(bill)[0].Left);
        Assert.Equal(210m, state.Caps.Sum(c => c.Refunded));
        // An empty reason is refused, even when a new last string is given.
        Assert.Equal("Give the reason for the refund.", Assert.Throws<InventoryException>(() =>
            Sales.Return(bill, "ITEMS", one, 0, suggested, "", "refund-2")).Message);
    }

    [Fact]
    public void A_UPI_refund_confirmed_on_a_later_day_leaves_the_UPI_ledger_once()
    {
        _shop.Kot((_shop.Paneer, 1));
        int bill = _shop.TableBill([new PayPart(4, 210m)]);
        ReturnQty[] all = [new ReturnQty(Assert.Single(Sales.ReturnableLines(bill)).DetailId, 1)];
        Sales.Return(bill, "ITEMS", all, 0, Sales.SuggestRefund(bill, 210m).Lines, "Wrong dish brought", "upi-later");
        // A UPI refund starts as REQUESTED and is completed by ResolveRefund with CONFIRM and a
        // reference.
        var part = Assert.Single(Sales.RefundParts30(bill));
        Assert.Equal(("UPI", "REQUESTED"), (part.Mode, part.Status));
        Sales.ResolveRefund(part.Id, "CONFIRM", "UPI-REF-1");
        // Moving DoneDate to tomorrow puts the confirmation on a different day from the credit
        // note.
        Db.Run(db => db.Exec("UPDATE tblRefundPart SET DoneDate=? WHERE ID=?", DateTime.Today.AddDays(1), part.Id));

        // The credit note owes the money to the provider; the next day's payment takes it from UPI.
        var refund = AccountsExport.Vouchers(DateTime.Today, DateTime.Today.AddDays(1))
            .Where(v => v.Narration.Contains("Wrong dish brought") || v.No == "RF" + part.Id).SelectMany(v => v.Lines).ToList();
        // Net sums debit minus credit for one ledger. The vouchers are taken over both days,
        // matched by the reason in the narration or by the voucher number RF plus the part ID.
        decimal Net(string ledger) => refund.Where(l => l.Ledger == AccountsExport.Ledgers[ledger]).Sum(l => l.Dr - l.Cr);
        // UPI is credited 210 once, and the amount owed under REFUNDDUE is cleared to 0.
        Assert.Equal((-210m, 0m), (Net("UPI"), Net("REFUNDDUE")));
    }
}
