/*
 * Two code-built WPF windows for the kitchen: a display that shows what each station has to make,
 * and a small dialog that picks a course and a note for one line. The display asks Kitchen.Board
 * for the selected station's lines. It makes one card per KotTranId and splits each card into
 * courses, with one button per dish. Every refresh throws away and rebuilds all cards. A refresh
 * runs on a station change, on each ten-second timer tick, and after a successful bump or fire.
 * The dialog puts its result in Info when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>Kitchen display, filtered by the station each item is in. A ticket is grouped by course;
    /// each dish is tapped to move it along (new, cooking, ready, served). Tickets are coloured by how long
    /// they have been waiting.</summary>
    public sealed class KitchenDisplayWindow : InvWindow
    {
        private readonly ComboBox _station;
        private readonly CheckBox _hold;
        private readonly WrapPanel _tickets;
        private readonly TextBlock _info;
        /// <summary>
        /// Started in OnLoad and stopped when the window closes; each tick rebuilds the board so
        /// the minute counts and border colours move on.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Last board read; left unchanged when Board throws, so Lines still exposes the previous
        /// result.
        /// </summary>
        private List<KdsLine> _lines = new();

        public KitchenDisplayWindow()
            : base("KITCHEN DISPLAY", "What each station has to make, with the minutes since it was fired", "", 1280, 820)
        {
            _station = new ComboBox { MinHeight = 40, MinWidth = 200 };
            _hold = new CheckBox { Content = "Hold later courses until fired", Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            _tickets = new WrapPanel();
            _info = new TextBlock { Margin = new Thickness(0, 6, 0, 6) };

            var panel = new DockPanel { Margin = new Thickness(16) };
            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(new TextBlock { Text = "STATION ", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold });
            top.Children.Add(_station);
            top.Children.Add(_hold);
            top.Children.Add(Btn("_Refresh", Refresh, width: 120));
            top.Children.Add(Btn("_Close", Close, width: 110));
            DockPanel.SetDock(top, Dock.Top);
            panel.Children.Add(top);
            DockPanel.SetDock(_info, Dock.Top);
            panel.Children.Add(_info);
            panel.Children.Add(new ScrollViewer { Content = _tickets, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = panel;

            // Setting SelectedIndex in OnLoad also raises this, which gives the first load.
            _station.SelectionChanged += (_, _) => Refresh();
            _hold.Click += (_, _) =>
            {
                // Click arrives after IsChecked has toggled, so the new state is sent; when Run
                // returns false the box is flipped back to match the stored setting.
                if (!Run(() => Kitchen.SetHoldAndFire(_hold.IsChecked == true))) _hold.IsChecked = !_hold.IsChecked;
            };
            _timer.Tick += (_, _) => Refresh();
            Closed += (_, _) => _timer.Stop();
        }

        protected override void OnLoad()
        {
            if (!Kitchen.Available)
                throw new InventoryException("The database has not been updated yet (update 20). Restart the RetailKey Dine service.");
            // "All stations" must stay at index 0 because Station treats index 0 as no filter.
            _station.Items.Add("All stations");
            foreach (var s in Kitchen.Stations()) _station.Items.Add(s);
            _hold.IsChecked = Kitchen.HoldAndFire;
            // Only admins can change the hold setting; others just see its value.
            _hold.IsEnabled = Users.IsAdmin;
            _station.SelectedIndex = 0;
            _timer.Start();
        }

        /// <summary>
        /// Index 0 (all) and -1 (nothing selected) both give "".
        /// </summary>
        private string Station => _station.SelectedIndex > 0 ? _station.SelectedItem as string ?? "" : "";

        private void Refresh()
        {
            // On failure the message is shown and the old cards stay on screen.
            try { _lines = Kitchen.Board(Station); }
            catch (Exception ex) { _info.Text = ex.Message; return; }
            _tickets.Children.Clear();
            // Header fields (table, KOT number, waiter) are taken from the card's first line.
            foreach (var group in _lines.GroupBy(l => l.KotTranId))
            {
                var first = group.First();
                var border = new Border
                {
                    Width = 300,
                    Margin = new Thickness(0, 0, 12, 12),
                    Padding = new Thickness(12),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(2),
                };
                border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
                // Oldest waiting minutes, ignoring served and held dishes; e.g. served 30, cooking
                // 18, new 5 gives 18, so the border is WarningBrush. A card with nothing waiting
                // gets 0.
                int oldest = group.Where(l => l.Status is not ("SERVED" or "HELD")).Select(l => l.Minutes).DefaultIfEmpty(0).Max();
                border.SetResourceReference(Border.BorderBrushProperty,
                    oldest >= 25 ? "DangerBrush" : oldest >= 15 ? "WarningBrush" : "BorderBrush");
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = (first.Table == "" ? "Counter" : "Table " + first.Table) + "  ·  KOT " + first.KotNo,
                    FontSize = 17, FontWeight = FontWeights.Bold,
                });
                stack.Children.Add(new TextBlock { Text = $"{first.Waiter}  ·  {oldest} min", FontSize = 13, Margin = new Thickness(0, 0, 0, 6) });
                // Courses are listed in ascending number.
                foreach (var course in group.GroupBy(l => l.Course).OrderBy(g => g.Key))
                {
                    // A course counts as held only when every line in it is HELD; a mixed course
                    // shows no Fire button.
                    bool held = course.All(l => l.Status == "HELD");
                    var head = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };
                    head.Children.Add(new TextBlock
                    {
                        Text = "COURSE " + course.Key + (held ? " - HELD" : ""),
                        FontWeight = FontWeights.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    });
                    if (held)
                    {
                        // Copied to locals so each Fire button's lambda fires its own ticket and
                        // course.
                        int kot = group.Key, c = course.Key;
                        var fire = Btn("Fire", () => { if (Run(() => Kitchen.Fire(kot, c))) Refresh(); }, width: 70);
                        DockPanel.SetDock(fire, Dock.Right);
                        // Inserted first so the DockPanel docks it right and the course label, now
                        // the last child, fills the rest.
                        head.Children.Insert(0, fire);
                    }
                    stack.Children.Add(head);
                    foreach (var line in course)
                    {
                        var l = line;
                        var button = new Button
                        {
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 2, 0, 2),
                            MinHeight = 44,
                            IsEnabled = line.Status is not ("HELD" or "SERVED"),
                        };
                        var text = new StackPanel();
                        // Quantity shows up to two decimals without trailing zeros, e.g. 2 as "2"
                        // and 1.5 as "1.5".
                        text.Children.Add(new TextBlock { Text = $"{line.Qty:0.##} x {line.Item}", FontSize = 16, FontWeight = FontWeights.SemiBold });
                        if (line.Note != "") text.Children.Add(new TextBlock { Text = "! " + line.Note, FontSize = 13, FontStyle = FontStyles.Italic });
                        text.Children.Add(new TextBlock { Text = line.Status == "HELD" ? "held" : $"{line.Status.ToLowerInvariant()}  ·  {line.Minutes} min", FontSize = 12 });
                        button.Content = text;
                        button.Click += (_, _) => { if (Run(() => Kitchen.Bump(l.Id))) Refresh(); };
                        stack.Children.Add(button);
                    }
                }
                border.Child = stack;
                _tickets.Children.Add(border);
            }
            // Held lines count as open too, since only SERVED is excluded.
            int open = _lines.Count(l => l.Status != "SERVED");
            _info.Text = open == 0 ? "Nothing to make." : $"{open} dish(es) to make; tap a dish to move it on (new, cooking, ready, served).";
        }

        /// <summary>Switches to one station and refreshes (tests).</summary>
        internal void Show(string station)
        {
            // Selects by item value, so "" maps to the all-stations entry.
            _station.SelectedItem = station == "" ? "All stations" : station;
            Refresh();
        }

        /// <summary>
        /// Lines and Tickets give tests the last board and the number of cards.
        /// </summary>
        internal List<KdsLine> Lines => _lines;
        internal int Tickets => _tickets.Children.Count;
    }

    /// <summary>Course and kitchen note for one line.</summary>
    public sealed class LineInfoWindow : InvWindow
    {
        public LineInfo? Info { get; private set; }

        /// <summary>
        /// Three radio buttons sharing one group name, so only one course can be checked; index i
        /// holds course i+1.
        /// </summary>
        private readonly RadioButton[] _course = Enumerable.Range(1, 3).Select(i => new RadioButton
        {
            Content = i switch { 1 => "1 - starters / now", 2 => "2 - mains", _ => "3 - desserts" },
            GroupName = "course", FontSize = 16, MinHeight = 40,
        }).ToArray();

        private readonly TextBox _note = new() { MaxLength = 200 };

        public LineInfoWindow(string dish, LineInfo? current)
            : base(dish.ToUpperInvariant(), "Course and note for the kitchen", "", 520, 420)
        {
            SizeToContent = SizeToContent.Height;
            var stack = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
            stack.Children.Add(Label("COURSE"));
            foreach (var c in _course) stack.Children.Add(c);
            stack.Children.Add(Label("NOTE FOR THE KITCHEN (for example: less spicy, no onion)"));
            stack.Children.Add(_note);
            stack.Children.Add(Bar(Btn("_OK", Ok, "PrimaryButton"), Btn("_Cancel", Close)));
            Content = stack;

            // Clamps the incoming course into 1..3, e.g. null or 0 gives course 1 and 5 gives
            // course 3.
            _course[Math.Max(1, Math.Min(3, current?.Course ?? 1)) - 1].IsChecked = true;
            _note.Text = current?.Note ?? "";
        }

        protected override void OnLoad() { }

        private void Ok()
        {
            // Course is the checked button's index plus one; the note is trimmed, and null text
            // becomes "".
            Info = new LineInfo(Array.FindIndex(_course, c => c.IsChecked == true) + 1, (_note.Text ?? "").Trim());
            // Close follows setting DialogResult so the caller sees OK together with a filled
            // Info.
            DialogResult = DialogResult.OK;
            Close();
        }

        internal void Set(int course, string note)
        {
            // A course outside 1..3 goes out of the array's bounds.
            _course[course - 1].IsChecked = true;
            _note.Text = note;
        }

        /// <summary>
        /// Lets tests confirm the dialog without pressing OK.
        /// </summary>
        internal void OkNow() => Ok();
    }
}
