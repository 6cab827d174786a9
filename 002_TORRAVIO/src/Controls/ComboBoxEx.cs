using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TORRAVIO.Controls
{
    public class ComboBoxEx : ComboBox
    {
        private object _dataSource;
        private string _displayMember = "";
        private string _valueMember = "";

        static ComboBoxEx()
        {
            // The key points at ComboBox so the plain ComboBox theme template is used, as no
            // separate template exists for this subclass.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ComboBoxEx),
                new FrameworkPropertyMetadata(typeof(ComboBox)));
        }

        public ComboBoxEx()
        {
            SetResourceReference(StyleProperty, typeof(ComboBox));
            IsTextSearchEnabled = true;  // letter keys jump to matching item like WinForms
        }

        public new event EventHandler SelectedIndexChanged;
        public event EventHandler SelectedValueChanged;

        public object DataSource
        {
            get => _dataSource;
            set
            {
                _dataSource = value;
                // A DataTable is bound through its DefaultView, since the table itself is not
                // enumerable rows. Any other non-enumerable value clears the items.
                ItemsSource = value is DataTable dt ? dt.DefaultView
                    : value is IEnumerable en ? en
                    : null;
                if (value is DataTable || value is DataView)
                {
                    // The member paths are re-resolved because their casing depends on the new
                    // table's columns.
                    if (_displayMember.Length > 0) ApplyDisplayMember();
                    if (_valueMember.Length > 0) ApplyValueMember();
                }

                // WinForms auto-selects the first item; WPF selects none. Kept here
                // (not XAML) so the item containers don't exist yet at binding change.
                if (value != null && Items.Count > 0) SelectedIndex = 0;
            }
        }

        private string ResolveMember(string member)
        {
            var table = _dataSource as DataTable ?? (_dataSource as DataView)?.Table;
            // A name not in the table (Contains ignores case) or a non-table source is returned
            // unchanged.
            if (table == null || string.IsNullOrEmpty(member) || !table.Columns.Contains(member))
                return member;

            if (table.Columns.Cast<DataColumn>().FirstOrDefault(c => c.ColumnName == member) != null)
                return member; // exact casing present

            // Binding paths are case-sensitive while Columns.Contains is not, so the column's
            // actual casing is returned.
            return table.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => string.Equals(c.ColumnName, member, StringComparison.OrdinalIgnoreCase))
                ?.ColumnName ?? member;
        }

        private void ApplyDisplayMember()
        {
            var path = ResolveMember(_displayMember);
            if (DisplayMemberPath != path) DisplayMemberPath = path;
            // keep letter-search in step so typing still jumps after a source change
            System.Windows.Controls.TextSearch.SetTextPath(this, path);
        }

        private void ApplyValueMember()
        {
            var path = ResolveMember(_valueMember);
            if (SelectedValuePath == path) return;

            // clearing a binding resets the selection; pre-apply WinForms-style restoration
            int keep = SelectedIndex;
            SelectedValuePath = path;
            if (keep >= 0 && keep < Items.Count && SelectedIndex != keep) SelectedIndex = keep;
        }

        public string DisplayMember
        {
            get => _displayMember;
            set { _displayMember = value ?? ""; ApplyDisplayMember(); }
        }

        public string ValueMember
        {
            get => _valueMember;
            set { _valueMember = value ?? ""; ApplyValueMember(); }
        }

        /// <summary>
        /// Editor naming: editable combos use the host TextBox, dropdown-only use selection.
        /// </summary>
        public ComboBoxStyle DropDownStyle
        {
            get => IsEditable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            // Any style other than DropDownList, including Simple, makes the combo editable.
            set => IsEditable = value != ComboBoxStyle.DropDownList;
        }

        public bool DroppedDown
        {
            get => IsDropDownOpen;
            set => IsDropDownOpen = value;
        }

        /// <summary>Editor naming: text shown for an item (respects DisplayMember).</summary>
        public string GetItemText(object item)
        {
            if (item == null) return "";
            if (item is System.Data.DataRowView row)
                return string.IsNullOrEmpty(_displayMember)
                    ? Convert.ToString(row[0])
                    : Convert.ToString(row[_displayMember]);

            if (!string.IsNullOrEmpty(_displayMember))
            {
                // The property lookup is case-sensitive, unlike the DataTable path; a missing
                // property falls back to ToString().
                PropertyInfo prop = item.GetType().GetProperty(_displayMember);
                if (prop != null) return Convert.ToString(prop.GetValue(item));
            }
            return item.ToString();
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Both events fire on every selection change, even when the value itself stays the
            // same.
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectedValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private string _typed = "";
        private DateTime _lastKey;

        /// <summary>
        /// Characters typed in the last second. WinForms ComboBox showed this as its
        /// Text and preview caption; here it's readable for confirmations (Menu prompt).
        /// </summary>
        public string TypedSearch => _typed;

        /// <summary>
        /// Win32 comboboxes jump to pressed letters via ComboBox_SelectString, which plain
        /// WPF comboboxes lack. Accumulate typed characters (reset after a pause) and select
        /// the first item containing them — contains, not just prefix, so "sound" finds
        /// "Soundcard" and "Virtual" the virtual printer.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            // Editable combos keep normal text entry, and control characters are passed through,
            // so the search only takes printable keys.
            if (IsEditable || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
            {
                base.OnPreviewTextInput(e);
                return;
            }

            // A gap of more than 1.5 seconds starts a new search, not the 1 second the summary
            // states.
            if ((DateTime.Now - _lastKey).TotalSeconds > 1.5) _typed = "";
            _lastKey = DateTime.Now;
            _typed += e.Text;

            // A key that matches nothing is dropped from the buffer, so one stray letter does not
            // spoil the rest of the search.
            if (!SelectMatch())
                _typed = _typed.Substring(0, _typed.Length - e.Text.Length);

            e.Handled = true;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Backspace trims the search and keeps the timer alive; a buffer emptied this way
            // leaves the selection as it is.
            if (!IsEditable && e.Key == Key.Back && _typed.Length > 0)
            {
                _typed = _typed.Substring(0, _typed.Length - 1);
                _lastKey = DateTime.Now;
                if (_typed.Length > 0) SelectMatch();
                e.Handled = true;
                return;
            }

            // Enter closes an open list and moves on — a stuck-open list would sit over
            // whatever the focus moves to next
            if (e.Key == Key.Enter && IsDropDownOpen)
            {
                IsDropDownOpen = false;
                _typed = "";
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            base.OnPreviewKeyDown(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            // The buffer is kept while focus stays inside, for example in the drop-down, and
            // cleared only when focus leaves the control entirely.
            if (!IsKeyboardFocusWithin) _typed = "";
        }

        private bool SelectMatch()
        {
            // Leading and trailing spaces are ignored. A prefix match wins over an earlier
            // substring match, e.g. "so" picks "Sound" before "Also".
            string q = _typed.Trim();
            if (q.Length == 0) return false;
            var items = Items.Cast<object>().ToList();

            int i = items.FindIndex(x => GetItemText(x).TrimStart().StartsWith(q, StringComparison.OrdinalIgnoreCase));
            if (i < 0) i = items.FindIndex(x => GetItemText(x).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            if (i < 0) return false;

            // typing in a closed combo (e.g. the virtual printer/port checks) must not
            // pop the list over the form — spring it open only when one-off typing
            // (keyboard focus) is driving the search. Not in tests: every edit would pop
            // the screen-locating list, and they select items by index anyway.
            if (!IsDropDownOpen && IsKeyboardFocusWithin && !E2E.Active) IsDropDownOpen = true;
            SelectedIndex = i;
            return true;
        }
    }
}
