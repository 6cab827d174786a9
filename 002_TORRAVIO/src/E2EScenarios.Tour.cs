/*
 * End-to-end scenarios that drive the point-of-sale windows through the E2E helpers, check their
 * results against the database and save screenshots. Tour walks the main screens in sale order:
 * login, floor, KOT, serving, billing, counter sale, reports, menu and settings. Each step opens a
 * window, acts, snaps and calls CloseAll before the next opens. Floor checks the floor-plan screen
 * against direct queries and restores the rows it adds. Diag and Diag2 only log or check when
 * writes become visible. The static helpers find tiles, rows and controls, and compute expected
 * KOT totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Data;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        // The walk-through recording: launch, login, every main screen, word-for-word.
        private static async Task Tour()
        {
            // An unregistered build asks about registering; answer No.
            E2E.AnswerWhen("not registered", DialogResult.No);

            // Looked up by name before any window opens, so the waiter combo can be set by ID
            // later; Num throws or fails if the row is missing.
            var ramesh = (int)E2E.Num(E2E.Scalar("select ID from tblWaiter where WaiterName='Ramesh'"));

            // 1. Login form: type the user name, watch the captions appear, sign in.
            var login = await E2E.Open<frmLogin>();
            // Turning on the keyboard toggle before typing makes the on-screen keyboard part of
            // the login snapshot.
            await E2E.Do("tour: keyboard", () => E2E.C<ToggleButton>(login, "btnKeyboard").IsChecked = true);
            await E2E.Do("tour: type", () => E2E.C<TextBox>(login, "txtUserName").Text = "admin");
            await E2E.Idle(300);
            // The server caption is overwritten so the screenshot shows a fixed text rather than
            // whatever the form read at start-up.
            await E2E.Do("tour: server name", () => E2E.C<TextBlock>(login, "lblServer").Text = "Connected to server POS-SERVER");
            E2E.Snap(login, "tour_login");
            await E2E.CloseAll();

            // 2. Floor overview.
            var floor = await E2E.Open<frmFloorPlan>();
            await E2E.Idle(500);
            E2E.Snap(floor, "tour_floor");
            await E2E.CloseAll();

            // 3. Open a table: pick the table from the floor, the waiter, then items
            //    from the two-level menu, and save the KOT.
            var kot = await E2E.Open<frmKot>(0, 0, "");
            // A second local holds the form, and the lambdas and KotAddItem calls below use it.
            var k = kot;
            // Tile looks up the T1 button inside the table panel and throws, listing every tile
            // text, if it is absent.
            await E2E.Click(Tile(E2E.C<Panel>(k, "pnlTable"), "T1"), "tour: table T1");
            await E2E.Do("tour: waiter", () => E2E.C<Controls.ComboBoxEx>(k, "cmbwaiter").SelectedValue = ramesh);
            // Starters gets two Paneer Tikka and one Veg Soup; Main Course gets three Butter Naan
            // and one Beer TEST, which is one click per quantity.
            await KotAddItem(k, "Starters", "Paneer Tikka", 2);
            await KotAddItem(k, "Starters", "Veg Soup");
            await KotAddItem(k, "Main Course", "Butter Naan", 3);
            await KotAddItem(k, "Main Course", "Beer TEST");
            await E2E.Idle(300);
            // The snapshot is taken before saving, so it shows the filled KOT and not the cleared
            // form.
            E2E.Snap(k, "tour_kot");
            // Saving leaves T1 with an open KOT, and the serving and billing steps below depend on
            // that.
            await E2E.Click(k, "btnSave");
            await E2E.CloseAll();

            // 4. Serving: the running table T1.
            var serve = await E2E.Open<frmOrderServe>();
            await E2E.Click(Tile(E2E.C<Panel>(serve, "pnlTable"), "T1"), "tour: serve T1");
            await E2E.Idle(300);
            E2E.Snap(serve, "tour_serve");
            await E2E.CloseAll();

            // 5. Billing: the running T1 bill, settled by cash.
            var bill = await E2E.Open<frmTableWiseSale>(0, 0);
            // Billing only works if step 3 saved the KOT, because T1 must be a running table to
            // appear here.
            await E2E.Click(Tile(E2E.C<Panel>(bill, "pnlTableButtons"), "T1"), "tour: bill T1");
            // Cash is chosen first so that the snapshot shows the settlement mode and Save settles
            // by cash.
            await E2E.Click(bill, "btnCash");
            await E2E.Idle(300);
            E2E.Snap(bill, "tour_bill");
            await E2E.Click(bill, "btnSave");
            await E2E.CloseAll();

            // 6. Counter KOT: quick-service, no table.
            var qsr = await E2E.Open<frmQsrSale>();
            await E2E.Idle(300);
            // panel4 holds the groups and panel5 the items of the chosen group, as in KotAddItem.
            await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel4"), "Starters"), "tour: group");
            await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel5"), "Paneer Tikka"), "tour: item");
            await E2E.Click(Tile(E2E.C<Panel>(qsr, "panel5"), "Veg Soup"), "tour: item");
            await E2E.Idle(300);
            E2E.Snap(qsr, "tour_counter");
            await E2E.CloseAll();

            // 7. Day report.
            var report = await E2E.Open<frmDailySaleRegister>();
            await E2E.Click(report, "btnShow");
            // Show may put up another window of the same type; the snapshot uses that one if Win
            // finds it, and otherwise the original.
            report = E2E.Win<frmDailySaleRegister>() ?? report;
            await E2E.Idle(300);
            E2E.Snap(report, "tour_report");
            await E2E.CloseAll();

            // 8. Home, masters, settings.
            var exiting = typeof(MenuTest).GetField("exiting", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Opened with a new Window as its argument.
            var menu = await E2E.Open<MenuTest>(new Window());
            var m = menu;
            // A fixed 1366×768 size gives the home, masters and settings snapshots the same
            // dimensions on every run.
            await E2E.Do("tour: menu size", () => { m.Width = 1366; m.Height = 768; });
            await E2E.Idle(1200);
            E2E.Snap(m, "tour_home");
            await E2E.Do("tour: masters", () => E2E.C<RadioButton>(m, "btnMaster").IsChecked = true);
            await E2E.Idle(300);
            E2E.Snap(m, "tour_masters");
            await E2E.Do("tour: settings", () => E2E.C<RadioButton>(m, "btnSettings").IsChecked = true);
            await E2E.Idle(300);
            E2E.Snap(m, "tour_settings");
            // Setting the private exiting flag to true is done just before the close.
            exiting.SetValue(m, true);
            await E2E.Close(m);

            // 9. Settings screens, one snapshot each.
            foreach (var item in new (Func<Task<Window>> Open, string Name)[]
            {
                (async () => { var w = await E2E.Open<frmCompanySetUp>(); await E2E.GridClick(w, "dgvCompanyMaster", 1, 0, true); return w; }, "company"),
                (async () => { return await E2E.Open<frmItem>(); }, "item"),
                (async () => { return await E2E.Open<frmWaiterMaster>(); }, "waiter"),
                (async () => { return await E2E.Open<LicenceWindow>(); }, "licence"),
                (async () => { return await E2E.Open<frmRate>(); }, "rate"),
                (async () => { return await E2E.Open<AppearanceWindow>(); }, "appearance"),
                (async () => { return await E2E.Open<frmBackupRestore>(); }, "backup"),
                (async () => { return await E2E.Open<UserManualWindow>(); }, "manual"),
            })
            {
                // Each entry is a factory, so a window is only created when its turn comes; the
                // company entry also clicks grid row 1, column 0 before returning.
                var w = await item.Open();
                if (w is frmBackupRestore br)
                {
                    // LastOperation is awaited first so that the backup does not overlap the
                    // window's own start-up task.
                    await br.LastOperation;   // let its start-up work finish before the snapshot
                    await br.BackupNow();     // back up first, then list
                    // Listing after the backup means the new backup is in the list when it is
                    // snapped.
                    await br.LoadList();
                    // The folder caption is replaced with a fixed text for the screenshot.
                    E2E.C<TextBlock>(br, "lblFolder").Text = "Main folder on POS-SERVER: C:\\ProgramData\\TORRAVIO Restaurant\\Backups";
                }
                await E2E.Idle(500);
                E2E.Snap(w, "tour_" + item.Name);
                await E2E.CloseAll();
            }

            // 10. Delete month.
            var purge = await E2E.Open<frmDeleteMonthlySaleRegister>();
            // The btnoct button is clicked first, then view; the view may open another window,
            // which is picked up as in step 7.
            await E2E.Click(purge, "btnoct");
            await E2E.Click(purge, "btnview");
            purge = E2E.Win<frmDeleteMonthlySaleRegister>() ?? purge;
            await E2E.Idle(300);
            E2E.Snap(purge, "tour_delete");
            await E2E.CloseAll();
        }

        /// <summary>
        /// Runs one statement on its own connection, which is closed in finally even if the
        /// statement throws.
        /// </summary>
        private static void Exec(string sql)
        {
            var con = new OleDbConnection("e2e");
            con.Open();
            try { new OleDbCommand(sql, con).ExecuteNonQuery(); }
            finally { con.Close(); }
        }

        // The floor plan: schema, the running/free picture, hand-off to KOT and billing,
        // reservations, arranging, areas.
        private static async Task Floor()
        {
            // Every later step assumes the S1 columns and tables exist, so the version is checked
            // first.
            E2E.Check("schema has S1 (version 2 or later)", E2E.Num(E2E.Scalar("select max(Version) from tblSchemaVersion")) >= 2);

            // 1. A table added through the existing legacy insert still gets the S1
            //    defaults (capacity 4, position (-1,-1), shape Square).
            Exec("Insert Into tblTableName (TableName,Status,Visibility) values ('F9',0,1)");
            // Expected "4,-1,-1,Square" is capacity, X, Y and shape; if the F9 row is missing,
            // FirstOrDefault gives null and the comparison fails.
            E2E.CheckEq("legacy table insert still works and gets the S1 defaults",
                "4,-1,-1,Square",
                E2E.Q("select Capacity, PosX, PosY, Shape from tblTableName where TableName='F9'")
                    .Rows.Cast<System.Data.DataRow>()
                    .Select(r => $"{E2E.Num(r[0])},{E2E.Num(r[1])},{E2E.Num(r[2])},{r[3]}").FirstOrDefault());

            var floor = await E2E.Open<frmFloorPlan>();
            var f = floor;
            await E2E.Idle(500);
            // The snapshot of shown tables is taken once, after a half-second idle, and used by
            // steps 2 to 5.
            var tables = f.TablesShown;

            // 2. Every visible table is shown; the running ones are those with an open KOT.
            E2E.CheckEq("every visible table is on the floor", (int)E2E.Num(E2E.Scalar("select count(*) from tblTableName where Visibility=1")), tables.Count);
            // A table is running when it has a TranType 1 master with TableStatus 0; distinct
            // removes tables with several open KOTs.
            var dbRunning = E2E.Q("select distinct TableIDNo from tblTranMaster where TranType=1 and TableStatus=0")
                .Rows.Cast<System.Data.DataRow>().Select(r => (int)E2E.Num(r[0])).ToList();
            // The database list is filtered to tables shown on the floor, so hidden running tables
            // don't break the match. Both sides are sorted, and at least one running table is
            // required.
            E2E.Check("running tables = tables with an open KOT", dbRunning.Count > 0
                    && tables.Where(t => t.IsOpen).Select(t => t.ID).OrderBy(x => x)
                          .SequenceEqual(dbRunning.OrderBy(x => x).Where(id => tables.Any(t => t.ID == id))), "db: " + string.Join(",", dbRunning));

            // 3. Running amount: unbilled KOT lines of the running bill, exactly.
            var run = tables.First(t => t.IsOpen);
            // Only unbilled detail lines of the running table's open masters are summed; both
            // sides are compared as "0.00" strings, so 125.004 and 125.0 compare equal.
            var dry = E2E.Num(E2E.Scalar($"select sum(TD.Amount) from tblTranMaster as T, tblTranDetail as TD where TD.TranID=T.ID and T.TranType=1 and T.TableStatus=0 and TD.isbilled=0 and T.TableIDNo={run.ID}"));
            E2E.CheckEq("running amount of " + run.Name + " = its unbilled KOT lines", dry.ToString("0.00"), run.RunningAmount.ToString("0.00"));
            // The header text must read exactly "Free N", where N is the count of tables in state
            // Available.
            E2E.CheckEq("header counts", $"Free {tables.Count(t => t.State == TableState.Available)}",
                E2E.C<TextBlock>(f, "lblFree").Text);
            E2E.Check("Arrange is offered to the admin", E2E.C<ToggleButton>(f, "btnArrange").IsVisible);

            // 4. Selecting a running table switches the action to billing/serving.
            await E2E.Do("floor: select running table", () => f.Select(run.ID));
            E2E.Check("running table: bill and serve enabled", E2E.C<Button>(f, "btnBillAction").IsEnabled && E2E.C<Button>(f, "btnServeAction").IsEnabled);
            E2E.CheckEq("running table: KOT button adds a KOT", "Add KOT", E2E.C<TextBlock>(f, "lblKotAction").Text);
            var free = tables.First(t => t.State == TableState.Available);
            await E2E.Do("floor: select free table", () => f.Select(free.ID));
            E2E.Check("free table: bill and serve disabled", !E2E.C<Button>(f, "btnBillAction").IsEnabled && !E2E.C<Button>(f, "btnServeAction").IsEnabled);
            E2E.CheckEq("free table: KOT button starts a KOT", "New KOT", E2E.C<TextBlock>(f, "lblKotAction").Text);

            // 5. Hand-off: KOT and billing are opened with the chosen table pressed.
            //    A running table is offered by billing; a free one is not.
            var kot = await E2E.Open<frmKot>(0, 0, "");
            await E2E.Idle(300);
            // PressTable returns whether a button for the given table ID was pressed in that
            // panel; TblID is then read to confirm the form took it.
            E2E.Check("KOT screen: free table button pressed", frmFloorPlan.PressTable(kot, "pnlTable", free.ID));
            E2E.CheckEq("KOT screen: legacy TblID is the chosen table", free.ID, E2E.Field<int>(kot, "TblID"));
            await E2E.Close(kot);
            var sale = await E2E.Open<frmTableWiseSale>(0, 0);
            await E2E.Idle(300);
            E2E.Check("billing screen: running table button pressed", frmFloorPlan.PressTable(sale, "pnlTableButtons", run.ID));
            E2E.CheckEq("billing screen: legacy TblID is the chosen table", run.ID, E2E.Field<int>(sale, "TblID"));
            // Billing lists only running tables, so pressing the free table's ID must return
            // false.
            E2E.Check("billing screen: free table is not offered", !frmFloorPlan.PressTable(sale, "pnlTableButtons", free.ID));
            await E2E.Close(sale);

            // 6. A reservation shows on the floor.
            Exec("insert into tblTableReservation ([tableID],[Customer_Name],[Customer_Mobile])Values ('" + free.Name + "','E2E Guest','9999999999')");
            await E2E.Do("floor: refresh", () => f.Reload());
            var reserved = f.TablesShown.First(t => t.ID == free.ID);
            E2E.Check("reserved table shows Reserved with the guest name", reserved.State == TableState.Reserved && reserved.ReservedFor == "E2E Guest");
            Exec("delete from tblTableReservation where tableID='" + free.Name + "'");

            // 7. Arrange: move a table, set seats and shape, add an area, move a table
            //    to it, and delete the area — and prove the legacy table columns are
            //    untouched throughout.
            var before = E2E.Q("select ID, TableName, Status, Visibility from tblTableName order by ID");
            await E2E.Do("floor: arrange on", () => E2E.C<ToggleButton>(f, "btnArrange").IsChecked = true);
            // The first move to cell (4,2) must succeed, and the PosX/PosY saved must be 4 and 2.
            await E2E.Do("floor: move table", () => E2E.Check("move to a free cell", f.MoveTable(free.ID, 4, 2)));
            E2E.CheckEq("position saved", "4,2", $"{E2E.Num(E2E.Scalar($"select PosX from tblTableName where ID={free.ID}"))},{E2E.Num(E2E.Scalar($"select PosY from tblTableName where ID={free.ID}"))}");
            // a taken cell is refused
            await E2E.Do("floor: move onto a taken cell", () => E2E.Check("a taken cell is refused", !f.MoveTable(run.ID, 4, 2)));

            await E2E.Do("floor: select", () => f.Select(free.ID));
            // The expected 5 assumes the selected table starts at 4 seats, and one press adds one.
            await E2E.Click(f, "btnSeatsPlus");
            E2E.CheckEq("seats saved", 5, (int)E2E.Num(E2E.Scalar($"select Capacity from tblTableName where ID={free.ID}")));
            await E2E.Do("floor: round shape", () => E2E.C<RadioButton>(f, "rdbRound").IsChecked = true);
            E2E.CheckEq("shape saved", "Round", Convert.ToString(E2E.Scalar($"select Shape from tblTableName where ID={free.ID}")));

            // The expected count of 2 after adding means exactly one area must exist beforehand.
            E2E.SetText(f, "txtAreaName", "Terrace");
            await E2E.Click(f, "btnAreaAdd");
            E2E.CheckEq("area added", 2, (int)E2E.Num(E2E.Scalar("select count(*) from tblArea")));
            var terrace = (int)E2E.Num(E2E.Scalar("select ID from tblArea where AreaName='Terrace'"));
            // The table is selected again before the area combo is changed, so the change applies
            // to it.
            await E2E.Do("floor: select", () => f.Select(free.ID));
            await E2E.Do("floor: move to Terrace", () => E2E.C<ComboBox>(f, "cmbArea").SelectedItem = E2E.C<ComboBox>(f, "cmbArea").ItemsSource.Cast<FloorArea>().First(a => a.ID == terrace));
            E2E.CheckEq("table moved to the new area", terrace, (int)E2E.Num(E2E.Scalar($"select AreaID from tblTableName where ID={free.ID}")));

            // Yes is queued before the click because deleting an area asks for confirmation.
            E2E.Answer(DialogResult.Yes);
            await E2E.Click(f, "btnAreaDelete");
            E2E.CheckEq("area deleted", 1, (int)E2E.Num(E2E.Scalar("select count(*) from tblArea")));
            // The check only needs the table to leave the deleted area, not to land in a given
            // one.
            E2E.Check("its tables moved back to the first area", (int)E2E.Num(E2E.Scalar($"select AreaID from tblTableName where ID={free.ID}")) != terrace);

            var after = E2E.Q("select ID, TableName, Status, Visibility from tblTableName order by ID");
            // ItemArray sequences are compared for each row, so any changed ID, name, status or
            // visibility fails the check.
            E2E.Check("legacy table columns unchanged by arranging", before.Rows.Count == after.Rows.Count && Enumerable.Range(0, before.Rows.Count).All(i => before.Rows[i].ItemArray.SequenceEqual(after.Rows[i].ItemArray)));

            await E2E.Close(f);
            // The F9 row from step 1 is removed last, after the floor window is closed.
            Exec("delete from tblTableName where TableName='F9'");
        }

        // All visual descendants of a type.
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            // The search is depth-first in visual-tree order; the root itself is not yielded, and
            // children of a match are still searched.
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T t) yield return t;
                foreach (var d in Descendants<T>(child)) yield return d;
            }
        }

        // Is a write seen by a read at once, while the writing connection is still
        // open and after it is closed — with and without an explicit transaction?
        private static async Task Diag2()
        {
            // Four rounds of two modes make eight writes, each with a unique value like "T2-45123"
            // from the round, mode and clock seconds plus milliseconds.
            for (var i = 0; i < 4; i++)
                foreach (var tx in new[] {false, true})
                {
                    var v = (tx ? "T" : "I") + i + "-" + DateTime.Now.ToString("ssfff");
                    var con = new OleDbConnection("diag");
                    con.Open();
                    var cmd = new OleDbCommand("update tblCompanyInfo set GLine2='" + v + "'", con);
                    // With tx the update runs in a transaction that is committed before any read;
                    // without it, the update runs on its own.
                    if (tx) { var t = con.BeginTransaction(); cmd.Transaction = t; cmd.ExecuteNonQuery(); t.Commit(); }
                    else cmd.ExecuteNonQuery();
                    // Reads go through E2E.Scalar, not the writing connection, so they show what
                    // another reader sees.
                    var open0 = Convert.ToString(E2E.Scalar("select GLine2 from tblCompanyInfo"));
                    await Task.Delay(200);
                    var open200 = Convert.ToString(E2E.Scalar("select GLine2 from tblCompanyInfo"));
                    // Only the first read is checked; the read 200 ms later appears in the message
                    // only.
                    E2E.Check($"read while writer connection still open {(tx ? "explicit tx" : "implicit")} #{i}", open0 == v, $"wrote {v}, read {open0}, after 200ms {open200}");
                    con.Close();
                    var afterClose = Convert.ToString(E2E.Scalar("select GLine2 from tblCompanyInfo"));
                    await Task.Delay(300);
                    var later = Convert.ToString(E2E.Scalar("select GLine2 from tblCompanyInfo"));
                    // Checked again just after the writer closes; the read 300 ms later is again
                    // only reported.
                    E2E.Check($"read-after-write {(tx ? "explicit tx" : "implicit")} #{i}", afterClose == v, $"wrote {v}, read {afterClose}, after 300ms {later}");
                }
        }

        // Is the company-setup save visible at once, and does it stick?
        private static async Task Diag()
        {
            // The company row is opened through the grid, as in the tour, before its field is
            // edited.
            var f = await E2E.Open<frmCompanySetUp>();
            await E2E.GridClick(f, "dgvCompanyMaster", 1, 0, true);
            // The time-stamped mark differs on each run, so an old value can't be taken for the
            // new one.
            var mark = "Diag " + DateTime.Now.ToString("HHmmss");
            E2E.SetText(f, "GLINE2", mark);
            await E2E.Click(f, "btnSave");
            // The grid is logged from the window Win finds after the save, up to 20 rows.
            E2E.LogGrid(E2E.Win<frmCompanySetUp>(), "dgvCompanyMaster", 20);
            E2E.Log("  immediately: " + E2E.Scalar("select GLine2 from tblCompanyInfo"));
            // Nothing is checked here; the reads at once, after 1 s and after 6 s are only logged
            // for comparison.
            await Task.Delay(1000); E2E.Log("  after 1s: " + E2E.Scalar("select GLine2 from tblCompanyInfo"));
            await Task.Delay(5000); E2E.Log("  after 6s: " + E2E.Scalar("select GLine2 from tblCompanyInfo"));
        }

        // Every Button in the logical tree below root; a Button's own content is not searched.
        public static IEnumerable<Button> Buttons(DependencyObject root)
        {
            // Only LogicalTreeHelper children that are DependencyObjects are searched; recursion
            // stops at a Button.
            foreach (var c in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
                if (c is Button b) yield return b; else foreach (var x in Buttons(c)) yield return x;
        }

        // A tile by its label: the whole text, or else the first line of a wrapped text.
        public static Button Tile(Panel panel, string text)
        {
            // An exact match wins; only if none exists is a prefix match tried. For example, a
            // tile reading "Veg Soup" followed by a newline and a price matches "Veg Soup".
            var hit = Buttons(panel).FirstOrDefault(b => WinFormsMemberExtensions.get_Text((ButtonBase)b) == text)
                ?? Buttons(panel).FirstOrDefault(b => WinFormsMemberExtensions.get_Text((ButtonBase)b).StartsWith(text + "\r") || WinFormsMemberExtensions.get_Text((ButtonBase)b).StartsWith(text + "\n"));
            // If nothing matches, the error lists every tile text in the panel.
            return hit ?? throw new InvalidOperationException($"tile '{text}' not found in {panel.Name} [{string.Join(", ", Buttons(panel).Select(b => WinFormsMemberExtensions.get_Text((ButtonBase)b)))}]");
        }

        // Button texts (line breaks as "/"), each followed by its background colour
        // when that is a solid brush.
        public static string Tiles(Panel panel) => string.Join(", ", Buttons(panel).Select(b =>
        {
            // Only the "\r\n" pair becomes "/"; a lone "\n" is left in the text.
            var t = WinFormsMemberExtensions.get_Text((ButtonBase)b).Replace("\r\n", "/");
            // A solid background is appended as its colour in #AARRGGBB form; other brushes add
            // nothing.
            return t + (((Control)b).Background is System.Windows.Media.SolidColorBrush s ? "(" + s.Color.ToString() + ")" : "");
        }));

        // Find a row by column text, trimmed and case-insensitive; -1 if none.
        public static int FindRow(Controls.DataGridView g, string column, string value)
        {
            // The first matching row index is returned; an empty grid gives -1. Only the cell text
            // is trimmed, not the value searched for.
            for (var r = 0; r < g.Rows.Count; r++)
                if (string.Equals(Convert.ToString(g.Rows[r].Cells[column].Value)?.Trim(), value, StringComparison.OrdinalIgnoreCase)) return r;
            return -1;
        }

        // What the KOT total should be: quantity * rate plus GST, taken as two equal
        // halves, rounded to the whole rupee.
        private static double KotTotal(params (double Qty, double Rate, double GstPercent)[] lines) =>
            Math.Round(lines.Sum(l => l.Qty * l.Rate + l.Qty * l.Rate * l.GstPercent / 2 / 100 * 2),
                MidpointRounding.AwayFromZero);

        // Open a group from the two-level menu, then click the item the given number of times.
        private static async Task<frmKot> KotAddItem(frmKot k, string group, string item, int times = 1)
        {
            // The group tile is clicked once, so panel5 then lists that group's items.
            await E2E.Click(Tile(E2E.C<Panel>(k, "panel4"), group), "frmKot: group tile '" + group + "'");
            // Each click adds one of the item, so times is the quantity; zero or negative adds
            // none but still opens the group.
            for (var i = 0; i < times; i++)
                await E2E.Click(Tile(E2E.C<Panel>(k, "panel5"), item), "frmKot: item tile '" + item + "'");
            // The same form is returned so that calls can be chained.
            return k;
        }
    }
}
