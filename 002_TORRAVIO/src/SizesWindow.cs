/*
 * Edits the sizes of a menu product. The left pane picks a product and edits one size's name,
 * price and button order, and the right pane lists that product's sizes and every product that has
 * sizes. Choosing a product, either in the box or from the lower list, fills the sizes grid
 * through ShowSizes. Selecting a size row loads it into the fields and _sizeItem, and Save or
 * Remove then hand it to Variants and refresh both grids. OnLoad has to run first, because
 * ProductId resolves names through _items. Product, Size and Change run the same steps from code.
 */
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// A product, its sizes, prices and recipes (MASTER > SIZES).
/// </summary>
public sealed class SizesWindow : InvWindow
{
    private readonly TypeAssistBox _product = new();
    private readonly TextBox _size = new() { MaxLength = 30 };
    private readonly TextBox _price = new();
    private readonly TextBox _order = new() { Text = "1", Width = 80 };
    private readonly TextBlock _hint = new() { Margin = new Thickness(2, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly DataGrid _sizes = Grid();
    private readonly DataGrid _list = Grid();
    /// <summary>
    /// IDs and names of sellable base items, filled by OnLoad. Their names feed the product box.
    /// </summary>
    private List<(int Id, string Name)> _items = [];
    /// <summary>
    /// Item ID of the size loaded for editing. It is 0 after NewSize, and Remove refuses to run
    /// while it is 0.
    /// </summary>
    private int _sizeItem;

    public SizesWindow()
        : base("SIZES", "Sizes of a product, each with its own price, recipe and stock", "", 1150, 720)
    {
        var left = new StackPanel();
        left.Children.Add(H2("Product"));
        left.Children.Add(Label("PRODUCT (the menu tile; for example Chocolate Cake)"));
        left.Children.Add(_product);
        left.Children.Add(_hint);
        left.Children.Add(Section("Size"));
        left.Children.Add(Label("SIZE (for example Small, 500 g, Half)"));
        left.Children.Add(_size);
        left.Children.Add(Label("PRICE (Rs)"));
        left.Children.Add(_price);
        left.Children.Add(Label("ORDER ON THE SIZE BUTTONS"));
        left.Children.Add(_order);
        left.Children.Add(Bar(Btn("_Save size", Save, "PrimaryButton", 130),
                              Btn("_New size", NewSize, width: 120),
                              Btn("_Remove size", Remove, width: 140)));
        left.Children.Add(Bar(Btn("_Close", Close, width: 110)));

        var right = new DockPanel();
        var heading = H2("Sizes of this product");
        DockPanel.SetDock(heading, Dock.Top);
        right.Children.Add(heading);
        DockPanel.SetDock(_sizes, Dock.Top);
        _sizes.MinHeight = 180;
        right.Children.Add(_sizes);
        var products = H2("Products with sizes");
        products.Margin = new Thickness(0, 14, 0, 8);
        DockPanel.SetDock(products, Dock.Top);
        right.Children.Add(products);
        right.Children.Add(_list);

        Layout(left, Card(right, null), 480);

        _product.Committed += (_, _) => ShowSizes();
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedItem is not DataRowView row)
            {
                return;
            }
            // The name goes into the product box before the reload, so both ways of choosing a
            // product end in ShowSizes.
            _product.ChooseText(Db.Str(row["Product"]));
            ShowSizes();
        };
        _sizes.SelectionChanged += (_, _) =>
        {
            if (_sizes.SelectedItem is not DataRowView row)
            {
                return;
            }
            // Once a row is loaded, the next Save edits this size instead of adding a new one.
            _sizeItem = Db.Int(row["ID"]);
            _size.Text = Db.Str(row["Size"]);
            _price.Text = Db.Dec(row["Price"]).ToString("0.##", CultureInfo.InvariantCulture);
            // For a removed size this reads "removed", so Save rejects the order until a number is
            // typed.
            _order.Text = Db.Str(row["Order"]);
        };
    }

