/*
 * Posts a raw-material purchase, gives Paneer a recipe, sells two plates at the counter, and
 * checks the closing quantity and value, the supplier balance and the low-stock list before and
 * after the sale.
 */
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

public class StockTests : IClassFixture<Shop>
{
    readonly Shop _shop;
    public StockTests(Shop shop) { _shop = shop; shop.Use(); }

    [Fact]
    public void A_posted_purchase_fills_the_stock_and_a_sale_takes_its_recipe_out()
    {
        int block = Stock.SaveRawItem(0, "Paneer block", "kg");
        int dairy = Stock.SaveSupplier(new Supplier(0, "Dairy", "", "", "", 0, true));
        var doc = new PurchaseDoc { SupplierId = dairy, InvoiceNo = "D-101" };
        doc.Lines.Add(new PurchaseLine { ItemId = block, Qty = 2, Unit = "kg", Rate = 300, TaxPercent = 5 });
        Stock.PostPurchase(Stock.SaveDraft(doc));
        // 2 kg × 300 = 600, plus 5 % tax of 30, gives a balance of 630. The stock value below
        // stays 600, without tax.
        Assert.Equal(630m, Stock.SupplierBalance(dairy));
        StockRow Block() => Stock.Closing(DateTime.Today).Single(r => r.ItemId == block);
        Assert.Equal((2m, 600m), (Block().Qty, Block().Value));

        // 150 g a plate; two plates sold.
        Stock.SaveRecipe(_shop.Paneer, [new RecipeLine(block, "Paneer block", 150, "g")]);
        StockPlus.SetPar(block, 1.8m, 2m, dairy);
        // 2 kg is not below the 1.8 level, so nothing is low yet.
        Assert.Empty(StockPlus.Low());
        _shop.CounterBill([new PayPart(0, 420m)], null, (_shop.Paneer, 2));

        // Two plates at 150 g take 0.3 kg, leaving 1.7 kg, valued at 300 a kilogram, which is 510.
        Assert.Equal((1.7m, 510m), (Block().Qty, Block().Value));
        // 1.7 kg is now below 1.8, so the block appears with an order quantity of 2 from Dairy.
        var low = Assert.Single(StockPlus.Low());
        Assert.Equal(("Paneer block", 2m, "Dairy"), (low.Item, low.ToOrder, low.Supplier));
    }
}
