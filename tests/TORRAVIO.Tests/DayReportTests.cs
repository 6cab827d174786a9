/*
 * Runs one day's trade through a shift and checks several outputs against the same figures. The
 * trade is two table bills, a cash refund, a credit receipt and a cash payout. The outputs are the
 * day summary, its item, category and tax tables, the accounts export and the day close. Rows
 * flattens a titled report table into space-joined strings, with decimals shown to at most two
 * places, so tables compare as plain text.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class DayReportTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public DayReportTests(Shop shop) { _shop = shop; shop.Use(); }

    static string[] Rows(Report r, string title) =>
        r.Tables.Single(t => t.Title == title).Table.Rows.Cast<System.Data.DataRow>().Select(x => string.Join(" ", x.ItemArray.Select(v => v is decimal d ? d.ToString("0.##") : v))).ToArray();

    [Fact]
    public void The_day_summary_the_accounts_export_and_the_day_close_carry_the_bills_by_GST_rate_the_refund_the_receipt_and_the_cash_paid_out()
    {
        Shifts.Open(500m, "morning");
        var asha = Sales.CustomerById(Sales.SaveCustomer(new Customer(0, "Asha", "9876543210", "", "")));
        // 2 x 200 + 5 % = 420 and 3 x 50 + 18 % = 177, in cash.
        _shop.Kot((_shop.Paneer, 2), (_shop.Cola, 3));
        int first = _shop.TableBill([new PayPart(0, 597m)]);
        // 200 + 5 % = 210 and 2 x 50 + 18 % = 118: 128 by UPI, 200 on Asha's account.
        var plan = new LoyaltyPlan();
        plan.Lines.Add(new LoyaltyLine { CustomerId = asha.Id, Name = asha.Name, Mobile = asha.Mobile });
        _shop.Kot((_shop.Paneer, 1), (_shop.Cola, 2));
        // Code 2 is account credit: the 200 appears as Paid by Credit, and as a debit to Asha's
        // ledger in the export.
        _shop.TableBill([new PayPart(4, 128m), new PayPart(2, 200m)], plan);
        // One Cola of the first bill given back in cash: 50 + 9 tax; Asha pays 150 in cash; 200 paid out of the drawer.
        ReturnQty[] cola = [new ReturnQty(Sales.ReturnableLines(first).Single(l => l.ItemId == _shop.Cola).DetailId, 1)];
        Sales.Return(first, "ITEMS", cola, 0, Sales.SuggestRefund(first, 59m).Lines, "Sent back warm", "cola-1");
        Sales.Receive(asha.Id, 150m, "CASH", DateTime.Today, "", "asha-1");
        Shifts.CashMove("OUT", 200m, "milk");

        var day = Reports.DaySummary(DateTime.Today, DateTime.Today);
        // Bills total 597 + 328 = 925, made of 850 before tax and 75 tax. Servings are 2 + 3 + 1 +
        // 2 = 8, counted before the returned Cola. Drawer cash is 597 + 150 - 59 = 688.
        Assert.Equal(["Completed bills 2", "Menu servings sold 8", "Amount billed (bill totals) Rs 925.00", "Average bill value Rs 462.50",
                      "Items before discount Rs 850.00", "Discount Rs 0.00", "Sales before tax Rs 850.00", "Tax Rs 75.00", "Sales including tax Rs 925.00",
                      "Paid by Cash Rs 597.00", "Paid by Credit Rs 200.00", "Paid by UPI Rs 128.00",
                      "Ingredient cost of sales (COGS) Rs 0.00", "Gross margin before overheads Rs 850.00", "Credit collected (receipts) Rs 150.00",
                      "Refunds given Rs -59.00", "Cash from sales in the drawer (cash bills + cash received - cash refunds) Rs 688.00", "Tax reversed by returns Rs 9.00"],
            day.Summary.Select(s => s.Label + " " + s.Value));
        Assert.Equal(["Paneer Tikka 3 600", "Cola 5 250"], Rows(day, "Sales by item"));
        Assert.Equal(["Main 850"], Rows(day, "Sales by category"));
        // Each tax row gives the rate, the taxable value and the tax: 600 at 5 % is 30, and 250 at
        // 18 % is 45.
        Assert.Equal(["GST 5 % 600 30", "GST 18 % 250 45"], Rows(day, "Tax"));

        // Writes the export files into an Export folder under the host folder, and returns their
        // paths with a summary report.
        var (xml, csv, summary) = AccountsExport.Export(DateTime.Today, DateTime.Today, Path.Combine(_shop.Host.Folder, "Export"));
        Assert.True(File.Exists(xml));
        // Fields 5 to 7 of each CSV line after the header are ledger, debit and credit. Each
        // bill's tax is split in halves: 47 becomes 23.50 CGST and 23.50 SGST, and 28 becomes 14
        // and 14.
        Assert.Equal(["Cash 597.00 0.00", "Sales 0.00 550.00", "Output CGST 0.00 23.50", "Output SGST 0.00 23.50",
                      "UPI Collections 128.00 0.00", "Asha (9876543210) 200.00 0.00", "Sales 0.00 300.00", "Output CGST 0.00 14.00", "Output SGST 0.00 14.00",
                      "Cash 150.00 0.00", "Asha (9876543210) 0.00 150.00",
                      "Sales Returns 50.00 0.00", "Output Tax Reversed (returns) 9.00 0.00", "Cash 0.00 59.00"],
            File.ReadAllLines(csv).Skip(1).Select(l => string.Join(" ", l.Split(',').Skip(4).Take(3))));
        Assert.Contains(("All vouchers balance (debit = credit)", "yes"), summary.Summary);

        // The drawer: 500 + 597 + 150 - 59 - 200 = 988, counted 980.
        var counts = new Dictionary<int, int> { [500] = 1, [200] = 2, [50] = 1, [20] = 1, [10] = 1 };
        Assert.Equal(-8m, Shifts.Close(counts, 0m, "8 short").Difference);
        Reports.CloseDay(DateTime.Today, 500m, 980m, "");
        var closed = Reports.DayClose(DateTime.Today)!;
        // 488 is 597 + 150 - 59 - 200, the day's cash movement without the 500 opening amount.
        Assert.Equal((488m, 128m, 925m, -8m), (Db.Dec(closed["Cash"]), Db.Dec(closed["Upi"]), Db.Dec(closed["Total"]), Db.Dec(closed["Difference"])));
        // A second close for the same day is refused.
        Assert.Contains("already closed", Assert.Throws<InventoryException>(() => Reports.CloseDay(DateTime.Today, 500m, 980m, "again")).Message);
    }
}
