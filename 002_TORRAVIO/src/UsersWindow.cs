/*
 * An administrator screen for cashier logins. Reload rebuilds the grid from Users.All.
 * Double-clicking a row stores its id in _picked, which SetPassword and Toggle act on, while Add
 * uses only the name and password boxes. Both password boxes must match before any request is
 * sent. Each change goes through Run, and fields are reloaded or cleared only when Run returns
 * true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

/// <summary>
/// Users are the restaurant's cashiers and administrator. The administrator can
/// add a cashier, change a password, or switch a login off and on again.
/// </summary>
public sealed class UsersWindow : InvWindow
{
    readonly TextBox _name = new() { MaxLength = 30 };
    readonly PasswordBox _pw = new() { MinHeight = 40 };
    readonly PasswordBox _pw2 = new() { MinHeight = 40 };
    readonly DataGrid _grid = Grid(true);
    /// <summary>
    /// Id of the user chosen by double-click, where 0 means none. It stays set after Add, after
    /// Reload and after edits to the name box.
    /// </summary>
    int _picked;

    public UsersWindow() : base("USERS", "Cashier logins and passwords", "\uE716", 1000, 620)
    {
        var left = new StackPanel();
        left.Children.Add(H2("User"));
        left.Children.Add(Label("USER NAME")); left.Children.Add(_name);
        left.Children.Add(Label("PASSWORD (at least 6 characters)")); left.Children.Add(_pw);
        left.Children.Add(Label("PASSWORD AGAIN")); left.Children.Add(_pw2);
        left.Children.Add(Bar(Btn("_Add cashier", Add, "PrimaryButton", 140), Btn("Set _password", SetPassword, null, 140)));
        left.Children.Add(Bar(Btn("Switch _off / on", Toggle, null, 160), Btn("_Close", Close, null, 110)));
        left.Children.Add(Caption("Cashiers take orders and make bills. Changing or deleting a saved bill, refunds, bill numbers, supplier payments and settings need the administrator - signed in, or the admin password typed on the cashier's screen."));

        var right = new DockPanel();
        var caption = Caption("Double-click a user to change the password or switch it off.");
        DockPanel.SetDock(caption, Dock.Bottom);
        right.Children.Add(caption);
        right.Children.Add(_grid);
        Layout(left, Card(right), 420);

        _grid.MouseDoubleClick += (_, _) => Pick();
    }

    protected override void OnLoad()
    {
        if (!Inventory.Users.IsAdmin) throw new Inventory.InventoryException("Only the administrator can manage users.");
        Reload();
    }

    void Reload()
    {
        var t = new System.Data.DataTable();
        // The id column lets Pick recover the user id from a row.
        t.Columns.Add("_id", typeof(int));
        t.Columns.Add("User");
        t.Columns.Add("Role");
        t.Columns.Add("Can sign in");
        foreach (var u in Inventory.Users.All())
        {
            // Role comes only from the id: the user with id 4 shows as Administrator and everyone
            // else as Cashier.
            t.Rows.Add(u.UserId, u.Name, u.UserId == 4 ? "Administrator" : "Cashier", u.Active ? "Yes" : "No");
        }
        _grid.ItemsSource = t.DefaultView;
    }

    void Pick()
    {
        if (_grid.SelectedItem is not System.Data.DataRowView v) return;
        _picked = (int)v["_id"];
        // The name is copied only for display; SetPassword and Toggle use _picked, not this box.
        _name.Text = (string)v["User"];
    }

    void Add()
    {
        // Only equality is tested here; the length rule in the label is not checked in this
        // method.
        if (_pw.Password != _pw2.Password) { MessageBox.Show(this, "The two passwords are not the same.", Title); return; }
        if (Run(() => Inventory.Users.AddCashier(_name.Text, _pw.Password), "Cashier \"" + _name.Text.Trim() + "\" added."))
        {
            _name.Text = ""; _pw.Clear(); _pw2.Clear();
            Reload();
        }
    }

    void SetPassword()
    {
        if (_picked == 0) { MessageBox.Show(this, "Double-click the user first.", Title); return; }
        if (_pw.Password != _pw2.Password) { MessageBox.Show(this, "The two passwords are not the same.", Title); return; }
        if (Run(() => Inventory.Users.SetPassword(_picked, _pw.Password), "Password changed."))
        {
            _pw.Clear(); _pw2.Clear();
        }
    }

    void Toggle()
    {
        if (_picked == 0) { MessageBox.Show(this, "Double-click the user first.", Title); return; }
        // The user is re-read so the flip uses the stored state; First throws if the id is no
        // longer listed.
        var u = Inventory.Users.All().First(x => x.UserId == _picked);
        // The message follows the old state, so an active user gets the "can no longer sign in"
        // message.
        if (Run(() => Inventory.Users.SetActive(_picked, !u.Active), u.Active ? u.Name + " can no longer sign in." : u.Name + " can sign in again.")) Reload();
    }

    internal void Fill(string name, string pw) { _name.Text = name; _pw.Password = pw; _pw2.Password = pw; }
    /// <summary>
    /// Matches the exact name; First throws when no user has it.
    /// </summary>
    internal void PickUser(string name) { _picked = Inventory.Users.All().First(u => u.Name == name).UserId; _name.Text = name; }
}
