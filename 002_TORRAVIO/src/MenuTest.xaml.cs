/*
 * Handles the menu window's page header, keyboard shortcuts and the help pane with its About
 * details. Key presses arrive in Window_PreviewKeyDown and go to HandleShortcut, which picks one
 * action and runs the same click handlers or toggle changes that the buttons use. Module pages end
 * in SetPage, which fills the header from Pages. Opening help builds the shortcut table once from
 * Shortcuts and refreshes the About rows every time, first with placeholders and then with the
 * server and database versions read off the UI thread. The currentbutton, _clearingSearch and
 * exiting fields are shared with the rest of the class.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Data;
using Restaurant.Contracts;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    public partial class MenuTest : Window
    {
        #region One screen: home shows nothing but the modules; a module's tiles. Every item has one place.

        // Title and sub-title for each module page, shown in the page header.
        private static readonly (string Title, string Sub)[] Pages = {
            ("Home", "Dashboard and quick actions"),
            ("Home", "Dashboard and quick actions"),
            ("Masters",   "Set up your restaurant, menu, tables, staff and taxes"),
            ("Transactions", "Take orders, settle bills and manage inventory"),
            ("Reports",   "Sales registers, GST, KOT and stock reports"),
            ("Settings",  "Appearance, backup and restore, delete a bill")
        };
        /// <summary>
        /// This table only drives what the help pane shows, and BuildHelp gives each entry one row
        /// in this order. The keys themselves are handled in HandleShortcut, so a change in one
        /// place must be made in the other as well.
        /// </summary>
        internal static readonly (string Key, string Action)[] Shortcuts = {
            ("F1",    "User manual"),
            ("?",     "About this program and this list (button at the top)"),
            ("F2",    "KOT"),
            ("F3",    "Sale with table (billing)"),
            ("F4",    "KOT serve"),
            ("F5",    "Daily sale register"),
            ("F6",    "Monthly sale register"),
            ("F7",    "Item master"),
            ("F8",    "Floor plan - live table status"),
            ("F9",    "Counter sale (QSR)"),
            ("Ctrl+1 ... Ctrl+5", "Home, Masters, Transactions, Reports, Settings"),
            ("Ctrl+F",  "Find a screen by name or by what it does"),
            ("Tab, arrows, Enter", "Move between the menu cards and open one"),
            ("Esc",   "Clear the search / back to Home"),
            ("Ctrl+L", "Log out"),
            ("Alt+F4", "Exit")
        };

        /// <summary>Switch to a module page (or back to the Home dashboard).</summary>
        private void SetPage(int page)
        {
            // Pages is indexed by page number 1 to 5, so Pages[0] is never shown. Any number
            // outside that range leaves the header and the search unchanged.
            if (page < 1 || page >= Pages.Length) return;          // 0 is used between steps
            lblPage.Text = Pages[page].Title;
            lblPageSub.Text = Pages[page].Sub;
            pnlSearch.Visibility = Visibility.Collapsed;
            // Setting _clearingSearch around Clear makes txtFind_TextChanged stop after it updates
            // the hint. It then does not pick a page from the toggle states over the page that
            // showhidefunction has just made visible.
            if (txtFind.Text.Length > 0) { _clearingSearch = true; txtFind.Clear(); _clearingSearch = false; }
            scroller.ScrollToTop();
        }

        private void btnFloorPlan_Click(object sender, RoutedEventArgs e) { new frmFloorPlan().ShowDialog(); }
        private void btnCounterSale_Click(object sender, RoutedEventArgs e)
        {
            // Billing screens open only when LicenceGate.AllowBilling returns true; on false
            // nothing opens here.
            if (!LicenceGate.AllowBilling(this)) return;
            new frmQsrSale().ShowDialog();
        }
        private void btnTaxSettings_Click(object sender, RoutedEventArgs e) { new TaxSettingsWindow { Owner = this }.ShowDialog(); }
        private void btnManual_Click(object sender, RoutedEventArgs e) { new UserManualWindow { Owner = this }.ShowDialog(); }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Settings is page 5. showhidefunction shows it and then resets currentbutton to 0.
            currentbutton = 5;
            showhidefunction();
        }

        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes keeps the session and puts the navigation selection back
            // on Home.
            if (MessageBox.Show(this, "Log out " + lblUser.Text + "?", "RetailKey Dine",
                MessageBoxButtons.YesNo) != TORRAVIO.DialogResult.Yes)
            {
                btnHome.IsChecked = true;
                return;
            }
            // exiting is set before Close so that Window_Closing returns at once instead of asking
            // about exiting the program.
            exiting = true;
            timer.Stop();
            // The login window is made the application's main window before this one closes, so
            // the main window never refers to a closed window. ShowAgain then brings the hidden
            // login window back.
            System.Windows.Application.Current.MainWindow = login;
            Close();
            (login as frmLogin)?.ShowAgain();
        }

        // Shortcut keys. F-keys open module screens; Ctrl+1 ... Ctrl+5 switch pages.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held (and a Function key's Key is reported as Key.System) the key comes
            // in SystemKey. Plain keys use Key as before.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            // Marking the key handled stops it from also reaching the focused control, for example
            // an F-key pressed while the search box has focus.
            if (HandleShortcut(k, Keyboard.Modifiers)) e.Handled = true;
        }

        /// <summary>Presses one of the section buttons (or the help button) by its name.</summary>
        internal void Open(string button) => ((System.Windows.Controls.Primitives.ToggleButton)FindName(button)).IsChecked = true;

        /// <summary>
        /// Returns true only when the key and modifiers match a shortcut. Modifiers must equal
        /// exactly None or exactly Control, so Ctrl+Shift+1 or Alt+F4 match nothing and return
        /// false. Alt+F4 then closes the window through Window_Closing.
        /// </summary>
        internal bool HandleShortcut(Key key, ModifierKeys modifiers)
        {
            RoutedEventArgs e = new RoutedEventArgs();
            bool ctrl = modifiers == ModifierKeys.Control;
            bool none = modifiers == ModifierKeys.None;

            // The action is only chosen inside the switch and is run after the help pane check, so
            // an unmatched key changes nothing at all.
            System.Action action = null;
            if (none)
            {
                switch (key)
                {
                    case Key.F1: action = () => btnManual_Click(btnManual, e); break;
                    case Key.F2: action = () => btnKot_Click(btnKot, e); break;
                    case Key.F3: action = () => btnSaleWithTable_Click(btnSaleWithTable, e); break;
                    case Key.F4: action = () => button8_Click(button8, e); break;
                    case Key.F5: action = () => btnDailysaleregister_Click(btnDailysaleregister, e); break;
                    case Key.F6: action = () => btnMonthlysaleregister_Click(btnMonthlysaleregister, e); break;
                    case Key.F7: action = () => btnItemPur_Click(btnItemPur, e); break;
                    case Key.F8: action = () => btnFloorPlan_Click(btnFloorPlan, e); break;
                    case Key.F9: action = () => btnCounterSale_Click(btnCounterSale, e); break;
                    case Key.Escape: action = Escape; break;
                }
            }
            else if (ctrl)
                switch (key)
                {
                    case Key.D1: case Key.NumPad1: action = () => btnHome.IsChecked = true; break;
                    case Key.D2: case Key.NumPad2: action = () => btnMaster.IsChecked = true; break;
                    case Key.D3: case Key.NumPad3: action = () => btnTransac.IsChecked = true; break;
                    case Key.D4: case Key.NumPad4: action = () => btnReport.IsChecked = true; break;
                    case Key.D5: case Key.NumPad5:
                        // Ctrl+5 is a shortcut only while the Settings button is visible.
                        // Otherwise action stays null and the key is left unhandled.
                        if (btnSettings.Visible) action = () => btnSettings.IsChecked = true;
                        break;
                    case Key.F:
                        // Focus moves to the search box and its text is selected, so typing
                        // replaces the previous query.
                        action = () => { txtFind.Focus(); txtFind.SelectAll(); }; break;
                    case Key.L:
                        action = () => btnLogout_Click(btnLogout, e); break;
                }
            if (action == null) return false;
            // An open help pane is closed before any other shortcut runs. F1 leaves it open, and
            // Esc is left to Escape, whose first step closes help.
            if (pnlHelp.Visibility == Visibility.Visible && key != Key.F1 && key != Key.Escape)
                btnHelp.IsChecked = false;
            action();
            return true;
        }

        /// <summary>Esc: close help, clear the search, or go home.</summary>
        private void Escape()
        {
            // Each Esc press undoes one layer: first the help pane, then the search text, and only
            // after that does the page return to Home.
            if (btnHelp.IsChecked == true) { btnHelp.IsChecked = false; return; }
            if (txtFind.Text.Length > 0) { txtFind.Clear(); return; }
            // Setting IsChecked to true raises no change when Home is already checked, so the Home
            // page is also shown directly through currentbutton 1 and showhidefunction.
            btnHome.IsChecked = true;
            currentbutton = 1;
            showhidefunction();
        }
        private void btnHelp_Changed(object sender, RoutedEventArgs e)
        {
            // The shortcut table is built only on the first opening, because BuildHelp adds rows
            // without clearing the grid.
            if (helpGrid.Children.Count == 0) BuildHelp();
            pnlHelp.Visibility = btnHelp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The About rows are refreshed every time help opens, so the versions are read fresh
            // each time.
            if (btnHelp.IsChecked == true) FillAbout();
        }

        // The title says where the product sits; this says what is actually installed, and warns
        // when the program here and the server are from different builds. It asks
        // the server and the database rather than a cached copy.
        private void lblVersion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { btnHelp.IsChecked = true; }

        internal async System.Threading.Tasks.Task FillAbout()
        {
            // Local version details show at once, with the two remote values marked as being
            // checked while the lookup runs.
            SetAbout(("Version", AppVersion.Number), ("Build", AppVersion.Build),
                ("Build date", AppVersion.BuildDate == "" ? "-" : AppVersion.BuildDate),
                ("Server version", "checking..."), ("Database update", "checking..."));
            // The server ping and the database query run on a worker thread. The await resumes on
            // the UI thread, where the grid rows can be rebuilt.
            var v = await System.Threading.Tasks.Task.Run(() =>
            {
                string serverVersion = "", dbVersion = "", note = "";
                // A failed ping leaves serverVersion empty, and exceptions from the ping are
                // caught so the About pane still fills.
                try { if (GatewayClient.TryPing(out ServerInfo si, out string err)) serverVersion = si.Version; else note = err; }
                catch (System.Exception ex) { note = ex.Message; }
                // A failed query, or a null result that Convert.ToString turns into an empty
                // string, makes the Database update row show "-".
                try { dbVersion = System.Convert.ToString(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")); }
                catch { dbVersion = ""; }
                return (serverVersion, dbVersion, note);
            });
            // A server version that parses is cut to three parts. "2.4.7.1234" shows as "2.4.7",
            // and "2.4", whose Build is -1, shows as "2.4.0" through Math.Max. An empty value
            // shows "not reachable", and other text that will not parse is shown as it came.
            string shown = System.Version.TryParse(v.serverVersion, out var sv)
                ? $"{sv.Major}.{sv.Minor}.{System.Math.Max(0, sv.Build)}"   // major.minor.build
                : (v.serverVersion == "" ? "not reachable" : v.serverVersion);
            SetAbout(("Version", AppVersion.Number), ("Build", AppVersion.Build),
                ("Build date", AppVersion.BuildDate == "" ? "-" : AppVersion.BuildDate),
                ("Server version", shown),
                ("Database update", v.dbVersion == "" ? "-" : "number " + v.dbVersion));
            // Mismatch receives the raw server version, not the shortened one. A null result
            // clears the warning text and hides the strip.
            string warn = AppVersion.Mismatch(v.serverVersion);
            lblAboutWarn.Text = warn ?? "";
            aboutWarn.Visibility = warn == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Kept tag-keyed so a row can be value-tested without remembering where it sits.
        private void SetAbout(params (string label, string value)[] rows)
        {
            // Rows and cells are cleared first, so each call replaces the whole table with exactly
            // the rows passed in.
            aboutGrid.Children.Clear();
            aboutGrid.RowDefinitions.Clear();
            for (int i = 0; i < rows.Length; i++)
            {
                aboutGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = new TextBlock { Text = rows[i].label, FontSize = 13, Margin = new Thickness(0, 2, 0, 2) };
                l.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                // Only the value cell carries the label as its Tag; AboutValue relies on this to
                // find a row's value.
                var v = new TextBlock { Text = rows[i].value, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap, Tag = rows[i].label };
                v.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                Grid.SetRow(l, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
                aboutGrid.Children.Add(l); aboutGrid.Children.Add(v);
            }
        }

        /// <summary>
        /// Returns the value text for a label, or an empty string when no row has that label, for
        /// example before FillAbout has run.
        /// </summary>
        internal string AboutValue(string label) =>
            aboutGrid.Children.OfType<TextBlock>().FirstOrDefault(t => t.Tag as string == label)?.Text ?? "";

        private void BuildHelp()
        {
            // Each Shortcuts entry gets one row, with the key drawn as a chip in column 0 and its
            // action text in column 1.
            for (int i = 0; i < Shortcuts.Length; i++)
            {
                helpGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var chip = new Border();
                chip.SetResourceReference(Border.StyleProperty, "KeyChip");
                var key = new TextBlock { Text = Shortcuts[i].Key, FontWeight = FontWeights.SemiBold, FontSize = 12 };
                key.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                chip.Child = key;
                var action = new TextBlock { Text = Shortcuts[i].Action, VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5 };
                action.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                Grid.SetRow(chip, i); Grid.SetRow(action, i); Grid.SetColumn(action, 1);
                helpGrid.Children.Add(chip); helpGrid.Children.Add(action);
            }
        }

        /// <summary>Click anywhere outside the card to close the help pane.</summary>
        private void pnlHelp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { btnHelp.IsChecked = false; }
        /// <summary>
        /// Marking the click handled inside the card keeps it from bubbling up to pnlHelp, whose
        /// handler would close the pane.
        /// </summary>
        private void HelpCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { e.Handled = true; }

        #endregion
    }
}
