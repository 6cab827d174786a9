/*
 * Runs two version 3.1 end-to-end scenarios, shifts and sizes, by driving real windows through E2E
 * helpers and then reading the outcome back from the database and the Shifts, Variants, Stock and
 * Reports APIs. Each block builds a pipe-joined "actual" string and passes it to T or TCheck next
 * to the expected string. The shifts scenario is one chain: the shift opened first (s1) is billed
 * into, moved, closed, handed over and reported on. Later steps depend on the state the earlier
 * ones leave behind. The sizes scenario sets up stock, a product with sizes, recipes and an
 * add-on, sells through the KOT and the counter sale, and ends with the sales-by-size report.
 * TapSized works the size and add-on pickers that a tile tap opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO;

// End-to-end scenarios for version 3.1: shifts and sizes/variants. Real windows driven
// through real events, every figure from the database.
internal static partial class E2EScenarios
{
    /// <summary>
    /// Steps must run in this order: close-day is tried while s1 is open, and the handover is
    /// accepted only after s1 is closed.
    /// </summary>
    private static async Task Qa31Shifts()
    {
        // ---------- 31.1 SHIFTS: open with a float; a second open is refused ----------
        if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='SH1'")) == 0)
        {
            // The test table is inserted only when it is missing, so a rerun does not add a second
            // SH1.
            Exec("insert into tblTableName (TableName, Status, Visibility) values ('SH1', 0, 1)");
        }
        var shiftWnd = await E2E.Open<ShiftWindow>();
        var scr = shiftWnd;
        // The log count is taken before each step so that LastMsg can read a message raised after
        // this point, not one from an earlier step.
        var mark = MessageBox.SilentLog.Count;
        await E2E.Do("SHIFT: open with 1000", () => scr.OpenNow("1000"));
        var opened = LastMsg(mark);
        mark = MessageBox.SilentLog.Count;
        var again = "";
        // Open is called directly rather than through the window; if it does not throw, again
        // stays empty and the check shows that empty text as the actual value.
        try
        { Shifts.Open(500m, ""); }
        catch (InventoryException e) { again = e.Message; }
        // The status text is read before CloseAll closes the window.
        var state = scr.State;
        await E2E.CloseAll();
        // If no shift is current, the float shows as -1 and the status as blank, so the mismatch
        // is visible.
        var s1 = Shifts.Current();
        // Each message field becomes "yes" only when it contains the expected phrase; otherwise
        // the raw text is kept so a failure shows what was actually said.
        T("SHF31-01",
          "TRANSACTION > SHIFT: a shift opened on this PC with a float of Rs 1000 by the signed-in cashier; a second shift on the same PC is refused",
          "1000|OPEN|yes|yes",
          $"{S(s1?.OpeningFloat ?? -1)}|{s1?.Status}|{(again.Contains("already open") ? "yes" : again)}|{(state.Contains("Shift open on") ? "yes" : state)}",
          opened);

        // ---------- 31.2 BILLS JOIN THE OPEN SHIFT; CASH MOVEMENTS ----------
        var tbC = await QsrLaunchRushE2E(new[] { "Chhole Bhature" });
        // The table bill for SH1 (Thali x1, 250) and the earlier counter sale (140) are both paid
        // in cash, giving the 390 in cash sales expected below.
        await Kot("SH1", ("Food", "Thali", 1));
        var tb = await SaveTable(await TableBill("SH1"), "btnCash");
        var shiftScr = await E2E.Open<ShiftWindow>();
        scr = shiftScr;
        mark = MessageBox.SilentLog.Count;
        // The first argument false makes this a cash out; with an empty reason it is expected to
        // be refused, and the message is captured.
        await E2E.Do("SHIFT: cash out without a reason", () => scr.MoveNow(false, "50", ""));
        var noReason = LastMsg(mark);
        await E2E.Do("SHIFT: cash in 500", () => scr.MoveNow(true, "500", "QA: change from the bank"));
        await E2E.Do("SHIFT: cash out 50", () => scr.MoveNow(false, "50", "QA: milk bought"));
        await E2E.CloseAll();
        // Expected cash traced: float 1000 + cash sales 390 + cash in 500 - cash out 50 = 1840.
        var totalsQa = Shifts.Totals(s1.Id);
        T("SHF31-02",
          "bills join the open shift: counter sale 140 and table bill 250, both cash; cash in 500 (change from the bank), cash out 50 (milk); a cash out without a reason is refused; expected in the drawer 1000 + 390 + 500 - 50 = 1840",
          "2|2|390|390|500|50|1840|yes",
          $"{E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where ShiftID={s1.Id} and ID in ({tbC.Item1},{tb})"))}|{totalsQa.Bills}|{S(totalsQa.Sales)}|{S(totalsQa.Cash)}|{S(totalsQa.CashIn)}|{S(totalsQa.CashOut)}|{S(totalsQa.ExpectedCash)}|{(noReason.Contains("Give the reason") ? "yes" : noReason)}");
        // CloseDay is called for today with zero amounts only to see whether it is refused; the
        // message must name s1's cashier.
        var closeRefused = "";
        try
        { Reports.CloseDay(DateTime.Today, 0m, 0m, "QA"); }
        catch (InventoryException e) { closeRefused = e.Message; }
        TCheck("SHF31-03",
          "CLOSE DAY is refused while a shift of the day is open (it names the cashier and the PC)",
          closeRefused.Contains("is still open") && closeRefused.Contains(s1.UserName),
          closeRefused);

        // ---------- 31.3 CLOSE THE SHIFT: COUNT, DIFFERENCE (NOTE), HANDOVER ----------
        shiftScr = await E2E.Open<ShiftWindow>();
        scr = shiftScr;
        // The counted notes add up to 3 x 500 + 200 + 100 + 20 = 1820, which is 20 short of the
        // 1840 expected.
        foreach (var (note, count) in new[] { (500, 3), (200, 1), (100, 1), (20, 1) })
        { scr.Count(note, count); }
        mark = MessageBox.SilentLog.Count;
        // The first argument is the amount left in the drawer for the next cashier; with a -20
        // difference and no note, the close is expected to be refused.
        await E2E.Do("SHIFT: close without a note", () => scr.CloseNow("1000", ""));
        var needNote = LastMsg(mark);
        await E2E.Do("SHIFT: close with a note", () => scr.CloseNow("1000", "QA: 20 short, looked for it"));
        await E2E.CloseAll();
        // The shift is reloaded from the store after the window is closed, so the check reads
        // saved values, not screen values.
        var closed = Shifts.Load(s1.Id);
        // The slip is a list of text lines; the check looks for the "Expected in drawer" and
        // "Difference" lines with their formatted amounts.
        var slip = Shifts.Slip(s1.Id);
        T("SHF31-04",
          "close the shift: counted 3 x 500 + 200 + 100 + 20 = 1820 against 1840 expected - 20 short; refused without a note; closed with the note; Rs 1000 left for the next cashier; the handover slip shows sales, cash in / out, expected, counted by note and coin, the difference",
          "yes|CLOSED|1840|1820|-20|1000|500x3, 200x1, 100x1, 20x1|yes",
          $"{(needNote.Contains("write a note") ? "yes" : needNote)}|{closed.Status}|{S(closed.Expected)}|{S(closed.Counted)}|{S(closed.Difference)}|{S(closed.LeftInDrawer)}|{closed.Denominations}|{(slip.Any(l => l.StartsWith("Expected in drawer") && l.Contains("1,840.00")) && slip.Any(l => l.StartsWith("Difference") && l.Contains("-20.00")) ? "yes" : string.Join(" / ", slip))}");

        // ---------- 31.4 HANDOVER BY THE NEXT CASHIER + SHIFTS REQUIRED + REPORTS ----------
        Shifts.SetRequired(true);
        // While no one has taken over, nothing is sold: bills are left unsaved on screen.
        var tbRefused = await QsrLaunchRushE2E(new[] { "Chhole Bhature" });
        var openRefused = "";
        // Opening a fresh shift is expected to be refused while s1's handover waits to be
        // accepted.
        try
        { Shifts.Open(1000m, ""); }
        catch (InventoryException e) { openRefused = e.Message; }
        shiftScr = await E2E.Open<ShiftWindow>();
        scr = shiftScr;
        mark = MessageBox.SilentLog.Count;
        // Accepting 980 against the 1000 left makes a 20 difference, so a note is required first.
        await E2E.Do("SHIFT: accept 980 without a note", () => scr.AcceptNow("980", ""));
        var acceptNote = LastMsg(mark);
        await E2E.Do("SHIFT: accept 980 with a note", () => scr.AcceptNow("980", "QA: 20 used for change"));
        await E2E.CloseAll();
        // The shift opened by the accepted handover; its opening float should be the 980 accepted.
        var s2 = Shifts.Current();
        var tb2 = await QsrLaunchRushE2E(new[] { "Chhole Bhature" });
        // The setting is switched back off once the bill in the new shift has been tried.
        Shifts.SetRequired(false);
        // The bill's ShiftID is read from tblTranMaster and must equal s2's ID; s1 is then
        // expected to show HANDED.
        T("SHF31-05",
          "shifts required: with no open shift the counter bill is not saved; opening a new shift is refused while the handover waits; accepting Rs 980 (1000 left) needs a note; accepted, the next shift opens with 980 and the bill is saved in it; the first shift shows who took over",
          "0|yes|yes|yes|980|yes|HANDED",
          $"{tbRefused.Item1}|{(tbRefused.Item2.Contains("No shift is open") ? "yes" : tbRefused.Item2)}|{(openRefused.Contains("accept the handover") ? "yes" : openRefused)}|{(acceptNote.Contains("write a note") ? "yes" : acceptNote)}|{S(s2?.OpeningFloat ?? -1)}|{(tb2.Item1 > 0 && (int)E2E.Num(E2E.Scalar($"select ShiftID from tblTranMaster where ID={tb2.Item1}")) == s2?.Id ? "yes" : tb2.Item2)}|{Shifts.Load(s1.Id).Status}");
        // The shift report: both shifts with cashier, counted and difference.
        var sr = Shifts.ShiftReport(DateTime.Today, DateTime.Today);
        // Summary entries are found by their label; First throws if a label is missing, so a
        // renamed label ends the scenario there.
        T("SHF31-06",
          "REPORTS > SHIFTS: both shifts with cashier, sales, expected, counted and difference; one open now; differences -20",
          "2|1|Rs -20.00",
          $"{sr.Summary.First(x => x.Item1 == "Shifts").Item2}|{sr.Summary.First(x => x.Item1 == "Open now").Item2}|{sr.Summary.First(x => x.Item1.StartsWith("Differences")).Item2}",
          string.Join("; ", sr.Tables[0].Item2.Rows.Cast<DataRow>().Select(r => $"{r["Cashier"]} {r["Status"]} {r["Expected"]} {r["Counted"]} {r["Difference"]}")));
    }

    // ---------- size picker helper ----------
    // The size and add-on pickers are found by walking Application.Current.Windows for the
    // last visible one of the type.
    private static async Task<string> TapSized(Panel tiles, string item, string size, string step,
        Action<ModPickWindow> mods = null)
    {
        // The tile is looked up before the click so the same button gets the routed Click event.
        var tile = Tile(tiles, item);
        // The click is started but not awaited, so the pickers it opens can be driven while it is
        // still pending; it is awaited only after both pickers are handled.
        var tap = E2E.Do(step, () =>
            tile.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, tile)));
        // The pause gives the size picker time to appear before the window list is searched.
        await E2E.Idle(500);
        var szw = Application.Current.Windows.OfType<SizePickWindow>()
            .LastOrDefault(x => x.IsVisible);
        // An item without sizes yields "no size picker", which then appears as the actual value in
        // the check.
        var offered = szw?.Offered ?? "no size picker";
        if (szw != null)
        {
            // A null size means cancel: the picker is closed without choosing, which should add no
            // line.
            if (size == null)
            { await E2E.Do("SIZE: Cancel", szw.Close); }
            else
            { await E2E.Do("SIZE: " + size, () => szw.Pick(size)); }
            await E2E.Idle(400);
        }
        // The add-on picker is looked for even after a cancel; when it is not visible, this step
        // is skipped.
        var mpw = Application.Current.Windows.OfType<ModPickWindow>().LastOrDefault(x => x.IsVisible);
        if (mpw != null)
        {
            await E2E.Do("ADD-ONS: choices + OK", () =>
            {
                // With no mods action, the picker is confirmed with its choices left as they are.
                mods?.Invoke(mpw);
                mpw.OkNow();
            });
        }
        await tap;
        await E2E.Idle(300);
        return offered;
    }

    /// <summary>
    /// Builds everything the sales need before any tap: the SZ1 table, stocked cake base, the cake
    /// product, its sizes, a recipe for each size and the message add-on.
    /// </summary>
    private static async Task Qa31Sizes()
    {
        // ---------- 31.5 SIZES: variant items under one product ----------
        if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='SZ1'")) == 0)
        {
            // SZ1 is inserted only when missing, as SH1 is above.
            Exec("insert into tblTableName (TableName, Status, Visibility) values ('SZ1', 0, 1)");
        }
        // The cake base for the sizes' recipes; the cake lives in Food with a legacy tax.
        // Each size becomes its own item besides the parent, so the product's group and tax
        // must be the cake's own.
        var spec = new PurchaseDoc
        {
            SupplierId = Stock.Suppliers(false).First().Id,
            InvoiceNo = "QA31-CAKE",
            InvoiceDate = DateTime.Today,
            Credit = true,
        };
        // A purchase of 5 kg at 200 is posted so the cake base has stock for the size recipes to
        // draw down.
        var baseId = Stock.SaveRawItem(0, "Cake Base", "g");
        spec.Lines.Add(new PurchaseLine
        {
            ItemId = baseId,
            ItemName = "Cake Base",
            Qty = 5,
            Unit = "kg",
            Rate = 200,
        });
        // SaveDraft returns the draft that PostPurchase then posts; posting is what moves the
        // stock.
        Stock.PostPurchase(Stock.SaveDraft(spec));
        var gid = (int)E2E.Num(E2E.Scalar("select ID from tblGroup where GroupName='Food'"));
        // Any item's tax is taken as the legacy tax, and each size item is later checked to carry
        // that same tax.
        var legacyTax = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem where TaxID is not null"));
        // The cake is inserted straight into tblItem in the Food group with that tax, so its sizes
        // must inherit group and tax from it.
        Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) values ({gid}, 'Chocolate Cake', {legacyTax}, 500, 0, 0, 1, 'X0000', 0)");
        var cake = ItemIdOf("Chocolate Cake");
        var szWnd = await E2E.Open<SizesWindow>();
        var sw = szWnd;
        await E2E.Do("SIZES: Chocolate Cake - Small, Medium, Large", () =>
        {
            sw.Product("Chocolate Cake");
            sw.Size("Small", "300", 1);
            sw.Size("Medium", "450", 2);
            sw.Size("Large", "600", 3);
        });
        var mark = MessageBox.SilentLog.Count;
        // A lower-case "small" at another price is expected to be refused as a second Small; the
        // refusal text is captured.
        await E2E.Do("SIZES: Small again", () => sw.Size("small", "310", 4));
        var dup = LastMsg(mark);
        // Medium keeps its name and its price changes from 450 to 480, the price the KOT later
        // offers.
        await E2E.Do("SIZES: Medium now 480", () => sw.Change("Medium", "Medium", "480"));
        await E2E.Do("SIZES: screenshot", () => E2E.Snap(sw, "manual31_sizes"));
        await E2E.CloseAll();
        var sizes = Variants.Sizes(cake);
        T("VAR31-01",
          "MASTER > SIZES: Chocolate Cake has Small 300, Medium 480 (changed from 450), Large 600 - each an item of its own ('Chocolate Cake (Small)') in the cake's group with the cake's tax; a second Small is refused",
          "Small 300 Chocolate Cake (Small), Medium 480 Chocolate Cake (Medium), Large 600 Chocolate Cake (Large)|3|3|refused",
          $"{string.Join(", ", sizes.Select(x => $"{x.Size} {S(x.Price)} {x.ItemName}"))}|{E2E.Num(E2E.Scalar($"select count(*) from tblItem where VariantOf={cake} and GroupID={gid}"))}|{E2E.Num(E2E.Scalar($"select count(*) from tblItem where VariantOf={cake} and TaxID={legacyTax}"))}|{(dup.Contains("already has the size") ? "refused" : dup)}");
        // Each size takes its own recipe.
        Stock.SaveRecipe(ItemIdOf("Chocolate Cake (Small)"), new List<RecipeLine>
        { new RecipeLine(baseId, "Cake Base", 200, "g") });
        // The recipes differ by size: 200 g, 400 g and 600 g of cake base.
        Stock.SaveRecipe(ItemIdOf("Chocolate Cake (Medium)"), new List<RecipeLine>
        { new RecipeLine(baseId, "Cake Base", 400, "g") });
        Stock.SaveRecipe(ItemIdOf("Chocolate Cake (Large)"), new List<RecipeLine>
        { new RecipeLine(baseId, "Cake Base", 600, "g") });
        // Add-ons: a message add-on for the cake.
        var awWnd = await E2E.Open<AddonsWindow>();
        var aw = awWnd;
        await E2E.Do("ADD-ONS: Message on cake", () =>
        {
            aw.Edit("Message on cake");
            aw.Rules(0, 1);
            aw.ClearOptions();
            aw.Option("Happy Birthday", "", false);
            aw.Option("Happy Anniversary", "", false);
            // The dish list is cleared first so the add-on ends up attached only to the cake.
            aw.NoDishes();
            aw.Dish("Chocolate Cake");
            aw.SaveNow();
        });
        await E2E.CloseAll();
        var waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
        var kotWnd = await E2E.Open<frmKot>(0, 0, "");
        var kot = kotWnd;
        await E2E.Click(Tile(E2E.C<Panel>(kot, "pnlTable"), "SZ1"), "KOT: SZ1");
        await E2E.Do("KOT: waiter", () => E2E.C<ComboBoxEx>(kot, "cmbwaiter").SelectedValue = waiter);
        await E2E.Click(Tile(E2E.C<Panel>(kot, "panel4"), "Food"), "KOT: group Food");
        var tiles = Tiles(E2E.C<Panel>(kot, "panel5"));
        // Only the parent tile should exist: the text must contain "Chocolate Cake" but no
        // "Chocolate Cake (" size tile, otherwise the raw tile list is reported.
        var oneTile = tiles.Contains("Chocolate Cake") && !tiles.Contains("Chocolate Cake (") ? "one tile" : tiles;
        var offered = await TapSized(E2E.C<Panel>(kot, "panel5"), "Chocolate Cake", "Large", "KOT: Chocolate Cake - Large");
        // The Small is sent with Happy Birthday; the receipt later shows that add-on under the
        // Small line.
        await TapSized(E2E.C<Panel>(kot, "panel5"), "Chocolate Cake", "Small", "KOT: Chocolate Cake - Small", w => w.Choose("Happy Birthday"));
        await E2E.Click(kot, "btnSave");
        await E2E.CloseAll();
        // The highest ID with TranType 1 is taken as the KOT just saved.
        var kotId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
        var kotLines = LinesOf(kotId);
        // Stock is read before the table bill so the change can be measured: 600 g (Large) + 200 g
        // (Small) gives -800.
        var base0 = StockOf("Cake Base");
        var tbId = await SaveTable(await TableBill("SZ1"), "btnCash");
        // Stock is synced before it is read again, since the check expects the bill's recipe
        // deductions in StockOf.
        BillStock.SyncQuietly();
        var mdl = ReceiptModel.Load(tbId);
        // The Small line's detail ID is the key for its add-on parts in the receipt model.
        var smallLineId = (int)E2E.Num(E2E.Scalar($"select top 1 ID from tblTranDetail where TranID={tbId} and ItemID={ItemIdOf("Chocolate Cake (Small)")}"));
        T("VAR31-02",
          "KOT: one tile for Chocolate Cake (sizes are not tiles); tapping it offers Small 300, Medium 480, Large 600; Large, then Small with the cake's add-on 'Happy Birthday' (asked for its size); the table bill 600 + 300 = 900; each size takes its own recipe: cake base -800 g (600 + 200); the receipt shows the message under the Small cake",
          "one tile|Small 300, Medium 480, Large 600|Chocolate Cake (Large) 1 x 600, Chocolate Cake (Small) 1 x 300|900|-800|Happy Birthday 1",
          $"{oneTile}|{offered}|{kotLines}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={tbId}")))}|{S(StockOf("Cake Base") - base0)}|{(mdl.ComboParts.TryGetValue(smallLineId, out var partsSmall) ? string.Join("; ", partsSmall.Select(p => p.Item1 + " " + S(p.Item2))) : "(none)")}");

        // ---------- 31.6 SIZES ON THE COUNTER SALE; CANCEL ADDS NOTHING ----------
        var qWnd = await E2E.Open<frmQsrSale>();
        var q = qWnd;
        await E2E.Idle(200);
        await E2E.Click(Tile(E2E.C<Panel>(q, "panel4"), "Food"), "QSR: group Food");
        // Grid rows are counted before and after a cancelled size pick; the difference must be 0.
        var rows0 = E2E.C<DataGridView>(q, "dgvPurchase1").Rows.Count;
        await TapSized(E2E.C<Panel>(q, "panel5"), "Chocolate Cake", null, "QSR: Chocolate Cake - cancelled");
        var rows1 = E2E.C<DataGridView>(q, "dgvPurchase1").Rows.Count;
        // No message this time.
        await TapSized(E2E.C<Panel>(q, "panel5"), "Chocolate Cake", "Medium", "QSR: Chocolate Cake - Medium", w => w.None("Message on cake"));
        var qId = await SaveCounter(q);
        // After Large is removed, only Small and Medium should be offered, while the Large item
        // row itself stays.
        Variants.RemoveSize(ItemIdOf("Chocolate Cake (Large)"));
        T("VAR31-03",
          "counter sale: cancelling the size adds nothing; Medium (no message) = 480; after Large is removed only Small and Medium are offered (Large's item, bills and recipe are kept)",
          "0|Chocolate Cake (Medium) 1 x 480|480|Small, Medium|1",
          $"{rows1 - rows0}|{LinesOf(qId)}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={qId}")))}|{string.Join(", ", Variants.Offered(cake).Select(x => x.Size))}|{E2E.Num(E2E.Scalar("select count(*) from tblItem where ItemName='Chocolate Cake (Large)'"))}");

        // ---------- 31.7 SALES BY SIZE ----------
        var bySize = Variants.SalesBySize(DateTime.Today, DateTime.Today);
        // One text entry per report row, "size quantity net sales", including the All sizes total
        // row: 300 + 480 + 600 = 1380.
        var bySizeText = string.Join("; ", bySize.Tables[0].Item2.Rows.Cast<DataRow>().Select(r => $"{r["Size"]} {S(E2E.Num(r["Quantity"]))} {S(E2E.Num(r["Net sales"]))}"));
        var sizeOnSize = "";
        var sizeOnAddon = "";
        // Giving a size its own sizes is expected to be refused with an InventoryException.
        try
        { Variants.SaveSize(ItemIdOf("Chocolate Cake (Small)"), "Mini", 100m, 1, 0); }
        catch (InventoryException e) { sizeOnSize = e.Message; }
        // An add-on item is expected to be refused sizes as well.
        try
        { Variants.SaveSize(ItemIdOf("Cheese Topping"), "Big", 30m, 1, 0); }
        catch (InventoryException e) { sizeOnAddon = e.Message; }
        T("VAR31-04",
          "REPORTS > SALES BY SIZE: Chocolate Cake - Small 1 (300), Medium 1 (480), Large 1 (600), all sizes 3 (1380); a size cannot have sizes; an add-on cannot have sizes",
          "Small 1 300; Medium 1 480; Large 1 600; All sizes 3 1380|yes|yes",
          $"{bySizeText}|{(sizeOnSize.Contains("is a size itself") ? "yes" : sizeOnSize)}|{(sizeOnAddon.Contains("an add-on") ? "yes" : sizeOnAddon)}");
    }
}
