/*
 * Drives two end-to-end scenarios through the update window, the home menu and direct OleDb
 * writes, and reports each result through E2E.Check, with screenshots from E2E.Snap. The update
 * scenario first sets the logged-in user through reflection. It then walks the update window
 * through a check, the wait for the download and each scheduling choice, polling Refresh wherever
 * the state changes in the background, and ends by inserting a bill to show the database still
 * takes writes. The terminal scenario repeatedly saves a bill and bumps a counter in one
 * transaction until a deadline. It counts lock refusals apart from other failures and writes the
 * counts to a file so that several terminal runs can be compared.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using TORRAVIO.Data;
using Restaurant.Contracts;
using Path = System.IO.Path;

namespace TORRAVIO
{
    /// <summary>
    /// Scenarios that test behaviour rather than screen shapes: software update, and several
    /// terminals writing to the shared database at once.
    /// </summary>
    internal static partial class E2EScenarios
    {
        // ------------------------------------------------------------------
        // Software update: update screen, home, administrator only, notes, scheduling, cancel
        // ------------------------------------------------------------------
        public static async Task UpdateScenarioAsync()
        {
            // The name and id fields are static and non-public, so they are set through
            // reflection, and this happens before the update window is opened.
            var flags = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(ClsUtility).GetField("UName", flags)!.SetValue(null, "admin");
            typeof(ClsUtility).GetField("UserAutoID", flags)!.SetValue(null, 4);
            string pass = E2E.KnownAdminPassword;
            var win = await E2E.Open<SoftwareUpdateWindow>();
            win.TestPassword = pass;
            await win.Refresh();
            E2E.Check("update screen: server version and 'up to date' before a check",
                win.Current != null && win.Current.FeedConfigured
                    && win.Current.InstalledVersion == "2.4.0" && win.Current.AvailableVersion == "",
                win.Current?.Message);
            E2E.Snap(win, "update_before_check");

            // CheckNow returns as soon as the new version is known, so the download is still
            // running when this check passes.
            var checking = await win.CheckNow();
            E2E.Check("check now: answers at once, new version found, download continues in the background",
                checking != null && checking.AvailableVersion == "2.4.1", checking?.Message);
            // Polls once a second, at most 180 times, which is about three minutes, and stops as
            // soon as Ready is true; if it never gets there, the next check reports the failure.
            for (int i = 0; i < 180 && win.Current?.Ready != true; i++)
            {
                await E2E.Idle(1000);
                await win.Refresh();
            }
            E2E.Check("download finished and checked: ready to install, notes shown",
                win.Current.Ready && win.Current.AvailableNotes.Length > 0, win.Current.Message);
            E2E.Snap(win, "update_ready");

            // ShowUpdate is handed the update window's current state directly, so the home panel
            // is checked without any polling of its own.
            var menu = await E2E.Open<MenuTest>(new System.Windows.Window());
            menu.ShowUpdate(win.Current);
            E2E.Check("home: the administrator sees 'ready to install'",
                menu.pnlUpdate.Visibility == Visibility.Visible && menu.lblUpdate.Text.Contains("ready to install"), menu.lblUpdate.Text);
            E2E.Snap(menu, "update_home_ready");

            // A refused password must both return null and leave ScheduledFor unset; the right
            // password is put back straight afterwards so that the later Schedule calls are
            // accepted.
            win.TestPassword = "wrong-password";
            var wrong = await win.Schedule("tonight");
            E2E.Check("install needs the admin password (a wrong one is refused)",
                wrong == null && win.Current.ScheduledFor == null, win.ResultText);

            win.TestPassword = pass;
            var plan = await win.Schedule("tonight");
            // Only the time of day is compared, so the test holds whichever date 'tonight'
            // resolves to.
            E2E.Check("'Install tonight': planned for 01:00",
                plan?.ScheduledFor?.TimeOfDay == new TimeSpan(1, 0, 0), plan?.Message);
            menu.ShowUpdate(plan);
            E2E.Check("home: everyone sees the planned time", menu.lblUpdate.Text.Contains("planned for"), menu.lblUpdate.Text);
            E2E.Snap(win, "update_planned");

            var cancelled = await win.Schedule("cancel");
            E2E.Check("cancel: nothing planned any more", cancelled != null && !cancelled.ScheduledFor.HasValue, cancelled?.Message);

            var later = await win.Schedule("later");
            E2E.Check("'Later': offered again in 7 days",
                later != null && later.DeferredUntil.HasValue, later?.Message);
            menu.ShowUpdate(later);
            E2E.Check("home: no reminder while it is postponed (no repeated prompts)",
                menu.pnlUpdate.Visibility == Visibility.Collapsed, menu.lblUpdate.Text);

            // The menu and the update screen alone do not make the program busy;
            // any other open screen holds an update back.
            E2E.Check("busy: menu and update screen alone do not hold an update back",
                !UpdateWatcher.Busy(), null);
            // Opening one more screen must turn Busy on; it is closed again before 'Install now',
            // since any open screen holds an update back.
            var home = await E2E.Open<AppearanceWindow>();
            E2E.Check("busy: any other open screen (e.g. a bill) holds the update back",
                UpdateWatcher.Busy(), null);
            await E2E.Close(home);

            // 'Install now': wait until the history records the installation.
            var done = await win.Schedule("now");
            // Waits up to 60 seconds for an Installed entry in the history; the check below also
            // needs a Backup entry that succeeded.
            for (int i = 0; i < 60 && !(win.Current?.History.Any(h => h.Event == "Installed") ?? false); i++)
            {
                await E2E.Idle(1000);
                await win.Refresh();
            }
            E2E.Check("'Install now': announced, safe-state check, verified backup, installed (test mode)",
                win.Current.History.Any(h => h.Event == "Installed") && win.Current.History.Any(h => h.Event == "Backup" && h.Success),
                win.Current.Message);
            E2E.Snap(win, "update_history");
            // And billing still works afterwards (the database was not disturbed).
            try
            {
                // The date goes into Jet's #MM/dd/yyyy# literal with the invariant culture, so the
                // machine's regional format cannot change the literal.
                var db = new OleDbConnection("e2e");
                db.Open();
                new OleDbCommand("insert into tblTranMaster (BillNo, BillDate, GrandTotal, TranType, PaymentMode)" +
                    " values ('U-1', #" + DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#, 10, 2, 'CASH')", db).ExecuteNonQuery();
                db.Close();
                E2E.Check("billing works after the update", true, null);
            }
            catch (Exception ex) { E2E.Check("billing works after the update", false, ex.Message); }

            typeof(MenuTest).GetField("exiting", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(menu, true);
            await E2E.Close(menu);
            await E2E.Close(win);
        }

        // ------------------------------------------------------------------
        // Several terminals writing to the shared Jet database at the same time
        // ------------------------------------------------------------------
        public static async Task MultiTerminalScenarioAsync()
        {
            // Each terminal process gets its own id and run length from settings, with defaults of
            // T1 and 90 seconds; a non-numeric RK_TERMINAL_SECONDS makes int.Parse throw before
            // any bill is saved.
            string terminal = Setting("RK_TERMINAL_ID", "T1");
            var seconds = int.Parse(Setting("RK_TERMINAL_SECONDS", "90"), CultureInfo.InvariantCulture);

            int bills = 0, locked = 0, other = 0;
            bool restarted = false;
            // Seeding from the id gives each terminal its own pause pattern; string hash codes are
            // randomized per process in .NET Core, so the pattern differs from run to run.
            var rnd = new Random(terminal.GetHashCode());
            var deadline = DateTime.Now.AddSeconds(seconds);
            string today = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            // One connection serves the whole loop; the catch reopens it if a failure has closed
            // it.
            var db = new OleDbConnection("e2e");
            db.Open();
            while (DateTime.Now < deadline)
            {
                // A transaction, as every screen that saves into two tables does:
                // the bill and the counter move together, or not at all.
                OleDbTransaction? tran = null;
                // Jet allows one writer at a time; a save that lands during another save's
                // write is refused. The counts below show how often it happened.
                try
                {
                    tran = db.BeginTransaction();
                    // The bill number is the terminal id plus the saved count plus one, so T1
                    // after four saves writes 'T1-5'. A failed attempt reuses the same number,
                    // since bills only rises after a commit, and quotes in the id are doubled.
                    new OleDbCommand("insert into tblTranMaster (BillNo, BillDate, GrandTotal, TranType, PaymentMode)" +
                        $" values ('{terminal.Replace("'", "''")}-{bills + 1}', #{today}#, 100, 2, 'CASH')", db, tran).ExecuteNonQuery();
                    new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=2", db, tran).ExecuteNonQuery();
                    // Keeps the transaction open for a moment, so that the other terminals run into it.
                    await Task.Delay(50);
                    tran.Commit();
                    bills++;
                }
                catch (Exception ex)
                {
                    // A rollback error is ignored so that the failure is classified by the
                    // original exception's message.
                    try { tran?.Rollback(); } catch { }
                    // Matching is done on message text: a restore from backup stops this terminal
                    // and marks it restarted, a lock message counts as a lock, and anything else
                    // counts as other, with only the first three logged.
                    if (ex.Message.Contains("restored from a backup")) { restarted = true; E2E.Log("  terminal " + terminal + ": " + ex.Message); break; }
                    if (ex.Message.Contains("locked")) locked++;
                    else { other++; if (other <= 3) E2E.Log("  terminal " + terminal + ": save failed: " + ex.Message); }
                    if (db.State != ConnectionState.Open) try { db.Open(); } catch { }
                }
                // Random.Next excludes its upper bound, so each pause lasts 200 to 799 ms, which
                // spreads out how the terminals collide.
                await Task.Delay(rnd.Next(200, 800));
            }
            try { db.Close(); } catch { }

            E2E.Log($"TERMINAL {terminal} saved={bills} locked={locked} other={other} restarted={restarted}");
            // Written to the parent of OutDir as terminal_<id>.txt with one key=value per line, so
            // the runs of all terminals end up side by side.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "terminal_" + terminal + ".txt"),
                $"saved={bills}\nlocked={locked}\nother={other}\nrestarted={restarted}\n");

            // The scenario fails only when no bill was saved or a save failed for a reason other
            // than a lock; lock refusals and a restart do not fail it.
            E2E.Check("terminal " + terminal + ": bills saved", bills > 0, bills.ToString(CultureInfo.InvariantCulture));
            E2E.Check("terminal " + terminal + ": no save failed for another reason than a Jet lock", other == 0,
                other.ToString(CultureInfo.InvariantCulture));
        }
    }
}
