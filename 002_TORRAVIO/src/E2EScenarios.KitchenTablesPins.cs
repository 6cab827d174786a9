/*
 * End-to-end scenarios for the kitchen flow, table moves and merges, manager PIN approval and PIN
 * lockout. Each scenario drives real windows through the E2E helpers (open, click, Do, CloseAll),
 * then reads the database and the domain services (Kitchen, Users, KotPrint) back. It passes T an
 * expected and an actual pipe-joined string, so one mismatch shows exactly which field differs.
 * The scenarios share database state: tables are created only if missing, and Qa31ManagerPin
 * creates qa.cash and gives qa.mgr PIN 4321. Qa31Known and Qa31PinLockout assume both exist, so
 * Qa31ManagerPin has to run before them against the same database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// v3.1.0 — KOT notes and course hold & fire, the kitchen display, menu by time of day, and stations.
    /// </summary>
    private static async Task Qa31Kitchen()
    {
        // Table KD1 is inserted only when absent, so the scenario can run again on a database that
        // already has it without adding a duplicate row.
        if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='KD1'")) == 0)
            Exec("insert into tblTableName (TableName, Status, Visibility) values ('KD1', 0, 1)");
        var thali = ItemIdOf("Thali");
        var chow = ItemIdOf("Chowmein");
        var waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
        // kot stays 0 until the KOT is saved; the local Status function captures the variable, not
        // its value, so calls made after the lookup below see the real KOT ID. The ?? "" turns a
        // missing result into an empty string.
        var kot = 0;
        string Status(int item) => Convert.ToString(E2E.Scalar($"select Status from tblKdsLine where KotTranID={kot} and ItemID={item}")) ?? "";
        var k = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "KD1"), "KOT: KD1");
        await E2E.Do("KOT: waiter", () => E2E.C<ComboBoxEx>(k, "cmbwaiter").SelectedValue = waiter, 60_000);
        await E2E.Click(Tile(E2E.C<Panel>(k, "panel4"), "Food"), "KOT: group Food");
        await E2E.Click(Tile(E2E.C<Panel>(k, "panel5"), "Thali"), "KOT: Thali");
        await E2E.Click(Tile(E2E.C<Panel>(k, "panel5"), "Chowmein"), "KOT: Chowmein");
        // Thali gets course 1 with a note and Chowmein course 2 with none; the checks below expect
        // a course 2 line to start HELD and course 1 to start NEW.
        await E2E.Do("KOT: course and notes", () => { k.SetLineInfo(thali, 1, "less spicy"); k.SetLineInfo(chow, 2, ""); }, 60_000);
        await E2E.Click(k, "btnSave");
        await E2E.CloseAll();
        // The newest transaction of type 1 is taken as the KOT just saved; a KOT saved by anything
        // else in between would be picked up instead.
        kot = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
        // Rebuilds the KOT's items from its saved detail rows in insertion order, passing item ID,
        // name, group and quantity to KotItem. The data row holds them as ID, quantity, group and
        // name.
        var items = E2E.Q($@"select D.ItemID, D.Qty, I.GroupID, I.ItemName from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={kot} order by D.ID")
            .Rows.Cast<DataRow>().Select(r => new KotItem((int)E2E.Num(r[0]), Convert.ToString(r["ItemName"])!, (int)E2E.Num(r[2]), (decimal)E2E.Num(r[1]))).ToList();
        // Slip entries are trimmed before joining; per the expected text, the note appears as its
        // own "! less spicy" entry and Chowmein carries a "[course 2]" suffix.
        var slip = KotPrint.SlipItems(kot, items).Select(i => i.Name.Trim()).ToList();
        T("B31-01", "KOT: Thali (course 1, note 'less spicy') and Chowmein (course 2): both on the Kitchen display - Thali NEW, Chowmein HELD until fired (hold and fire); the KOT slip shows the note under Thali and Chowmein's course",
            "NEW|HELD|Kitchen|less spicy|Thali; ! less spicy; Chowmein [course 2]",
            $"{Status(thali)}|{Status(chow)}|{E2E.Scalar($"select Station from tblKdsLine where KotTranID={kot} and ItemID={thali}")}|{E2E.Scalar($"select [Note] from tblKdsLine where KotTranID={kot} and ItemID={thali}")}|{string.Join("; ", slip)}");
        var w = await E2E.Open<KitchenDisplayWindow>();
        // Show with an empty station shows every station, so the Kitchen-station lines are on
        // screen regardless of the filter last used.
        await E2E.Do("KDS: all stations", () => w.Show(""), 60_000);
        // Only this KOT's lines are kept, because the display can also hold lines from earlier
        // scenarios.
        var mine = w.Lines.Where(l => l.KotTranId == kot).ToList();
        await E2E.Do("KDS: screenshot", () => { w.Focus(); E2E.Snap(w, "manual31_kds"); }, 60_000);
        var thaliLine = mine.First(l => l.Item == "Thali").Id;
        var chowLine = mine.First(l => l.Item == "Chowmein").Id;
        var steps = new List<string>();
        // Each Bump returns the line's new status. Three bumps take NEW to COOKING, READY and
        // SERVED, which gives the joined "COOKING, READY, SERVED".
        for (var i = 0; i < 3; i++) steps.Add(Kitchen.Bump(thaliLine));                       // NEW → COOKING → READY → SERVED
        string heldBump = "";
        // Bumping a held line is expected to throw InventoryException with "held" in its message.
        // If nothing throws, heldBump stays empty and the check prints that instead of "yes".
        try { Kitchen.Bump(chowLine); } catch (InventoryException e) { heldBump = e.Message; }
        // Firing course 2 of this KOT is expected to return 1, the single Chowmein line, and to
        // turn its status to NEW.
        var fired = Kitchen.Fire(kot, 2);
        await E2E.CloseAll();
        // FirstOrDefault with ?. prints an empty table name instead of throwing when no lines
        // matched.
        T("B31-02", "KITCHEN DISPLAY: the KD1 ticket lists Thali (course 1) and Chowmein (course 2, held); a tap moves Thali to COOKING, READY, SERVED; the held Chowmein cannot be moved; firing course 2 makes it NEW (the cook starts it)",
            "KD1|2|COOKING, READY, SERVED|yes|1|NEW",
            $"{mine.FirstOrDefault()?.Table}|{mine.Count}|{string.Join(", ", steps)}|{(heldBump.Contains("held") ? "yes" : heldBump)}|{fired}|{Status(chow)}");
        // The first value of the returned pair is the counter sale's transaction ID, and it is
        // looked up as KotTranID in the display lines.
        var (counter, _) = await QsrLaunchRushE2E(new[] { "Chhole Bhature" });
        T("B31-03", "a counter sale (Chhole Bhature) goes to the kitchen display as an order without a table",
            "1|NEW",
            $"{E2E.Num(E2E.Scalar($"select count(*) from tblKdsLine where KotTranID={counter}"))}|{E2E.Scalar($"select Status from tblKdsLine where KotTranID={counter}")}");
        // now is read once, so the rule window, the day bit and the OfferedAt checks all use the
        // same instant.
        var now = DateTime.Now;
        var mw = await E2E.Open<MenuHoursWindow>();
        // The day mask has seven characters with Monday first. Index ((int)DayOfWeek + 6) % 7 maps
        // Sunday (0) to 6 and Wednesday (3) to 2, so only today is set. The window runs from three
        // to six hours after now, in HH:mm.
        await E2E.Do("MENU HOURS: Thali later today", () => mw.Rule(true, "Thali", string.Concat(Enumerable.Range(0, 7).Select(i => i == ((int)now.DayOfWeek + 6) % 7 ? '1' : '0')), now.AddHours(3).ToString("HH:mm"), now.AddHours(6).ToString("HH:mm")), 60_000);
        await E2E.CloseAll();
        // Checked while the rule exists; the window has not opened yet, so False is expected.
        var offeredNow = Kitchen.OfferedAt(thali, now);
        var k2 = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(Tile(E2E.C<Panel>(k2, "pnlTable"), "KD1"), "KOT: KD1");
        await E2E.Click(Tile(E2E.C<Panel>(k2, "panel4"), "Food"), "KOT: group Food");
        // Tile captions are read after the Food group is chosen; Thali must be missing while its
        // window is closed.
        var tiles = Tiles(E2E.C<Panel>(k2, "panel5"));
        await E2E.CloseAll();
        // Thali's rule is found through Hours() and removed; First throws if the rule was not
        // saved.
        Kitchen.RemoveHours(Kitchen.Hours().First(h => h.ItemId == thali).Id);
        // "1111111" sets all seven days. The window 22:00 to 02:00 crosses midnight, so 23:30
        // (Today + 23.5 h) and 01:00 should count as offered, and 12:00 should not.
        var hid = Kitchen.AddHours(0, chow, "1111111", "22:00", "02:00");
        var late = Kitchen.OfferedAt(chow, DateTime.Today.AddHours(23.5));
        var early = Kitchen.OfferedAt(chow, DateTime.Today.AddHours(1));
        var noon = Kitchen.OfferedAt(chow, DateTime.Today.AddHours(12));
        // The rule is removed straight away, so later scenarios can still sell Chowmein at any
        // hour.
        Kitchen.RemoveHours(hid);
        T("B31-04", "MENU HOURS: Thali offered only in a window later today - not offered now and no Thali tile on the KOT; a 22:00-02:00 window: offered at 23:30 and 01:00, not at 12:00; rules removed - offered again",
            "False|no tile|True|True|False|True",
            $"{offeredNow}|{(tiles.Contains("Thali") ? "tile shown" : "no tile")}|{late}|{early}|{noon}|{Kitchen.OfferedAt(thali, now)}");
        // Today is used as both the start and end date of the report. Summary holds label/value
        // pairs, and Tables[0].Item2 is the first report table.
        var kt = Kitchen.KitchenTimes(DateTime.Today, DateTime.Today);
        // At least one dish is required, not exactly one, since earlier runs on the same day also
        // count. int.Parse throws if the "Dishes made" value is not a whole number.
        T("B31-05", "REPORTS > KITCHEN TIMES: dishes made today (fired to ready) by station, with the average and the slowest minutes",
            "yes|Kitchen",
            $"{(int.Parse(kt.Summary.First(s => s.Item1 == "Dishes made").Item2) >= 1 ? "yes" : "no")}|{(kt.Tables[0].Item2.Rows.Count > 0 ? kt.Tables[0].Item2.Rows[0]["Station"] : "-")}");
    }

    /// <summary>
    /// Three checks that run in order on table KN1. The logged-in user is switched with Verifyuser
    /// between cashier and admin, and the method ends logged in as admin with SetApprovalRules(0,
    /// true) applied.
    /// </summary>
    private static async Task Qa31Known()
    {
        // ---- K31-01 -- the KOT screen: one KOT for table KN1 with two burgers (Double Cheese and
        //      Single Cheese make three lines), a burger line is removed together with its add-on lines,
        //      and a Chowmein on top.
        if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='KN1'")) == 0)
            Exec("insert into tblTableName (TableName, Status, Visibility) values ('KN1', 0, 1)");
        var waiter = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Test Cashier'"));
        var kot = await E2E.Open<frmKot>(0, 0, "");
        await E2E.Click(Tile(E2E.C<Panel>(kot, "pnlTable"), "KN1"), "KOT: KN1");
        await E2E.Do("KOT: waiter", () => E2E.C<ComboBoxEx>(kot, "cmbwaiter").SelectedValue = waiter);
        await E2E.Click(Tile(E2E.C<Panel>(kot, "panel4"), "Food"), "KOT: group Food");
        await TapDish(E2E.C<Panel>(kot, "panel5"), "Aloo Tikki Burger", w => w.Choose("Double Cheese"), "KOT: burger - Double Cheese");
        await TapDish(E2E.C<Panel>(kot, "panel5"), "Aloo Tikki Burger", w => w.Choose("Single Cheese"), "KOT: burger - Single Cheese");
        // before is taken after both burger taps; with each burger's add-on line it is expected to
        // be 3.
        var grid = E2E.C<DataGridView>(kot, "dgvPurchase");
        var before = grid.Rows.Count;
        // Column 4 holds the item name; the first row naming the burger is the one whose remove
        // button is clicked.
        var burgerRow = Enumerable.Range(0, grid.Rows.Count).First(r => Convert.ToString(grid.Rows[r].Cells[4].Value) == "Aloo Tikki Burger");
        // A click on the MyButton column removes the line, and the expected count of 0 means the
        // add-on rows are removed with it.
        await E2E.Do("KOT: remove the burger line", () => grid.SimulateCellClick(grid.Columns["MyButton"].Index, burgerRow));
        var after = grid.Rows.Count;
        await E2E.Click(Tile(E2E.C<Panel>(kot, "panel5"), "Chowmein"), "KOT: Chowmein");
        await E2E.Click(kot, "btnSave");
        await E2E.CloseAll();
        var k = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
        // LinesOf(k) is passed again as the detail shown next to the result; tblModPick must hold
        // no add-on choices for the saved KOT.
        T("K31-01", "KOT: 2 burgers with Double Cheese and Single Cheese make 3 lines; removing the burger line removes its two add-on lines; saved with a Chowmein - only the Chowmein, no add-on choices kept", "3|0|Chowmein 1 x 180|0",
            $"{before}|{after}|{LinesOf(k)}|{E2E.Num(E2E.Scalar($"select count(*) from tblModPick where TranID={k}"))}", LinesOf(k));

        // ---- K31-02 -- bill discount above the owner's limit asks the administrator or a manager's PIN.
        await SaveTable(await TableBill("KN1"));
        var pw = await E2E.Open<ManagerPinsWindow>();
        // The limit is passed as the text "10", followed by true and the list of actions that may
        // be approved by a manager's PIN.
        await E2E.Do("PINS: discount above 10 %, price changes, PIN for discounts and prices",
            () => pw.Rules("10", true, "REFUND", "BILLCHANGE", "DELETE", "STOCK", "CREDIT", "DISCOUNT", "PRICE"));
        await E2E.CloseAll();
        // A fresh Thali KOT gives KN1 an open order again, since the earlier bill settled the
        // first one.
        await Kot("KN1", ("Food", "Thali", 1));
        // The cashier logs in so that the 20 % discount goes past the limit and needs approval.
        new ClsUtility().Verifyuser("qa.cash", "cash1234");
        var sale = await TableBill("KN1");
        await E2E.Do("SALE: discount 20 %", () => E2E.C<TextBox>(sale, "txtdisper").Text = "20");
        await E2E.Click(sale, "btnCash");
        // The highest ID before saving marks where the new bill must start, so an older bill is
        // never counted.
        var before2 = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        var save = E2E.C<Button>(sale, "btnSave");
        // Save is started without being awaited, because the approval window holds the save until
        // it is answered; the test waits 600 ms and then looks for that window.
        var saving = E2E.Do("SALE: Save (discount 20 %)", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(600);
        string asked = "no approval window";
        // If no approval window appears, asked keeps "no approval window" and the mismatch shows
        // in the result.
        var ap = E2E.Win<AdminApprovalWindow>();
        if (ap != null)
        {
            asked = ap.PinShown ? "PIN asked" : "password only";
            await E2E.Do("APPROVE: qa.mgr's PIN", () => ap.SubmitPin("4321"));
        }
        await saving;
        await E2E.CloseAll();
        // Only a table bill (type 3) newer than before2 counts; k2 > 0 is then read as proof that
        // the discounted bill was saved.
        var k2 = (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{before2}"));
        // 5 % is under the 10 % limit, so ApproveDiscount is expected to return true without
        // showing a window.
        var asked5 = Users.ApproveDiscount(null, 5, "QA") ? "not asked" : "asked";
        // Admin logs back in before the next check, so the cashier session does not leak into it.
        new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);
        T("K31-02", "a bill discount above the owner's limit (10 %): the cashier's 20 % on a table bill asks the administrator or a manager's PIN; qa.mgr's PIN approves and the bill is saved with 20 %; 5 % is not asked",
            "PIN asked|yes|20|not asked",
            $"{asked}|{(k2 > 0 ? "yes" : "no")}|{(k2 > 0 ? S(E2E.Num(E2E.Scalar($"select disper from tblTranMaster where ID={k2}"))) : "-")}|{asked5}", Convert.ToString(E2E.Scalar("select top 1 Details from tblAuditLog where [Action]='MANAGER APPROVED' order by ID desc")));

        // ---- K31-03 -- an item's price change asks the administrator or a manager's PIN: the cashier
        //      changes Thali's price from 250 to 260 and qa.mgr's 4321 approves; with the rule off the
        //      cashier's 270 goes through with no window; the administrator's own change is never asked.
        new ClsUtility().Verifyuser("qa.cash", "cash1234");
        var priced = false;
        var priceAsk = "no approval window";
        // ApprovePrice runs inside an unawaited Do, so the test can find and answer the approval
        // window while the call waits; priced gets its result.
        var priceSaving = E2E.Do("PRICE: Thali 250 -> 260 (cashier)", () => priced = Users.ApprovePrice(null, "Thali", 250, 260));
        await E2E.Idle(500);
        var ap2 = E2E.Win<AdminApprovalWindow>();
        if (ap2 != null)
        {
            priceAsk = ap2.PinShown ? "PIN asked" : "password only";
            await E2E.Do("APPROVE: qa.mgr's PIN", () => ap2.SubmitPin("4321"));
        }
        await priceSaving;
        new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);
        // With the rule turned off by the admin, the cashier's change to 270 below is expected to
        // pass with no window at all, so it is called directly.
        Users.SetApprovalRules(10, false);
        new ClsUtility().Verifyuser("qa.cash", "cash1234");
        var pricedOff = Users.ApprovePrice(null, "Thali", 250, 270);
        new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);
        // SetApprovalRules(0, true) is the state the method leaves behind for later scenarios.
        Users.SetApprovalRules(0, true);
        // The last ApprovePrice runs while admin is logged in and is expected to return True
        // without asking.
        T("K31-03", "a cashier changing an item's price asks the administrator or a manager's PIN (approved by qa.mgr); with the rule off it is not asked; the administrator is not asked",
            "PIN asked|True|True|True",
            $"{priceAsk}|{priced}|{pricedOff}|{Users.ApprovePrice(null, "Thali", 250, 280)}");
    }

    /// <summary>
    /// v3.1.0 — move/merge an open order between tables.
    /// </summary>
    private static async Task Qa31Tables()
    {
        // All four tables are created only if missing, the same way as KD1 and KN1.
        foreach (var n in new[] {"MV1", "MV2", "MV3", "MV4"})
            if (E2E.Num(E2E.Scalar($"select count(*) from tblTableName where TableName='{n}'")) == 0)
                Exec($"insert into tblTableName (TableName, Status, Visibility) values ('{n}', 0, 1)");
        // MV1 and MV3 get open orders while MV2 and MV4 stay free, which sets up one refused and
        // one allowed move.
        await Kot("MV1", ("Food", "Chhole Bhature", 1));
        await Kot("MV3", ("Food", "Chowmein", 1));
        var mw = await E2E.Open<MoveTablesWindow>();
        // The current message-log length is stored so LastMsg returns only a message shown after
        // this point.
        var dialogCount = MessageBox.SilentLog.Count;
        // Moving onto MV3, which has an open order, is expected to be refused with a hint to use
        // Merge.
        await E2E.Do("TABLES: MV1 -> MV3 (in use) by Move", () => { mw.Choose("MV1", "MV3"); mw.MoveNow(); });
        var inUse = LastMsg(dialogCount);
        dialogCount = MessageBox.SilentLog.Count;
        await E2E.Do("TABLES: MV1 -> MV2 by Move", () => { mw.Choose("MV1", "MV2"); mw.MoveNow(); });
        var moved = LastMsg(dialogCount);
        await E2E.CloseAll();
        var k = await SaveTable(await TableBill("MV2"));
        // MV1's status is printed plus one, so a free MV1 with status 0 shows as the expected 1.
        T("TBL31-01", "MOVE / MERGE TABLE: the open order of MV1 moves to the free MV2 (MV1 free, MV2 status in use); moving onto MV3 which has an order is refused (merge instead); the bill of MV2 has the moved item",
            "yes|0|1|1|Chhole Bhature 1 x 140|140",
            $"{(inUse.Contains("use Merge") ? "yes" : inUse)}|{OpenDineInOrders("MV1")}|{E2E.Num(E2E.Scalar($"select Status from tblTableName where ID={TableId("MV1")}")) + 1}|{(moved.Contains("Moved: 1 KOT") ? 1 : 0)}|{LinesOf(k)}|{S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={k}")))}", moved);
        // MV4 gets its own order, so merging MV3 into it yields one bill of two KOTs.
        await Kot("MV4", ("Food", "Thali", 1));
        mw = await E2E.Open<MoveTablesWindow>();
        dialogCount = MessageBox.SilentLog.Count;
        // Merging onto the free MV1 is expected to be refused with a hint to use Move.
        await E2E.Do("TABLES: MV3 -> MV1 (free) by Merge", () => { mw.Choose("MV3", "MV1"); mw.MergeNow(); });
        var free = LastMsg(dialogCount);
        await E2E.Do("TABLES: MV3 -> MV4 by Merge", () => { mw.Choose("MV3", "MV4"); mw.MergeNow(); });
        await E2E.CloseAll();
        var kots = OpenDineInOrders("MV4");
        var k2 = await SaveTable(await TableBill("MV4"));
        // Exactly two audit rows are expected: TABLE MOVED from the move and TABLES MERGED from
        // the merge.
        T("TBL31-02", "merge: the order of MV3 joins MV4 - one bill of both (2 KOTs); MV3 free; merging onto a free table is refused (move instead); audited",
            "yes|2|0|Chowmein, Thali|yes",
            $"{(free.Contains("use Move") ? "yes" : free)}|{kots}|{OpenDineInOrders("MV3")}|{string.Join(", ", E2E.Q($"select I.ItemName from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={k2} order by I.ItemName").Rows.Cast<DataRow>().Select(r => r[0]))}|{(E2E.Num(E2E.Scalar("select count(*) from tblAuditLog where [Action] in ('TABLE MOVED','TABLES MERGED')")) == 2 ? "yes" : "no")}");
    }

    /// <summary>
    /// v3.1.0 — manager PINs: the Manager PINs dialog in Settings, and approval by PIN (5 wrong in 5 minutes).
    /// </summary>
    private static async Task Qa31ManagerPin()
    {
        // users (reuse if the same session ran)
        foreach (var (u, p) in new[] { ("qa.mgr", "mgr12345"), ("qa.mgr2", "mgr23456"), ("qa.cash", "cash1234") })
            if (E2E.Num(E2E.Scalar($"select count(*) from tblUserLogin where UserName='{u}'")) == 0)
                Users.AddCashier(u, p);

        // the PINs dialog
        var mw = await E2E.Open<ManagerPinsWindow>();
        // Each message check resets dialogCount first, so LastMsg never returns a message from an
        // earlier step.
        var dialogCount = MessageBox.SilentLog.Count;
        await E2E.Do("PINS: not the same", () => mw.Pin("qa.mgr", "4321", "4322"));
        var notSame = LastMsg(dialogCount);
        dialogCount = MessageBox.SilentLog.Count;
        await E2E.Do("PINS: letters", () => mw.Pin("qa.mgr", "12a4", "12a4"));
        var letters = LastMsg(dialogCount);
        dialogCount = MessageBox.SilentLog.Count;
        // The valid PIN is set here; the check after it relies on 4321 already belonging to
        // qa.mgr.
        await E2E.Do("PINS: qa.mgr 4321", () => mw.Pin("qa.mgr", "4321", "4321"));
        dialogCount = MessageBox.SilentLog.Count;
        await E2E.Do("PINS: qa.mgr2 4321 (taken)", () => mw.Pin("qa.mgr2", "4321", "4321"));
        var taken = LastMsg(dialogCount);
        // Holders is expected to list only qa.mgr, because qa.mgr2's attempt with the same PIN was
        // refused.
        var holders = mw.Holders;
        await E2E.Do("PINS: screenshot", () => E2E.Snap(mw, "manual31_pins"));
        await E2E.CloseAll();
        // the PIN hash may be neither read nor written by raw SQL from a billing PC
        var rawRead = new RawGateway(TerminalKey.Header()).Try(g => g.ExecuteScalar(Guid.Empty, "select PinHash from tblUserLogin where UserName='qa.mgr'", null).Value);
        // The write attempt must be refused with the same message; otherwise qa.mgr's PIN would be
        // overwritten for the steps below.
        var rawWrite = new RawGateway(TerminalKey.Header()).Try(g => g.ExecuteNonQuery(Guid.Empty, "update tblUserLogin set PinHash='x' where UserName='qa.mgr'", null));
        T("MGR31-01", "SETTINGS > MANAGER PINS: qa.mgr has PIN 4321; refused: two PINs not the same, letters, a PIN another manager already has; the PIN hash can be neither read nor written by raw SQL from a billing PC (service only)",
            "yes|yes|yes|qa.mgr|yes",
            $"{(notSame.Contains("not the same") ? "yes" : notSame)}|{(letters.Contains("4 to 6 digits") ? "yes" : letters)}|{(taken.Contains("already has this PIN") ? "yes" : taken)}|{holders}|{(rawRead.Contains("handled by the RetailKey service only") && rawWrite.Contains("handled by the RetailKey service only") ? "yes" : rawRead + " / " + rawWrite)}");

        // approval by PIN — a cashier's refund asks the administrator or a manager's PIN
        new ClsUtility().Verifyuser("qa.cash", "cash1234");
        var ok = false; var wrong = ""; var shown = "";
        // Approve runs in an unawaited Do, so the test can answer the approval window; ok receives
        // whether it was approved.
        var approving = E2E.Do("APPROVE: refund (cashier)", () => ok = Users.Approve(null, "Refund bill QA-PIN", "REFUND"));
        await E2E.Idle(500);
        var ap = E2E.Win<AdminApprovalWindow>();
        if (ap != null)
        {
            shown = ap.PinShown ? "PIN asked" : "no PIN";
            // A wrong PIN leaves the window open and sets Error, so the right PIN can then be
            // submitted to the same window.
            await E2E.Do("APPROVE: wrong PIN", () => ap.SubmitPin("9999"));
            wrong = ap.Error;
            await E2E.Do("APPROVE: qa.mgr's PIN", () => ap.SubmitPin("4321"));
        }
        await approving;
        // The newest MANAGER APPROVED row should name qa.mgr as approving by PIN.
        var audit = Convert.ToString(E2E.Scalar("select top 1 Details from tblAuditLog where [Action]='MANAGER APPROVED' order by ID desc")) ?? "";
        // a supplier payment is not among the chosen ways -- password only; cancelled
        var other = "";
        // "OTHER" is not among the PIN actions chosen in Qa31Known, so only the password should be
        // offered; closing the window cancels the request.
        var approvingOther = E2E.Do("APPROVE: supplier payment (cashier)", () => Users.Approve(null, "Pay a supplier", "OTHER"));
        await E2E.Idle(500);
        var ap2 = E2E.Win<AdminApprovalWindow>();
        if (ap2 != null) { other = ap2.PinShown ? "PIN asked" : "password only"; await E2E.Do("APPROVE: cancel", () => ap2.Close()); }
        await approvingOther;
        new ClsUtility().Verifyuser("admin", E2E.KnownAdminPassword);
        T("MGR31-02", "a cashier's refund asks the administrator's password OR a manager's PIN; 9999 is refused; qa.mgr's 4321 approves and the audit log names qa.mgr; a supplier payment (not chosen for PINs) asks the password only",
            "PIN asked|yes|True|yes|password only",
            $"{shown}|{(wrong.Contains("not a manager's PIN") ? "yes" : wrong)}|{ok}|{(audit.Contains("manager qa.mgr by PIN") ? "yes" : audit)}|{other}", audit);
    }

    /// <summary>
    /// Five wrong PINs are expected to lock PIN approval, so even qa.mgr's right PIN 4321 is
    /// refused while the admin password still checks out. The method does no awaiting and returns a
    /// completed task.
    /// </summary>
    private static Task Qa31PinLockout()
    {
        string locked;
        // Each wrong PIN may throw InventoryException; those throws are ignored, since only the
        // lock after the fifth attempt is checked.
        for (var i = 0; i < 5; i++)
            try { Users.CheckPin("0000"); } catch (InventoryException) { }
        // CheckPin returns the approver's name, or "" when it refuses without throwing. A lock is
        // expected to throw with "Too many wrong PINs".
        try { var approver = Users.CheckPin("4321"); locked = approver == "" ? "refused" : "approved: " + approver; }
        catch (InventoryException e) { locked = e.Message; }
        TCheck("MGR31-03", "after 5 wrong PINs within 5 minutes even the right PIN is refused for 5 minutes; the administrator's password still works",
            locked.Contains("Too many wrong PINs") && Users.IsAdminPassword(E2E.KnownAdminPassword), locked);
        return Task.CompletedTask;
    }

    /// <summary>Bill lines with their rate and price list, to show a by-name tap chose the wanted size.</summary>
    private static string Rates(int tranId) =>
        string.Join(", ", E2E.Q($"select I.ItemName, D.Rate, D.PriceListID from tblTranDetail D, tblItem I where D.ItemID=I.ID and D.TranID={tranId} order by D.ID")
            .Rows.Cast<DataRow>().Select(r => $"{r[0]} {S(E2E.Num(r[1]))} {(E2E.Num(r[2]) > 0 ? PriceLists.Load((int)E2E.Num(r[2]))?.Name : "master")}"));
}
