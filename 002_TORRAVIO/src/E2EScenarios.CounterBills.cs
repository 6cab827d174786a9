using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>The ID of the item of that name; 0 when there is none.</summary>
    internal static int ItemIdOf(string name) => Db.Int(Db.ReadScalar("select ID from tblItem where ItemName=?", name));

    /// <summary>Saves the sale on the counter screen and closes it; the ID of the counter bill saved, 0 when none was.</summary>
    internal static async Task<int> SaveCounter(frmQsrSale q)
    {
        int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        var save = E2E.C<Button>(q, "btnSave");
        await E2E.Do("QSR: Save", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(400);
        await E2E.CloseAll();
        return Db.Int(Db.ReadScalar("select max(ID) from tblTranMaster where TranType=2 and ID>?", last));
    }

    /// <summary>The combo components a bill took, by name with their quantities, e.g. "Coke Can 1, MacPuff 1".</summary>
    internal static string Composition(int tranId) => string.Join(", ", Db.Read(
        "select I.ItemName, sum(B.Qty) from tblBillCombo B, tblItem I where B.ComponentItemID=I.ID and B.TranID=? group by I.ItemName order by I.ItemName",
        tranId).Rows.Cast<DataRow>().Select(r => r[0] + " " + S(E2E.Num(r[1]))));

    /// <summary>Taps a combo tile and, when the combo asks its choices, makes them (or takes it as it comes) and presses OK.</summary>
    internal static async Task TapCombo(Panel tiles, string item, Action<ComboPickWindow> choose, string step, string snap)
    {
        var tile = Tile(tiles, item);
        // The picker opens inside the tile's click, so the tap is awaited only once it is answered.
        var tap = E2E.Do(step, () => tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, tile)));
        await E2E.Idle(500);
        var w = E2E.Win<ComboPickWindow>();
        if (w != null)
            await E2E.Do("COMBO: choices + OK", () => { choose?.Invoke(w); if (snap != null) E2E.Snap(w, snap); w.OkNow(); });
        await tap;
        await E2E.Idle(300);
    }

    /// <summary>
    /// The payment panel's mixed settlements that the 3.0 collections and refunds start from:
    /// invoice A (520: cash 100, UPI 300, card 20 and 100 on R's account) and invoice C (2,500:
    /// card 1,000, UPI 1,000 and 500 on R's account).
    /// </summary>
    private static async Task Qa30Payments()
    {
        var a = await PanelTable("P4", new[] { ("Burger", 1), ("Chowmein", 1), ("Chhole Bhature", 1) }, p =>
        {
            p.Fill("100", "300", "20", "");
            p.SetReference(4, "UPI-A-300", false);
            p.FillCredit("100");
            p.Customer(MobR, "");
        });
        _payA = a.tranId;
        var c = await PanelTable("P5", new[] { ("Thali", 10) }, p =>
        {
            p.Fill("", "1000", "1000", "");
            p.SetReference(4, "UPI-C-1000", false);
            p.FillCredit("500");
            p.Customer(MobR, "");
        });
        _payC = c.tranId;
        Sales.Sync();
        T("PAY30-A", "invoice A: 520 settled with cash 100, UPI 300, card 20 and 100 on account; 100 due",
            "520|100", S(E2E.Num(Db.ReadScalar("select GrandTotal from tblTranMaster where ID=?", _payA))) + "|" + S(Due(_payA)), a.message);
        T("PAY30-C", "invoice C: 2,500 settled with card 1,000, UPI 1,000 and 500 on account; 500 due",
            "2500|500", S(E2E.Num(Db.ReadScalar("select GrandTotal from tblTranMaster where ID=?", _payC))) + "|" + S(Due(_payC)), c.message);
    }

    /// <summary>
    /// FIX30-002: the stock the combo, production and made-to-order checks work with. The raw
    /// materials are bought at the costs those checks take (bun Rs 10, patty mix Rs 0.20 / g, puff
    /// and samosa dough Rs 0.10 / g, samosa filling Rs 0.05 / g; the cans are packaged raw items);
    /// the dishes have their recipes (Aloo Tikki Burger Rs 80 = 1 bun + 100 g patty mix, Meal Fries
    /// 150 g and Large Meal Fries 250 g fries potato, MacPuff 60 g puff dough, Samosa Rs 20 = 50 g
    /// dough + 40 g filling); Burger Meal (Rs 199) is made a combo by COMBOS, its large-fries
    /// upgrade is billed as "Upgrade: Large Fries" at Rs 30.
    /// </summary>
    private static void Qa30StockFixtures()
    {
        var buy = new PurchaseDoc { SupplierId = Stock.Suppliers().First().Id, InvoiceNo = "QA30-STOCK", InvoiceDate = DateTime.Today, Credit = true };
        var raw = new Dictionary<string, int>();
        foreach (var (name, unit, qty, buyUnit, rate) in new[]
        {
            ("Meal Bun", "pcs", 50m, "pcs", 10m), ("Patty Mix", "g", 5m, "kg", 200m), ("Fries Potato", "g", 10m, "kg", 40m),
            ("Puff Dough", "g", 2m, "kg", 100m), ("Samosa Dough", "g", 5m, "kg", 100m), ("Samosa Filling", "g", 5m, "kg", 50m),
            ("Coke Can", "pcs", 24m, "pcs", 25m), ("Sprite Can", "pcs", 24m, "pcs", 25m)
        })
        {
            raw[name] = Stock.SaveRawItem(0, name, unit);
            buy.Lines.Add(new PurchaseLine { ItemId = raw[name], ItemName = name, Qty = qty, Unit = buyUnit, Rate = rate });
        }
        Stock.PostPurchase(Stock.SaveDraft(buy));

        // As for the owner's example items, any tax id in use fills the tax column and the exempt
        // HSN keeps the dishes free of tax: 2 x 80 + 35 + 20 = 215 and 2 x 199 + 30 = 428 assume it.
        int food = Db.Int(Db.ReadScalar("SELECT ID FROM tblGroup WHERE GroupName=?", "Food"));
        int anyTax = Db.Int(Db.ReadScalar("SELECT TOP 1 TaxID FROM tblItem WHERE TaxID IS NOT NULL"));
        Db.Run(db =>
        {
            foreach (var (name, rate) in new[] { ("Aloo Tikki Burger", 80m), ("Meal Fries", 60m), ("Large Meal Fries", 90m), ("MacPuff", 40m),
                                                 ("Samosa", 20m), ("Burger Meal", 199m), ("Upgrade: Large Fries", 30m) })
                db.Exec("INSERT INTO tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) " +
                        "VALUES (?, ?, ?, ?, 0, 0, 1, ?, 0)", food, name, anyTax, rate, "X0000");
        });
        void Recipe(string dish, params (string Raw, decimal Qty, string Unit)[] lines) =>
            Stock.SaveRecipe(ItemIdOf(dish), lines.Select(l => new RecipeLine(raw[l.Raw], l.Raw, l.Qty, l.Unit)).ToList());
        Recipe("Aloo Tikki Burger", ("Meal Bun", 1, "pcs"), ("Patty Mix", 100, "g"));
        Recipe("Meal Fries", ("Fries Potato", 150, "g"));
        Recipe("Large Meal Fries", ("Fries Potato", 250, "g"));
        Recipe("MacPuff", ("Puff Dough", 60, "g"));
        Recipe("Samosa", ("Samosa Dough", 50, "g"), ("Samosa Filling", 40, "g"));

        var stock = Stock.Closing(DateTime.Today);
        string Cost(string item) => S(stock.First(r => r.Name == item).AvgRate);
        T("FIX30-002", "stock fixtures: Aloo Tikki Burger Rs 80 (1 bun + 100 g patty mix), Burger Meal Rs 199, Samosa Rs 20; bought at bun Rs 10, patty mix Rs 0.20 / g, puff dough and samosa dough Rs 0.10 / g, samosa filling Rs 0.05 / g",
            "80|199|20|2|10|0.2|0.1|0.1|0.05",
            $"{S(Db.Dec(Db.ReadScalar("SELECT Rate FROM tblItem WHERE ItemName=?", "Aloo Tikki Burger")))}|{S(Db.Dec(Db.ReadScalar("SELECT Rate FROM tblItem WHERE ItemName=?", "Burger Meal")))}|"
                + $"{S(Db.Dec(Db.ReadScalar("SELECT Rate FROM tblItem WHERE ItemName=?", "Samosa")))}|{Stock.Recipe(ItemIdOf("Aloo Tikki Burger")).Count}|"
                + $"{Cost("Meal Bun")}|{Cost("Patty Mix")}|{Cost("Puff Dough")}|{Cost("Samosa Dough")}|{Cost("Samosa Filling")}");
    }

    /// <summary>
    /// BILL-007a: a counter bill on CHANGE BILL. The first counter bill of the day (Veg Burger 1 +
    /// Cold Coffee 1 = 387, cash) goes to 2 Veg Burgers (387 + 210 = 597) and is kept as it then
    /// stands for the reference sale after the day close; changed back to 1 it must be stored exactly
    /// as it was saved, so the day's figures the day close checks stay as they are.
    /// </summary>
    private static async Task QaCounterBillChange()
    {
        int id = Db.Int(Db.ReadScalar("SELECT MIN(ID) FROM tblTranMaster WHERE TranType=?", 2));
        var before = Stored(id);
        await ChangeBill(id, "QA: the guest took a second burger", ("Veg Burger", 2));
        _changedCounterBill = Stored(id);
        decimal changed = Db.Dec(Db.ReadScalar("SELECT GrandTotal FROM tblTranMaster WHERE ID=?", id));
        await ChangeBill(id, "QA: the second burger was not served", ("Veg Burger", 1));
        T("BILL-007a", "counter bill changed: Veg Burger 1 -> 2 = 387 + 210 = 597; changed back to 1 it is stored exactly as it was saved (every line and bill value)",
            "597|", S(changed) + "|" + Differ(before, Stored(id)));
    }

    /// <summary>
    /// BILL-007b: the reference for the changed counter bill. The same sale rung on the counter
    /// screen (Veg Burger 2, Cold Coffee 1, cash) is stored exactly as CHANGE BILL left the counter
    /// bill. It is rung after the day close, so the closed day's figures keep their 9 bills.
    /// </summary>
    private static async Task QaCounterBillReference()
    {
        var q = await E2E.Open<frmQsrSale>();
        await E2E.Idle(200);
        foreach (var (group, item, times) in new[] { ("Food", "Veg Burger", 2), ("Beverages", "Cold Coffee", 1) })
        {
            await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), group), "QSR: group " + group);
            for (int i = 0; i < times; i++)
                await E2E.Click(Tile(E2E.C<Panel>(q, "panel5"), item), "QSR: " + item);
        }
        int id = await SaveCounter(q);
        T("BILL-007b", "a counter sale of Veg Burger 2 + Cold Coffee 1 in cash is stored as the changed counter bill: every line (rate, discount, taxes per slab, amount) and the bill's totals and payment",
            "", id == 0 ? "no counter bill saved" : Differ(_changedCounterBill, Stored(id)));
    }
}
