/*
 * Books, edits, seats, cancels and no-shows table reservations for one chosen day, and lets an
 * administrator set the booking slot and the no-show delay. A form on the left and a grid of the
 * day's bookings on the right stay in step through _day, the list that Reload fills from
 * Reservations.OfDay and that Picked indexes by grid row. Picking a row loads that booking into
 * the form through Show and sets _editing, so the next Save changes it rather than creating a new
 * one; Clear returns to a new booking. Each action goes through Run and reloads the list only when
 * Run returns true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>Table bookings (update 13): book, seat (becomes a running table),
    /// walk-in, cancel, no-show; plus reservation settings.</summary>
    public sealed class ReservationsWindow : InvWindow
    {
        /// <summary>
        /// Sent with every Save and Walk-in until Clear replaces it, so repeated saves of one
        /// filled form carry the same token.
        /// </summary>
        string _token = Guid.NewGuid().ToString("N");
        readonly DatePicker _date = new DatePicker { SelectedDate = DateTime.Today, MinHeight = 40 };
        readonly TextBox _time = new TextBox { MaxLength = 5 };
        readonly TextBox _minutes = new TextBox();
        readonly TextBox _party = new TextBox { Text = "2" };
        readonly TextBox _name = new TextBox { MaxLength = 60 };
        readonly TextBox _mobile = new TextBox { MaxLength = 10 };
        readonly TextBox _notes = new TextBox { MaxLength = 200 };
        readonly TextBox _slot = new TextBox { Width = 70 };
        readonly TextBox _grace = new TextBox { Width = 70 };
        /// <summary>
        /// The picker shows each TableItem through its Label property; items are added in OnLoad.
        /// </summary>
        readonly ComboBox _table = Combo(new object[0], "Label");
        readonly ComboBox _source = Combo(TORRAVIO.Inventory.Reservations.Sources, null);
        readonly DataGrid _grid = Grid(true);
        readonly TextBlock _info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0) };
        /// <summary>
        /// The grid rows are built from this list in the same order, so a grid index is also an
        /// index here.
        /// </summary>
        List<Booking> _day = new List<Booking>();
        /// <summary>
        /// Id of the booking loaded into the form; 0 means Save creates a new booking.
        /// </summary>
        int _editing;

        public ReservationsWindow()
            : base("RESERVATIONS", "Table bookings: book, seat, walk-in, cancel, no-show", "", 1240, 780)
        {
            var form = new StackPanel();
            form.Children.Add(H2("Booking"));
            form.Children.Add(Label("DATE"));
            form.Children.Add(_date);
            form.Children.Add(Label("TIME (HH:mm)"));
            form.Children.Add(_time);
            form.Children.Add(Label("TABLE"));
            form.Children.Add(_table);
            form.Children.Add(Label("GUESTS"));
            form.Children.Add(_party);
            form.Children.Add(Label("GUEST NAME"));
            form.Children.Add(_name);
            form.Children.Add(Label("MOBILE (optional)"));
            form.Children.Add(_mobile);
            form.Children.Add(Label("SOURCE"));
            form.Children.Add(_source);
            form.Children.Add(Label("MINUTES (empty = the slot)"));
            form.Children.Add(_minutes);
            form.Children.Add(Label("NOTES (optional)"));
            form.Children.Add(_notes);
            form.Children.Add(_info);
            form.Children.Add(Bar(
                Btn("_Book / save", Save, "PrimaryButton", 140),
                Btn("_New", Clear, null, 110),
                Btn("_Walk-in now", WalkIn, "SuccessButton", 140)));
            form.Children.Add(Bar(
                Btn("_Seat (check-in)", Seat, null, 150),
                Btn("Take _order", TakeOrder, null, 130),
                Btn("_Cancel booking", CancelBooking, "DangerButton", 150)));
            form.Children.Add(Bar(
                Btn("_No-show", NoShowSelected, null, 120),
                Btn("_Close", delegate { Close(); }, null, 110)));

            form.Children.Add(H2("Settings (administrator)"));
            form.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "Slot (min) ", VerticalAlignment = VerticalAlignment.Center }, _slot,
                    new TextBlock { Text = "   No-show after (min) ", VerticalAlignment = VerticalAlignment.Center }, _grace
                }
            });
            form.Children.Add(Bar(Btn("_Set", SetSlot, null, 100)));

            var right = new DockPanel();
            var head = H2("Bookings of the day");
            DockPanel.SetDock(head, Dock.Top);
            right.Children.Add(head);
            right.Children.Add(_grid);
            Layout(form, Card(right), 470);

            // Changing the day reloads the list, and picking a row fills the form for a change.
            _date.SelectedDateChanged += delegate { Reload(); };
            _grid.SelectionChanged += delegate { Show(Picked()); };
        }

        protected override void OnLoad()
        {
            // Stops loading with an error when the reservation tables are not in the database.
            if (!Reservations.Available)
                throw new InventoryException("The database has not been updated yet (update 13). Restart the RetailKey Dine service.");
            // Only visible tables are offered, sorted by name.
            foreach (DataRow t in Db.Read("SELECT ID, TableName, Capacity FROM tblTableName WHERE Visibility=1 ORDER BY TableName").Rows)
                _table.Items.Add(new TableItem { Id = Db.Int(t["ID"]), Name = Db.Str(t["TableName"]), Seats = Db.Int(t["Capacity"]) });
            _source.SelectedIndex = 0;
            _slot.Text = Reservations.SlotMinutes.ToString(CultureInfo.InvariantCulture);
            _grace.Text = Reservations.GraceMinutes.ToString(CultureInfo.InvariantCulture);
            // Defaults to the next full hour: at 18:40 the field reads 19:00.
            _time.Text = DateTime.Now.AddHours(1).ToString("HH:00");
            Reload();
        }

        /// <summary>Reloads the day's list and the summary.</summary>
        void Reload()
        {
            // No date picked falls back to today.
            _day = Reservations.OfDay(_date.SelectedDate ?? DateTime.Today);
            var t = new DataTable();
            foreach (var c in new[] { "Time", "Until", "Table", "Guests", "Guest", "Mobile", "Status", "Source", "Notes" })
                t.Columns.Add(c, c == "Guests" ? typeof(int) : typeof(string));
            foreach (var b in _day)
                t.Rows.Add(b.Start.ToString("HH:mm"), b.End.ToString("HH:mm"), b.Table, b.Party, b.Name, b.Mobile,
                    b.Status.Replace('_', '-'), b.Source, b.Notes);
            _grid.ItemsSource = t.DefaultView;
            // The counts compare the raw status values, before the hyphen replacement used in the
            // grid.
            _info.Text = $"{_day.Count(b => b.Status == "BOOKED")} booked, "
                + $"{_day.Count(b => b.Status == "SEATED")} seated, "
                + $"{_day.Count(b => b.Status == "NO_SHOW")} no-show; "
                + $"a booking holds its table {Reservations.SlotMinutes} minutes; "
                + $"no-show {Reservations.GraceMinutes} minutes after the booked time.";
        }

        Booking Picked()
        {
            // Returns null when no row is selected or the index is past the list.
            return _grid.SelectedIndex >= 0 && _grid.SelectedIndex < _day.Count ? _day[_grid.SelectedIndex] : null;
        }

        /// <summary>Loads a booking into the form for a change.</summary>
        void Show(Booking b)
        {
            if (b == null)
                return;
            // From here on Save edits this booking instead of adding one.
            _editing = b.Id;
            _time.Text = b.Start.ToString("HH:mm");
            _minutes.Text = b.Minutes.ToString(CultureInfo.InvariantCulture);
            _party.Text = b.Party.ToString(CultureInfo.InvariantCulture);
            _name.Text = b.Name;
            _mobile.Text = b.Mobile;
            _notes.Text = b.Notes;
            _source.SelectedItem = b.Source;
            // Matched by table id; a table missing from the picker leaves no table selected.
            _table.SelectedItem = _table.Items.Cast<TableItem>().FirstOrDefault(t => t.Id == b.TableId);
        }

        /// <summary>
        /// Resets the form to a new booking; date, time, table and source keep their values.
        /// </summary>
        void Clear()
        {
            _editing = 0;
            // A new token marks the next save as a separate request.
            _token = Guid.NewGuid().ToString("N");
            _name.Text = _mobile.Text = _notes.Text = _minutes.Text = "";
            _party.Text = "2";
            _grid.SelectedIndex = -1;
        }

        DateTime Start()
        {
            TimeSpan t;
            // The text must match two-digit hours and minutes, so 19:30 parses to 19 hours 30
            // minutes.
            if (!TimeSpan.TryParseExact(_time.Text.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out t))
                throw new InventoryException("Enter the time as HH:mm (for example 19:30).");
            // The time is added to the picked day at midnight, giving that day at 19:30.
            return (_date.SelectedDate ?? DateTime.Today).Date + t;
        }

        int TableId()
        {
            var t = _table.SelectedItem as TableItem;
            // 0 when no table is picked.
            return t == null ? 0 : t.Id;
        }

        void Save()
        {
            // Minutes and guests go through Num and are cast to int; an empty source falls back to
            // PHONE.
            if (Run(() => Reservations.Book(_editing, TableId(), Start(), (int)Num(_minutes, "Minutes"),
                (int)Num(_party, "Guests"), _name.Text, _mobile.Text, _source.SelectedItem as string ?? "PHONE",
                _notes.Text, _token), _editing == 0 ? "Booked." : "Booking changed."))
            {
                // The form is cleared and the list reloaded only when Run returns true.
                Clear();
                Reload();
            }
        }

        void WalkIn()
        {
            if (Run(() => Reservations.WalkIn(TableId(), (int)Num(_party, "Guests"), _name.Text, _mobile.Text, _token),
                "Walk-in seated. Take the order (KOT) for the table."))
            {
                Clear();
                // Switches the view to today before reloading.
                _date.SelectedDate = DateTime.Today;
                Reload();
            }
        }

        void Seat()
        {
            var b = Picked();
            if (b == null) { MessageBox.Show(this, "Select a booking first.", Title); return; }
            // Seat works on the selected grid row, not on the form, so unsaved form changes do not
            // matter here.
            if (Run(() => Reservations.Seat(b.Id), b.Name + " seated at " + b.Table + ". Take the order (KOT) for the table."))
                Reload();
        }

        void TakeOrder()
        {
            var b = Picked();
            if (b == null) { MessageBox.Show(this, "Select the seated booking first.", Title); return; }
            // The order window opens modally; once it has loaded, PressTable is queued with the
            // booking's table id at ContextIdle priority, which runs after the window's pending
            // layout and render work.
            var kot = new frmKot(0, 0, "") { Owner = this };
            kot.Loaded += delegate { kot.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => frmFloorPlan.PressTable(kot, "pnlTable", b.TableId))); };
            kot.ShowDialog();
            // ShowDialog blocks until the order window closes, so the list reloads afterwards.
            Reload();
        }

        void CancelBooking()
        {
            var b = Picked();
            if (b == null) { MessageBox.Show(this, "Select a booking first.", Title); return; }
            // The question names the guest, time and table so the right booking is confirmed.
            var why = ReasonWindow.Ask(this, "CANCEL BOOKING", "Why is the booking of " + b.Name + " ("
                + b.Start.ToString("HH:mm") + ", " + b.Table + ") cancelled?");
            // A null answer skips the cancel.
            if (why != null && Run(() => Reservations.Cancel(b.Id, why), "Booking cancelled."))
                Reload();
        }

        /// <summary>Marks the selected booking as a no-show by hand.</summary>
        void NoShowSelected()
        {
            var b = Picked();
            if (b == null) { MessageBox.Show(this, "Select a booking first.", Title); return; }
            // Acts on the selected row only; nothing is checked here about time passed.
            if (Run(() => Reservations.NoShow(b.Id), "Marked as no-show."))
                Reload();
        }

        void SetSlot()
        {
            Run(() =>
            {
                // The admin check is inside Run, so a refusal is reported like any other error.
                if (!Users.IsAdmin)
                    throw new InventoryException("Only the administrator changes the slot and the no-show time.");
                int s = (int)Num(_slot, "Slot"), g = (int)Num(_grace, "No-show after");
                // Slot must be 15 to 600 minutes and the no-show delay 0 to 180; both are checked
                // before any write.
                if (s < 15 || s > 600 || g < 0 || g > 180)
                    throw new InventoryException("The slot is 15-600 minutes; the no-show time 0-180 minutes.");
                // Both setting updates and the audit entry go through one Db.Run call.
                Db.Run(db =>
                {
                    db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='ReservationMinutes'", s.ToString(CultureInfo.InvariantCulture));
                    db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='ReservationGraceMinutes'", g.ToString(CultureInfo.InvariantCulture));
                    Stock.Audit(db, "RESERVATION SETTINGS", "SETTING", 0, "slot " + s + " min, no-show after " + g + " min");
                });
            }, "Saved.");
            // Reloads whether or not the save succeeded, so the summary shows the slot and delay
            // currently returned by Reservations.
            Reload();
        }

        // ---- for the tests ----
        internal void Fill(DateTime at, string table, int party, string name, string mobile = "", string source = "PHONE")
        {
            // Setting the date raises SelectedDateChanged, which reloads the list for that day.
            _date.SelectedDate = at.Date;
            _time.Text = at.ToString("HH:mm");
            _party.Text = party.ToString(CultureInfo.InvariantCulture);
            _name.Text = name;
            _mobile.Text = mobile;
            _source.SelectedItem = source;
            // First throws when no table has that name.
            _table.SelectedItem = _table.Items.Cast<TableItem>().First(t => t.Name == table);
        }

        internal void BookNow() { Save(); }

        internal void WalkInNow() { WalkIn(); }

        internal void Pick(string name)
        {
            // FindIndex gives -1 for an unknown name, which clears the selection.
            _grid.SelectedIndex = _day.FindIndex(b => b.Name == name);
        }

        internal void SeatNow() { Seat(); }

        internal void NoShowNow() { NoShowSelected(); }

        internal void Day(DateTime d) { _date.SelectedDate = d; }

        /// <summary>
        /// Returns the live list from the last Reload, not a copy.
        /// </summary>
        internal List<Booking> Shown { get { return _day; } }

        /// <summary>A table for the table picker.</summary>
        sealed class TableItem
        {
            public int Id;
            public string Name = "";
            public int Seats;
            /// <summary>
            /// Shown in the picker, for example T1 (4 seats).
            /// </summary>
            public string Label { get { return Name + " (" + Seats + " seats)"; } }
        }
    }
}
