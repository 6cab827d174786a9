using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class DayReportTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public DayReportTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void The_day_summary_and_the_accounts_export_carry_the_bill_its_GST_and_its_payments()
    {
        _shop.Kot((_shop.Paneer, 2), (_shop.Cola, 3));
        _shop.TableBill([new PayPart(0, 400m), new PayPart(1, 197m)]);

        var day = Reports.DaySummary(DateTime.Today, DateTime.Today);
        Assert.Equal(["Completed bills 1", "Amount billed (bill totals) Rs 597.00", "Items before discount Rs 550.00", "Discount Rs 0.00",
                      "Sales before tax Rs 550.00", "Tax Rs 47.00", "Paid by Cash Rs 400.00", "Paid by Card Rs 197.00"],
            day.Summary.Select(s => s.Label + " " + s.Value));
        Assert.Equal(["CGST 23.50", "SGST 23.50"], day.Tables.Single(t => t.Title == "Tax").Table.Rows.Cast<System.Data.DataRow>().Select(r => $"{r[0]} {r[1]:0.00}"));

        var folder = Path.Combine(_shop.Host.Folder, "Export");
        var (xml, csv, summary) = AccountsExport.Export(DateTime.Today, DateTime.Today, folder);
        Assert.True(File.Exists(xml));
        var rows = File.ReadAllLines(csv).Skip(1).Select(l => string.Join(",", l.Split(',').Skip(4).Take(3)));
        Assert.Equal(["Cash,400.00,0.00", "Card Collections,197.00,0.00", "Sales,0.00,550.00", "Output CGST,0.00,23.50", "Output SGST,0.00,23.50"], rows);
        Assert.Contains(("All vouchers balance (debit = credit)", "yes"), summary.Summary);
    }
}
