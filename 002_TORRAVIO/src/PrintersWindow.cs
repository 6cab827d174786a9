/*
 * Lets an administrator set up the printers, send each menu category's kitchen orders to a
 * printer, read and reprint from the print log, and set the FSSAI receipt line. The constructor
 * builds four tabs. OnLoad checks access and fills every tab from PrinterStore. The form edits one
 * printer at a time: `_current` holds the stored record, `Fill` copies a record into the controls,
 * and `Typed` builds a new record from them. Save, the tests and the helpers all read that record.
 * The routing grid and the log grid are rebuilt from the store after each change, and the internal
 * members at the end run the same actions from other code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;

namespace TORRAVIO
{
    /// <summary>
    /// Printers: named printers, KOT and receipt routing, per-category kitchen routing,
    /// the print log (printed again without re-billing), and the FSSAI line on the receipt.
    /// ADMINISTRATOR only.
    /// </summary>
    public sealed class PrintersWindow : InvWindow
    {
        /// <summary>
        /// Each item is a ListBoxItem whose Tag holds the PrinterInfo it shows; the selection
        /// handler and `Count` depend on this.
        /// </summary>
        readonly ListBox _list = new ListBox { MinHeight = 200 };
        readonly TextBox _name = new TextBox(), _host = new TextBox(), _port = new TextBox(), _share = new TextBox();
        readonly ComboBox _purpose, _conn, _installed, _paper, _copies;
        readonly CheckBox _escpos, _thisPc, _cut, _drawer, _enabled, _defKot, _defReceipt;
        readonly TextBlock _status;
        readonly StackPanel _netPanel, _winPanel;
        readonly DataGrid _routes, _log;
        readonly CheckBox _failedOnly, _kotCounter;
        readonly TextBlock _unrouted;
        readonly TextBox _fssai = new TextBox();
        /// <summary>
        /// Null while the form describes a printer not yet saved; `Typed` then gives an empty Id,
        /// and Delete and Clear error do nothing or warn.
        /// </summary>
        PrinterInfo _current;

        public PrintersWindow() : base("PRINTERS", "KOT and receipt printers, kitchen routing, print log", "", 1100, 720)
        {
            // The index order is a contract: 0 = KOT, 1 = RECEIPT, 2 = BOTH, and `Fill` and
            // `Typed` map the stored Purpose by index.
            _purpose = Combo(new object[] { "KOT", "Receipt", "KOT and receipt" });
            // Index 0 means network and any other index means Windows; `ShowConn`, `Fill` and
            // `Typed` all test `SelectedIndex == 0`.
            _conn = Combo(new object[] { "Network printer (IP address)", "Windows printer (on this PC or shared)" });
            _installed = new ComboBox { MinHeight = 40, IsEditable = false };
            _paper = Combo(new object[] { "80 mm", "58 mm" });
            // The items are ints, not strings, so `Typed` can read the count with `is int` and
            // `Fill` can select it by value.
            _copies = Combo(new object[] { 1, 2, 3 });
            _escpos = new CheckBox { Content = "Print as ESC/POS text (thermal printer whose Windows driver prints badly)", Margin = new Thickness(2, 8, 0, 0) };
            _thisPc = new CheckBox { Content = "This Windows printer exists only on this PC", IsChecked = true, Margin = new Thickness(2, 8, 0, 0) };
            _cut = new CheckBox { Content = "Cut the paper", IsChecked = true, Margin = new Thickness(2, 8, 0, 0) };
            _drawer = new CheckBox { Content = "Open the cash drawer on cash bills (ESC/POS)", Margin = new Thickness(2, 8, 0, 0) };
            _enabled = new CheckBox { Content = "Enabled", IsChecked = true, Margin = new Thickness(2, 8, 0, 0) };
            _defKot = new CheckBox { Content = "Default printer for KOT", Margin = new Thickness(2, 8, 0, 0) };
            _defReceipt = new CheckBox { Content = "Default printer for customer receipts", Margin = new Thickness(2, 8, 0, 0) };
            _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 0, 0) };
            _netPanel = new StackPanel(); _winPanel = new StackPanel();
            _routes = Grid(false); _log = Grid(true);
            _failedOnly = new CheckBox { Content = "Failed prints only", Margin = new Thickness(0, 0, 16, 0) };
            _kotCounter = new CheckBox { Content = "Print a kitchen order (KOT) for COUNTER / QSR sales", Margin = new Thickness(2, 8, 0, 0) };
            _unrouted = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };

            var form = new StackPanel { Margin = new Thickness(4) };
            form.Children.Add(Label("NAME (e.g. Kitchen, Bar, Cash Counter Receipt)")); form.Children.Add(_name);
            form.Children.Add(Label("USED FOR")); form.Children.Add(_purpose);
            form.Children.Add(Label("CONNECTION")); form.Children.Add(_conn);
            _netPanel.Children.Add(Label("IP ADDRESS OR HOST NAME")); _netPanel.Children.Add(_host);
            _netPanel.Children.Add(Label("PORT (thermal printers: 9100)")); _netPanel.Children.Add(_port);
            _winPanel.Children.Add(Label("WINDOWS PRINTER INSTALLED ON THIS PC")); _winPanel.Children.Add(_installed);
            _winPanel.Children.Add(Label(@"OR A SHARED PRINTER (\\COMPUTER\PrinterShare)")); _winPanel.Children.Add(_share);
            _winPanel.Children.Add(_thisPc); _winPanel.Children.Add(_escpos);
            form.Children.Add(_netPanel); form.Children.Add(_winPanel);
            form.Children.Add(Label("PAPER")); form.Children.Add(_paper);
            form.Children.Add(Label("COPIES")); form.Children.Add(_copies);
            form.Children.Add(_cut); form.Children.Add(_drawer); form.Children.Add(_enabled);
            form.Children.Add(_defKot); form.Children.Add(_defReceipt);
            form.Children.Add(_status);
            // Save stores the form; New clears it to defaults without saving anything.
            form.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton"), Btn("_New", New)));
            form.Children.Add(Bar(Btn("Test _connection", TestConnection), Btn("_Test print", TestPrint)));
            form.Children.Add(Bar(Btn("Clear _error", ClearError), Btn("_Delete", Delete)));

            _conn.SelectionChanged += (o, e) => ShowConn();
            // `Typed` uses the share box before the installed list, so choosing an installed
            // printer must empty the share box or an old share path would win.
            _installed.SelectionChanged += (o, e) => { if (_installed.SelectedItem != null) _share.Text = ""; };
            // Only list items tagged with a PrinterInfo load into the form; clearing the selection
            // (as `New` does) leaves the form as it is.
            _list.SelectionChanged += (o, e) => { if (_list.SelectedItem is ListBoxItem it && it.Tag is PrinterInfo p) Fill(p); };

            var left = new DockPanel();
            var intro = new StackPanel();
            intro.Children.Add(H2("Printers"));
            intro.Children.Add(Caption("Printing is done by the PC that saves the bill or KOT. A network printer must be reachable from every PC that uses it; a Windows printer must be installed on the PC (or shared). KOT and receipt printers are set separately."));
            DockPanel.SetDock(intro, Dock.Top); left.Children.Add(intro);
            left.Children.Add(_list);

            var pane = new Grid { Margin = new Thickness(12) };
            pane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
            pane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            pane.ColumnDefinitions.Add(new ColumnDefinition());
            pane.Children.Add(Card(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
            // The form card stays in column 0 by default; the printer list goes in column 2, after
            // the 16-pixel gap column.
            System.Windows.Controls.Grid.SetColumn(left, 2); pane.Children.Add(left);

            // ---- Kitchen routing tab ------------------------------------
            var routing = new DockPanel { Margin = new Thickness(16) };
            var rIntro = new StackPanel();
            rIntro.Children.Add(H2("Kitchen printer of each menu category"));
            rIntro.Children.Add(Caption("Each category prints on one kitchen printer. A category without its own printer prints on the default KOT printer; with no default it is not printed and the cashier is told."));
            rIntro.Children.Add(_unrouted);
            rIntro.Children.Add(_kotCounter);
            rIntro.Children.Add(Bar(Btn("Save _routing", SaveRoutes, "PrimaryButton")));
            DockPanel.SetDock(rIntro, Dock.Top);
            routing.Children.Add(rIntro);
            routing.Children.Add(_routes);

            // ---- Print log tab ------------------------------------------
            var logTab = new DockPanel { Margin = new Thickness(16) };
            var logIntro = new StackPanel();
            logIntro.Children.Add(H2("Print log (newest first)"));
            logIntro.Children.Add(Caption("Every print attempt. Print again prints the saved bill or KOT once more: it never saves, pays or posts anything."));
            logIntro.Children.Add(Bar(_failedOnly, Btn("_Refresh", LoadLog), Btn("Print _again", PrintAgain, "PrimaryButton")));
            DockPanel.SetDock(logIntro, Dock.Top);
            logTab.Children.Add(logIntro);
            logTab.Children.Add(_log);
            _failedOnly.Checked += (o, e) => LoadLog();
            _failedOnly.Unchecked += (o, e) => LoadLog();

            // ---- Receipt tab --------------------------------------------
            var receipt = new StackPanel { Margin = new Thickness(16), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            receipt.Children.Add(H2("On the receipt"));
            receipt.Children.Add(Caption("Name, address, phone, GSTIN and the footer lines come from MASTERS > COMPANY SETUP; VAT TIN from TAX SETTINGS."));
            receipt.Children.Add(Label("FSSAI LICENCE NUMBER (printed only when filled)"));
            receipt.Children.Add(_fssai);
            receipt.Children.Add(Bar(Btn("Save", SaveFssai, "PrimaryButton")));

            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "Printers", Content = pane });
            tabs.Items.Add(new TabItem { Header = "Kitchen routing", Content = routing });
            tabs.Items.Add(new TabItem { Header = "Print log", Content = logTab });
            tabs.Items.Add(new TabItem { Header = "Receipt", Content = receipt });
            Content = tabs;
        }

        protected override void OnLoad()
        {
            // Both checks run before any control is filled, so no printer data is loaded for
            // someone who may not use this window.
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the printers.");
            if (!PrinterStore.Available) throw new InventoryException("Printers need database update 9: restart the RetailKey service once.");
            // The installed list must be filled before any `Fill`, because `Fill` matches the
            // saved queue name against these items.
            foreach (string p in Printers.Installed) _installed.Items.Add(p);
            LoadPrinters();
            New();
            LoadRoutes();
            LoadLog();
            _fssai.Text = PrinterStore.Setting("Fssai", "");
            // The default "1" means a shop with no saved setting prints a KOT for counter sales.
            _kotCounter.IsChecked = PrinterStore.Setting("KotOnCounterSale", "1") == "1";

            // Windows printers named as in older versions, offered as printers of their own.
            var legacy = PrinterStore.LegacyOffer();
            // Each offered printer is saved by its own `Run` call. If the user declines, nothing
            // is saved and the list is simply reloaded.
            if (legacy.Count > 0 && Confirm("This PC has Windows printers named as in older versions:\n" + string.Join("\n", legacy.Select(o => $"  {o.QueueName} -> {o.Name} ({(o.ForKot ? "KOT" : "receipts")})")) + "\n\nAdd them as the default KOT / receipt printer of this PC?"))
                foreach (PrinterInfo o in legacy) Run(() => PrinterStore.Save(o));
            // Reloaded again so any printers just added from the offer appear in the list.
            LoadPrinters();
        }

        void LoadPrinters()
        {
            _list.Items.Clear();
            foreach (PrinterInfo p in PrinterStore.All())
            {
                // The first match wins: disabled beats everything, then a printer tied to another
                // PC, then a failure. A failure counts only when it is newer than the last
                // success. Example: error at 10:05 and OK at 10:00 gives "last print failed"; OK
                // at 10:10 gives "OK".
                string state = !p.Enabled ? "disabled"
                             : !p.OnThisPc ? "not on this PC"
                             : p.LastErrorAt != null && (p.LastOkAt == null || p.LastErrorAt > p.LastOkAt) ? "last print failed"
                             : p.LastOkAt != null ? "OK" : "not used yet";
                // The colour is chosen by comparing the state text, so changing one of those
                // strings above also changes the dot colour.
                var dot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    Fill = state == "OK" ? Brushes.SeaGreen : state == "last print failed" ? Brushes.IndianRed : Brushes.Gray };
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Inlines =
                    { new System.Windows.Documents.Run(p.Name) { FontWeight = FontWeights.SemiBold },
                      new System.Windows.Documents.Run($"   {(p.Purpose == "BOTH" ? "KOT + receipt" : p.Purpose == "KOT" ? "KOT" : "Receipt")} - {p.Where} - {p.PaperMM} mm - {state}" +
                              (p.IsDefaultKot ? " - DEFAULT KOT" : "") + (p.IsDefaultReceipt ? " - DEFAULT RECEIPT" : "")) } };
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(dot); inner.Children.Add(text);
                _list.Items.Add(new ListBoxItem { Content = inner, Tag = p, Padding = new Thickness(6) });
            }
            // Categories with no kitchen printer of their own fall back to the default KOT printer.
            List<string> left = PrinterStore.Unrouted();
            PrinterInfo kitchen = PrinterStore.DefaultFor(true);
            // Names the categories without their own kitchen printer and says where their KOTs go:
            // the default KOT printer, or nowhere.
            _unrouted.Text = left.Count == 0
                ? "Every menu category has its own kitchen printer."
                : string.Join(", ", left) + ": no kitchen printer of their own - "
                  + (kitchen != null ? "printed on the default KOT printer '" + kitchen.Name + "'." : "NOT PRINTED (no default KOT printer).");
            // Red only when categories exist that would not print at all; otherwise the theme's
            // secondary text brush, or gray if that resource is missing.
            _unrouted.Foreground = left.Count > 0 && kitchen == null ? Brushes.IndianRed : TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;
        }

        void ShowConn()
        {
            // Shows either the host and port fields or the Windows queue fields, never both.
            bool net = _conn.SelectedIndex == 0;
            _netPanel.Visibility = net ? Visibility.Visible : Visibility.Collapsed;
            _winPanel.Visibility = net ? Visibility.Collapsed : Visibility.Visible;
        }

        void New()
        {
            _current = null;
            _list.SelectedItem = null;
            // A new printer starts as a receipt printer on the network, port 9100, 80 mm paper,
            // one copy, tied to this PC and enabled.
            _name.Text = ""; _purpose.SelectedIndex = 1; _conn.SelectedIndex = 0;
            _host.Text = ""; _port.Text = "9100"; _share.Text = ""; _installed.SelectedItem = null;
            _paper.SelectedIndex = 0; _copies.SelectedIndex = 0;
            _escpos.IsChecked = false; _thisPc.IsChecked = true; _cut.IsChecked = true; _drawer.IsChecked = false;
            _enabled.IsChecked = true; _defKot.IsChecked = false; _defReceipt.IsChecked = false;
            _status.Text = "A new printer. Test it before saving.";
            ShowConn();
        }

        void Fill(PrinterInfo p)
        {
            _current = p;
            _name.Text = p.Name;
            // Any Purpose other than KOT or RECEIPT is shown as "KOT and receipt".
            _purpose.SelectedIndex = p.Purpose == "KOT" ? 0 : p.Purpose == "RECEIPT" ? 1 : 2;
            _conn.SelectedIndex = p.ConnType == "NETWORK" ? 0 : 1;
            _host.Text = p.Host;
            _port.Text = p.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A queue starting with \\ always goes to the share box. Any other name is looked up
            // in this PC's installed list, ignoring case. A name not installed here is kept in the
            // share box, so saving again does not lose it.
            bool installed = !p.QueueName.StartsWith(@"\\") && _installed.Items.Cast<object>().Any(i => string.Equals(i as string, p.QueueName, StringComparison.OrdinalIgnoreCase));
            _installed.SelectedItem = installed ? _installed.Items.Cast<object>().First(i => string.Equals(i as string, p.QueueName, StringComparison.OrdinalIgnoreCase)) : null;
            _share.Text = installed ? "" : p.QueueName;
            // 58 mm or narrower shows as 58 mm; anything wider shows as 80 mm.
            _paper.SelectedIndex = p.PaperMM <= 58 ? 1 : 0;
            _copies.SelectedItem = Math.Min(3, p.Copies);
            // The ESC/POS box is ticked only for Windows printers. `Typed` saves RenderMode from
            // this box, so saving a network printer stores GRAPHIC.
            _escpos.IsChecked = p.ConnType == "WINDOWS" && p.RenderMode == "ESCPOS";
            // Any non-empty Terminal ticks the box; the form shows only whether the printer is
            // tied to a PC, not which one.
            _thisPc.IsChecked = p.Terminal != "";
            _cut.IsChecked = p.CutPaper;
            _drawer.IsChecked = p.OpenDrawer;
            _enabled.IsChecked = p.Enabled;
            _defKot.IsChecked = p.IsDefaultKot;
            _defReceipt.IsChecked = p.IsDefaultReceipt;
            // A saved error message takes priority over the last success time.
            _status.Text = p.LastError != "" ? $"Last error ({p.LastErrorAt:dd/MM HH:mm}): {p.LastError}"
                         : p.LastOkAt != null ? $"Last printed OK at {p.LastOkAt:dd/MM HH:mm}." : "Not used yet.";
            ShowConn();
        }

        PrinterInfo Typed()
        {
            // Text that does not parse leaves the port at 0; the value is passed on unchecked.
            int.TryParse(_port.Text.Trim(), out int port);
            bool net = _conn.SelectedIndex == 0;
            // The share path, if given, wins over the installed printer, matching the precedence
            // `Fill` sets up.
            string queue = _share.Text.Trim() != "" ? _share.Text.Trim() : (_installed.SelectedItem as string ?? "");
            return new PrinterInfo
            {
                Id = _current?.Id ?? "",
                Name = _name.Text,
                Purpose = _purpose.SelectedIndex == 0 ? "KOT" : _purpose.SelectedIndex == 1 ? "RECEIPT" : "BOTH",
                ConnType = net ? "NETWORK" : "WINDOWS",
                Host = _host.Text, Port = port,
                QueueName = queue,
                RenderMode = _escpos.IsChecked == true ? "ESCPOS" : "GRAPHIC",
                PaperMM = _paper.SelectedIndex == 1 ? 58 : 80,
                Copies = _copies.SelectedItem is int c ? c : 1,
                CutPaper = _cut.IsChecked == true,
                OpenDrawer = _drawer.IsChecked == true,
                // A network printer is shared by every PC; a Windows queue is taken to live on this PC unless untied
                // (or unless it is a shared printer served by another computer).
                Terminal = net ? "" : (_thisPc.IsChecked == true && !queue.StartsWith(@"\\") ? PrinterStore.Terminal : ""),
                Enabled = _enabled.IsChecked == true,
                IsDefaultKot = _defKot.IsChecked == true,
                IsDefaultReceipt = _defReceipt.IsChecked == true
            };
        }

        /// <summary>
        /// Stores the typed printer, then reloads the list and the routing choices, because a new
        /// or renamed KOT printer changes the routing drop-down.
        /// </summary>
        void Save()
        {
            string id = null;
            // `Run` reports whether the save succeeded; on failure the form is left as typed so
            // the user can correct it.
            if (!Run(() => id = PrinterStore.Save(Typed()))) return;
            LoadPrinters(); LoadRoutes();
            // Re-reads by the returned id so the form and `_current` hold the stored record,
            // including its Id.
            PrinterInfo p = PrinterStore.Find(id);
            if (p != null) Fill(p);
            _status.Text = "Saved. It is used from the next print on every PC.";
        }

        void Delete()
        {
            if (_current == null) { MessageBox.Show(this, "Select a printer in the list first.", Title); return; }
            if (!Confirm("Delete the printer '" + _current.Name + "'? The print log keeps its name.")) return;
            // After deleting, `New` clears `_current` so the removed printer can no longer be
            // saved or cleared.
            if (Run(() => PrinterStore.Delete(_current.Id))) { LoadPrinters(); LoadRoutes(); New(); }
        }

        void ClearError()
        {
            // Needs a stored printer; on a new, unsaved form the button does nothing.
            if (_current == null) return;
            Run(() => PrinterStore.ClearError(_current.Id));
            LoadPrinters();
            // Re-read so the status line drops the cleared error; if the printer is gone, the form
            // is left as it was.
            PrinterInfo p = PrinterStore.Find(_current.Id);
            if (p != null) Fill(p);
        }

        void TestConnection()
        {
            // Tests the values as typed, so an unsaved or edited printer can be checked before
            // saving.
            PrintOutcome result = PrintCenter.TestConnection(Typed());
            _status.Text = (result.Ok ? "OK: " : "PROBLEM: ") + result.Message;
        }

        void TestPrint()
        {
            PrintOutcome result = PrintCenter.TestPrint(Typed());
            // `Typed` is called again only to read the connection type; the readability hint is
            // added only after a successful network test.
            _status.Text = (result.Ok ? "OK: " : "PROBLEM: ") + result.Message
                + (result.Ok && Typed().ConnType == "NETWORK" ? " Check that the ticket came out readable; if it printed symbols, the printer is not ESC/POS." : "");
            // Reloaded so the list shows whatever printer state the test print left behind.
            LoadPrinters();
        }

        // ---- Kitchen routing ------------------------------------------------

        void LoadRoutes()
        {
            // KOT printers a category can be routed to.
            var kot = PrinterStore.All().Where(p => p.ForKot).ToList();
            // Maps each category id to the Id of the printer it is routed to.
            Dictionary<int, string> routes = PrinterStore.Routes();
            // Entry 0 means "no printer of its own"; `SaveRoutes` turns this and any name it
            // cannot match into an empty route.
            var choices = new List<string> { "(default KOT printer)" };
            choices.AddRange(kot.Select(p => p.Name));

            // A category whose routed printer is no longer a KOT printer shows the default entry,
            // so saving the grid clears that route.
            var cats = Db.Read("SELECT ID, GroupName FROM tblGroup ORDER BY GroupName").Rows.Cast<DataRow>()
                         .Select(g => new RouteRow
                         {
                             GroupId = Db.Int(g["ID"]), Category = Db.Str(g["GroupName"]),
                             Printer = routes.TryGetValue(Db.Int(g["ID"]), out string id) && kot.FirstOrDefault(p => p.Id == id) is PrinterInfo p ? p.Name : choices[0]
                         }).ToList();
            // Columns are rebuilt on every load so the combo column picks up the current list of
            // printer names.
            _routes.AutoGenerateColumns = false;
            _routes.Columns.Clear();
            _routes.Columns.Add(new DataGridTextColumn { Header = "Menu category", Binding = new Binding("Category"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // PropertyChanged writes the chosen printer into the row as soon as it is picked, not
            // only when the cell loses focus.
            _routes.Columns.Add(new DataGridComboBoxColumn { Header = "Kitchen printer", ItemsSource = choices, SelectedItemBinding = new Binding("Printer") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _routes.ItemsSource = cats;
        }

        void SaveRoutes()
        {
            // Commits any edit still open, so the last change reaches its RouteRow before the rows
            // are read.
            _routes.CommitEdit(DataGridEditingUnit.Row, true);
            var kot = PrinterStore.All().Where(p => p.ForKot).ToList();
            if (!Run(() =>
            {
                foreach (RouteRow r in _routes.ItemsSource)
                {
                    // Printers are matched by name; if two KOT printers share a name, the first
                    // one is used.
                    string id = kot.FirstOrDefault(p => p.Name == r.Printer)?.Id ?? "";
                    // Routes are read again for each row, and only rows whose printer actually
                    // changed are written.
                    string current = PrinterStore.Routes().TryGetValue(r.GroupId, out string c) ? c : "";
                    if (id != current) PrinterStore.SetRoute(r.GroupId, id);
                }
                string want = _kotCounter.IsChecked == true ? "1" : "0";
                // The counter-sale KOT setting is written only when it differs from what is
                // stored.
                if (PrinterStore.Setting("KotOnCounterSale", "1") != want) PrinterStore.SaveSetting("KotOnCounterSale", want);
            }, "Kitchen routing saved. It is used from the next KOT.")) return;
            LoadRoutes(); LoadPrinters();
        }

        internal void SetRoute(string category, string printer)
        {
            // RouteRow sends no change notices, so the grid must be refreshed by hand to show the
            // new value. Unknown category names change nothing.
            foreach (RouteRow r in _routes.ItemsSource) if (r.Category == category) r.Printer = printer;
            _routes.Items.Refresh();
        }

        // ---- Print log ------------------------------------------------------

        void LoadLog() => _log.ItemsSource = PrinterStore.Jobs(200, _failedOnly.IsChecked == true).DefaultView;

        void PrintAgain()
        {
            // Reprints only from the selected log row; with no selection the user is told what to
            // do.
            if (!(_log.SelectedItem is DataRowView row)) { MessageBox.Show(this, "Select a print in the log first.", Title); return; }
            int tranId = Db.Int(row["TranID"]);
            string kind = Db.Str(row["Kind"]);
            // A TranID of 0 marks a test print, which has no saved bill or KOT to rebuild.
            if (tranId == 0) { MessageBox.Show(this, "A test print cannot be printed again from the log: use Test print.", Title); return; }
            PrintOutcome result;
            // RECEIPT and DUPLICATE rows reprint the receipt; any other kind is reprinted as a
            // KOT.
            if (kind == "RECEIPT" || kind == "DUPLICATE")
                result = PrintCenter.RetryReceipt(tranId);
            else
            {
                // Rebuilds the KOT for the transaction and marks it as a reprint, then sends the
                // items saved for it under the KOT-REPRINT kind.
                var ticket = KotTicket.For(tranId, "KOT");
                ticket.Reprint = true;
                List<KotItem> items = KotPrint.Saved(tranId).Values.ToList();
                var outs = KotPrint.Send(ticket, "KOT-REPRINT", items);
                // Succeeds only if every output succeeded, joining all their messages. Otherwise
                // it fails with just the failed messages. With no outputs at all, `All` is true
                // and the result is a success with an empty message.
                result = outs.All(o => o.Ok) ? PrintOutcome.Done(string.Join(" ", outs.Select(o => o.Message))) : PrintOutcome.Failed(string.Join(" ", outs.Where(o => !o.Ok).Select(o => o.Message)));
            }
            MessageBox.Show(this, result.Message, Title);
            // Reloaded so the new log entry and the printer's latest state appear.
            LoadLog(); LoadPrinters();
        }

        // ---- Receipt ---------------------------------------------------------

        void SaveFssai() => Run(() => PrinterStore.SaveSetting("Fssai", (_fssai.Text ?? "").Trim()), "Saved. The FSSAI number prints on the next receipts.");

        /// <summary>
        /// One grid row: the category id used when saving, its name, and the chosen printer name
        /// (or the default entry).
        /// </summary>
        sealed class RouteRow
        {
            public int GroupId { get; set; }
            public string Category { get; set; }
            public string Printer { get; set; }
        }

        /// <summary>
        /// Loads a printer's values but clears `_current`, so a following Save stores them as a new
        /// printer with an empty Id.
        /// </summary>
        internal void FillForm(PrinterInfo p) { New(); Fill(p); _current = null; }
        internal void SaveNow() => Save();
        internal void TestPrintNow() => TestPrint();
        internal string Status => _status.Text;
        internal int Count => _list.Items.Count;
        internal string Unrouted => _unrouted.Text;
        internal void SaveRoutesNow() => SaveRoutes();
        /// <summary>
        /// Reloads the log first so the index refers to the current rows, then selects that row for
        /// `PrintAgainNow`.
        /// </summary>
        internal void SelectJob(int index) { LoadLog(); _log.SelectedIndex = index; }
        internal void PrintAgainNow() => PrintAgain();
    }
}
