/*
 * The main menu window shown after login. It hides the login window, runs a one-second clock, and
 * on load shows or hides tiles according to the logged-in user. It then fills the pairing, stock,
 * licence, update and backup banners, most of them from gateway calls run off the UI thread.
 * Navigation sets currentbutton and calls showhidefunction, which shows one page, recounts the
 * section tiles and fills the header. Typing in the search box hides the pages and lists copies of
 * matching tiles, each forwarding its click to the original. Tile handlers open their screens,
 * mostly as modal dialogs, some behind a licence or feature check. The exiting flag separates a
 * confirmed exit or logout from an unasked close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using Restaurant.Contracts;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    public partial class MenuTest : Window
    {
        /// <summary>
        /// True only while SetPage clears the search box; it tells txtFind_TextChanged not to
        /// rearrange the pages.
        /// </summary>
        private bool _clearingSearch;
        private ClsUtility util;
        /// <summary>
        /// Page number for the next showhidefunction call: 1 Home, 2 Masters, 3 Transactions, 4
        /// Reports, 5 Settings. It is reset to 0 after each call, so it never holds the page
        /// currently on screen.
        /// </summary>
        private int currentbutton;
        /// <summary>
        /// The login window stays hidden while this menu is open and is shown again on logout.
        /// </summary>
        private Window login;
        private DispatcherTimer timer;
        /// <summary>
        /// Set once an exit or logout is confirmed, so Window_Closing lets the window close without
        /// asking.
        /// </summary>
        private bool exiting;

        public MenuTest(Window LoginWindow)
        {
            InitializeComponent();
            FormWindow.FitToWorkArea(this);
            login = LoginWindow;
            // The login window is hidden rather than closed, so logout can bring it back.
            login.Hide();
            util = new ClsUtility();
            util.Init();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += timer1_Tick;
            timer.Start();
            // Calling the tick handler once fills the clock right away instead of after the first
            // second.
            timer1_Tick(null, null);
            // This menu becomes the application's main window while the user is logged in; logout
            // hands that role back to the login window.
            System.Windows.Application.Current.MainWindow = this;
        }

        // ------------------------------------------------------------ find a screen

        /// <summary>Every visible tile of the module pages, with "Section > Heading" as its path.</summary>
        internal IEnumerable<(Button Card, string Path)> SearchableTiles()
        {
            // Sections are walked in this order, so search results list Transactions tiles first,
            // then Reports, Masters and Settings. The Home page is never searched.
            foreach (var (panel, section) in new (Panel, string)[] {
                (pnlsale, "Transactions"), (pnlReport, "Reports"), (pnlMasters, "Masters"), (pnlSettings, "Settings") })
            {
                // Settings tiles are left out whenever the Settings button is hidden, so a search
                // cannot reach screens that the navigation hides.
                if (panel == pnlSettings && !btnSettings.Visible) continue;
                // heading carries the last header seen down to the wrap panels that follow it on
                // the same page.
                string heading = "";
                foreach (object child in panel.Children)
                {
                    // A section header sets heading from its child tagged "title", or keeps the
                    // previous heading if it has none. A plain text block not tagged "caption"
                    // also becomes the heading. For a header titled "Billing" followed by a wrap
                    // panel with a visible KOT tile, this yields that tile with the path
                    // "Transactions > Billing". Hidden tiles are skipped.
                    if (child is DockPanel dock && Equals(dock.Tag, "section"))
                        heading = dock.Children.OfType<TextBlock>().FirstOrDefault(x => Equals(x.Tag, "title"))?.Text ?? heading;
                    else if (child is TextBlock text && !Equals(text.Tag, "caption"))
                        heading = text.Text;
                    else if (child is WrapPanel wrap)
                        foreach (Button card in wrap.Children.OfType<Button>().Where(x => x.Visibility == Visibility.Visible))
                            yield return (card, section + " > " + heading);
                }
            }
        }

        private void txtFind_TextChanged(object sender, TextChangedEventArgs e)
        {
            string query = txtFind.Text.Trim();
            // The hint follows the raw text, so a box holding only spaces hides the hint even
            // though the trimmed query is empty.
            lblFindHint.Visibility = txtFind.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_clearingSearch) return;

            // An empty query ends the search. All pages are hidden and the one whose navigation
            // toggle is checked is shown again; Home is shown when none of the four module toggles
            // is checked.
            if (query.Length == 0)
            {
                pnlSearch.Visibility = Visibility.Collapsed;
                foreach (StackPanel page in new[] { pnlHome, pnlMasters, pnlsale, pnlReport, pnlSettings })
                    page.Visibility = Visibility.Collapsed;
                (btnTransac.IsChecked == true ? pnlsale
                    : btnReport.IsChecked == true ? pnlReport
                    : btnMaster.IsChecked == true ? pnlMasters
                    : btnSettings.IsChecked == true ? pnlSettings
                    : pnlHome).Visibility = Visibility.Visible;
                return;
            }

            // Search results replace the page content, and the list is rebuilt from scratch on
            // every keystroke.
            foreach (StackPanel page in new[] { pnlHome, pnlMasters, pnlsale, pnlReport, pnlSettings })
                page.Visibility = Visibility.Collapsed;
            pnlSearch.Visibility = Visibility.Visible;
            searchResults.Children.Clear();

            // Every word of the query must occur, ignoring case, in the tile's text, its
            // description or its section path, and different words may match different fields. A
            // tile captioned "Daily register" under "Reports > Sales" matches "sales daily",
            // because "sales" is in the path and "daily" is in the caption. A tile whose content
            // is not a string can match only by description or path.
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            List<(Button Card, string Path)> hits = SearchableTiles().Where(t => words.All(w =>
                (t.Card.Content as string ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)
                || (Tile.GetDescription(t.Card) ?? "").Contains(w, StringComparison.OrdinalIgnoreCase)
                || t.Path.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();

            foreach (var (card, path) in hits)
            {
                // Each hit is shown as a new button with the same card style, glyph, shortcut and
                // tag. Its description is prefixed with the path, joined with " · ".
                var copy = new Button { Content = card.Content };
                copy.ToolTip = path + " > " + card.Content?.ToString();
                copy.SetResourceReference(FrameworkElement.StyleProperty, "MenuCard");
                copy.SetValue(Tile.GlyphProperty, card.GetValue(Tile.GlyphProperty));
                copy.SetValue(Tile.ShortcutProperty, card.GetValue(Tile.ShortcutProperty));
                string description = Tile.GetDescription(card);
                copy.SetValue(Tile.DescriptionProperty,
                    path.Replace(" > ", " · ") + (description != null ? " - " + description : ""));
                copy.Tag = card.Tag;
                // The original is captured in a local so each copy's lambda keeps its own tile.
                // Clicking the copy raises Click on that original, so the tile's own handler and
                // any checks in it run unchanged.
                Button original = card;
                copy.Click += (o, a) => original.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, original));
                searchResults.Children.Add(copy);
            }

            // Two hits give "2 screens - press Enter to open the first one.", and one hit gives "1
            // screen". OnPreviewKeyDown is what makes Enter open the first result.
            lblSearchCount.Text = hits.Count != 0
                ? hits.Count + (hits.Count == 1 ? " screen" : " screens") + " - press Enter to open the first one."
                : "No screen matches \"" + query + "\".";
            // The page header is reused for the results; SetPage writes the page's own header
            // back.
            lblPage.Text = "Find a screen";
            lblPageSub.Text = "Results for \"" + query + "\"";
        }

        /// <summary>Shows how many tiles each section holds and hides sections that have none.</summary>
        internal void UpdateSectionCounts()
        {
            // Within each page, a section header is paired with the next wrap panel. Visible tiles
            // in that panel are counted into the header's "count" text, and a header with none is
            // collapsed; for example, three visible tiles give "3 screens". header is reset after
            // each pair, so a wrap panel without a header of its own is skipped. Home is not
            // counted.
            foreach (Panel page in new Panel[] { pnlMasters, pnlsale, pnlReport, pnlSettings })
            {
                DockPanel header = null;
                foreach (object child in page.Children)
                {
                    if (child is DockPanel dock && Equals(dock.Tag, "section"))
                        header = dock;
                    else if (child is WrapPanel wrap && header != null)
                    {
                        int count = wrap.Children.OfType<Button>().Count(x => x.Visibility == Visibility.Visible);
                        TextBlock lblCount = header.Children.OfType<TextBlock>().FirstOrDefault(x => Equals(x.Tag, "count"));
                        if (lblCount != null) lblCount.Text = count == 1 ? "1 screen" : count + " screens";
                        header.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
                        header = null;
                    }
                }
            }
        }

        // Enter opens the focused card (or the first search result); Down moves from the search box to the results.
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Enter on a focused tile inside a module page or the search results clicks that tile.
            // Buttons elsewhere, such as the navigation, keep their normal Enter behaviour.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is Button card
                && new Panel[] { pnlMasters, pnlsale, pnlReport, pnlSettings, searchResults }.Any(p => p.IsAncestorOf(card)))
            {
                e.Handled = true;
                card.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, card));
                return;
            }
            // Enter in the search box opens the first result, which is the first hit from
            // SearchableTiles.
            if (e.Key == Key.Enter && txtFind.IsKeyboardFocused && searchResults.Children.Count > 0)
            {
                e.Handled = true;
                Button first = (Button)searchResults.Children[0];
                first.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, first));
                return;
            }
            // Down moves focus from the search box to the first result.
            if (e.Key == Key.Down && txtFind.IsKeyboardFocused && searchResults.Children.Count > 0)
            {
                e.Handled = true;
                ((Button)searchResults.Children[0]).Focus();
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        // ------------------------------------------------------------ start-up

        private void MenuTest_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // When Sales.Available26 is true, the button11 tile is hidden, and button2_Click
                // then opens SplitBillWindow. If the check throws, the tile stays as laid out.
                if (Sales.Available26) button11.Visibility = Visibility.Collapsed;
            }
            catch { }

            // Only the login with LoginAutoID 4 sees the Settings page, the backup, appearance,
            // licence, software update and inventory report tiles, and every tile in
            // AdminReportTiles. Any other login gets them hidden.
            if (ClsUtility.LoginAutoID == 4)
            {
                button7.Visible = true;
                button6.Visible = true;
                btnTakeAway.Visible = true;
                btnBackupRestore.Visible = true;
                btnAppearance.Visible = true;
                btnSettings.Visible = true;
                // The backup warning is checked only for this login; other logins never get it
                // from here.
                CheckBackupAge();
                btnLicence.Visible = true;
                btnSoftwareUpdate.Visibility = Visibility.Visible;
                btnInvReports.Visibility = Visibility.Visible;
                foreach (Button tile in AdminReportTiles) tile.Visibility = Visibility.Visible;
            }
            else
            {
                btnInvReports.Visibility = Visibility.Collapsed;
                foreach (Button tile in AdminReportTiles) tile.Visibility = Visibility.Collapsed;
                button7.Visible = false;
                button6.Visible = false;
                btnTakeAway.Visible = false;
                btnBackupRestore.Visible = false;
                btnAppearance.Visible = false;
                btnSettings.Visible = false;
            }
            // The dashboard shows payments only to the same login.
            dashboard.ShowPayments = ClsUtility.LoginAutoID == 4;
            BillStock.SyncQuietly();

            try
            {
                // An unpaired PC with a grace date gets a message naming that date. A paired PC, a
                // missing date or any failure in the call lets the menu open without the message.
                TerminalAccessInfo access = GatewayClient.Call(g => g.GetTerminalAccess());
                if (!access.Paired && access.GraceUntil.HasValue)
                    MessageBox.Show(this, $"This PC must be paired with the main PC by {access.GraceUntil.Value:dd/MM/yyyy}. On the main PC the administrator opens SETTINGS > TERMINALS and makes a pairing code; "
                        + "enter it here on the login screen > Server connection > Pairing code.", "Pair this PC");
            }
            catch { }

            // Falling back to "user" keeps Substring(0, 1) from throwing on an empty name. A name
            // "admin" shows the initial "A".
            string user = string.IsNullOrEmpty(ClsUtility.UserName) ? "user" : ClsUtility.UserName;
            lblUser.Text = user;
            lblUserInitial.Text = user.Substring(0, 1).ToUpperInvariant();
            lblServer.Text = "Server: " + GatewayClient.Settings.Server;
            lblVersion.Text = AppVersion.Display;
            int hour = DateTime.Now.Hour;
            // Hours 0 to 11 give morning, 12 to 16 afternoon and 17 to 23 evening. At 16:59 the
            // hour is 16, so the greeting is afternoon.
            lblGreeting.Text = (hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening") + ", " + user + "!";
            // Selecting Home here gives the navigation a checked toggle from the start.
            btnHome.IsChecked = true;
            ShowStockAlert();
            CheckLicence();
            // UpdateWatcher.Changed is reached through the type, so the window removes its handler
            // when it closes. Otherwise later changes would keep calling ShowUpdate on a closed
            // window and keep that window in memory.
            UpdateWatcher.Changed += ShowUpdate;
            Closed += (s2, e2) => UpdateWatcher.Changed -= ShowUpdate;
            UpdateWatcher.Start();
            // CheckUpdate polls once right away, so the banner does not wait for the first change
            // from the watcher.
            CheckUpdate();
        }

        // ------------------------------------------------------------ module pages

        private void showhidefunction()
        {
            // Each page is shown only when its number matches, so exactly one page is visible for
            // 1 to 5 and none for 0.
            pnlHome.Visible = currentbutton == 1;
            pnlMasters.Visible = currentbutton == 2;
            pnlsale.Visible = currentbutton == 3;
            pnlReport.Visible = currentbutton == 4;
            pnlSettings.Visible = currentbutton == 5;
            // Counts are refreshed on every switch, reflecting the role-based visibility set in
            // MenuTest_Load.
            UpdateSectionCounts();
            // SetPage runs before the reset because it needs the real page number and ignores 0.
            SetPage(currentbutton);
            currentbutton = 0;
        }

        private void btnHome_Click(object sender, RoutedEventArgs e)
        {
            currentbutton = 1;
            showhidefunction();
        }

        private void btnTransac_Click(object sender, RoutedEventArgs e)
        {
            currentbutton = 3;
            showhidefunction();
        }

        private void btnMaster_Click(object sender, RoutedEventArgs e)
        {
            currentbutton = 2;
            showhidefunction();
        }

        private void btnReport_Click_1(object sender, RoutedEventArgs e)
        {
            currentbutton = 4;
            showhidefunction();
        }

        private void btnexit_Click(object sender, RoutedEventArgs e)
        {
            // exiting is set before Shutdown so that the Closing handler, which runs as the window
            // closes, does not ask a second time.
            if (MessageBox.Show(this, "Are you sure you want to exit?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
            {
                exiting = true;
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // On No, the navigation selection returns to Home.
            btnHome.IsChecked = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A close already confirmed by exit or logout passes straight through.
            if (exiting) return;
            // Any other close, such as the title-bar button or Alt+F4, asks first. Yes shuts the
            // whole application down, and No cancels the close.
            if (MessageBox.Show(this, "Are you sure you want to exit?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
            {
                exiting = true;
                System.Windows.Application.Current.Shutdown();
                return;
            }
            e.Cancel = true;
        }

        // ------------------------------------------------------------ transactions

        private void btnKot_Click(object sender, RoutedEventArgs e)
        {
            // The same licence gate guards the KOT, direct, table, complementary, split and
            // counter sale screens.
            if (!LicenceGate.AllowBilling(this)) return;
            new frmKot(0, 0, "").ShowDialog();
        }

        private void btnDirectSale_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenceGate.AllowBilling(this)) return;
            new frmDirectSale(0, 0).ShowDialog();
        }

        private void btnSaleWithTable_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenceGate.AllowBilling(this)) return;
            new frmTableWiseSale(0, 0).ShowDialog();
        }

        private void btnComplementery_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenceGate.AllowBilling(this)) return;
            new frmcomplementrySale().ShowDialog();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenceGate.AllowBilling(this)) return;
            // With Sales.Available26 true, the split screen is SplitBillWindow; otherwise
            // SPLITfrmTableWiseSale opens. Both come after the licence check.
            if (Sales.Available26)
            {
                new SplitBillWindow().ShowDialog();
                return;
            }
            new SPLITfrmTableWiseSale(0, 0).ShowDialog();
        }

        private void button11_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenceGate.AllowBilling(this)) return;
            new TableWiseSplitSale(0, 0).ShowDialog();
        }

        /// <summary>
        /// KOT serve opens without a licence check, unlike the sale screens.
        /// </summary>
        private void button8_Click(object sender, RoutedEventArgs e) { new frmOrderServe().ShowDialog(); }
        private void btnCreditCollection_Click(object sender, RoutedEventArgs e) { new CustomerReceiptWindow(0).ShowDialog(); }
        private void btnSavedBills_Click(object sender, RoutedEventArgs e) { new SavedBillsWindow().ShowDialog(); }
        private void btnOpenKots_Click(object sender, RoutedEventArgs e) { new OpenKotsWindow().ShowDialog(); }
        /// <summary>
        /// The kitchen display is the only screen here opened with Show, so the menu stays usable
        /// while it is open.
        /// </summary>
        private void btnKds_Click(object sender, RoutedEventArgs e) { new KitchenDisplayWindow().Show(); }
        private void btnMoveTable_Click(object sender, RoutedEventArgs e) { new MoveTablesWindow().ShowDialog(); }
        private void btnReservations_Click(object sender, RoutedEventArgs e) { new ReservationsWindow().ShowDialog(); }
        private void btnShift_Click(object sender, RoutedEventArgs e) { new ShiftWindow().ShowDialog(); }
        private void btnPurchaseInv_Click(object sender, RoutedEventArgs e) { new PurchaseWindow().ShowDialog(); }
        private void btnPurchaseOrders_Click(object sender, RoutedEventArgs e) { new PurchaseOrdersWindow().ShowDialog(); }
        private void btnWastage_Click(object sender, RoutedEventArgs e) { new StockAdjustWindow().ShowDialog(); }
        private void btnProduction_Click(object sender, RoutedEventArgs e) { new ProductionWindow().ShowDialog(); }
        private void btnAddRowMaterial_Click(object sender, RoutedEventArgs e) { new frmRawMaterial().ShowDialog(); }

        private void btnStockAlerts_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the alerts screen closes; the banner is then recalculated.
            new StockAlertsWindow().ShowDialog();
            ShowStockAlert();
        }

        private void pnlStockAlert_Click(object sender, MouseButtonEventArgs e) { btnStockAlerts_Click(sender, e); }

        internal void ShowStockAlert()
        {
            // An empty alert string hides the banner; any other text is shown as it is.
            string alert = StockPlus.Alert();
            lblStockAlert.Text = alert;
            pnlStockAlert.Visibility = alert == "" ? Visibility.Collapsed : Visibility.Visible;
        }

        // ------------------------------------------------------------ masters

        private void btnDept_Click(object sender, RoutedEventArgs e) { new frmGroup().ShowDialog(); }
        private void btnItemPur_Click(object sender, RoutedEventArgs e) { new frmItem().ShowDialog(); }
        private void btnserviceCharges_Click(object sender, RoutedEventArgs e) { new frmCompanySetUp().ShowDialog(); }
        private void btnTableNo_Click(object sender, RoutedEventArgs e) { new frmTableMaster().ShowDialog(); }
        private void btnSetBillNo_Click(object sender, RoutedEventArgs e) { new frmBillNo().ShowDialog(); }
        private void btnUnitmaster_Click(object sender, RoutedEventArgs e) { new UnitsWindow().ShowDialog(); }
        private void btnUnits_Click(object sender, RoutedEventArgs e) { new UnitsWindow().ShowDialog(); }
        private void btnRawMaterials_Click(object sender, RoutedEventArgs e) { new RawMaterialsWindow().ShowDialog(); }
        private void btnRecipes_Click(object sender, RoutedEventArgs e) { new RecipeWindow().ShowDialog(); }
        private void btnSuppliers_Click(object sender, RoutedEventArgs e) { new SuppliersWindow().ShowDialog(); }
        private void btnCustomers_Click(object sender, RoutedEventArgs e) { new CustomersWindow().ShowDialog(); }
        private void btnCombos_Click(object sender, RoutedEventArgs e) { new ComboWindow().ShowDialog(); }
        private void btnAddons_Click(object sender, RoutedEventArgs e) { new AddonsWindow().ShowDialog(); }
        private void btnSizes_Click(object sender, RoutedEventArgs e) { new SizesWindow().ShowDialog(); }
        private void btnPriceLists_Click(object sender, RoutedEventArgs e) { new PriceListsWindow().ShowDialog(); }
        private void btnUpi_Click(object sender, RoutedEventArgs e) { new UpiSettingsWindow().ShowDialog(); }
        private void btnMenuHours_Click(object sender, RoutedEventArgs e) { new MenuHoursWindow().ShowDialog(); }
        private void btnOffers_Click(object sender, RoutedEventArgs e) { new OffersWindow().ShowDialog(); }
        private void btnwaiter_Click(object sender, RoutedEventArgs e) { new frmWaiterMaster().ShowDialog(); }
        private void BtnTax_Click(object sender, RoutedEventArgs e) { new frmTax().ShowDialog(); }
        private void BtnRate_Click(object sender, RoutedEventArgs e) { new frmRate().ShowDialog(); }
        private void btnState_Click(object sender, RoutedEventArgs e) { new frmState().ShowDialog(); }
        private void btnHsn_Click(object sender, RoutedEventArgs e) { new frmHSN().ShowDialog(); }
        private void btnDelivaryType_Click(object sender, RoutedEventArgs e) { new frmDevlivaryType().ShowDialog(); }
        private void btnTableReservation_Click(object sender, RoutedEventArgs e) { new frmTabelReservation().ShowDialog(); }
        private void btnPayMethods_Click(object sender, RoutedEventArgs e) { new PaymentMethodsWindow().ShowDialog(); }
        private void btnTerminals_Click(object sender, RoutedEventArgs e) { new TerminalsWindow().ShowDialog(); }
        private void button10_Click(object sender, RoutedEventArgs e) { new frmShopMaster().ShowDialog(); }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // BillStock.Available selects BillNumberWindow. Without it, frmBillNo opens, the same
            // screen that btnSetBillNo always opens.
            if (BillStock.Available)
            {
                new BillNumberWindow().ShowDialog();
                return;
            }
            new frmBillNo().ShowDialog();
        }

        private void btnPrinters_Click(object sender, RoutedEventArgs e)
        {
            // Without PrinterStore.Available, the printers screen does not open and a message is
            // shown instead.
            if (!PrinterStore.Available)
            {
                MessageBox.Show(this, "Printers need database update 9: restart the RetailKey service once.", "PRINTERS");
                return;
            }
            new PrintersWindow().ShowDialog();
        }

        private void btnRoyalityPoint_Click(object sender, RoutedEventArgs e)
        {
            // Sales.Available selects LoyaltySettingsWindow; otherwise frmRoyalityPoint opens.
            if (Sales.Available)
            {
                new LoyaltySettingsWindow().ShowDialog();
                return;
            }
            new frmRoyalityPoint().ShowDialog();
        }

        // ------------------------------------------------------------ reports

        /// <summary>Report tiles that only the administrator sees.</summary>
        private Button[] AdminReportTiles => new Button[] {
            btnRepRefunds, btnRepChanges, btnRepAudit, btnRepSpending, btnRepCredit, btnRepLoyalty, btnRepClosing,
            btnRepStockLedger, btnRepWastage, btnRepPurchase, btnRepSupplier, btnRepRecipe, btnRepOutstanding,
            btnRepCombos, btnRepProduction, btnRepMargin, btnRepAccounts };

        /// <summary>
        /// The report tiles below go through here, opening InventoryReportsWindow on the chosen
        /// kind with 0 as the second argument.
        /// </summary>
        private void Rep(InventoryReportsWindow.Kind k) { new InventoryReportsWindow(k, 0).ShowDialog(); }

        /// <summary>
        /// This tile opens the same window without a preselected kind.
        /// </summary>
        private void btnInvReports_Click(object sender, RoutedEventArgs e) { new InventoryReportsWindow().ShowDialog(); }
        private void btnRepSizes_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.SalesBySize); }
        private void btnRepPriceLists_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.SalesByPriceList); }
        private void btnRepMenuEng_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.MenuEngineering); }
        private void btnRepByHour_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.SalesByHour); }
        private void btnRepKitchen_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.KitchenTimes); }
        private void btnRepCoupons_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Coupons); }
        private void btnRepShifts_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Shifts); }
        private void btnRepCombos_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.ComboSales); }
        private void btnRepProduction_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Production); }
        private void btnRepReservations_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Reservations); }
        private void btnRepMargin_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.ItemMargin); }
        private void btnRepAccounts_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.AccountsExport); }
        private void btnRepRefunds_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Refunds); }
        private void btnRepChanges_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.BillChanges); }
        private void btnRepAudit_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.AuditLog); }
        private void btnRepGaps_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.NumberGaps); }
        private void btnRepDiscounts_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Discounts); }
        private void btnRepPayments_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.PaymentReconciliation); }
        private void btnRepRepeat_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.RepeatCustomers); }
        private void btnRepHistory_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.CustomerHistory); }
        private void btnRepLiability_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.LoyaltyLiability); }
        private void btnRepOutstanding_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Outstanding); }
        private void btnRepTables_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.TableTurnover); }
        private void btnRepSpending_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.CustomerSpending); }
        private void btnRepCredit_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.CustomerBalances); }
        private void btnRepLoyalty_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Loyalty); }
        private void btnRepClosing_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.ClosingStock); }
        private void btnRepStockLedger_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.StockLedger); }
        private void btnRepWastage_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.Wastage); }
        private void btnRepPurchase_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.PurchaseRegister); }
        private void btnRepSupplier_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.SupplierBalances); }
        private void btnRepRecipe_Click(object sender, RoutedEventArgs e) { Rep(InventoryReportsWindow.Kind.RecipeCosts); }

        private void btnCloseDay_Click(object sender, RoutedEventArgs e)
        {
            // A non-null DayClose result for today means the day is already closed, so the message
            // is shown instead of opening the close again.
            if (Reports.DayClose(DateTime.Today) != null)
            {
                MessageBox.Show(this, "Today is already closed. Its totals are in SALES, STOCK & SUPPLIER REPORTS.", "Close day");
                return;
            }
            new DayCloseWindow(DateTime.Today).ShowDialog();
        }

        private void btnSaleReport_Click(object sender, RoutedEventArgs e) { new frmSaleRegister().ShowDialog(); }
        private void btnitemsaleregister_Click(object sender, RoutedEventArgs e) { new frmItemwiseSaleRegister().ShowDialog(); }
        private void btntablewisesale_Click(object sender, RoutedEventArgs e) { new frmTablewiseSaleRegister().ShowDialog(); }
        private void btnItemsaletable_Click(object sender, RoutedEventArgs e) { new frmItemsaleTablewise().ShowDialog(); }
        private void btnDailysaleregister_Click(object sender, RoutedEventArgs e) { new frmDailySaleRegister().ShowDialog(); }
        private void btnMonthlysaleregister_Click(object sender, RoutedEventArgs e) { new frmMonthlySaleRegister().ShowDialog(); }
        private void btnDailyItemwisesale_Click(object sender, RoutedEventArgs e) { new frmDailyItemwiseSaleRegister().ShowDialog(); }
        private void btndailytablewisesale_Click(object sender, RoutedEventArgs e) { new frmDailyTablewiseSaleRegister().ShowDialog(); }
        private void btndaliywaitersale_Click(object sender, RoutedEventArgs e) { new frmDailyWaiterwiseSaleRegister().ShowDialog(); }
        private void btnDailyDirectsale_Click(object sender, RoutedEventArgs e) { new frmDailyDirectsale().ShowDialog(); }
        private void btnDailyKot_Click(object sender, RoutedEventArgs e) { new frmDailyKOTREPORT().ShowDialog(); }
        private void btnroyalityreport_Click(object sender, RoutedEventArgs e) { new frmCstRoyalityRpt().ShowDialog(); }
        private void button3_Click(object sender, RoutedEventArgs e) { new INVENTORY().ShowDialog(); }
        private void button4_Click(object sender, RoutedEventArgs e) { new PURCHASE().ShowDialog(); }
        private void button5_Click(object sender, RoutedEventArgs e) { new frmMonthlySaleGST().ShowDialog(); }
        private void button6_Click(object sender, RoutedEventArgs e) { new CASHfrmMonthlySaleRegister().ShowDialog(); }
        private void button7_Click(object sender, RoutedEventArgs e) { new CREDITfrmMonthlySaleRegister().ShowDialog(); }
        private void button9_Click(object sender, RoutedEventArgs e) { new frmDateWisekotReport().ShowDialog(); }

        // ------------------------------------------------------------ settings

        private void btnUsers_Click(object sender, RoutedEventArgs e) { new UsersWindow().ShowDialog(); }
        private void btnManagerPins_Click(object sender, RoutedEventArgs e) { new ManagerPinsWindow().ShowDialog(); }
        private void btnMessages_Click(object sender, RoutedEventArgs e) { new MessagesWindow().ShowDialog(); }
        private void btnTakeAway_Click(object sender, RoutedEventArgs e) { new frmDeleteMonthlySaleRegister().ShowDialog(); }
        private void btnAppearance_Click(object sender, RoutedEventArgs e) { new AppearanceWindow { Owner = this }.ShowDialog(); }

        private void btnBackupRestore_Click(object sender, RoutedEventArgs e)
        {
            new frmBackupRestore().ShowDialog();
            // The backup warning is rechecked after the backup screen closes, so a fresh backup
            // can hide it.
            CheckBackupAge();
        }

        private void btnLicence_Click(object sender, RoutedEventArgs e)
        {
            new LicenceWindow { Owner = this }.ShowDialog();
            // The licence banner is read again after the licence screen closes.
            CheckLicence();
        }

        private void btnSoftwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            new SoftwareUpdateWindow { Owner = this }.ShowDialog();
            // The update banner is polled again after the update screen closes.
            CheckUpdate();
        }

        // ------------------------------------------------------------ clock and banners

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Time and date use the current culture's long formats and refresh on every tick.
            label5.Text = DateTime.Now.ToLongTimeString();
            label6.Text = DateTime.Now.ToLongDateString();
        }

        private void pnlTrial_Click(object sender, MouseButtonEventArgs e)
        {
            // Only LoginAutoID 4 can open the licence screen from the banner; for other logins,
            // CheckLicence appends text telling them to ask the administrator.
            if (ClsUtility.LoginAutoID == 4) btnLicence_Click(sender, e);
        }

        internal async Task CheckLicence()
        {
            try
            {
                // The status is fetched on a worker thread, and the await returns to the UI thread
                // before any banner property is set.
                LicenceStatus status = await Task.Run(() => GatewayClient.Call(g => g.GetLicenceStatus()));
                // The banner shows for any state other than "Licensed", and also for a licensed
                // copy whose AmcExpired is set.
                bool show = status.State != "Licensed" || status.AmcExpired;
                lblTrial.Text = status.State == "Licensed"
                    ? status.Message
                    : status.Message + (ClsUtility.LoginAutoID == 4 ? " Click to open LICENCE." : " Ask the administrator.");
                // Billing blocked gives DangerSoftBrush. Billing allowed in "Trial" with 3 or
                // fewer days left gives WarningSoftBrush, and anything else allowed gives
                // InfoSoftBrush. A trial with 2 days left is a warning; one with 10 days left is
                // info.
                pnlTrial.SetResourceReference(Border.BackgroundProperty,
                    status.BillingAllowed
                        ? (status.DaysLeft <= 3 && status.State == "Trial" ? "WarningSoftBrush" : "InfoSoftBrush")
                        : "DangerSoftBrush");
                pnlTrial.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // Any failure, including an unreachable server, hides the banner.
                pnlTrial.Visibility = Visibility.Collapsed;
            }
        }

        private void pnlUpdate_Click(object sender, MouseButtonEventArgs e)
        {
            // The update banner opens the update screen for LoginAutoID 4, or for anyone when the
            // last status the watcher saw shows this PC behind the server.
            if (ClsUtility.LoginAutoID == 4 || UpdateWatcher.ThisPcBehind(UpdateWatcher.Last))
                btnSoftwareUpdate_Click(sender, e);
        }

        internal async Task CheckUpdate()
        {
            // A null status leaves the banner as it was.
            SoftwareUpdateStatus status = await UpdateWatcher.Poll();
            if (status != null) ShowUpdate(status);
        }

        /// <summary>
        /// Also the UpdateWatcher.Changed handler. Branches are checked in order and the first
        /// match sets the text: a required update for this PC, an announced or waiting update, a
        /// scheduled one with a date, then for LoginAutoID 4 a failure or a ready update that is
        /// not deferred, and last a PC behind the server. When nothing matches, the text stays null
        /// and the banner is hidden.
        /// </summary>
        internal void ShowUpdate(SoftwareUpdateStatus s)
        {
            bool admin = ClsUtility.LoginAutoID == 4;
            string text = null;
            string brush = "InfoSoftBrush";
            if (UpdateWatcher.ThisPcMustUpdate(s))
            {
                text = "This PC must be updated to version " + s.InstalledVersion + " to work with the server. Click to update.";
                brush = "DangerSoftBrush";
            }
            else if (s.Phase == "Announced" || s.Phase == "Waiting")
            {
                text = s.Message;
                brush = "WarningSoftBrush";
            }
            else if (s.Phase == "Scheduled" && s.ScheduledFor.HasValue)
            {
                // A scheduled update keeps the default InfoSoftBrush, and the click hint is added
                // only for LoginAutoID 4. "Scheduled" without a date falls through to the later
                // checks.
                text = $"Software update {s.AvailableVersion} is planned for {s.ScheduledFor.Value:dd/MM/yyyy HH:mm}."
                    + (admin ? " Click to change." : "");
            }
            else if (admin && s.Phase == "Failed")
            {
                text = s.Message + " Click for details.";
                brush = "DangerSoftBrush";
            }
            else if (admin && s.AvailableVersion.Length > 0 && s.Ready && !s.DeferredUntil.HasValue)
            {
                text = $"Version {s.AvailableVersion} of RetailKey Dine is ready to install{(s.Mandatory ? " (required)" : "")}. Click to choose when.";
                // A required update gets WarningSoftBrush; an optional one gets InfoSoftBrush.
                brush = s.Mandatory ? "WarningSoftBrush" : "InfoSoftBrush";
            }
            else if (UpdateWatcher.ThisPcBehind(s))
            {
                text = "Version " + s.InstalledVersion + " is on the server PC. Click to update this PC.";
            }
            lblUpdate.Text = text ?? "";
            // The brush is applied even while the banner is hidden, so it is already correct when
            // text next appears.
            pnlUpdate.SetResourceReference(Border.BackgroundProperty, brush);
            pnlUpdate.Visibility = text != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void pnlBackupWarning_Click(object sender, MouseButtonEventArgs e) { btnBackupRestore_Click(sender, e); }

        internal async Task CheckBackupAge()
        {
            try
            {
                BackupOverview overview = await Task.Run(() => GatewayClient.Call(g => g.GetBackupOverview()));
                // A backup counts as old when none has succeeded or the last success is more than
                // two days ago. One made 3 days ago (72 hours) shows the warning with its date;
                // one from yesterday leaves the warning hidden.
                bool old = !overview.LastSuccess.HasValue || DateTime.Now - overview.LastSuccess.Value > TimeSpan.FromDays(2);
                lblBackupWarning.Text = !overview.LastSuccess.HasValue
                    ? "No backup has been made yet. Click to back up now."
                    : "The last backup is from " + overview.LastSuccess.Value.ToString("dd/MM/yyyy") + ". Click to back up now.";
                pnlBackupWarning.Visibility = old ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // Any failure to read the overview hides the warning.
                pnlBackupWarning.Visibility = Visibility.Collapsed;
            }
        }
    }
}
