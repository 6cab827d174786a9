/*
 * Provides step and check objects for end-to-end scenarios. Each class holds state that a scenario
 * puts in its public fields (windows, dates, ids, report tables), and its methods each perform one
 * UI action or test one condition, so a scenario can pass them as delegates. The steps drive WPF
 * windows and forms through the E2E helpers (C, Click, Do, Snap, Scalar). They also call stores
 * such as PrinterStore, or go straight to the database through OleDb commands. Those fields are
 * read when a step runs, so a scenario can change a value between two calls of the same step. The
 * bill-number race methods share ConcurrentBag fields, so several callers can add numbers and
 * errors at the same time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using static TORRAVIO.Inventory.Kitchen;
using static TORRAVIO.E2E;

namespace TORRAVIO
{
    internal static partial class E2EScenarios
    {
        sealed partial class qg
        {
            public static readonly qg Instance = new qg();
            public qg() { }
            /// <summary>
            /// Each Validate method hands PrinterStore.Validate one printer whose other fields look
            /// usable, so the scenario sees how Validate treats that single value.
            /// </summary>
            internal void ValidateNoName() => Inventory.PrinterStore.Validate(new Inventory.PrinterInfo {
                Name = "", ConnType = "NETWORK", Host = "1.2.3.4" });
            internal void ValidateBadHost() => Inventory.PrinterStore.Validate(new Inventory.PrinterInfo {
                Name = "X", ConnType = "NETWORK", Host = "bad host!" });
            /// <summary>
            /// 70000 is above 65535, the highest TCP port number.
            /// </summary>
            internal void ValidateBadPort() => Inventory.PrinterStore.Validate(new Inventory.PrinterInfo {
                Name = "X", ConnType = "NETWORK", Host = "1.2.3.4", Port = 70000 });
            /// <summary>
            /// The C# literal is the text \\ONLYSERVER: a UNC path with a server part and no share
            /// segment after it.
            /// </summary>
            internal void ValidateServerOnlyQueue() => Inventory.PrinterStore.Validate(new Inventory.PrinterInfo {
                Name = "X", ConnType = "WINDOWS", QueueName = "\\\\ONLYSERVER" });
            internal void ValidateBadPaper() => Inventory.PrinterStore.Validate(new Inventory.PrinterInfo {
                Name = "X", ConnType = "WINDOWS", QueueName = "Q", PaperMM = 60 });

            internal string IdOf(Inventory.PrinterInfo p) => p.Id;
            internal void DeleteKitchen() => Inventory.PrinterStore.Delete(_kitchenId);
            /// <summary>
            /// Returns the text after the first '|', so "A|B|C" gives "B|C". When there is no bar,
            /// IndexOf gives -1 and Substring(0) returns the whole line.
            /// </summary>
            internal string AfterBar(string l) => l.Substring(l.IndexOf('|') + 1);
            internal bool StartsWithDigits(string l) => l.StartsWith("1234567890");

            internal void AddMobileA(LoyaltyWindow w) => w.AddMobile(MobA);
            internal void UseTenPointsA(LoyaltyWindow w) { w.AddMobile(MobA); w.Use(MobA, 10); }
            internal void OverUseC(LoyaltyWindow w)
            {
                w.AddMobile(MobC);
                // Math.Max keeps the request at 1 or more. A balance of 0 asks for 1 point, and a
                // negative balance such as -5 also asks for 1 instead of a negative amount.
                w.Use(MobC, Math.Max(1, PointsOf(MobC) + 1)); // deliberately too many
            }
            /// <summary>
            /// These checks read element 0, so an empty array throws IndexOutOfRangeException
            /// instead of returning false.
            /// </summary>
            internal bool IsSpl09(string[] x) => x[0] == "SPL-09";
            internal bool IsSpl11(string[] x) => x[0] == "SPL-11";
            internal bool IsSpl10(string[] x) => x[0] == "SPL-10";

            internal void SplitWithPlan(SplitBillWindow w)
            {
                // The two Allocate calls differ only in their second argument (1, then 2). MakeNow
                // runs after both, and the loyalty plan is attached to 1 only after that.
                w.Allocate("Veg Burger", 1, 1);
                w.Allocate("Veg Burger", 2, 1);
                w.MakeNow();
                w.SetLoyalty(1, PlanOf(new[] { (MobA, 0m, 0m) }));
            }
            internal bool IsSpl23(string[] x) => x[0] == "SPL-23";
            internal void AddMobileAAgain(LoyaltyWindow w) => w.AddMobile(MobA);

            /// <summary>
            /// Both columns go through E2E.Num before the compare, so values with different storage
            /// types are compared as numbers.
            /// </summary>
            internal bool PointsDiffer(DataRow x) => E2E.Num(x["RedemPoint"]) != E2E.Num(x["P"]);
            internal string DescribePoints(DataRow x) => $"{x["MainName"]} {E2E.Num(x["RedemPoint"])} vs {E2E.Num(x["P"])}";
            internal bool IsPointsHeld((string, string) x) => x.Item1.StartsWith("Points held");

            internal bool IsInstalled(Restaurant.Contracts.UpdateHistoryItem h) => h.Event == "Installed";
            internal bool IsInstalledAgain(Restaurant.Contracts.UpdateHistoryItem h) => h.Event == "Installed";
            /// <summary>
            /// Matches only a Backup event whose Success flag is set, so a failed backup is
            /// skipped.
            /// </summary>
            internal bool IsSuccessfulBackup(Restaurant.Contracts.UpdateHistoryItem h) => h.Event == "Backup" && h.Success;
        }

        /// <summary>
        /// The scenario sets bPts, lw, r and use before calling these steps. Of the r tuple, only
        /// its written window is used here.
        /// </summary>
        sealed class LoyaltySplitSteps
        {
            public decimal bPts;
            public LoyaltyWindow lw;
            public ( List<int> picks, string mobile, SplitBillWindow written) r;
            public decimal use;

            internal void OverUseB(LoyaltyWindow w)
            {
                w.AddMobile(MobB);
                // Asks for one point more than the bPts value recorded by the scenario. For
                // example, bPts 40 gives a request of 41.
                w.Use(MobB, bPts + 1);
            }

            internal void AddBAndChitra()
            {
                lw.AddMobile(MobB);
                lw.AddByName("Chitra");
                // OkNow runs only after both customers are added, so both go in under one
                // confirmation.
                lw.OkNow();
            }

            /// <summary>
            /// Makes two allocation rounds on the same window, each closed by MakeNow. In the
            /// first, part 1 gets a count of 2 and part 2 gets 0. In the second, each part gets 1.
            /// </summary>
            internal void AllocateBurgers()
            {
                r.written.Allocate("Veg Burger", 1, 2);
                r.written.Allocate("Veg Burger", 2, 0);
                r.written.MakeNow();
                r.written.Allocate("Veg Burger", 1, 1);
                r.written.Allocate("Veg Burger", 2, 1);
                r.written.MakeNow();
            }

            internal void UsePointsA(LoyaltyWindow w)
            {
                w.AddMobile(MobA);
                // Reads the use field when called, so a scenario can change it between this step
                // and UsePointsAAgain.
                w.Use(MobA, use);
            }

            internal void UsePointsAAgain(LoyaltyWindow w)
            {
                w.AddMobile(MobA);
                w.Use(MobA, use);
            }
        }

        /// <summary>
        /// Bookings are placed relative to soon on tables P1 and P2. Walk-ins use the clock at call
        /// time instead. The scenario must set w, soon and rep first.
        /// </summary>
        sealed class ReservationSteps
        {
            public ReservationsWindow w;
            public DateTime soon;
            public Report rep;

            internal void BookAsha()
            {
                w.Fill(soon, "P1", 4, "Asha Rao", "9000000301", "PHONE");
                w.BookNow();
            }

            internal void BookBinaSameTable()
            {
                // Same table P1 as Asha, starting 30 minutes after her booking.
                w.Fill(soon.AddMinutes(30), "P1", 2, "Bina Shah", "", "PHONE");
                w.BookNow();
            }

            internal void BookBigParty()
            {
                w.Fill(soon, "P2", 6, "Chetan Big Party", "", "PHONE");
                w.BookNow();
            }

            internal void BookBinaSecondTable()
            {
                w.Fill(soon.AddMinutes(30), "P2", 2, "Bina Shah", "", "PHONE");
                w.BookNow();
            }

            internal void BookDevNextSlot()
            {
                // Starts one full Reservations.SlotMinutes after soon, on the same table as Asha.
                w.Fill(soon.AddMinutes(Reservations.SlotMinutes), "P1", 2, "Dev Mehta", "", "PHONE");
                w.BookNow();
            }

            internal void ShowFloor()
            {
                // Day is set to the booking date before the snapshot, so the floor shown is the
                // day of the bookings.
                w.Day(soon.Date);
                Snap(w, "manual30_reservations");
            }

            internal void SeatAsha()
            {
                // Switching to the booking day first puts Asha's booking in the list for Pick to
                // find.
                w.Day(soon.Date);
                w.Pick("Asha Rao");
                w.SeatNow();
            }

            internal void WalkInEsha()
            {
                // Uses DateTime.Now, not soon, so the walk-in is for the current moment.
                w.Fill(DateTime.Now, "P3", 2, "Walk-in Esha", "", "PHONE");
                w.WalkInNow();
            }

            internal void WalkInFarid()
            {
                w.Fill(DateTime.Now, "P2", 2, "Walk-in Farid", "", "PHONE");
                w.WalkInNow();
            }

            internal void ShowDay()
            {
                w.Day(soon.Date);
            }

            /// <summary>
            /// Matches the first summary label that starts with the given text. First throws
            /// InvalidOperationException when no label matches.
            /// </summary>
            internal string SummaryValue(string label) =>
                rep.Summary.First(x => x.Item1.StartsWith(label)).Item2;
        }

        /// <summary>
        /// The scenario fills k, the item ids, the KOT id, the windows and now before these steps
        /// run.
        /// </summary>
        sealed class KitchenDisplaySteps
        {
            public frmKot k;
            public int waiter, thali, chow, kot;
            public KitchenDisplayWindow w;
            public MenuHoursWindow mw;
            public DateTime now;

            internal void PickWaiter() =>
                C<ComboBoxEx>(k, "cmbwaiter").SelectedValue = waiter;

            internal void AddLineNotes()
            {
                // The thali line gets the note "less spicy". The chow line is set with an empty
                // note.
                k.SetLineInfo(thali, 1, "less spicy");
                k.SetLineInfo(chow, 2, "");
            }

            /// <summary>
            /// The KOT and item ids are put straight into the SQL as integers. When Scalar gives
            /// null or DBNull, Convert.ToString returns an empty string.
            /// </summary>
            internal string LineStatus(int item) =>
                Convert.ToString(Scalar($"select Status from tblKdsLine where KotTranID={kot} and ItemID={item}"));

            internal void ShowAll() => w.Show("");

            internal bool IsThisKot(KdsLine l) => l.KotTranId == kot;

            internal void Shoot() => Snap(w, "manual31_kds");

            /// <summary>
            /// The rule window runs from two to three hours after now, in 24-hour HH:mm. For
            /// example, 14:30 gives "16:30" to "17:30". From 21:30 the window is "23:30" to
            /// "00:30", so the end time is earlier than the start.
            /// </summary>
            internal void ThaliLaterToday() => mw.Rule(true, "Thali", "1111111", now.AddHours(2).ToString("HH:mm"), now.AddHours(3).ToString("HH:mm"));

            internal bool IsThali(MenuHour h) => h.ItemId == thali;
        }

        /// <summary>
        /// Some steps do not call Edit and work on whatever list is open in pw from the step
        /// before. Their order in the scenario matters.
        /// </summary>
        sealed class PriceListSteps
        {
            public PriceListsWindow pw;
            public DateTime today, now;
            public Report rep;

            internal void SaveReversedDates()
            {
                pw.Edit("Bad");
                pw.When(today, today.AddDays(-1), days: "1111111"); // till before from
                // ClearPrices comes first, so the saved list holds only the Burger price of 100.
                pw.ClearPrices(); pw.Price("Burger", "100"); pw.SaveNow();
            }

            internal void SaveTimeWithoutDay()
            {
                // No Edit here, so this changes the list left open by SaveReversedDates.
                pw.When(null, null, "1111111", timeFrom: "16:00"); // time window with no day set
                pw.SaveNow();
            }

            internal void SaveWithoutPrices()
            {
                // Also reuses the open list. This time ClearPrices empties the prices before
                // saving.
                pw.When(null, null, "1111111"); // every day, no window, no event
                pw.ClearPrices(); pw.SaveNow(); // no price either
            }

            internal void SaveHappyHour()
            {
                pw.Edit("Happy hour");
                // The time window runs from one hour before now to one hour after, so the current
                // time falls inside it.
                pw.When(null, null, days: "1111111",
                    timeFrom: HourMinute(now.AddHours(-1)), timeTo: HourMinute(now.AddHours(1)));
                pw.ClearPrices();
                pw.Price("Chowmein", "150"); pw.Price("Burger", "170");
                pw.SaveNow();
            }

            internal void SaveDiwali()
            {
                pw.Edit("Diwali");
                // Runs five calendar days, from today to today plus 4, at priority 2.
                pw.When(today, today.AddDays(4), priority: 2);
                pw.ClearPrices(); pw.Price("Burger", "160");
                pw.SaveNow();
            }

            internal void SaveLastWeek()
            {
                pw.Edit("Last week");
                // The date range ends three days before today, so this list has already ended.
                pw.When(today.AddDays(-7), today.AddDays(-3), priority: 5);
                pw.ClearPrices(); pw.Price("Burger", "10");
                pw.SaveNow();
            }

            internal void Shoot() => Snap(pw, "manual31_pricelists");

            /// <summary>
            /// Neither ClearPrices nor Price is called, so only the schedule and the priority of 2
            /// entered here change in the form.
            /// </summary>
            internal void RaiseHappyHourPriority()
            {
                pw.Edit("Happy hour");
                pw.When(null, null, days: "1111111",
                    timeFrom: HourMinute(now.AddHours(-1)), timeTo: HourMinute(now.AddHours(1)), priority: 2);
                pw.SaveNow();
            }

            internal void SaveTodayOnly()
            {
                pw.Edit("Today only");
                // From and till are the same date, so the list covers today only.
                pw.When(today, today, days: "1111111", priority: 2);
                pw.ClearPrices(); pw.Price("Burger", "155");
                pw.SaveNow();
            }

            internal void SwitchOffTodayOnly()
            {
                pw.Edit("Today only");
                pw.When(today, today, days: "1111111", priority: 2, active: false); // off but KEPT
                pw.SaveNow();
            }

            internal void MoveHappyHourLater()
            {
                pw.Edit("Happy hour");
                // The window moves to two to three hours from now, so it no longer covers the
                // current time. Its priority drops to 1.
                pw.When(null, null, days: "1111111", timeFrom: HourMinute(now.AddHours(2)), timeTo: HourMinute(now.AddHours(3)), priority: 1);
                pw.SaveNow();
            }

            /// <summary>
            /// Needs an exact label match. When none matches, FirstOrDefault yields the default
            /// element. For a value tuple its Item2 is null, and the method returns "-".
            /// </summary>
            internal string SummaryValue(string label) =>
                rep.Summary.FirstOrDefault(x => x.Item1 == label).Item2 ?? "-";
        }

        /// <summary>
        /// The scenario supplies clock, day and the two bags. The millisecond fields record when
        /// each end finished, so a caller can compare them.
        /// </summary>
        sealed class BillNumberRace
        {
            public long aCommitted;
            public Stopwatch clock;
            public long bDone;
            public ConcurrentBag<string> errors;
            public string day;
            public ConcurrentBag<string> numbers;

            internal void HoldLock()
            {
                using (var a = new OleDbConnection())
                {
                    a.Open();
                    var t = a.BeginTransaction();
                    // The update sets BillNo to itself, so the row's value does not change, yet
                    // the statement runs inside the open transaction on the Type=2 row.
                    new OleDbCommand("UPDATE tblBillNo SET BillNo=BillNo WHERE Type=2", a, t).ExecuteNonQuery();
                    Thread.Sleep(1500); // hold the write lock while the other renders
                    t.Commit();
                    // Taken after Commit, so it marks when the held transaction ended.
                    aCommitted = clock.ElapsedMilliseconds;
                }
            }

            internal void WaitForLock()
            {
                try
                {
                    using (var a = new OleDbConnection())
                    {
                        a.Open();
                        var t = a.BeginTransaction();
                        // Issues the same no-op update on the Type=2 row as HoldLock, then
                        // commits. bDone is stamped only after both succeed.
                        new OleDbCommand("UPDATE tblBillNo SET BillNo=BillNo WHERE Type=2", a, t).ExecuteNonQuery();
                        t.Commit();
                        bDone = clock.ElapsedMilliseconds;
                    }
                }
                catch (Exception ex) { errors.Add(ex.Message); }
            }

            /// <summary>
            /// Makes ten claims on one connection, each in its own transaction. A failed claim does
            /// not stop the loop, so a call adds up to ten numbers.
            /// </summary>
            internal void ClaimTen(string pc)
            {
                using (var a = new OleDbConnection())
                {
                    a.Open();
                    for (var i = 0; i < 10; i++)
                    {
                        var t = a.BeginTransaction();
                        try
                        {
                            var no = BillNumbers.Claim(a, t, 2);
                            // day is placed inside #...# as a date literal, and pc is written into
                            // customer_name so rows from each caller can be told apart.
                            new OleDbCommand("INSERT INTO tblTranMaster (BillNo, BillDate, GrandTotal, SubTotal, TranType, PaymentMode, customer_name) " +
                                $"VALUES ('{no}', #{day}#, 1, 1, 2, '0', 'CONC TEST {pc}')", a, t).ExecuteNonQuery();
                            // The short pause sits between the insert and the counter increment.
                            Thread.Sleep(20);
                            new OleDbCommand("UPDATE tblBillNo SET BillNo=BillNo+1 WHERE Type=2", a, t).ExecuteNonQuery();
                            t.Commit();
                            // A number is added only after Commit succeeds. A claim that throws
                            // never reaches this line.
                            numbers.Add(no);
                        }
                        catch (Exception ex) { errors.Add(pc + ": " + ex.Message); try { t.Rollback(); } catch { } }
                    }
                }
            }

            /// <summary>
            /// Parameterless wrappers, so each caller tag can be passed where no argument is taken.
            /// </summary>
            internal void ClaimOnA() => ClaimTen("A");

            internal void ClaimOnB() => ClaimTen("B");
        }

        sealed class ReportChecks
        {
            public DataTable pay, sp;
            public List<(Button t, string n)> reportTiles;
            public List<string> actions;

            /// <summary>
            /// Sums Amount over all rows with the given payment mode, giving 0 when none match. The
            /// decimal cast throws if Amount holds DBNull or another type.
            /// </summary>
            internal decimal PaymentTotal(string m) => pay.Rows.Cast<DataRow>()
                .Where(r => Convert.ToString(r["Payment mode"]) == m).Sum(r => (decimal)r["Amount"]);

            internal string SpendSummary(string mobile)
            {
                var row = sp.Rows.Cast<DataRow>().FirstOrDefault(x => Convert.ToString(x["Mobile"]) == mobile);
                // Returns "none" when the mobile has no row. Otherwise it returns bills, spent,
                // owed and points joined by colons, each decimal formatted by S.
                return row == null ? "none" : $"{row["Bills"]}:{S((decimal)row["Spent"])}:{S((decimal)row["Owes now"])}:{S((decimal)row["Points now"])}";
            }

            /// <summary>
            /// A tile whose Content is not a string never matches, because the as-cast gives null.
            /// </summary>
            internal bool HasReportTile(string n) => reportTiles.Any(t => (t.t.Content as string) == n);

            internal bool IsNotAction(string n) => !actions.Contains(n);
        }

        sealed class RecipeSteps
        {
            public LineEntry en;
            public List<string> msgs;
            public RecipeWindow rw;

            internal async Task AddLine(string item, string qty, string step)
            {
                // The log count is taken before the action and handed to LastMsg afterwards,
                // marking where this step's messages begin.
                var m = MessageBox.SilentLog.Count;
                await Do("RECIPES: " + step, () =>
                {
                    EditBox(en.Item).Text = item;
                    en.Qty.Text = qty;
                    // The unit is always set to "g", whatever item or quantity is passed.
                    en.Unit.ChooseText("g");
                    en.AddLine();
                });
                msgs.Add(LastMsg(m));
            }

            internal void CloseRecipe() => rw.Close();
        }

        sealed class LoginKeyboardSteps
        {
            public frmLogin f;
            public double kbTop;
            public List<Button> keys;

            internal void OpenKeyboard() =>
                C<System.Windows.Controls.Primitives.ToggleButton>(f, "btnKeyboard").IsChecked = true;

            // Every visible control's bottom edge, measured in the window's own
            // coordinates, must sit above the keyboard.
            internal bool IsAboveKeyboard(FrameworkElement e) => e.IsVisible &&
                e.TranslatePoint(new System.Windows.Point(0, e.ActualHeight), f).Y <= kbTop;

            internal void MakeShort() => ((FrameworkElement)f).Height = 611;

            internal void MakeTall() => ((FrameworkElement)f).Height = 680;

            /// <summary>
            /// Tag is cast to string. First throws InvalidOperationException when no key carries
            /// that tag.
            /// </summary>
            internal async Task PressKey(string tag) => await Click(
                    keys.First(k => (string)k.Tag == tag), "login: key " + tag);
        }

        sealed class ShellSteps
        {
            public MenuTest m;
            public ListBox toc;
            public TextBox find;

            internal bool IsButtonVisible(string n) => C<Button>(m, n).Visibility == Visibility.Visible;

            /// <summary>
            /// The bool from HandleShortcut goes to Check under a labelled name, so an unhandled
            /// shortcut is reported as such.
            /// </summary>
            internal async Task Shortcut(Key k, ModifierKeys mods, string what) =>
                await Do("shell: " + what, () => Check("shortcut handled: " + what, m.HandleShortcut(k, mods)));

            internal void OpenHelp() => C<System.Windows.Controls.Primitives.ToggleButton>(m, "btnHelp").IsChecked = true;

            internal void FindDaily() => find.Text = "daily";

            internal void FindGst() => find.Text = "gst";

            internal void FindMonthlyRegister() => find.Text = "sale register monthly";

            internal void FindNothing() => find.Text = "zzz";
        }

        sealed class ShellPanelCheck
        {
            public (Key, string, string) p;
            public ShellSteps shell;

            /// <summary>
            /// True when a panel's visibility agrees with whether it is the expected one. With
            /// p.Item2 "pnlA", pnlA must be visible, and any other panel passes only when it is
            /// hidden.
            /// </summary>
            internal bool IsOnlyPanelShown(string n) =>
                (C<StackPanel>(shell.m, n).Visibility == Visibility.Visible) == (n == p.Item2);
        }

        sealed class ShellTocPick
        {
            public int idx;
            public ShellSteps shell;

            /// <summary>
            /// Sets the selection by position in the table of contents. In WPF, an index of -1
            /// clears the selection.
            /// </summary>
            internal void PickEntry() =>
                ((System.Windows.Controls.Primitives.Selector)shell.toc).SelectedIndex = idx;
        }

        sealed class FindBoxSteps
        {
            public MenuTest menu;

            internal void FindBackup() => C<TextBox>(menu, "txtFind").Text = "backup";

            internal void FindMonthlySale() => C<TextBox>(menu, "txtFind").Text = "monthly sale";

            /// <summary>
            /// The result of HandleShortcut is discarded here. ShellSteps.Shortcut, by contrast,
            /// checks it.
            /// </summary>
            internal void PressCtrlL() => menu.HandleShortcut(System.Windows.Input.Key.L, ModifierKeys.Control);
        }

        sealed class GoldenBillSteps
        {
            public Dictionary<string, int> taxIds;
            public int waiter;
            public List<dynamic> bills;
            public frmcomplementrySale cs;
            public Button csave;
            public Func<(string c, decimal b, decimal t), TaxPart> makePart;

            /// <summary>
            /// Looks the tax code up in taxIds. A code that is not in the dictionary throws
            /// KeyNotFoundException.
            /// </summary>
            internal TaxPart MakePart((string c, decimal b, decimal t) t) =>
                new TaxPart(taxIds[t.c], t.c, t.b, t.t);

            /// <summary>
            /// Opens a KOT, picks the table and waiter, adds each dish with its quantity, saves,
            /// then closes every window, so the next step starts from a clear screen.
            /// </summary>
            internal async Task TakeKot(string table, params (string dish, int qty)[] lines)
            {
                var k = await Open<frmKot>(0, 0, "");
                await Click(Tile(C<Panel>(k, "pnlTable"), table), "golden3 KOT: table " + table);
                await Do("golden3 KOT: waiter", () =>
                    C<ComboBoxEx>(k, "cmbwaiter").SelectedValue = waiter);
                foreach (var (dish, qty) in lines)
                    await KotAddItem(k, "Tables3", dish, qty);
                await Click(k, "btnSave");
                await CloseAll();
            }

            internal async Task SettleTable(string table, string discount, string label)
            {
                // Reads the highest bill ID before settling. The export below keeps only TranType
                // 3 rows above it, which are the bills created by this settlement.
                var last = (int)Num(Scalar("select max(ID) from tblTranMaster"));
                var s = await Open<frmTableWiseSale>(0, 0);
                await Click(Tile(C<Panel>(s, "pnlTableButtons"), table), "golden3 SALE: table " + table);
                if (discount != "")
                {
                    // The discount box is cleared before typing, so the new value replaces what
                    // was there. An empty discount skips this and is recorded as 0.
                    await Do("golden3 SALE: clear discount", () => C<TextBox>(s, "txtdisper").Clear());
                    await Type(s, "txtdisper", discount);
                }
                // The on-screen amount is read before Cash and Save are pressed, so it shows what
                // the form displayed ahead of saving.
                var screen = GetText(s, "txtamt");
                await Click(s, "btnCash");
                await Click(s, "btnSave");
                await Idle(400);
                await CloseAll();
                bills.Add(new {
                    t = table, label,
                    disc = discount == "" ? 0d : double.Parse(discount, CultureInfo.InvariantCulture),
                    screen = Num(screen),
                    docs = ExportDocs3($"select ID, BillNo, SubTotal, GrandTotal, DocKind, disper, disamt from tblTranMaster where TranType=3 and ID>{last} order by ID")
                });
            }

            internal void PickWaiter() =>
                C<ComboBoxEx>(cs, "cmbwaiter").SelectedValue = waiter;

            /// <summary>
            /// Raises the Click routed event directly on the stored button, with the button as its
            /// source.
            /// </summary>
            internal void ClickSave() =>
                csave.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, csave));
        }

        sealed class UnitSteps
        {
            public List<Unit> units;
            public DataView view;
            public DataGrid grid;
            public int idx;
            public UnitsWindow uw;
            public frmItem it;
            public ComboBoxEx hsnCombo;
            public frmItem im;

            internal string DescribeUnit(string n)
            {
                var u = Units.Find(units, n);
                // Returns "missing" when the unit is not found. Otherwise it returns the factor
                // formatted by S, a space, then the base unit.
                return u == null ? "missing" : S(u.Factor) + " " + u.Base;
            }

            internal bool IsDozen(int i) => (string)view[i]["Unit"] == "dozen";

            internal void PickRow()
            {
                grid.SelectedIndex = idx;
                // The row is selected before Pick is invoked by name on the units window, so Pick
                // acts on that row.
                Invoke(uw, "Pick");
            }

            internal bool IsDozenAgain(int i) => (string)view[i]["Unit"] == "dozen";

            internal void PickGridRow()
            {
                // Reaches the window's _grid field through Field instead of using the grid field
                // of this class.
                Field<DataGrid>(uw, "_grid").SelectedIndex = idx;
                Invoke(uw, "Pick");
            }

            internal void TypeGroupName() => C<TextBox>(it, "txtGroupName").Text = "Foo";

            internal void ClearGroupSelection() => C<DataGridView>(it, "dgvGroup").ClearSelection();

            internal void TypeHsn()
            {
                // Sends each character of "foo" as a separate key press to the HSN combo.
                foreach (var c in "foo")
                    E2E.Key(hsnCombo, c);
            }

            internal string ItemNameAt(int i) =>
                Convert.ToString(C<DataGridView>(im, "dgvMain").Rows[i].Cells["Item Name"].Value);
        }

        /// <summary>
        /// The scenario fills the report and each of its tables before these checks run.
        /// </summary>
        sealed class DayReportChecks
        {
            public Report day;
            public DataTable items, cat, tax, ot, pay, tw, mv;

            internal string MoneyOf(string label) => Money(day, label);

            /// <summary>
            /// Picks the table whose caption matches exactly. First throws when no caption matches.
            /// </summary>
            internal DataTable TableOf(string caption) =>
                day.Tables.First(t => t.Item1 == caption).Item2;

            internal string ItemQtyAndValue(string n)
            {
                // First throws if the item is missing. The result is quantity and before-tax value
                // joined by "/".
                var r = items.Rows.Cast<DataRow>().First(x => (string)x["Item"] == n);
                return S(r["Qty"]) + "/" + S(r["Before tax"]);
            }

            /// <summary>
            /// When the category is absent, the null-conditional index passes null to S instead of
            /// throwing.
            /// </summary>
            internal string CategoryValue(string n) =>
                S(cat.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x["Category"] == n)?["Before tax"]);

            internal string TaxValue(string n)
            {
                var r = tax.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x["Tax type"] == n);
                // Returns "missing" for an absent tax type. Otherwise it returns taxable sales and
                // tax joined by "/".
                return r == null ? "missing" : S(r["Taxable sales"]) + "/" + S(r["Tax"]);
            }

            internal string OrderTypeTotal(string n) =>
                S(ot.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x["Order type"] == n)?["Bill totals"]);

            internal string PaymentAmount(string n) =>
                S(pay.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x["Payment mode"] == n)?["Amount"]);

            internal string TableTotal(string n) =>
                S(tw.Rows.Cast<DataRow>().FirstOrDefault(x => (string)x["Table"] == n)?["Bill totals"]);

            /// <summary>
            /// Uses only elements 1, 3, 8 and 9 of the tuple: the raw material name and the
            /// expected In, Out and Closing values. The other elements are ignored here.
            /// </summary>
            internal bool MovementMatches((string, string, decimal, string, decimal, decimal, decimal, decimal, decimal) r)
            {
                // First throws when the raw material has no row in the movement table.
                var row = mv.Rows.Cast<DataRow>().First(y => (string)y["Raw material"] == r.Item1);
                return Same(r.Item3, row["In"]) && Same(r.Item8, row["Out"]) && Same(r.Item9, row["Closing"]);
            }
        }

        sealed class KitchenPrinterSteps
        {
            public FakePrinter kitchen;
            public string tmpId;

            /// <summary>
            /// Saves the printer built by Net from the name "kitchen", the role "KOT" and the
            /// kitchen fake printer.
            /// </summary>
            internal void SaveKitchen() => PrinterStore.Save(Net("kitchen", "KOT", kitchen));

            /// <summary>
            /// Used as a filter that keeps every printer except the temporary one whose id the
            /// scenario stored in tmpId.
            /// </summary>
            internal bool IsNotTemp(PrinterInfo p) => p.Id != tmpId;
        }
    }
}