    protected override void OnLoad()
    {
        if (!Variants.Available)
        {
            throw new InventoryException("The database has not been updated yet (update 15). Restart the RetailKey Dine service.");
        }
        // Excludes raw materials, items that are themselves sizes (VariantOf set), combos and
        // add-ons, so a size cannot be given sizes of its own. The IS NULL tests keep rows whose
        // flags were never set.
        _items = Db.Read("SELECT ID, ItemName FROM tblItem WHERE (RawMaterial=0 OR RawMaterial IS NULL) "
                       + "AND (VariantOf IS NULL OR VariantOf=0) AND (ItemKind IS NULL OR ItemKind NOT IN ('COMBO','ADDON')) "
                       + "ORDER BY ItemName").Rows.Cast<DataRow>()
           .Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]))).ToList();
        _product.SetItems(_items.Select(i => i.Item2));
        ReloadList();
    }

    /// <summary>
    /// Matches the exact name. With no match, FirstOrDefault gives the default tuple and so ID 0.
    /// With duplicate names, the first one in name order wins.
    /// </summary>
    private int ProductId => _items.FirstOrDefault(i => i.Item2 == _product.ChosenText).Id;

    /// <summary>Products that have sizes, with their size count.</summary>
    private void ReloadList()
    {
        var table = new DataTable();
        table.Columns.Add("Product");
        table.Columns.Add("Sizes", typeof(int));
        // The ID is dropped, so the list is keyed by name alone, and that name is what the
        // selection handler writes back into the product box.
        foreach (var (_, name, count) in Variants.Products())
        {
            table.Rows.Add(name, count);
        }
        _list.ItemsSource = table.DefaultView;
    }

    private void ShowSizes()
    {
        int product = ProductId;
        var table = new DataTable();
        table.Columns.Add("ID", typeof(int));
        table.Columns.Add("Size");
        table.Columns.Add("Item");
        table.Columns.Add("Price", typeof(decimal));
        table.Columns.Add("Order");
        table.Columns.Add("Recipe");
        // The Order column shows the sort number, or "removed" for a size no longer in use. The
        // Recipe column shows whether Stock.Recipe has any lines for that size's item.
        foreach (var size in Variants.Sizes(product))
        {
            table.Rows.Add(size.ItemId, size.Size, size.ItemName, size.Price,
                           size.InUse ? size.Sort.ToString(CultureInfo.InvariantCulture) : "removed",
                           Stock.Recipe(size.ItemId).Count == 0 ? "none yet (MASTER > RECIPES)" : "set");
        }
        _sizes.ItemsSource = table.DefaultView;
        // Empty when no product is resolved, that is, when the ID is 0.
        _hint.Text = product == 0 ? ""
            : table.Rows.Count == 0
                ? "No sizes yet: the tile adds the product itself."
                : "Tapping the product asks which size; each size is billed as its own item.";
        // Clears the fields, so a Save after switching product adds a new size instead of changing
        // one of the previous product's sizes.
        NewSize();
    }

    private void NewSize()
    {
        _sizeItem = 0;
        _size.Text = "";
        _price.Text = "";
        // The default order is one past the number of sizes, and that count includes removed
        // sizes. With 3 sizes the default is 4.
        _order.Text = (Variants.Sizes(ProductId).Count + 1).ToString(CultureInfo.InvariantCulture);
    }

    private void Save()
    {
        if (!int.TryParse(_order.Text.Trim(), out int order))
        {
            MessageBox.Show(this, "The order is a whole number.", Title);
            return;
        }
        // The price is parsed by Num inside the lambda, so a bad price goes through Run like any
        // other save failure. Both grids are refreshed only when Run reports success, because the
        // size counts and the size rows both change.
        if (Run(() => Variants.SaveSize(ProductId, _size.Text, Num(_price, "Price"), order, _sizeItem), "Saved."))
        {
            ReloadList();
            ShowSizes();
        }
    }

    private void Remove()
    {
        if (_sizeItem == 0)
        {
            MessageBox.Show(this, "Select the size to remove.", Title);
            return;
        }
        if (Confirm("Stop offering this size? Its item, bills and recipe are kept."))
        {
            if (Run(() => Variants.RemoveSize(_sizeItem), "Removed."))
            {
                ReloadList();
                ShowSizes();
            }
        }
    }

    /// <summary>
    /// Product, Size and Change drive the window through the same fields and Save, so their checks
    /// and messages match manual use.
    /// </summary>
    internal void Product(string name)
    {
        _product.ChooseText(name);
        ShowSizes();
    }

    internal void Size(string size, string price, int order)
    {
        // Calling NewSize first sets _sizeItem to 0 and fills a default order, so this always
        // saves a new size.
        NewSize();
        _size.Text = size;
        _price.Text = price;
        _order.Text = order.ToString(CultureInfo.InvariantCulture);
        Save();
    }

    internal void Change(string size, string newSize, string price)
    {
        // Finds the size by its current name, and throws if there is none. Keeping its existing
        // sort number means only the name and the price change.
        var found = Variants.Sizes(ProductId).First(x => x.Size == size);
        _sizeItem = found.ItemId;
        _size.Text = newSize;
        _price.Text = price;
        _order.Text = found.Sort.ToString(CultureInfo.InvariantCulture);
        Save();
    }
}
