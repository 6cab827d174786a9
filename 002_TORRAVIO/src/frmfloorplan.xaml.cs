/*
 * Code behind a WPF window that draws each table as a tile on a Canvas grid, one area at a time.
 * Reload fetches areas and tables from FloorPlanData, then rebuilds the area tabs, the floor tiles
 * through Layout and Tile, and the side panel through ShowSelection. The shared lists, _areaId and
 * _selectedId are read by every step, and tiles are recreated rather than updated, so a table is
 * always found again by its id. Opening a screen goes through Launch, which pauses the 10-second
 * refresh timer and blocks a second launch until the screen closes. In arrange mode, dragging a
 * tile ends in MoveTable, and property edits go through SaveSelected, which saves the table and
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// The floor plan: one picture of the hall with a box for every table, coloured by its state:
    /// free, running, bill requested or reserved. Double-tapping a box opens the table's usual next
    /// screen, a KOT for a free table and the bill for an open one. In arrange mode the boxes can be
    /// moved, their seats, shape and area changed, and areas added, renamed or removed.
    /// </summary>
    public partial class frmFloorPlan
    {
        // Grid cell the boxes sit on, in screen pixels at 100% zoom. A Long table spans two cells.
        internal const double CellW = 150;
        internal const double CellH = 116;
        /// <summary>
        /// Space between neighbouring cells, so a tile's position is its cell index times the cell
        /// size plus this gap.
        /// </summary>
        internal const double Gap = 14;

        /// <summary>
        /// Single data source for areas and tables; every change is written back through it and
        /// then re-read.
        /// </summary>
        private readonly FloorPlanData _data = new FloorPlanData();
        /// <summary>
        /// Refresh interval for the plan, so state changes made on other screens show up without a
        /// manual refresh.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };

        private List<FloorArea> _areas = new List<FloorArea>();
        private List<FloorTable> _tables = new List<FloorTable>();
        /// <summary>
        /// Id of the area whose tiles are drawn; kept across reloads while that area still exists.
        /// </summary>
        private int _areaId;
        /// <summary>
        /// Id of the highlighted table; clicking empty floor sets it to 0 to clear the selection.
        /// </summary>
        private int _selectedId;
        private bool _busy;                 // a screen is open over the floor plan
        private DateTime _lastLaunch;              // a double-tap also raises a single click, ignore it
        private bool _loadingProps;              // resetting the properties panel is not a change
        private Border _drag;                 // the tile being dragged in arrange mode
        private Point _dragStart, _dragOrigin;

        public frmFloorPlan()
        {
            InitializeComponent();
            // Ticks are skipped during a drag, because a reload would rebuild the canvas and drop
            // the tile being moved, and also while the window is not active.
            _timer.Tick += delegate { if (_drag == null && IsActive) Reload(); };
        }

        internal IReadOnlyList<FloorTable> TablesShown { get { return _tables; } }
        /// <summary>
        /// Looked up by id on every use, because Reload replaces the table objects.
        /// </summary>
        internal FloorTable Selected { get { return _tables.FirstOrDefault(t => t.ID == _selectedId); } }

        private void frmFloorPlan_Load(object sender, RoutedEventArgs e)
        {
            btnArrange.Visible = ClsUtility.LoginAutoID == 4;

            // Without the data the timer is never started, so no reload ever runs against it.
            if (!_data.Available())
            {
                lblEmpty.Text = "The floor plan needs the database update S1. It runs automatically when the RetailKey Dine service starts; see the service log if this message stays.";
                lblEmpty.Visibility = Visibility.Visible;
                btnArrange.IsEnabled = false;
                return;
            }

            Reload();
            _timer.Start();
        }

        private void frmFloorPlan_Closed(object sender, EventArgs e) { _timer.Stop(); }

        internal void Reload()
        {
            // Both lists are replaced wholesale; tiles and selections keep only ids, never these
            // objects.
            _areas = _data.Areas();
            _tables = _data.Tables();

            // Without any hall yet, keep the plan usable with one default hall.
            if (_areas.Count == 0) _areas.Add(new FloorArea { ID = 0, Name = "Main hall" });
            // A table whose area no longer exists is shown in the first area. This only changes
            // the in-memory copy and is not saved.
            foreach (var t in _tables.Where(t => _areas.All(a => a.ID != t.AreaID))) t.AreaID = _areas[0].ID;

            if (_areas.All(a => a.ID != _areaId)) _areaId = _areas[0].ID;

            // The counters cover all areas, not only the one shown.
            lblFree.Text = "Free " + _tables.Count(t => t.State == TableState.Available);
            lblRunning.Text = "Running " + _tables.Count(t => t.State == TableState.Running);
            lblBill.Text = "Bill " + _tables.Count(t => t.State == TableState.BillRequested);
            lblReserved.Text = "Reserved " + _tables.Count(t => t.State == TableState.Reserved);
            lblUpdated.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss");

            BuildAreaTabs();
            BuildFloor();
            ShowSelection();
        }

        private void BuildAreaTabs()
        {
            pnlAreas.Children.Clear();
            foreach (var a in _areas)
            {
                int total = _tables.Count(t => t.AreaID == a.ID);
                int open = _tables.Count(t => t.AreaID == a.ID && t.IsOpen);
                // Tab text shows open tables over total tables, e.g. "Terrace  3/8" for three open
                // tables out of eight.
                var b = new RadioButton { Content = $"{a.Name}  {open}/{total}", GroupName = "area", Tag = a.ID, IsChecked = a.ID == _areaId };
                // Areas show as tabs: the selected one reads as a pressed button.
                b.SetResourceReference(StyleProperty, "AreaTab");
                // The handler is attached after IsChecked is set, so building the checked tab does
                // not trigger an extra floor rebuild.
                b.Checked += (s, e) => { _areaId = (int)((RadioButton)s).Tag!; BuildFloor(); };
                pnlAreas.Children.Add(b);
            }

            // Clearing the source first makes the combo re-read its items even when the same list
            // object is assigned again, as happens when tabs are rebuilt right after a Reload.
            cmbArea.ItemsSource = null;
            cmbArea.ItemsSource = _areas;
        }

        /// <summary>
        /// Position of every table on the hall grid, in cells. Tables that have never been placed
        /// are packed after the placed ones and never overlap.
        /// </summary>
        internal Dictionary<int, (int X, int Y)> Layout(int areaId)
        {
            var inArea = _tables.Where(t => t.AreaID == areaId).ToList();
            // The column count follows the scroll viewer width, treating anything narrower as 800
            // px, with a minimum of 5. Example: width 1400 gives (1400-24)/164 = 8 columns, while
            // width 600 gives 776/164 = 4, which is raised to 5.
            int cols = Math.Max(5, (int)((Math.Max(floorScroll.ActualWidth, 800) - 24) / (CellW + Gap)));

            var used = new HashSet<(int X, int Y)>();
            var at = new Dictionary<int, (int X, int Y)>();

            // Saved positions are used as they are, even beyond the column count. Their cells are
            // marked first so that packed tables go around them.
            foreach (var t in inArea.Where(t => t.Placed))
            {
                at[t.ID] = (t.PosX, t.PosY);
                Occupy(used, t, t.PosX, t.PosY);
            }

            // The slot counter keeps rising across tables, so each unplaced table starts searching
            // after the previous one. The search ends because rows grow without limit while the
            // set of used cells is finite.
            int slot = 0;
            foreach (var t in inArea.Where(t => !t.Placed))
            {
                int x, y;
                // Slots are scanned row by row. With 5 columns, a Long table at slot 4 fails
                // because 4+2 > 5, so it lands at slot 5, which is cell (0,1).
                do { x = slot % cols; y = slot / cols; slot++; }
                while (!Fits(used, t, x, y, cols));

                at[t.ID] = (x, y);
                Occupy(used, t, x, y);
            }

            return at;
        }

        /// <summary>
        /// A one-across table takes one grid cell. A two-across table takes two, so that it is
        /// exactly as wide as two one-across tables with the normal gap between them. Only ever
        /// laid out flat, never stacked.
        /// </summary>
        private static int Span(FloorTable t) { return t.Shape == "Long" ? 2 : 1; }

        private static void Occupy(HashSet<(int X, int Y)> used, FloorTable t, int x, int y)
        {
            // Marks every cell the table covers in its row, one cell or two for Long.
            for (int i = 0; i < Span(t); i++) used.Add((x + i, y));
        }

        private static bool Fits(HashSet<(int X, int Y)> used, FloorTable t, int x, int y, int cols)
        {
            // The right edge check is against cols. MoveTable passes int.MaxValue, so a dragged
            // table is not limited on the right.
            return x + Span(t) <= cols && Enumerable.Range(0, Span(t)).All(i => !used.Contains((x + i, y)));
        }

        private void BuildFloor()
        {
            floor.Children.Clear();
            var at = Layout(_areaId);

            double w = 0, h = 0;
            foreach (var t in _tables.Where(t => t.AreaID == _areaId))
            {
                // Layout filters on the same area, so every table looped over here has an entry.
                var (x, y) = at[t.ID];
                var tile = Tile(t);
                // Pixel position is the cell times cell plus gap, e.g. cell (2,1) sits at left 328
                // and top 130.
                Canvas.SetLeft(tile, x * (CellW + Gap));
                Canvas.SetTop(tile, y * (CellH + Gap));
                floor.Children.Add(tile);
                // Extent of the drawn tiles. A Long table at x=3 reaches (3+2)*164 = 820 px.
                w = Math.Max(w, (x + Span(t)) * (CellW + Gap));
                h = Math.Max(h, (y + 1) * (CellH + Gap));
            }

            // Arrange mode adds two empty cells of room to the right and below, so tiles can be
            // dragged past the current edge.
            floor.Width = w + (btnArrange.IsChecked == true ? 2 * (CellW + Gap) : 0);
            floor.Height = h + (btnArrange.IsChecked == true ? 2 * (CellH + Gap) : 0);

            bool none = _tables.All(t => t.AreaID != _areaId);
            lblEmpty.Text = _tables.Count == 0 ? "No tables yet. Add them in MASTER > TABLE MASTER."
                                               : "No tables in this area yet. Use Arrange to move tables here.";
            lblEmpty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
        }

        private Border Tile(FloorTable t)
        {
            // The same brush key colours the badge and the tile border; any state not listed here
            // uses the free brush.
            string fill = t.State == TableState.Running ? "StKotBrush"
                        : t.State == TableState.BillRequested ? "StBillBrush"
                        : t.State == TableState.Reserved ? "StReservedBrush" : "StAvailableBrush";

            var name = new TextBlock { Text = t.Name, FontSize = 22, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            name.SetResourceReference(TextBlock.FontFamilyProperty, "HeadFont");

            var badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            badge.SetResourceReference(Border.BackgroundProperty, fill);
            badge.Child = new TextBlock
            {
                Text = t.State == TableState.Running ? "Running" :
                       t.State == TableState.BillRequested ? "Bill requested" :
                       t.State == TableState.Reserved ? "Reserved" : "Free",
                FontSize = 11, FontWeight = FontWeights.SemiBold
            };
            ((TextBlock)badge.Child).SetResourceReference(TextBlock.ForegroundProperty, "OnStatusBrush");

            string line2;
            // The second line is the guest name for a reservation, the unbilled amount in Indian
            // number format for an open table, or the seat count otherwise.
            if (t.State == TableState.Reserved) line2 = string.IsNullOrWhiteSpace(t.ReservedFor) ? "Reserved" : t.ReservedFor;
            else if (t.State == TableState.Running || t.State == TableState.BillRequested) line2 = "₹ " + t.RunningAmount.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
            else line2 = t.Capacity + " seats";

            // Open tables show their KOT count and, for today, how long they have been running.
            string line3 = !t.IsOpen ? (t.State == TableState.Reserved ? t.Capacity + " seats" : "")
                : (t.OpenKots > 0 ? (t.OpenKots + (t.OpenKots == 1 ? " KOT" : " KOTs")) : "Occupied")
                  + (t.FirstKotAt is DateTime since && since.Date == DateTime.Today ? " · " + Minutes(since) : "");

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            var l2 = new TextBlock { Text = line2, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            l2.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var l3 = new TextBlock { Text = line3, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            l3.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            stack.Children.Add(l2);
            // An empty third line is left out, so the second line sits at the bottom of the tile.
            if (line3.Length > 0) stack.Children.Add(l3);

            var content = new Grid();
            content.Children.Add(name);
            content.Children.Add(badge);
            content.Children.Add(stack);

            var round = t.Shape == "Round";
            var selected = t.ID == _selectedId;

            // A Long tile is 150*2+14 = 314 px wide. A Round tile's corner radius of 58, half its
            // height, gives it fully rounded ends, and the wider side padding keeps text off those
            // curves.
            var b = new Border
            {
                Width = CellW * Span(t) + Gap * (Span(t) - 1),
                Height = CellH,
                CornerRadius = new CornerRadius(round ? CellH / 2 : 12),
                Padding = round ? new Thickness(26, Gap, 26, Gap) : new Thickness(Gap, 10, Gap, 10),
                BorderThickness = new Thickness(selected ? 3 : 2),
                Child = content,
                Tag = t.ID,
                Cursor = Cursors.Hand,
                ToolTip = $"{t.Name} - {t.Capacity} seats"
            };
            b.SetResourceReference(Border.BackgroundProperty, t.State == TableState.Available ? "CardBrush" : "Surface2Brush");
            b.SetResourceReference(Border.BorderBrushProperty, selected ? "AccentBrush" : fill);
            b.SetResourceReference(UIElement.EffectProperty, selected ? "CardShadow" : "SoftShadow");
            // Screen readers get the table name and its state word, e.g. "Table 12 Running".
            AutomationProperties.SetName(b, "Table " + t.Name + " " + ((TextBlock)badge.Child).Text);

            // Every tile uses the same three handlers, which tell tiles apart by the id in Tag.
            b.MouseLeftButtonDown += Tile_MouseLeftButtonDown;
            b.MouseMove += Tile_MouseMove;
            b.MouseLeftButtonUp += Tile_MouseLeftButtonUp;
            return b;
        }

        private static string Minutes(DateTime since)
        {
            // Negative spans, for example a clock set back, show as 0. 135 minutes reads "2 h 15
            // min" and 45 reads "45 min".
            int m = Math.Max(0, (int)(DateTime.Now - since).TotalMinutes);
            return m >= 60 ? m / 60 + " h " + m % 60 + " min" : m + " min";
        }

        internal void Select(int tableId)
        {
            _selectedId = tableId;
            // The whole floor is rebuilt so that the highlight moves from the old tile to the new
            // one.
            BuildFloor();
            ShowSelection();
        }

        private void ShowSelection()
        {
            var t = Selected;
            // Actions are disabled without a selection and in arrange mode, where taps edit the
            // layout instead.
            pnlActions.IsEnabled = t != null && btnArrange.IsChecked != true;
            pnlTableProps.IsEnabled = t != null;

            if (t == null)
            {
                lblSelTitle.Text = "Select a table";
                lblSelInfo.Text = btnArrange.IsChecked == true ? "Tap a table to change its seats, shape or area."
                                                               : "Tap a table on the floor. Double-tap opens its usual next step.";
                return;
            }

            lblSelTitle.Text = "Table " + t.Name;
            // The text depends on state: reserved gives guest and seats, free gives seats, and
            // running or bill requested gives KOT count, unbilled amount and, for today, the first
            // KOT time.
            lblSelInfo.Text = t.State == TableState.Reserved
                ? "Reserved" + (string.IsNullOrWhiteSpace(t.ReservedFor) ? "" : " for " + t.ReservedFor) + ". " + t.Capacity + " seats."
                : t.State != TableState.Running && t.State != TableState.BillRequested ? "Free. " + t.Capacity + " seats."
                : (t.State == TableState.BillRequested ? "Bill requested" : "Running") + " - " + t.OpenKots + " open KOT(s), ₹ "
                  + t.RunningAmount.ToString("N2", CultureInfo.GetCultureInfo("en-IN")) + " not billed yet"
                  + (t.FirstKotAt is DateTime since && since.Date == DateTime.Today ? ", first KOT " + since.ToString("hh:mm tt") : "") + ".";

            lblKotAction.Text = t.IsOpen ? "Add KOT" : "New KOT";
            btnBillAction.IsEnabled = btnServeAction.IsEnabled = t.IsOpen;

            // The flag keeps the radio buttons and area combo, as they are set below, from running
            // SaveSelected, which would save and reload in the middle of this method.
            _loadingProps = true;
            lblSeats.Text = t.Capacity.ToString();
            rdbSquare.IsChecked = t.Shape == "Square";
            rdbRound.IsChecked = t.Shape == "Round";
            rdbLong.IsChecked = t.Shape == "Long";
            cmbArea.SelectedItem = _areas.FirstOrDefault(a => a.ID == t.AreaID);
            _loadingProps = false;
        }

        private void PrimaryAction()
        {
            var t = Selected;
            if (t == null) return;
            // An open table goes to its bill and a free one to a new KOT, the same choice as the
            // double-tap.
            if (t.IsOpen) { btnBillAction_Click(btnBillAction, new RoutedEventArgs()); return; }
            btnKotAction_Click(btnKotAction, new RoutedEventArgs());
        }

        private void btnKotAction_Click(object sender, RoutedEventArgs e)
        {
            var t = Selected; if (t == null) return;
            // The opened screen does not receive the table; Launch presses the table's button in
            // the named panel instead.
            Launch(() => new frmKot(0, 0, ""), "pnlTable", t);
        }

        private void btnBillAction_Click(object sender, RoutedEventArgs e)
        {
            var t = Selected;
            if (t == null || !t.IsOpen) return; // a free table has no bill to bring up
            Launch(() => new frmTableWiseSale(0, 0), "pnlTableButtons", t);
        }

        private void btnServeAction_Click(object sender, RoutedEventArgs e)
        {
            var t = Selected;
            if (t == null || !t.IsOpen) return;
            Launch(() => new frmOrderServe(), "pnlTable", t);
        }

        private void Launch(Func<FormWindow> create, string tablePanel, FloorTable t)
        {
            // Refused while a screen is open, and for 1.2 s after one closes, so a leftover tap or
            // Enter does not reopen a screen at once.
            if (_busy || (DateTime.Now - _lastLaunch).TotalMilliseconds < 1200) return;
            _busy = true;
            // No refresh runs while the modal screen is up; the finally block reloads once it
            // closes.
            _timer.Stop();

            try
            {
                var w = create();
                w.Owner = this;
                w.Subtitle = "Table " + t.Name + "  ·  " + w.Subtitle;

                // The press waits until ContextIdle, after the screen's own loading has filled its
                // panels. If the button is not there, the notice is shown over the new screen.
                w.Loaded += (s, a) => w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!PressTable(w, tablePanel, t.ID))
                        MessageBox.Show(w, "Table " + t.Name + " is not listed on this screen right now. Pick it on the screen if it is there, or refresh the floor plan.", "Floor plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }), DispatcherPriority.ContextIdle);

                // Blocks until the screen closes.
                w.ShowDialog();
            }
            finally
            {
                // Runs even when creating or showing the screen throws, so the guard and timer
                // never stay off. The exception still propagates.
                _lastLaunch = DateTime.Now;
                _busy = false;
                Reload();   // the table's state and open bill may have changed
                _timer.Start();
            }
        }

        /// <summary>
        /// Presses the table's button on the opened screen, exactly as a tap would, so its own
        /// table load runs. Returns false when the table is not on that screen.
        /// </summary>
        internal static bool PressTable(Window w, string panelName, int tableId)
        {
            // The panel is looked up by name on the opened window and must be a Panel holding
            // buttons.
            if (!(w.FindName(panelName) is Panel p)) return false;

            // Buttons are matched on their Tag text against the table id written in invariant
            // culture; the first match wins.
            var match = p.Children.OfType<Button>().FirstOrDefault(b => Convert.ToString(b.Tag) == tableId.ToString(CultureInfo.InvariantCulture));
            if (match == null) return false;

            // Raises Click on the button directly, so the screen's own click handlers do the table
            // loading.
            match.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, match));
            match.BringIntoView();
            return true;
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e) { Reload(); }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts are ignored with any modifier held and while typing in a text box, such as
            // the area name.
            if (Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is TextBox) return;
            switch (e.Key)
            {
                case Key.F2: btnKotAction_Click(btnKotAction, e); break;
                case Key.F3: btnBillAction_Click(btnBillAction, e); break;
                case Key.F4: btnServeAction_Click(btnServeAction, e); break;
                case Key.F5: Reload(); break;
                case Key.Enter: if (btnArrange.IsChecked != true) PrimaryAction(); break;
                default: return;
            }
            // Only the listed keys are marked handled; others return early and keep their normal
            // handling.
            e.Handled = true;
        }

        // ---------------------------------------------------------------- arrange

        private void floor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press on the bare canvas clears the selection; presses on tiles are handled
            // before they bubble here.
            if (ReferenceEquals(e.OriginalSource, floor)) Select(0);
        }

        private void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var b = (Border)sender;
            var id = (int)b.Tag!;
            // Handled so the press does not also reach the floor handler.
            e.Handled = true;

            if (btnArrange.IsChecked == true)
            {
                // In arrange mode the tile is highlighted in place instead of calling Select.
                // Select rebuilds the canvas and would replace the tile that is about to capture
                // the mouse.
                if (_selectedId != id) { _selectedId = id; ShowSelection(); b.BorderThickness = new Thickness(3); b.SetResourceReference(Border.BorderBrushProperty, "AccentBrush"); }
                _drag = b;
                _dragStart = e.GetPosition(floor);
                // Drag offsets are measured from the tile's canvas position at the moment of the
                // press.
                _dragOrigin = new Point(Canvas.GetLeft(b), Canvas.GetTop(b));
                // Raised above the other tiles while it moves.
                Panel.SetZIndex(b, 10);
                // Capture keeps move and up events arriving even when the pointer leaves the tile.
                b.CaptureMouse();
                return;
            }

            // The first click of a double-tap has already selected the table, so the second acts
            // on it.
            if (e.ClickCount >= 2 && _selectedId == id) { PrimaryAction(); return; }
            Select(id);
        }

        private void Tile_MouseMove(object sender, MouseEventArgs e)
        {
            if (_drag == null || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(floor);
            // Clamped at 0 so a tile cannot be dragged off the top or left of the canvas.
            Canvas.SetLeft(_drag, Math.Max(0, _dragOrigin.X + p.X - _dragStart.X));
            Canvas.SetTop(_drag, Math.Max(0, _dragOrigin.Y + p.Y - _dragStart.Y));
        }

        private void Tile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == null) return;
            var b = _drag;
            // Cleared before MoveTable so timer ticks can reload again afterwards.
            _drag = null;
            b.ReleaseMouseCapture();

            // Snap to the grid, then settle the whole area again so nothing overlaps. The position
            // only changes if the cells are free, otherwise everything is drawn back as it was.
            int gx = (int)Math.Round(Canvas.GetLeft(b) / (CellW + Gap));
            // Snaps to the nearest cell, e.g. left 240 px gives 240/164 = 1.46, which rounds to
            // column 1.
            int gy = (int)Math.Round(Canvas.GetTop(b) / (CellH + Gap));
            MoveTable((int)b.Tag!, gx, gy);
        }

        /// <summary>
        /// Puts one table on the grid and settles everything else in its hall: the moved table
        /// gets the cell, tables that had never been set keep the packed place they were shown at,
        /// and nothing overlaps. A position is only remembered if it is free, so a refused move
        /// leaves the layout as it was. Returns false when the cells are taken.
        /// </summary>
        internal bool MoveTable(int tableId, int x, int y)
        {
            // Throws if the id is not among the loaded tables.
            var t = _tables.First(a => a.ID == tableId);
            // Positions are taken as currently drawn, including the packed places of unplaced
            // tables.
            var at = Layout(t.AreaID);

            var others = _tables.Where(o => o.AreaID == t.AreaID && o.ID != t.ID).ToList();
            var used = new HashSet<(int X, int Y)>();
            // Only the other tables block cells, so a table may be moved onto part of its own old
            // spot.
            foreach (var o in others) { var (ox, oy) = at[o.ID]; Occupy(used, o, ox, oy); }
            // On a refused move the floor is rebuilt, which puts the dragged tile back where it
            // was.
            if (x < 0 || y < 0 || !Fits(used, t, x, y, int.MaxValue)) { BuildFloor(); return false; }

            // Never-placed tables are saved at their shown cells. Otherwise placing the moved
            // table could shift where they get packed next time.
            foreach (var o in others.Where(o => !o.Placed))
            {
                var (ox, oy) = at[o.ID];
                o.PosX = ox; o.PosY = oy;
                _data.SaveTable(o);
            }

            t.PosX = x;
            t.PosY = y;
            _data.SaveTable(t);

            BuildFloor();
            return true;
        }

        private void btnArrange_Changed(object sender, RoutedEventArgs e)
        {
            bool arrange = btnArrange.IsChecked == true;
            pnlArrange.Visibility = arrange ? Visibility.Visible : Visibility.Collapsed;
            pnlActions.Visibility = arrange ? Visibility.Collapsed : Visibility.Visible;
            // The refresh stops while arranging, so edits and drags are not redrawn underneath the
            // user.
            if (arrange) _timer.Stop(); else _timer.Start();
            BuildFloor();
            ShowSelection();
        }

        private void SaveSelected(Action<FloorTable> change)
        {
            // Skipped while ShowSelection is filling the controls. Each real change is saved at
            // once and followed by a full reload.
            if (_loadingProps) return;
            var t = Selected; if (t == null) return;
            change(t);
            _data.SaveTable(t);
            Reload();
        }

        /// <summary>
        /// Seats stay between 1 and 40.
        /// </summary>
        private void btnSeatsMinus_Click(object sender, RoutedEventArgs e) { SaveSelected(t => t.Capacity = Math.Max(1, t.Capacity - 1)); }
        private void btnSeatsPlus_Click(object sender, RoutedEventArgs e) { SaveSelected(t => t.Capacity = Math.Min(40, t.Capacity + 1)); }

        private void Shape_Checked(object sender, RoutedEventArgs e)
        {
            // Each shape button carries its shape name in Tag.
            var shape = (string)((RadioButton)sender).Tag;
            SaveSelected(t =>
            {
                if (t.Shape == shape) return;
                t.Shape = shape;
                if (shape == "Long") { t.PosX = t.PosY = -1; }  // a long table needs two cells: let it be packed again
            });
        }

        private void cmbArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbArea.SelectedItem is FloorArea a)) return;
            // A table moved to another area loses its position and is packed there.
            SaveSelected(t => { if (t.AreaID != a.ID) { t.AreaID = a.ID; t.PosX = t.PosY = -1; } });
        }

        private void btnUnplace_Click(object sender, RoutedEventArgs e)
        {
            SaveSelected(t => { t.PosX = t.PosY = -1; });
        }

        private void btnAreaAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = txtAreaName.Text.Trim();
            if (name.Length == 0) { MessageBox.Show(this, "Type the name of the new area first.", "Floor plan"); return; }
            // Names are compared ignoring case, so "Terrace" and "terrace" count as the same area.
            if (_areas.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))) { MessageBox.Show(this, "An area with this name already exists.", "Floor plan"); return; }

            _data.AddArea(name);
            txtAreaName.Clear();
            Reload();
            // After the reload, switches to the last area in the list and rebuilds the tabs so
            // that one shows checked.
            _areaId = _areas.Last().ID;
            BuildAreaTabs();
            BuildFloor();
        }

        private void btnAreaRename_Click(object sender, RoutedEventArgs e)
        {
            string name = txtAreaName.Text.Trim();
            if (name.Length == 0) { MessageBox.Show(this, "Type the new name of the selected area first.", "Floor plan"); return; }
            // Renames the area whose tab is selected.
            _data.RenameArea(_areaId, name);
            txtAreaName.Clear();
            Reload();
        }

        private void btnAreaDelete_Click(object sender, RoutedEventArgs e)
        {
            // At least one area must remain, so tables always have somewhere to go.
            if (_areas.Count <= 1) { MessageBox.Show(this, "The last area cannot be deleted.", "Floor plan"); return; }

            var current = _areas.First(a => a.ID == _areaId);
            // The tables are moved to the first other area in list order.
            var move = _areas.First(a => a.ID != _areaId);
            if (MessageBox.Show(this, $"Delete area {current.Name}? Its tables move to {move.Name}.", "Floor plan", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            _data.DeleteArea(current.ID, move.ID);
            // The view switches to the area that received the tables.
            _areaId = move.ID;
            Reload();
        }
    }
}
