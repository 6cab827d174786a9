/*
 * Lets the user pick a report, a date range and, for some reports, a supplier, raw material or
 * customer, then builds that report and draws its title, summary pairs, optional bar chart and
 * tables into a scrolling panel. The Names table fixes both the order of the report combo box and
 * the mapping from its selected index back to a Kind. OnLoad lays out the controls, applies the
 * starting report and party, and shows it. Changing the report refills the party list. The last
 * built report is kept for CSV export, and closing a day runs its dialog before showing that day's
 * sales summary.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// All the reports: sales, tax, deleted bills, purchases, supplier and stock
/// ledgers, stock and valuation, customers, and the audit log. Each report
/// exports to CSV.
/// </summary>
public sealed class InventoryReportsWindow : InvWindow
{
    /// <summary>
    /// The order here is not what the user sees; Names sets that. ShowReport maps each value to its
    /// builder, and AuditLog is reached through the switch's default arm.
    /// </summary>
    public enum Kind
    {
        DaySummary, Deleted, PurchaseRegister, SupplierLedger, SupplierBalances,
        StockLedger, ClosingStock, RecipeCosts, AuditLog, CustomerLedger,
        CustomerBalances, CustomerSpending, Loyalty, Refunds, BillChanges,
        Wastage, NumberGaps, Discounts, PaymentReconciliation, RepeatCustomers,
        CustomerHistory, LoyaltyLiability, TableTurnover, Outstanding,
        ComboSales, Production, Reservations, ItemMargin, AccountsExport,
        SalesBySize, SalesByPriceList, Shifts, MenuEngineering, SalesByHour,
        KitchenTimes, Coupons
    }

    /// <summary>
    /// Index i of the report combo box is Names[i], because OnLoad adds these names in this order
    /// and nothing else. Reordering entries changes the list, and Selected keeps working as long as
    /// no other items are added to the combo box.
    /// </summary>
    private static readonly (Kind Kind, string Name)[] Names =
    {
        (Kind.DaySummary, "Sales summary (items, categories, tax, order type, payment, tables, cashiers, bills)"),
        (Kind.Deleted, "Deleted bills (voids)"),
        (Kind.PurchaseRegister, "Purchase register"),
        (Kind.SupplierLedger, "Supplier ledger"),
        (Kind.SupplierBalances, "Supplier balances"),
        (Kind.StockLedger, "Stock ledger"),
        (Kind.ClosingStock, "Closing stock and valuation"),
        (Kind.RecipeCosts, "Recipe cost per serving"),
        (Kind.CustomerSpending, "Customer-wise spending (bills, amount, owed, points)"),
        (Kind.CustomerBalances, "Customer credit balances (what each customer owes)"),
        (Kind.CustomerLedger, "Customer ledger (credit bills and payments received)"),
        (Kind.Loyalty, "Loyalty points (earned, used, taken back)"),
        (Kind.Refunds, "Refunds"),
        (Kind.BillChanges, "Changed bills (before and after)"),
        (Kind.Wastage, "Wastage and stock-count corrections"),
        (Kind.AuditLog, "Audit log"),
        (Kind.NumberGaps, "Bill number gaps (numbers on no bill, with the reason)"),
        (Kind.Discounts, "Discounts and complimentary bills"),
        (Kind.PaymentReconciliation, "Payment reconciliation (modes, credit collected, refunds)"),
        (Kind.RepeatCustomers, "Repeat customers"),
        (Kind.CustomerHistory, "Customer purchase history"),
        (Kind.LoyaltyLiability, "Loyalty liability (points held and their value)"),
        (Kind.TableTurnover, "Table occupancy and turnover"),
        (Kind.Outstanding, "Outstanding by invoice and collections (what each credit bill still owes)"),
        (Kind.ComboSales, "Combo sales: components, revenue split and margin"),
        (Kind.Production, "Finished items: production, sales and wastage"),
        (Kind.Reservations, "Reservations: bookings, covers, no-shows, occupancy by hour"),
        (Kind.ItemMargin, "Item-wise margin (sales less recipe cost)"),
        (Kind.SalesBySize, "Sales by product and size"),
        (Kind.SalesByPriceList, "Sales by price list (occasion and happy-hour prices)"),
        (Kind.Shifts, "Shifts: cashier, sales, expected and counted cash, handover"),
        (Kind.MenuEngineering, "Menu engineering: stars, plowhorses, puzzles and dogs"),
        (Kind.SalesByHour, "Sales by hour of the day (chart and heat map)"),
        (Kind.KitchenTimes, "Kitchen times: minutes from fired to ready, by station"),
        (Kind.Coupons, "Coupons and offers: bills and discount given"),
        (Kind.AccountsExport, "Accounts export for the accountant / Tally (vouchers, writes the files to Documents)")
    };

    private readonly ComboBox _report;
    /// <summary>
    /// Holds Supplier, RawItem or Customer objects depending on the report, and shows each by its
    /// Name property.
    /// </summary>
    private readonly ComboBox _party;
    private readonly DatePicker _from;
    private readonly DatePicker _to;
    private readonly StackPanel _body;
    /// <summary>
    /// Starting report and party id from the constructor, applied in OnLoad once the lists are
    /// filled; a party of 0 selects none.
    /// </summary>
    private readonly Kind _start;
    private readonly int _startParty;

    /// <summary>
    /// Report last produced by ShowReport; Export writes this one and does nothing while it is
    /// null.
    /// </summary>
    private Report? _current;

    /// <summary>
    /// Opens on the sales summary with no party chosen.
    /// </summary>
    public InventoryReportsWindow()
        : this(Kind.DaySummary, 0)
    {
    }

    /// <summary>
    /// Controls are only created here, with both dates set to today; they are placed and filled in
    /// OnLoad.
    /// </summary>
    public InventoryReportsWindow(Kind start, int party)
        : base("SALES, STOCK & SUPPLIER REPORTS", "Reports that reconcile sales, tax, payments, purchases and stock", "\uE9F9", 1300, 860)
    {
        _report = new ComboBox { MinHeight = 40, MinWidth = 420 };
        _party = new ComboBox { MinHeight = 40, MinWidth = 220, DisplayMemberPath = "Name" };
        _from = new DatePicker { SelectedDate = DateTime.Today, MinHeight = 40 };
        _to = new DatePicker { SelectedDate = DateTime.Today, MinHeight = 40 };
        _body = new StackPanel();

        _start = start;
        _startParty = party;
    }

    protected override void OnLoad()
    {
        foreach (var r in Names)
        {
            _report.Items.Add(r.Name);
        }

        // Hooked before SelectedIndex is set below, so that selection fires FillParty and the
        // party list exists before the starting party is looked up.
        _report.SelectionChanged += (_, _) => FillParty();

        var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        filter.Children.Add(_report);
        filter.Children.Add(new TextBlock { Text = "  From ", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(_from);
        filter.Children.Add(new TextBlock { Text = " to ", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(_to);
        filter.Children.Add(new TextBlock { Text = "  ", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(_party);
        var showButton = Btn("_Show", ShowReport, "PrimaryButton", 100);
        showButton.Margin = new Thickness(10, 0, 0, 0);
        filter.Children.Add(showButton);
        filter.Children.Add(Btn("_Export CSV", Export, null, 120));
        filter.Children.Add(Btn("Close _day...", CloseDay, "SuccessButton", 130));

        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(filter, Dock.Top);
        root.Children.Add(filter);
        root.Children.Add(Card(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        Content = root;

        // If the starting Kind were not in Names, FindIndex returns -1, nothing is selected and
        // Selected falls back to the first entry.
        _report.SelectedIndex = Array.FindIndex(Names, n => n.Kind == _start);

        if (_startParty != 0)
        {
            // Only Supplier and Customer ids are matched. A stock ledger start keeps the "All raw
            // materials" entry that FillParty selected.
            _party.SelectedItem = _party.Items.Cast<object>().FirstOrDefault(p => p is Supplier s && s.Id == _startParty || p is Customer c && c.Id == _startParty);
        }

        ShowReport();
    }

    /// <summary>
    /// Math.Max turns an index of -1 (no selection) into 0, so Selected then means DaySummary.
    /// </summary>
    private Kind Selected => Names[Math.Max(0, _report.SelectedIndex)].Kind;

    /// <summary>
    /// Rebuilds the party list for the current report and hides the box when that report takes no
    /// party. For example, switching from supplier ledger to purchase register empties and
    /// collapses it.
    /// </summary>
    private void FillParty()
    {
        _party.Items.Clear();

        if (Selected == Kind.SupplierLedger)
        {
            foreach (var s in Stock.Suppliers(false))
            {
                _party.Items.Add(s);
            }
        }

        if (Selected == Kind.StockLedger)
        {
            // A placeholder with id 0 stands for every raw material; ShowReport passes its id 0
            // straight to the stock ledger.
            _party.Items.Add(new RawItem(0, "All raw materials", ""));
            foreach (var raw in Stock.RawItems())
            {
                _party.Items.Add(raw);
            }
        }

        if (Selected == Kind.CustomerLedger || Selected == Kind.CustomerHistory)
        {
            foreach (var c in Sales.Customers(""))
            {
                _party.Items.Add(c);
            }
        }

        _party.Visibility = _party.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_party.Items.Count > 0)
        {
            _party.SelectedIndex = 0;
        }
    }

    private void ShowReport()
    {
        // An empty date picker counts as today.
        var from = _from.SelectedDate ?? DateTime.Today;
        var to = _to.SelectedDate ?? DateTime.Today;

        Run(() =>
        {
            // Equal dates are allowed and mean a single day.
            if (to < from)
            {
                throw new InventoryException("The end date is before the start date.");
            }

            // The supplier ledger, customer ledger and customer history reports throw with a
            // prompt when no party is chosen, while the stock ledger uses 0 (all raw materials)
            // instead. Customer spending uses the Reports26 builder when Sales.Available26 is
            // true, and otherwise uses Reports.CustomerSpendingReport. Accounts export writes its
            // files into a Documents subfolder and shows the third element of its result.
            _current = Selected switch
            {
                Kind.DaySummary => Reports.DaySummary(from, to),
                Kind.Deleted => Reports.Deleted(from, to),
                Kind.PurchaseRegister => Reports.PurchaseRegister(from, to),
                Kind.SupplierLedger => Reports.SupplierLedger((_party.SelectedItem as Supplier ?? throw new InventoryException("Choose the supplier.")).Id, from, to),
                Kind.SupplierBalances => Reports.SupplierBalances(),
                Kind.StockLedger => Reports.StockLedger((_party.SelectedItem as RawItem)?.Id ?? 0, from, to),
                Kind.ClosingStock => Reports.ClosingStock(to),
                Kind.RecipeCosts => Reports.RecipeCosts(),
                Kind.CustomerLedger => Reports.CustomerLedger((_party.SelectedItem as Customer ?? throw new InventoryException("Choose the customer.")).Id, from, to),
                Kind.CustomerBalances => Reports.CustomerBalances(),
                Kind.CustomerSpending => Sales.Available26 ? Reports26.CustomerSpending(from, to) : Reports.CustomerSpendingReport(from, to),
                Kind.NumberGaps => Reports26.NumberGaps(),
                Kind.Discounts => Reports26.DiscountsAndComplimentary(from, to),
                Kind.PaymentReconciliation => Reports26.PaymentReconciliation(from, to),
                Kind.RepeatCustomers => Reports26.RepeatCustomers(from, to),
                Kind.CustomerHistory => Reports26.CustomerHistory((_party.SelectedItem as Customer ?? throw new InventoryException("Choose the customer.")).Id, from, to),
                Kind.LoyaltyLiability => Reports26.LoyaltyLiability(),
                Kind.TableTurnover => Reports26.TableTurnover(from, to),
                Kind.Outstanding => Reports26.OutstandingByInvoice(from, to),
                Kind.ComboSales => Reports30.ComboSales(from, to),
                Kind.Production => Reports30.ProductionVsSales(from, to),
                Kind.Reservations => Reservations.Report(from, to),
                Kind.ItemMargin => Reports30.ItemMargin(from, to),
                Kind.AccountsExport => AccountsExport.Export(from, to, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RetailKey Dine exports")).Item3,
                Kind.SalesBySize => Variants.SalesBySize(from, to),
                Kind.SalesByPriceList => PriceLists.SalesByList(from, to),
                Kind.Shifts => Shifts.ShiftReport(from, to),
                Kind.MenuEngineering => StockPlus.MenuEngineering(from, to),
                Kind.SalesByHour => StockPlus.SalesByHour(from, to),
                Kind.KitchenTimes => Kitchen.KitchenTimes(from, to),
                Kind.Coupons => Reach.CouponReport(from, to),
                Kind.Loyalty => Reports.LoyaltyReport(from, to),
                Kind.Refunds => Reports.Refunds(from, to),
                Kind.BillChanges => Reports.BillChanges(from, to),
                Kind.Wastage => Reports.Wastage(from, to),
                _ => Reports.AuditLog(from, to)
            };

            // Reached only when the builder returned, so a thrown error leaves the previous screen
            // in place.
            Render(_current);
        });
    }

    /// <summary>
    /// Clears the body first, so each Show replaces the last report instead of adding to it.
    /// </summary>
    private void Render(Report r)
    {
        _body.Children.Clear();
        _body.Children.Add(H2(r.Title));

        // Day closing note: does this day carry a close.
        if (Selected == Kind.DaySummary)
        {
            // The close note appears only when the range is one day. From and to on the same date
            // query DayClose for it, while a range of several days shows no note.
            var day = _from.SelectedDate ?? DateTime.Today;
            if (day == (_to.SelectedDate ?? DateTime.Today))
            {
                var closing = Reports.DayClose(day);
                if (closing is not null)
                {
                    // Expected cash is computed here as opening cash plus cash taken. The
                    // difference is read from the stored close, not recomputed from these figures.
                    _body.Children.Add(Caption($"Day closed at {Convert.ToDateTime(closing["ClosedAt"]):dd/MM/yyyy HH:mm} by {closing["UserName"]}: {closing["Bills"]} bills, total {Stock.Money(Db.Dec(closing["Total"]))}, " +
                        $"cash expected {Stock.Money(Db.Dec(closing["OpeningCash"]) + Db.Dec(closing["Cash"]))}, counted {Stock.Money(Db.Dec(closing["CountedCash"]))}, difference {Stock.Money(Db.Dec(closing["Difference"]))}."));
                }
            }
        }

        var panel = new Grid { Margin = new Thickness(0, 4, 0, 12) };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(460) });
        var row = 0;
        // Each summary pair becomes one grid row: a wrapping label and a bold, right-aligned value
        // on the same row index.
        foreach (var (label, value) in r.Summary)
        {
            panel.RowDefinitions.Add(new RowDefinition());
            var labelText = new TextBlock { Text = label, Margin = new Thickness(0, 2, 12, 2), TextWrapping = TextWrapping.Wrap };
            var valueText = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 2, 0, 2) };
            System.Windows.Controls.Grid.SetRow(labelText, row);
            System.Windows.Controls.Grid.SetRow(valueText, row);
            System.Windows.Controls.Grid.SetColumn(valueText, 1);
            panel.Children.Add(labelText);
            panel.Children.Add(valueText);
            row++;
        }
        _body.Children.Add(panel);

        // Bar chart for reports that carry one.
        if (r.Chart.Count > 0)
        {
            // Bars are scaled to the largest value, with a floor of 1 so an all-zero chart does
            // not divide by zero. Values 50 and 200 give widths of 105 and 420. Zero or negative
            // values still get the 2-unit minimum sliver.
            var maximum = Math.Max(1m, r.Chart.Max(c => c.Value));
            foreach (var (label, value) in r.Chart)
            {
                var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                bar.Children.Add(new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center });
                var rect = new System.Windows.Shapes.Rectangle { Height = 16, Width = Math.Max(2, (double)(value / maximum) * 420), RadiusX = 3, RadiusY = 3, VerticalAlignment = VerticalAlignment.Center };
                // A resource reference, so the bar colour follows the current AccentBrush.
                rect.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "AccentBrush");
                bar.Children.Add(rect);
                bar.Children.Add(new TextBlock { Text = "  " + Stock.Money(value), VerticalAlignment = VerticalAlignment.Center });
                _body.Children.Add(bar);
            }
        }

        // Each table gets its own caption and a grid bound to its default view. The 420 height cap
        // keeps several tables inside the outer scroll viewer.
        foreach (var (title, table) in r.Tables)
        {
            var caption = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 10, 0, 4) };
            _body.Children.Add(caption);
            var grid = Grid(true);
            grid.ItemsSource = table.DefaultView;
            grid.MaxHeight = 420;
            grid.MinHeight = 0;
            _body.Children.Add(grid);
        }
    }

    /// <summary>
    /// Saves the last shown report as CSV in a Documents subfolder, named after the selected Kind
    /// plus a timestamp to the second, then reports the path.
    /// </summary>
    private void Export()
    {
        if (_current is null)
        {
            return;
        }

        Run(() =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RetailKey Dine Reports");
            // Creates the folder on first export and does nothing if it already exists.
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, $"{Selected}_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
            // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs recognise the
            // file as UTF-8.
            File.WriteAllText(file, _current.ToCsv(), new System.Text.UTF8Encoding(true));
            MessageBox.Show(this, "Saved: " + file, Title);
        });
    }

    /// <summary>
    /// Close the selected day unless it is already closed, then show its sales summary.
    /// </summary>
    private void CloseDay()
    {
        // The end date is the day to close, not the start date.
        var day = _to.SelectedDate ?? DateTime.Today;
        var existing = Reports.DayClose(day);
        if (existing is not null)
        {
            MessageBox.Show(this, $"{day:dd/MM/yyyy} is already closed (at {Convert.ToDateTime(existing["ClosedAt"]):HH:mm} by {existing["UserName"]}). Its totals are shown in the sales summary.", Title);
            return;
        }

        // The dialog's result is ignored. Afterwards the range is set to that day and the first
        // report (the sales summary) is selected, so the closing note appears if a close was
        // recorded.
        new DayCloseWindow(day).ShowDialog();
        _from.SelectedDate = day;
        _to.SelectedDate = day;
        _report.SelectedIndex = 0;
        ShowReport();
    }
}
