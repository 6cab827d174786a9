/*
 * Two administration windows, each filled by OnLoad from the shared inventory services and then
 * changed through buttons that call those services inside Run. The menu-hours window reads visible
 * categories and menu items and lists the saved hour rules. It saves a new rule as a
 * seven-character day mask plus two time texts for either one category or one dish, and refreshes
 * the grid after each successful change. The manager-PIN window lists active users and the
 * approval settings, and writes a PIN, the approvable actions and the approval limits back through
 * Users. Each window also has internal methods that fill the controls and press the button the way
 * a user would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>
    /// The menu hours. A dish, or a category of dishes, is offered only at chosen times (breakfast,
    /// late night): several rules each, on their own days, between two times; with none at all, the item is
    /// always offered.
    /// </summary>
    public sealed class MenuHoursWindow : InvWindow
    {
        /// <summary>
        /// Index 0 means a category and index 1 a dish; Add, the SelectionChanged handler and Rule
        /// all depend on this order.
        /// </summary>
        private readonly ComboBox _kind = Combo(new object[] { "A category", "A dish" }, null);
        private readonly Controls.TypeAssistBox _what = new Controls.TypeAssistBox();

        /// <summary>
        /// The boxes are in Monday-to-Sunday order, and Add builds the day mask from that order, so
        /// the position of each box is its character in the mask.
        /// </summary>
        private readonly CheckBox[] _days = "Mon Tue Wed Thu Fri Sat Sun".Split(' ')
            .Select(d => new CheckBox { Content = d, IsChecked = true, Margin = new Thickness(0, 4, 12, 4) }).ToArray();
        private readonly TextBox _from = new TextBox { MaxLength = 5, Width = 90 };
        private readonly TextBox _to = new TextBox { MaxLength = 5, Width = 90 };
        private readonly DataGrid _list = Grid(true);
        /// <summary>
        /// Both lists start empty so that the SelectionChanged handler has something to read before
        /// OnLoad fills them.
        /// </summary>
        private List<(int Id, string Name)> _groups = new List<(int, string)>(), _items = new List<(int, string)>();

        public MenuHoursWindow() : base("MENU HOURS", "Dishes or categories offered only at certain times (breakfast, lunch, late night)",
            "", 1000, 640)
        {
            var edit = new StackPanel();
            edit.Children.Add(Label("RULE FOR"));
            edit.Children.Add(_kind);
            edit.Children.Add(Label("CATEGORY / DISH"));
            edit.Children.Add(_what);
            edit.Children.Add(Label("ON THESE DAYS"));
            var days = new WrapPanel();
            foreach (var d in _days) days.Children.Add(d);
            edit.Children.Add(days);
            edit.Children.Add(Label("BETWEEN (HH:mm; 22:00 to 02:00 passes midnight)"));
            var hours = new StackPanel { Orientation = Orientation.Horizontal };
            hours.Children.Add(_from);
            hours.Children.Add(new TextBlock { Text = "  and  ", VerticalAlignment = VerticalAlignment.Center });
            hours.Children.Add(_to);
            edit.Children.Add(hours);
            edit.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
                Text = "A dish or category with rules is offered when one of its rules (or its category's) includes the " +
                       "moment; outside, its tile is hidden. Without rules it is always offered." });
            edit.Children.Add(Bar(Btn("_Add rule", Add, "PrimaryButton", 120), Btn("_Remove selected", Remove, null, 170)));
            edit.Children.Add(Bar(Btn("_Close", Close, null, 110)));

            var rules = new DockPanel();
            var h = H2("Rules");
            DockPanel.SetDock(h, Dock.Top);
            rules.Children.Add(h);
            rules.Children.Add(_list);
            Layout(edit, Card(rules), 440);

            // Swaps the suggestions to the dish names or the category names; OnLoad setting index
            // 0 runs this once to fill the category names.
            _kind.SelectionChanged += (o, e) => _what.SetItems((_kind.SelectedIndex == 1 ? _items : _groups).Select(x => x.Name), null);
        }

        protected override void OnLoad()
        {
            if (!Kitchen.Available) throw new InventoryException("The database has not been updated yet (update 20). Restart the RetailKey Dine service.");
            // Only categories with Visibility=1 can be chosen, sorted by name.
            _groups = Db.Read("SELECT ID, GroupName FROM tblGroup WHERE Visibility=1 ORDER BY GroupName").Rows.Cast<System.Data.DataRow>()
                .Select(r => ((int)Db.Int(r["ID"]), Db.Str(r["GroupName"]))).ToList();
            _items = Stock.MenuItems().Select(m => (m.Id, m.Name)).ToList();
            // Set after both lists are loaded, so the handler fills the suggestions from real
            // data.
            _kind.SelectedIndex = 0;
            Reload();
        }

        private void Reload()
        {
            var t = new System.Data.DataTable();
            t.Columns.Add("ID", typeof(int));
            t.Columns.Add("For");
            t.Columns.Add("Days");
            t.Columns.Add("From");
            t.Columns.Add("To");
            // A Days mask such as "1100000" shows as "Mon Tue", and "1111111" shows as "every
            // day"; any mask must have at least seven characters for the index lookup.
            foreach (var h in Kitchen.Hours())
                t.Rows.Add(h.Id, h.What,
                    h.Days == "1111111" ? "every day" : string.Join(" ", "Mon Tue Wed Thu Fri Sat Sun".Split(' ').Where((d, i) => h.Days[i] == '1')),
                    h.From, h.To);
            // The hidden ID column goes along with the view so Remove can read the rule's key from
            // the selected row.
            _list.ItemsSource = t.DefaultView;
        }

        private void Add()
        {
            var list = _kind.SelectedIndex == 1 ? _items : _groups;
            // FirstOrDefault on a value-tuple list gives (0, null) when no name matches, so an Id
            // of 0 below means nothing valid was chosen.
            var s = list.FirstOrDefault(x => x.Name == _what.ChosenText);
            if (s.Id == 0) { MessageBox.Show(this, "Choose the category or the dish.", Title); return; }
            // Every ticked box gives '1', so Mon and Tue ticked gives "1100000"; if no box is
            // ticked the mask is all zeros.
            string days = new string(_days.Select(d => d.IsChecked == true ? '1' : '0').ToArray());
            // Exactly one of the two ids is non-zero: the category id for index 0, the dish id for
            // index 1. The time texts are passed as typed, and the grid reloads only when Run
            // returns true.
            if (Run(() => Kitchen.AddHours(_kind.SelectedIndex == 0 ? s.Id : 0, _kind.SelectedIndex == 1 ? s.Id : 0, days, _from.Text, _to.Text), "Saved.")) Reload();
        }

        private void Remove()
        {
            var r = _list.SelectedItem as System.Data.DataRowView;
            if (r == null) { MessageBox.Show(this, "Select the rule.", Title); return; }
            // The row's ID goes through Db.Int before it reaches RemoveHours.
            if (Run(() => Kitchen.RemoveHours(Db.Int(r["ID"])))) Reload();
        }

        /// <summary>One rule, asked of a test: the kind, the name, the days (e.g. "1100000"), the times.</summary>
        internal void Rule(bool dish, string what, string days, string from, string to)
        {
            _kind.SelectedIndex = dish ? 1 : 0;
            _what.ChooseText(what);
            // Reads only the first seven characters of days, which must be at least that long.
            for (int i = 0; i < 7; i++) _days[i].IsChecked = days[i] == '1';
            _from.Text = from;
            _to.Text = to;
            // Goes through the same checks as the button, so a name that is not in the current
            // list shows the "Choose" message.
            Add();
        }
    }

    /// <summary>
    /// The manager's PINs. The administrator sets a numeric PIN for a nominated user; that user then
    /// approves the actions ticked here instead of the administrator's own password.
    /// The PIN itself is kept only as a salted hash, by the service (Users.SetPin); no screen or
    /// query can read it. Five wrong PINs within five minutes stop the verification for five minutes.
    /// Every approval names the manager in the audit log.
    /// </summary>
    public sealed class ManagerPinsWindow : InvWindow
    {
        private readonly ComboBox _user = new ComboBox { MinHeight = 40, DisplayMemberPath = "Name" };
        private readonly PasswordBox _pin = new PasswordBox { MinHeight = 40, MaxLength = 6 };
        private readonly PasswordBox _pin2 = new PasswordBox { MinHeight = 40, MaxLength = 6 };
        // Each action a manager may approve, exactly as the service keeps it (Users.PinKinds).
        private readonly Dictionary<string, CheckBox> _kinds = Users.PinKinds.ToDictionary(k => k.kind,
            k => new CheckBox { Content = k.label, Margin = new Thickness(0, 4, 0, 4) });
        private readonly TextBlock _holders = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15 };
        private readonly TextBox _discountAbove = new TextBox { Width = 90 };
        private readonly CheckBox _priceRule = new CheckBox { Content = "A cashier changing an item's price needs approval",
            Margin = new Thickness(0, 6, 0, 0) };

        public ManagerPinsWindow() : base("MANAGER PINS", "A manager's PIN approves chosen actions instead of the administrator's password",
            "", 980, 640)
        {
            var set = new StackPanel();
            set.Children.Add(H2("PIN of a user"));
            set.Children.Add(Label("USER"));
            set.Children.Add(_user);
            set.Children.Add(Label("PIN (4 to 6 digits)"));
            set.Children.Add(_pin);
            set.Children.Add(Label("PIN AGAIN"));
            set.Children.Add(_pin2);
            set.Children.Add(Bar(Btn("_Set PIN", SetPin, "PrimaryButton", 120), Btn("_Remove PIN", RemovePin, null, 140)));

            set.Children.Add(Section("A manager's PIN may approve"));
            foreach (var b in _kinds.Values) set.Children.Add(b);
            set.Children.Add(Section("What needs approval"));
            set.Children.Add(Label("A BILL DISCOUNT ABOVE THIS % (0 = never asked)"));
            set.Children.Add(_discountAbove);
            set.Children.Add(_priceRule);
            set.Children.Add(Bar(Btn("Save _choices", SaveKinds, null, 150), Btn("_Close", Close, null, 110)));

            var show = new StackPanel();
            show.Children.Add(H2("Users with a manager PIN"));
            show.Children.Add(_holders);
            show.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0),
                Text = "The PIN is kept only as a salted hash by the RetailKey service; no screen or query can read it. " +
                       "After 5 wrong PINs within 5 minutes, PINs are refused for 5 minutes (the administrator's password " +
                       "still works). Every approval names the manager in the audit log." });
            Layout(set, Card(show), 470);
        }

        protected override void OnLoad()
        {
            // Throwing here stops the window from loading for anyone who is not the administrator.
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set manager PINs.");
            // Only active users can be picked, and the list is kept as a List so Pin can search
            // it.
            _user.ItemsSource = Users.All().Where(u => u.Active).ToList();
            foreach (var a in Users.PinActions)
                if (_kinds.TryGetValue(a, out var b)) b.IsChecked = true;
            // Invariant culture with "0.##" shows 12.5 as "12.5" and 15 as "15", whatever the
            // machine's locale.
            _discountAbove.Text = Users.DiscountApprovalAbove.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _priceRule.IsChecked = Users.PriceChangeApproval;
            ShowHolders();
        }

        private void ShowHolders()
        {
            var names = Users.PinHolders();
            // An empty array shows "No one yet." instead of a blank line.
            _holders.Text = names.Length == 0 ? "No one yet." : string.Join(", ", names);
        }

        private void SetPin()
        {
            if (!(_user.SelectedItem is AppUser u)) { MessageBox.Show(this, "Choose the user.", Title); return; }
            // The match check comes before the empty check, so two empty boxes pass it and reach
            // the "Type the PIN." message.
            if (_pin.Password != _pin2.Password) { MessageBox.Show(this, "The two PINs are not the same.", Title); return; }
            if (_pin.Password == "") { MessageBox.Show(this, "Type the PIN.", Title); return; }
            if (Run(() => Users.SetPin(u.UserId, _pin.Password), u.Name + " has a manager PIN."))
            {
                // Both boxes are cleared only after success, so after a failure the typed PIN can
                // be corrected and sent again.
                _pin.Clear();
                _pin2.Clear();
                ShowHolders();
            }
        }

        private void RemovePin()
        {
            if (!(_user.SelectedItem is AppUser u)) { MessageBox.Show(this, "Choose the user.", Title); return; }
            // An empty PIN sent to SetPin is how a user's PIN is removed.
            if (Run(() => Users.SetPin(u.UserId, ""), u.Name + " has no manager PIN now.")) ShowHolders();
        }

        private void SaveKinds()
        {
            Run(() =>
            {
                // SetPinActions gets the full set of ticked keys, and the discount box is read
                // only after that call, so if Num throws, the action choices are already written.
                Users.SetPinActions(_kinds.Where(k => k.Value.IsChecked == true).Select(k => k.Key));
                // A discount limit of 0 means a discount never asks for approval, as the label
                // says.
                Users.SetApprovalRules(Num(_discountAbove, "Discount limit"), _priceRule.IsChecked == true);
            }, "Saved.");
        }

        /// <summary>One setting, asked of a test: a user's PIN, typed twice.</summary>
        internal void Pin(string user, string pin, string again)
        {
            // First throws if no active user has that exact name; the cast matches the List set in
            // OnLoad.
            _user.SelectedItem = ((List<AppUser>)_user.ItemsSource).First(x => x.Name == user);
            _pin.Password = pin;
            _pin2.Password = again;
            SetPin();
        }

        /// <summary>
        /// Exposes the shown holder names so a test can check what ShowHolders wrote.
        /// </summary>
        internal string Holders => _holders.Text;

        /// <summary>The manager's limits, asked of a test: the discount withheld above it, and whether a
        /// cashier's price change is withheld; and the approvals a manager's PIN may give.</summary>
        internal void Rules(string discountAbove, bool price, params string[] kinds)
        {
            _discountAbove.Text = discountAbove;
            _priceRule.IsChecked = price;
            // Any kind not listed in kinds is unticked, so the saved set is exactly the kinds
            // given.
            foreach (var k in _kinds) k.Value.IsChecked = Array.IndexOf(kinds, k.Key) >= 0;
            SaveKinds();
        }
    }
}
