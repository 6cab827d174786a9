/*
 * Checks four reports: customer spending over all time, the deleted-bills audit, stock wastage,
 * and the stock ledger's movement summary. The data is created through the Sales, Stock and Units
 * calls. Where a date must change or a deletion must be audited, it is done directly with SQL.
 */
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class ReportTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public ReportTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void The_customers_window_lists_each_customers_spending_over_all_time()
    {
        var meera = Sales.CustomerById(Sales.SaveCustomer(new Customer(0, "Meera", "9812345678", "", "")));
        var plan = new LoyaltyPlan();
        plan.Lines.Add(new LoyaltyLine { CustomerId = meera.Id, Name = meera.Name, Mobile = meera.Mobile });
        int old = _shop.CounterBill([new PayPart(0, 210m)], plan, (_shop.Paneer, 1));
        // Moving the first bill back to 2001 checks that spending covers every date, while the
        // last-bill date stays today.
        Db.Run(db => db.Exec("UPDATE tblTranMaster SET BillDate=? WHERE ID=?", new DateTime(2001, 5, 1), old));
        _shop.CounterBill([new PayPart(0, 420m)], plan, (_shop.Paneer, 2));

        var spending = Reports.CustomerSpending(DateTime.MinValue, DateTime.MaxValue);
        // Two bills, 210 + 420 = 630, the last one today.
        Assert.Equal((2, 630m, DateTime.Today), spending[meera.Id]);
    }

    [Fact]
    public void The_deleted_bills_report_lists_bills_only()
    {
        // A unit saved and deleted at once is a deletion that is not a bill, and the report must
        // leave it out.
        Units.Delete(Units.Save(0, "tray", "pcs", 30));
        int bill = _shop.CounterBill([new PayPart(0, 210m)], null, (_shop.Paneer, 1));
        // AuditDeletion runs on the same connection and transaction as the DELETE, so both are
        // committed together.
        var con = new OleDbConnection(); con.Open();
        var tran = con.BeginTransaction();
        BillStock.AuditDeletion(con, tran, bill, "entered twice");
        new OleDbCommand("DELETE FROM tblTranMaster WHERE ID=" + bill, con, tran).ExecuteNonQuery();
        tran.Commit(); con.Close();

        var deleted = Reports.Deleted(DateTime.Today, DateTime.Today);
        // Exactly one deletion is counted: the bill.
        Assert.Equal("1", deleted.Summary[0].Value);
        Assert.StartsWith("Bill ", Convert.ToString(deleted.Tables[0].Table.Rows[0]["Details"]));
    }

    [Fact]
    public void The_wastage_report_takes_in_stock_counts_and_the_ledger_sums_up_in_the_unit_kept()
    {
        int onion = Stock.SaveRawItem(0, "Onion", "kg");
        var doc = new PurchaseDoc { SupplierId = Stock.SaveSupplier(new Supplier(0, "Veg Mart", "", "", "", 0, true)), InvoiceNo = "V-1" };
        doc.Lines.Add(new PurchaseLine { ItemId = onion, Qty = 2, Unit = "kg", Rate = 40 });
        Stock.PostPurchase(Stock.SaveDraft(doc));
        Stock.Adjust(onion, "WASTAGE", 200, "g", "dropped", DateTime.Today, Guid.NewGuid().ToString("N"));
        // After 200 g of wastage, 1.8 kg is left, so counting 1.5 kg shows 0.3 kg missing.
        Stock.Adjust(onion, "STOCK COUNT", 1.5m, "kg", "counted", DateTime.Today, Guid.NewGuid().ToString("N"));

        // 200 g at 4 paise a gram is written off; the count takes out 300 g more.
        var wastage = Reports.Wastage(DateTime.Today, DateTime.Today);
        // The 8 is the 200 g of wastage alone, at 0.04 a gram. The 300 g from the count is listed
        // but not valued here.
        Assert.Equal(["Entries 2", "Value written off Rs 8.00"], wastage.Summary.Select(s => s.Label + " " + s.Value));
        // Both quantities are shown in kg, the unit the item was saved with, although the wastage
        // was entered in grams.
        Assert.Equal(["WASTAGE 0.2 kg", "STOCK COUNT 0.3 kg"], wastage.Tables[0].Table.Rows.Cast<System.Data.DataRow>().Select(r => $"{r["Kind"]} {Db.Dec(r["Qty"]):0.###} {r["Unit"]}"));

        var moves = Reports.StockLedger(onion, DateTime.Today, DateTime.Today).Tables.Single(t => t.Title == "Movement summary").Table;
        // Onion, kg: opening 0, in 2, out 0.5 (0.2 + 0.3), closing 1.5.
        Assert.Equal("Onion kg 0 2 0.5 1.5", string.Join(" ", moves.Rows[0].ItemArray.Select(v => v is decimal d ? d.ToString("0.###") : v)));
    }
}
