/*
 * Drives a WPF window for entering supplier invoices. OnLoad loads raw items and suppliers, then
 * builds a header, the line editor, charges and notes, action buttons and a date-filtered invoice
 * list. ShowDoc copies a PurchaseDoc into the controls and enables or disables them by its Status.
 * Read does the reverse and builds a new PurchaseDoc from the controls. Every action goes through
 * Inventory.Stock, reloads the stored document by id, then calls ShowDoc and ReloadList.
 * ShowTotals runs Read again whenever the lines or other charges change.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

/// <summary>
/// Purchase (supplier invoice) entry: add lines, post to add the quantities to stock and
/// the invoice amount to the creditor balance, or cancel a posted invoice.
/// </summary>
public sealed class PurchaseWindow : InvWindow
{
    private readonly Controls.TypeAssistBox _supplier = new();
    /// <summary>
    /// Starts as Suppliers(true). ShowDoc may append a supplier from Suppliers(false) so that an
    /// old invoice can still show its supplier; the list is then re-sent to the TypeAssistBox.
    /// </summary>
    private List<Inventory.Supplier> _suppliers = new();
    private readonly TextBox _invoice = new() { MaxLength = 50 };
    private readonly TextBox _other = new() { Text = "0" };
    private readonly TextBox _notes = new() { MaxLength = 200 };
    private readonly DatePicker _date = new() { SelectedDate = DateTime.Today, MinHeight = 40 };
    private readonly RadioButton _credit = new() { Content = "Credit (pay later)", IsChecked = true, GroupName = "pt", Margin = new Thickness(0, 0, 16, 0) };
    private readonly RadioButton _cash = new() { Content = "Paid in cash now", GroupName = "pt" };
    private readonly ObservableCollection<EditLine> _lines = new();
    private readonly TextBlock _status = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBlock _totals = new() { FontSize = 15, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid _list = Grid(readOnly: true);
    private readonly DatePicker _from = new() { SelectedDate = DateTime.Today.AddDays(-30), MinHeight = 36 };
    private readonly DatePicker _to = new() { SelectedDate = DateTime.Today, MinHeight = 36 };
    private readonly Panel _editPanel = new StackPanel();
    /// <summary>
    /// _entry and the four buttons are created in OnLoad and must exist before the first ShowDoc
    /// call, because ShowDoc sets their ReadOnly and IsEnabled.
    /// </summary>
    private LineEntry _entry = null!;
    private Button _save = null!, _post = null!, _cancel = null!, _delete = null!;

    /// <summary>
    /// Read and the stockUnitOf callback match line items against this list by exact name, so a
    /// line whose item text differs in any way matches no raw item.
    /// </summary>
    private List<Inventory.RawItem> _raws = new();
    /// <summary>
    /// Read copies this document's Id into every new PurchaseDoc it builds. Cancel and DeleteDraft
    /// act on this Id directly.
    /// </summary>
    private Inventory.PurchaseDoc _doc = new();

    public PurchaseWindow() : base("PURCHASE", "Supplier invoices: draft, post to stock, cancel", "\uE7BF", 1300, 820) { }

    /// <summary>
    /// Order matters here: _raws must be loaded before LineEntry is built, and the buttons must
    /// exist before ShowDoc(new) at the end of the method.
    /// </summary>
    protected override void OnLoad()
    {
        _raws = Inventory.Stock.RawItems();
        _suppliers = Inventory.Stock.Suppliers(true);
        _supplier.SetItems(_suppliers, x => x.Name);

        _entry = new LineEntry(_lines,
            _raws.Select(r => r.Name),
            Inventory.Units.All().Where(u => u.Known).Select(u => u.Name),
            stockUnitOf: n => _raws.FirstOrDefault(r => r.Name == n)?.UnitName, purchase: true);
        // ObservableCollection raises this only when lines are added, removed or cleared. Editing
        // a field inside an existing EditLine does not refresh the totals through this handler.
        _lines.CollectionChanged += (_, _) => ShowTotals();

        var head = new Grid();
        for (var i = 0; i < 3; i++) head.ColumnDefinitions.Add(new ColumnDefinition());
        void Cell(int col, string label, UIElement c)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            sp.Children.Add(Label(label));
            sp.Children.Add(c);
            System.Windows.Controls.Grid.SetColumn(sp, col);
            head.Children.Add(sp);
        }
        Cell(0, "SUPPLIER", _supplier);
        Cell(1, "SUPPLIER'S INVOICE NO", _invoice);
        Cell(2, "INVOICE DATE", _date);

        var pay = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 12, 0, 6) };
        pay.Children.Add(_credit);
        pay.Children.Add(_cash);

        _editPanel.Children.Add(_status);
        _editPanel.Children.Add(head);
        _editPanel.Children.Add(pay);
        _editPanel.Children.Add(_entry);
        var misc = new Grid();
        misc.ColumnDefinitions.Add(new ColumnDefinition());
        misc.ColumnDefinitions.Add(new ColumnDefinition());
        var othSp = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        othSp.Children.Add(Label("OTHER CHARGES (freight ...; owed to the supplier, not added to stock value)"));
        othSp.Children.Add(_other);
        var noteSp = new StackPanel();
        noteSp.Children.Add(Label("NOTE"));
        noteSp.Children.Add(_notes);
        System.Windows.Controls.Grid.SetColumn(noteSp, 1);
        misc.Children.Add(othSp);
        misc.Children.Add(noteSp);
        _editPanel.Children.Add(misc);
        // Totals are recalculated on every keystroke in the other-charges box.
        _other.TextChanged += (_, _) => ShowTotals();
        _editPanel.Children.Add(_totals);

        _save = Btn("_Save draft (Ctrl+S)", SaveDraft, "InfoButton", 170);
        _post = Btn("_Post to stock", Post, "PrimaryButton", 150);
        _cancel = Btn("Cancel _invoice", Cancel, "DangerButton", 150);
        _delete = Btn("_Delete draft", DeleteDraft, null, 130);
        _editPanel.Children.Add(Bar(Btn("_New", () => ShowDoc(new Inventory.PurchaseDoc()), null, 110),
            _save, _post, _cancel, _delete));

        var listPanel = new DockPanel();
        var h2l = H2("Invoices");
        DockPanel.SetDock(h2l, Dock.Top);
        listPanel.Children.Add(h2l);
        var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        range.Children.Add(_from);
        range.Children.Add(new TextBlock { Text = " to ", VerticalAlignment = VerticalAlignment.Center });
        range.Children.Add(_to);
        var show = Btn("Show", ReloadList, null, 110);
        show.Margin = new Thickness(8, 0, 0, 0);
        show.MinWidth = 70;
        range.Children.Add(show);
        DockPanel.SetDock(range, Dock.Top);
        listPanel.Children.Add(range);
        var hint = Caption("Double-click an invoice to open it.");
        DockPanel.SetDock(hint, Dock.Bottom);
        listPanel.Children.Add(hint);
        listPanel.Children.Add(_list);
        // Only a selected DataRowView opens an invoice, so a double-click with no row selected
        // does nothing. The document is loaded by its ID column inside Run.
        _list.MouseDoubleClick += (_, _) =>
        {
            if (_list.SelectedItem is System.Data.DataRowView r)
                Run(() => ShowDoc(Inventory.Stock.LoadPurchase((int)r["ID"])));
        };

        var grid = new Grid { Margin = new Thickness(20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.7, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(Card(new ScrollViewer { Content = _editPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        var listCard = Card(listPanel);
        System.Windows.Controls.Grid.SetColumn(listCard, 2);
        grid.Children.Add(listCard);
        Content = grid;
        // The window starts on a blank document, and the list shows the default range of the last
        // 30 days up to today.
        ShowDoc(new Inventory.PurchaseDoc());
        ReloadList();
        KeyGesture(System.Windows.Input.Key.S, SaveDraft);
        _supplier.Focus();
    }

    /// <summary>
    /// If either date picker is cleared, today is used in its place.
    /// </summary>
    private void ReloadList() => Run(() => _list.ItemsSource = Inventory.Stock
        .PurchaseList(_from.SelectedDate ?? DateTime.Today, _to.SelectedDate ?? DateTime.Today).DefaultView);

    private void ShowDoc(Inventory.PurchaseDoc doc)
    {
        _doc = doc;
        var sup = _suppliers.FirstOrDefault(s => s.Id == doc.SupplierId);
        // SupplierId 0 means no supplier is set. In that case Choose receives null and no lookup
        // in the wider supplier list is made.
        if (sup == null && doc.SupplierId != 0)
        {
            // A retired supplier still needs to show on its old invoices.
            sup = Inventory.Stock.Suppliers(false).FirstOrDefault(x => x.Id == doc.SupplierId);
            if (sup != null) { _suppliers.Add(sup); _supplier.SetItems(_suppliers, x => x.Name); }
        }
        _supplier.Choose(sup);
        _invoice.Text = doc.InvoiceNo;
        _date.SelectedDate = doc.InvoiceDate;
        _credit.IsChecked = doc.Credit;
        _cash.IsChecked = !doc.Credit;
        _other.Text = Fmt(doc.OtherCharges);
        _notes.Text = doc.Notes;
        _lines.Clear();
        // EditLine holds text, so the numbers are formatted through Fmt. Read parses them back
        // with EditLine.Dec.
        foreach (var l in doc.Lines)
            _lines.Add(new EditLine { Item = l.ItemName, Qty = Fmt(l.Qty), Unit = l.Unit, Rate = Fmt(l.Rate), TaxPercent = Fmt(l.TaxPercent) });
        // Status 0 leaves everything editable, and Delete is enabled only once the draft has been
        // stored (Id not 0). Status 1 disables all fields and every button except Cancel. Any
        // other status disables all four actions.
        var open = doc.Status == 0;
        foreach (var c in new Control[] { _supplier, _invoice, _date, _credit, _cash, _other, _notes }) c.IsEnabled = open;
        _entry.ReadOnly = !open;
        _save.IsEnabled = open;
        _post.IsEnabled = open;
        _delete.IsEnabled = open && doc.Id != 0;
        _cancel.IsEnabled = doc.Status == 1;
        _status.Text = doc.Id == 0 ? "New invoice"
            : $"Invoice {doc.InvoiceNo}: {doc.StatusText}" + (doc.Status == 0 ? " (not in stock yet)"
            : doc.Status == 1 ? " (in stock)" : " (reversed)");
        ShowTotals();
    }

    /// <summary>
    /// Builds a new document from the controls without changing _doc. A line blank in both item and
    /// quantity is skipped. A line with only a quantity, e.g. Item "" and Qty "5", matches no raw
    /// item, so Read throws.
    /// </summary>
    private Inventory.PurchaseDoc Read()
    {
        var d = new Inventory.PurchaseDoc
        {
            Id = _doc.Id,
            SupplierId = (_supplier.Chosen as Inventory.Supplier)?.Id ?? 0,
            InvoiceNo = _invoice.Text,
            InvoiceDate = _date.SelectedDate ?? DateTime.Today,
            Credit = _credit.IsChecked == true,
            OtherCharges = Num(_other, "Other charges"),
            Notes = _notes.Text,
        };
        foreach (var l in _lines.Where(l => !string.IsNullOrWhiteSpace(l.Item) || !string.IsNullOrWhiteSpace(l.Qty)))
        {
            var raw = _raws.FirstOrDefault(r => r.Name == l.Item) ?? throw new Inventory.InventoryException("Choose the raw material on every line.");
            d.Lines.Add(new Inventory.PurchaseLine
            {
                ItemId = raw.Id, ItemName = raw.Name,
                Qty = EditLine.Dec(l.Qty, raw.Name + " quantity"),
                Unit = l.Unit,
                Rate = EditLine.Dec(l.Rate, raw.Name + " rate"),
                TaxPercent = EditLine.Dec(l.TaxPercent == "" ? "0" : l.TaxPercent, raw.Name + " tax %"),
            });
        }
        return d;
    }

    /// <summary>
    /// Runs Read on each change. Only InventoryException is caught here; while lines are incomplete
    /// the placeholder text replaces the totals.
    /// </summary>
    private void ShowTotals()
    {
        try
        {
            var d = Read();
            _totals.Text = $"{d.Lines.Count} line(s)   Before tax {Inventory.Stock.Money(d.SubTotal)}   Tax {Inventory.Stock.Money(d.Tax)}   Other {Inventory.Stock.Money(d.OtherCharges)}   TOTAL {Inventory.Stock.Money(d.Total)}";
        }
        catch (Inventory.InventoryException) { _totals.Text = "Complete the lines to see the total."; }
    }

    private bool PendingLine()
    {
        // A half-typed line is silently dropped by Read(): offer to add it first
        // rather than save/post an invoice that quietly omits what was typed.
        return _entry.Item.Text.Trim() == "" || _entry.AddLine();
    }

    /// <summary>
    /// ShowDoc and ReloadList run only when Run reports success. The document is then reloaded from
    /// storage by d.Id, so the form shows what was saved.
    /// </summary>
    private void SaveDraft()
    {
        if (!PendingLine()) return;
        if (Run(() => { var d = Read(); Inventory.Stock.SaveDraft(d); _doc = Inventory.Stock.LoadPurchase(d.Id); },
            "Draft saved. Stock and the supplier balance have not changed."))
        { ShowDoc(_doc); ReloadList(); }
    }

    private void Post()
    {
        if (!PendingLine()) return;
        if (!Confirm("Post this invoice? Its quantities are added to stock and the amount to the supplier balance. A posted invoice cannot be changed, only cancelled.")) return;
        // The form is saved as a draft first, so unsaved edits are included in what is posted. The
        // id returned by SaveDraft is then used to post and to reload.
        if (Run(() => { var id = Inventory.Stock.SaveDraft(Read()); Inventory.Stock.PostPurchase(id); _doc = Inventory.Stock.LoadPurchase(id); },
            "Invoice posted: stock and the supplier balance are updated."))
        { ShowDoc(_doc); ReloadList(); }
    }

    private void Cancel()
    {
        // Reached only when Status is 1. A dialog result other than OK aborts before anything is
        // reversed, and the text entered is passed to CancelPurchase as the reason.
        var w = new TextPromptWindow("CANCEL INVOICE " + _doc.InvoiceNo, "WHY IS THIS INVOICE CANCELLED? (e.g. entered twice, wrong quantity)", "", null);
        if (w.ShowDialog() != DialogResult.OK) return;
        var reason = w.Value;
        if (Run(() => { Inventory.Stock.CancelPurchase(_doc.Id, reason); _doc = Inventory.Stock.LoadPurchase(_doc.Id); },
            "Invoice cancelled: its stock and amount owed are reversed. Enter it again if needed."))
        { ShowDoc(_doc); ReloadList(); }
    }

    private void DeleteDraft()
    {
        // Confirm short-circuits, so a declined prompt never calls DeleteDraft. After a successful
        // delete the form returns to a blank document.
        if (Confirm("Delete this draft?")
            && Run(() => Inventory.Stock.DeleteDraft(_doc.Id), "Draft deleted."))
        { ShowDoc(new Inventory.PurchaseDoc()); ReloadList(); }
    }
}
