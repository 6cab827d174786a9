/*
 * Builds golden output for counter billing with item taxes. GoldenTaxes first seeds a tax group,
 * an HSN code with its own CGST/SGST slab, and seven items with varied tax, cess, MRP and discount
 * setups. It then drives the quick-sale window to save six carts under the tax-inclusive and
 * tax-extra settings. Each cart's new documents are read back through ExportDocs, which flattens a
 * master row and its detail lines into anonymous objects. The first saved bill is edited, loyalty
 * points are computed for every saved total at two settings, and six payment splits are checked,
 * with everything serialized to golden_counter_taxes.json.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>Scripted counter billing runs whose saved bills, an edited bill, loyalty points and
/// payment checks are written to golden_counter_taxes.json.</summary>
internal static partial class E2EScenarios {
    private static string _kitchenId, _barId, _counterId, _winId; private static int _p2Bill;
    private const string MobA = "9000000101", MobB = "9000000102", MobC = "9000000103";

    private static int _d3Bill, _spl01, _spl03a, _spl03b, _spl04a, _spl10, _spl23a, _loy01;

    private const string CountBills = "select count(*) from tblTranMaster";

    private const string MobR = "9000000201", MobE = "9000000299";
    private static int _payA = 0, _payC = 0;

    private const string Asha = "9876543210", Ravi = "9123456780";

    private static int _q1, _q3, _q4, _q5;

    private const string StoredLineCols =
        "ItemID, Qty, Rate, DiscountPer, DiscountAmount, Amount, TaxName, TaxPer, TaxAmount, ServiceCharges, " +
        "CGSTPer, CGSTAmt, SGSTPer, SGSTAmt, IGSTPer, IGSTAmt, OtherTaxName, OtherTaxPer, OtherTaxUnit, OtherTaxAmt";

    private const string StoredMasterCols =
        "TranType, TableIDNo, OrderType, DocKind, PaymentMode, SubTotal, GrandTotal, DisAmt, serv, pointamt";

    private static List<string> _changedCounterBill;
    /// <summary>
    /// The order of steps matters. Items and taxes must exist before the carts are saved. The carts
    /// fill savedBills before the edit and loyalty steps read it. The prices-include-taxes setting
    /// and the dialog auto-answer are global, so both are reset before the edit.
    /// </summary>
    private static async Task GoldenTaxes() {
        // Tax IDs for the four tax kinds, used later to turn each spec's tax code into a TaxPart.
        var cgst = GstTaxId("CGST"); var sgst = GstTaxId("SGST"); var vat = GstTaxId("VAT"); var cess = GstTaxId("CESS");
        Exec("insert into tblGroup (GroupName, Visibility) values ('Taxes2', 1)");
        var group = (int)E2E.Num(E2E.Scalar("select max(ID) from tblGroup where GroupName='Taxes2'"));
        // Every item is inserted with the TaxID of the first tblItem row returned; its real
        // per-item taxes are written afterwards by Taxes.SaveItemTaxes.
        var plain = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem"));
        // One HSN code with a 9+9 CGST/SGST slab of its own.
        if (E2E.Num(E2E.Scalar("select count(*) from tblTax_HSN where HSNCode='G1818'")) == 0) {
            // The count guard keeps the HSN code and its two 9% rates from being inserted twice
            // when the database already holds them.
            Exec("insert into tblTax_HSN (HSNName, HSNCode, Status) values ('Golden G1818', 'G1818', 1)");
            var hsn = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='G1818'"));
            Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({hsn}, {cgst}, 9)");
            Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({hsn}, {sgst}, 9)");
        }
        // In each spec, per is a percentage and cessPer is a rupee amount per unit, as the
        // trailing notes show. The two items with null rates carry HSN G1818 and so depend on that
        // code's 9+9 slab.
        var specs = new (string name, decimal rate, decimal discount, string hsn, int taxId,
                         (string code, decimal per, decimal cessPer)[] rates)[] {
            ("TA Cigarette", 20m, 0m, "", 1,
             new[] { ("CGST", 14m, 0m), ("SGST", 14m, 0m), ("CESS", 5m, 2m)             }), // cess in % and Rs per unit
            ("TB Water MRP", 20m, 0m, "", 2,
             new[] { ("CGST",  9m, 0m), ("SGST",  9m, 0m)                                }), // MRP item
            ("TC Pan Masala",12.75m, 0.75m, "", 1,
             new[] { ("CGST", 14m, 0m), ("SGST", 14m, 0m), ("CESS", 0m, 1.25m)           }), // cess Rs/unit only + discount
            ("TD Soda",      35m, 0m, "G1818", 0, null),        // 18% SAC, own CGST/SGST slab
            ("TE Whisky",   450m, 0m, "", 1,
             new[] { ("VAT", 20m, 0m), ("CESS", 2m, 0m)                                 }), // VAT item + cess in %
            ("TF Cola MRP",  99m, 5m, "", 2,
             new[] { ("CGST", 14m, 0m), ("SGST", 14m, 0m), ("CESS", 12m, 1.5m)          }), // MRP + % cess + discount
            ("TG Snack",     47.3m, 10m, "G1818", 0, null),      // another HSN-resolved item
        };
        var ids = new Dictionary<string, int>();
        foreach (var s in specs) {
            // Rates and discounts are formatted with the invariant culture, so 12.75 is never
            // written as 12,75 in the SQL text.
            Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, "
                   + $"Visibility, HSNCode) values ({group}, '{s.name}', {plain}, "
                   + $"{s.rate.ToString(CultureInfo.InvariantCulture)}, 0, "
                   + $"{s.discount.ToString(CultureInfo.InvariantCulture)}, 1, '{s.hsn}')");
            int id = (int)E2E.Num(E2E.Scalar($"select ID from tblItem where ItemName='{s.name}'"));
            ids[s.name] = id;
            // Maps a spec's tax code to its database tax ID; a code other than these four would
            // throw KeyNotFoundException.
            var byName = new Dictionary<string, int> { ["CGST"] = cgst, ["SGST"] = sgst, ["VAT"] = vat, ["CESS"] = cess };
            Taxes.SaveItemTaxes(id, s.rates == null ? null : s.rates
                .Select(t => new TaxPart(byName[t.code], t.code, t.per, t.cessPer)).ToList(), s.taxId);
        }
        // Each cart is saved under the inclusive setting it names. The VAT-plus-GST cart is
        // expected to produce two documents, which is why every document saved after the cart's
        // starting ID is exported.
        var carts = new (string name, bool inclusive, (string item, int qty)[] lines)[] {
            ("cess in % and Rs per unit + MRP water", false,
                new[] { ("TA Cigarette", 10), ("TB Water MRP", 1) }),
            ("cess Rs per unit only, discount", false, new[] { ("TC Pan Masala", 3) }),
            ("MRP item with cess and discount", false, new[] { ("TF Cola MRP", 2) }),
            ("VAT item with cess + GST item: two documents", false,
                new[] { ("TE Whisky", 1), ("TD Soda", 2) }),
            ("setting: prices include taxes (HSN items follow, own 'extra' stays extra)", true,
                new[] { ("TD Soda", 3), ("TG Snack", 2), ("TA Cigarette", 1) }),
            ("setting back to taxes extra", false, new[] { ("TD Soda", 3), ("TG Snack", 2) }),
        };
        var output = new List<object>();
        var savedBills = new List<(int id, string billNo, decimal total)>();
        // Confirmation prompts containing this text are answered Yes while the carts are saved;
        // the answer is cleared after the loop.
        E2E.AnswerWhen("Are you sure", DialogResult.Yes);
        foreach (var (name, inclusive, lines) in carts) {
            Taxes.SavePricesIncludeTax(inclusive);
            // The highest master ID before saving marks where this cart's documents begin, so
            // every row with a larger ID belongs to this save, however many documents it creates.
            int lastId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            var w = await E2E.Open<frmQsrSale>();
            await E2E.Idle(300);
            // The group tile must be clicked first so panel5 lists the Taxes2 items. Each item
            // tile is then clicked once per unit, so qty 10 means ten clicks.
            await E2E.Click(Tile(E2E.C<Panel>(w, "panel4"), "Taxes2"), "golden2: group");
            foreach (var (item, qty) in lines) {
                for (int i = 0; i < qty; i++)
                    await E2E.Click(Tile(E2E.C<Panel>(w, "panel5"), item), "golden2: " + item);
            }
            var save = E2E.C<Button>(w, "btnSave");
            // Saving is triggered by raising the button's Click routed event directly, with a
            // 60000 ms limit passed to E2E.Do.
            await E2E.Do("golden2: save '" + name + "'", () =>
                save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
            await E2E.Idle(500);
            var docs = E2E.Q("select ID, BillNo, SubTotal, GrandTotal, DocKind from tblTranMaster "
                           + $"where ID>{lastId} order by ID");
            // The check uses at least one rather than exactly one, because a single cart can yield
            // more than one document.
            E2E.Check($"golden2 '{name}': saved", docs.Rows.Count >= 1, $"{docs.Rows.Count} document(s)");
            output.Add(new { cart = name, inclusive, lines = lines.Select(l => new { item = l.item, qty = l.qty }).ToList(),
                documents = ExportDocs(docs) });
            foreach (DataRow d in docs.Rows)
                savedBills.Add(((int)E2E.Num(d["ID"]), Convert.ToString(d["BillNo"]), Convert.ToDecimal(E2E.Num(d["GrandTotal"]))));
            await E2E.CloseAll();
        }
        E2E.AnswerWhen("Are you sure", null);
        // Restores the taxes-extra setting so that Modify recalculates under a known setting.
        Taxes.SavePricesIncludeTax(false);
        var bill = savedBills[0];
        var edit = Sales.Lines(bill.id);
        // Every line of the cigarette item in that bill goes from quantity 10 to 7; other lines
        // keep their values.
        foreach (var line in edit.Where(l => l.ItemId == ids["TA Cigarette"])) line.Qty = 7;
        // The approval flag is held only around Modify and cleared in finally, so a throwing
        // Modify cannot leave later actions pre-approved.
        Sales.ApprovedThisAction = true;
        try { Sales.Modify(bill.id, edit, "0", "", "", "golden change"); }
        finally { Sales.ApprovedThisAction = false; }
        var changed = ExportDocs(E2E.Q($"select ID, BillNo, SubTotal, GrandTotal, DocKind from tblTranMaster where ID={bill.id}"));
        // This only proves the grand total moved; the exported documents carry the actual new
        // figures.
        E2E.Check("golden2: bill changed", Convert.ToDecimal(E2E.Num(E2E.Scalar(
            $"select GrandTotal from tblTranMaster where ID={bill.id}"))) != bill.total, "changed total");
        // Loyalty: the points every saved bill earns at two loyalty settings.
        var loyaltyRuns = new List<object>();
        // Each pair goes to SaveLoyalty as amount and points value. PointsFor is then asked for
        // every saved total under that setting, so each run lists one result per saved document.
        foreach (var (amount, value) in new[] { (100m, 1m), (75.5m, 0.25m) }) {
            Sales.SaveLoyalty(true, amount, value);
            loyaltyRuns.Add(new {
                pAmount = amount, pPoints = value,
                bills = savedBills.Select(b => new {
                    total = b.total, points = Sales.PointsFor(b.total) }).ToList() });
        }
        // Sets loyalty back to 100 and 1 so the payment checks below run under a known setting.
        Sales.SaveLoyalty(true, 100m, 1m);
        var points = new List<object>();
        // Each case is an invoice amount, a list of payment mode and amount pairs, and the cash
        // handed over. The payments sum to the invoice in some cases, such as 200+106 against 306
        // or 1000+176 against 1176, and fall short in another, 200+100 against 306.
        foreach (var (used, issued, cash) in new[] {
                (306m, new[] { (0, 200m), (4, 106m) }, 500m),
                (306m, new[] { (0,306m) }               , 310m),
                (1176m, new[] { (1,1000m), (0,176m) }, 0m),
                (306m, new[] { (0,200m), (4,100m) },    0m),
                (306m, new[] { (0,206m), (1,100m) }, 150m),
                (306m, new[] { (2, 306m) },              0m)}) {
            decimal point = 0; string err = null;
            try {
                // A rejected split throws InventoryException. Its message is recorded as error
                // with point left at 0, so failures become part of the output instead of stopping
                // the run.
                point = Sales.CheckPayments(used, issued.Select(p => new PayPart(p.Item1, p.Item2)).ToList(), cash, false);
            } catch (InventoryException ex) { err = ex.Message; }
            points.Add(new {
                invoice = used,
                payments = issued.Select(p => new { mode = p.Item1, amount = p.Item2 }).ToList(),
                cashGiven = cash, point = point, error = err });
        }
        // The file is written into the parent folder of E2E.OutDir, not into OutDir itself.
        var outPath = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "golden_counter_taxes.json");
        // The anonymous property names, loyality included, become the JSON keys exactly as
        // spelled.
        File.WriteAllText(outPath, JsonSerializer.Serialize(new { source =
            "Windows RetailKey 2.5.3 counter sale with item taxes (frmDirectSale.Counter.cs, Inventory/Taxes.cs, Inventory/Sales.cs)",
            items = specs.Select(i => new { name = i.name, rate = i.rate, discount = i.discount, hsn = i.hsn, taxId = i.taxId,
                taxes = i.rates == null ? null : i.rates.Select(t => new { code = t.code, per = t.per, cessPer = t.cessPer }).ToList() }).ToList(),
            hsnCodes = new[] { new { code = "G1818", rates = new[] { new { code = "CGST", per = 9m }, new { code = "SGST", per = 9m } } } },
            carts = output,
            edit = new { cart = carts[0].name, billNo = bill.billNo,
                change = new { item = "TA Cigarette", qty = 7 }, documents = changed },
            loyality = loyaltyRuns,
            payment = points },
            new JsonSerializerOptions { WriteIndented = true }));
        E2E.Log("  golden2 cases written: " + outPath);
    }

    /// <summary>
    /// For each master row it queries the detail lines joined to item names, in detail ID order.
    /// Numbers pass through E2E.Num and text through Convert.ToString, so a DBNull text field
    /// becomes an empty string. It returns one object per document in the input row order, and an
    /// empty table gives an empty list.
    /// </summary>
    private static List<object> ExportDocs(DataTable docs) {
        var result = new List<object>();
        foreach (DataRow d in docs.Rows) {
            // The master ID is spliced straight into the SQL. The inner join drops any detail line
            // whose ItemID has no tblItem row.
            var lines = E2E.Q("select i.ItemName, d.Qty, d.Rate, d.DiscountPer, d.DiscountAmount, d.TaxName, d.TaxPer, "
                            + "d.TaxAmount, d.Amount, d.CGSTPer, d.CGSTAmt, d.SGSTPer, d.SGSTAmt, "
                            + "d.IGSTPer, d.IGSTAmt, d.OtherTaxName, d.OtherTaxPer, d.OtherTaxUnit, d.OtherTaxAmt "
                            + $"from tblTranDetail d, tblItem i where d.ItemID=i.ID and d.TranID={d["ID"]} order by d.ID");
            result.Add(new {
                kind = Convert.ToString(d["DocKind"]), billNo = Convert.ToString(d["BillNo"]),
                total = E2E.Num(d["SubTotal"]), grandTotal = E2E.Num(d["GrandTotal"]),
                lines = lines.Rows.Cast<DataRow>().Select(l => new {
                    name = Convert.ToString(l["ItemName"]), qty = E2E.Num(l["Qty"]), rate = E2E.Num(l["Rate"]),
                    discount = E2E.Num(l["DiscountPer"]), discountAmt = E2E.Num(l["DiscountAmount"]),
                    tax = Convert.ToString(l["TaxName"]), taxPer = E2E.Num(l["TaxPer"]), taxAmt = E2E.Num(l["TaxAmount"]),
                    amount = E2E.Num(l["Amount"]),
                    cgstPer = E2E.Num(l["CGSTPer"]), cgst = E2E.Num(l["CGSTAmt"]),
                    sgstPer = E2E.Num(l["SGSTPer"]), sgst = E2E.Num(l["SGSTAmt"]),
                    igstPer = E2E.Num(l["IGSTPer"]), igst = E2E.Num(l["IGSTAmt"]),
                    otherName = Convert.ToString(l["OtherTaxName"]), otherPer = E2E.Num(l["OtherTaxPer"]),
                    otherUnit = E2E.Num(l["OtherTaxUnit"]), otherAmount = E2E.Num(l["OtherTaxAmt"])
                }).ToList()
            });
        }

        return result;
    }
}
