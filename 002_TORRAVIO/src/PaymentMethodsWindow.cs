/*
 * Lets the administrator keep the list of payment methods. Picking a row in the grid copies that
 * method onto the form through Edit. Save builds a PaymentMethod from the form, stores it, then
 * reloads the grid and clears the form. The field _id carries the method being edited between
 * Edit, Clear and Save, and 0 marks a new one. Add fills the form and saves in one step, and
 * Methods reads back the stored names.
 */
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// The ways a bill can be paid, as the till lists them: each has a kind (cash, UPI, card, credit,
/// cheque, other), may need a reference, and can be switched off. Admin.
/// </summary>
public sealed class PaymentMethodsWindow : InvWindow
{
    readonly TextBox _name = new() { MaxLength = 40 };
    readonly ComboBox _kind = Combo(PaymentMethods.Kinds);
    readonly CheckBox _reference = new() { Content = "A reference is needed (UTR, card slip, cheque number)", Margin = new Thickness(2, 10, 0, 0) };
    readonly CheckBox _active = new() { Content = "Switched on", Margin = new Thickness(2, 8, 0, 0), IsChecked = true };
    readonly TextBox _order = new();
    readonly DataGrid _list = Grid(true);

    /// <summary>The method on the form; 0 for a new one.</summary>
    int _id;

    public PaymentMethodsWindow() : base("PAYMENT METHODS", "How bills can be paid", "\uE8C7", 960, 600)
    {
        var left = new StackPanel { Margin = new Thickness(4) };
        left.Children.Add(Label("NAME"));
        left.Children.Add(_name);
        left.Children.Add(Label("KIND"));
        left.Children.Add(_kind);
        left.Children.Add(_reference);
        left.Children.Add(_active);
        left.Children.Add(Label("ORDER ON THE TILL"));
        left.Children.Add(_order);
        left.Children.Add(Bar(Btn("_Save", Save, "PrimaryButton", 110), Btn("_New", Clear, null, 110), Btn("_Close", Close, null, 110)));

        var right = new DockPanel();
        var head = H2("Methods");
        DockPanel.SetDock(head, Dock.Top);
        right.Children.Add(head);
        right.Children.Add(_list);
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is PaymentMethod m) Edit(m); };

        Layout(left, right, 380);
    }

    protected override void OnLoad()
    {
        // The check comes before Load, so the list is never filled for a non-admin.
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the payment methods.");
        Load();
        // Clear must run after Load because it reads the loaded list to suggest the next order
        // number.
        Clear();
    }

    void Load() => _list.ItemsSource = PaymentMethods.All();

    void Edit(PaymentMethod m)
    {
        // This id goes with the next Save, tying that save to the method picked.
        _id = m.Id;
        _name.Text = m.Name;
        _kind.SelectedItem = m.Kind;
        _reference.IsChecked = m.NeedsReference;
        _active.IsChecked = m.Active;
        _order.Text = m.SortOrder.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Resets the form for a new method. The suggested order is one more than the highest in the
    /// grid: orders 1, 2 and 5 give 6, and an empty or unset list gives 1.
    /// </summary>
    void Clear()
    {
        _id = 0;
        _name.Clear();
        _kind.SelectedIndex = -1;
        _reference.IsChecked = false;
        _active.IsChecked = true;
        // A new method goes after the last one.
        _order.Text = ((_list.ItemsSource as List<PaymentMethod>)?.Select(m => m.SortOrder).DefaultIfEmpty(0).Max() + 1 ?? 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// When no kind is chosen, an empty string is passed both as the kind and to CodeOf. The order
    /// is cast to int, so 2.7 becomes 2. The grid is reloaded and the form cleared only when Run
    /// returns true.
    /// </summary>
    void Save()
    {
        if (Run(() => PaymentMethods.Save(new PaymentMethod(_id, _name.Text, _kind.SelectedItem as string ?? "",
                PaymentMethods.CodeOf(_kind.SelectedItem as string ?? ""), _reference.IsChecked == true, _active.IsChecked == true,
                (int)Num(_order, "Order on the till"))), "Payment method saved."))
        {
            Load();
            Clear();
        }
    }

    /// <summary>
    /// Clear sets the id to 0 and the next order number before the fields are filled. The method is
    /// saved switched on, as Clear leaves it.
    /// </summary>
    internal void Add(string name, string kind, bool needsReference)
    {
        Clear();
        _name.Text = name;
        _kind.SelectedItem = kind;
        _reference.IsChecked = needsReference;
        Save();
    }

    /// <summary>
    /// The names come from a fresh read of the stored methods, not from the grid.
    /// </summary>
    internal string Methods => string.Join(",", PaymentMethods.All().Select(m => m.Name));
}
