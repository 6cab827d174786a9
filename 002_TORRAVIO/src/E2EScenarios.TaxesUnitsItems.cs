/*
 * Drives end-to-end scenarios through the real forms: the tax, HSN and rate masters, then company,
 * groups, tables and waiter, then units, raw materials and menu items. Each step opens a form with
 * E2E.Open, fills controls, clicks or presses a button, and closes everything before the next.
 * Results are checked against database queries or the message log through T and TCheck. The
 * methods depend on each other's data. PlanTaxes creates the FOOD and BEVERAGE HSN entries and the
 * IGST tax. PlanRestaurant creates the Food group that PlanUnitsAndItems expects when it resolves
 * the group box and selects HSN entries by typing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// PLAN_TAX_RESTAURANT / PLAN_UNITS_ITEMS scenarios, driven through the same test harness:
    /// tax master, HSN/rate masters, company, groups, tables, waiter, units, raw materials
    /// and the menu items.
    /// </summary>
    internal static partial class E2EScenarios
    {
        // ---------------------------------------------------------- plan_tax_restaurant.md

        private static async Task PlanTaxes()
        {
            // The master always lists the taxes that exist (CGST, SGST, VAT in live data).
            frmTax tax = await E2E.Open<frmTax>();
            // lblTaxList is read as one string, so the check only needs each tax name to appear
            // somewhere in it, in any order.
            string list = E2E.GetText(tax, "lblTaxList");
            TCheck(
                "TAX-001",
                "tax master lists the taxes already in the database (CGST, SGST, VAT)",
                list.Contains("CGST") && list.Contains("SGST") && list.Contains("VAT"),
                list, "");
            // Every scenario closes all windows before the next, so each step starts from a
            // freshly loaded form.
            await E2E.CloseAll();

            // KEY-001 - the tax form is a tall window. Reproduce the small screen, the keyboard
            // and bring Save into view; the form must scroll so Save is fully visible.
            TouchKeyboard.ShowOnMasterScreens = true;
            // These two switches change global state for every form opened afterwards, so they are
            // reset once KEY-001 is done.
            FormWindow.WorkAreaOverride = new Rect(0, 0, 1366, 600);    // a 1366 x 768 screen once the taskbar is taken
            tax = await E2E.Open<frmTax>();
            // The wait lets layout finish, so ExtentHeight and ViewportHeight hold real values
            // before they are compared.
            await E2E.Idle(300);
            // The cast yields null when the window content is not a ScrollViewer; then scrolls is
            // false, the position stays at (-1, -1) and KEY-001 fails rather than throwing.
            System.Windows.Controls.ScrollViewer sv = ((ContentControl)tax).Content as System.Windows.Controls.ScrollViewer;
            Button save = E2E.C<Button>(tax, "btnSave");
            // The form scrolls only when its content is taller than the visible area, for example
            // an extent of 900 against a viewport of 520.
            bool scrolls = sv != null && sv.ExtentHeight > sv.ViewportHeight;
            await E2E.Do("frmTax: Tab to Save (brings it into view)", delegate
            {
                save.BringIntoView();
            });
            await E2E.Idle(200);
            // Save's top-left corner is mapped into the ScrollViewer's coordinates, so a negative
            // Y means it is scrolled above the view.
            Point at = sv == null ? new Point(-1, -1) : save.TransformToAncestor(sv).Transform(new Point(0, 0));
            // The extra 1 allows for rounding of layout sizes. For example, a viewport of 500 with
            // Save at 460 and 40 high gives 500, which is within 501, so Save is visible.
            bool saveVisible = sv != null && at.Y >= 0 && at.Y + save.ActualHeight <= sv.ViewportHeight + 1;
            E2E.Snap(tax, "tax_master_keyboard_small_screen");
            TCheck(
                "KEY-001",
                "keyboard shown on a 600-high screen: the tax master scrolls and Save comes into view",
                scrolls && saveVisible && E2E.C<FrameworkElement>(tax, "keyboardcontrol1").IsVisible,
                $"scrolls={scrolls} extent={sv?.ExtentHeight:0} viewport={sv?.ViewportHeight:0} save at {at.Y:0}", "");
            // The form is closed while the keyboard and work-area overrides are still set, and
            // only then are they restored.
            await E2E.CloseAll();
            TouchKeyboard.ShowOnMasterScreens = false;
            FormWindow.WorkAreaOverride = null;

            // TAX-002 - any tax can be created.
            tax = await E2E.Open<frmTax>();
            // The row count is taken before the save, so TAX-002 can require exactly one new row.
            int taxCount = (int)E2E.Num(E2E.Scalar("select count(*) from tblGSTTax"));
            // The log length is recorded before the click, and LastMsg receives it, so the check
            // reads the messages produced by this save.
            int mark = MessageBox.SilentLog.Count;
            E2E.SetText(tax, "txtTaxName", "IGST");
            E2E.SetText(tax, "txtTaxCode", "IGST");
            await E2E.Click(tax, "btnSave");
            // Both parts of the expected text have to appear in this one message: the success
            // wording and the note about bills.
            string saveText = LastMsg(mark);
            TCheck(
                "TAX-002",
                "any tax can be created: IGST saved, with the note that bills charge CGST + SGST / VAT (was 'You can't create more than 4 Taxes')",
                saveText.Contains("aved successfully") && saveText.Contains("not added to bills")
                && !saveText.Contains("more than 4")
                && E2E.Num(E2E.Scalar("select count(*) from tblGSTTax")) == taxCount + 1,
                saveText, "");

            // TAX-002 - the tax list calls out taxes that are not charged on bills.
            await E2E.CloseAll();
            // The form is reopened so that lblTaxList is rebuilt from the database after the IGST
            // save.
            tax = await E2E.Open<frmTax>();
            TCheck(
                "TAX-002b",
                "the tax list shows IGST as not charged on bills",
                E2E.GetText(tax, "lblTaxList").Contains("IGST (not charged on bills)"),
                E2E.GetText(tax, "lblTaxList"), "");

            // TAX-003 - duplicate tax refused with a clear message.
            mark = MessageBox.SilentLog.Count;
            // The name matches an existing tax while the code differs, so the refusal has to come
            // from the name.
            E2E.SetText(tax, "txtTaxName", "CGST");
            E2E.SetText(tax, "txtTaxCode", "CGST2");
            await E2E.Click(tax, "btnSave");
            TCheck("TAX-003", "duplicate tax refused with a clear message",
                LastMsg(mark).Contains("already exists"), LastMsg(mark), "");
            await E2E.CloseAll();

            // TAX-004 - SGST can be created again once it is missing.
            Exec("delete from tblGSTTax where TaxName='SGST'");
            tax = await E2E.Open<frmTax>();
            E2E.SetText(tax, "txtTaxName", "SGST");
            E2E.SetText(tax, "txtTaxCode", "SGST");
            await E2E.Click(tax, "btnSave");
            T("TAX-004", "create: SGST can be added when it is missing (DEF-001 root cause: '<= 4' was inverted)",
                1, E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='SGST' and Status=1")));
            await E2E.CloseAll();

            // TAX-005/006 - deactivate and reactivate, persisted through reload.
            foreach (bool active in new[] { false, true })
            {
                tax = await E2E.Open<frmTax>();
                await E2E.Click(tax, "btnEdit");
                // FindRow finds the VAT row by the "Tax Name" column, and the click lands on
                // column 1 of that row to load it for editing.
                await E2E.GridClick(tax, "dgvSearchTax", 1, FindRow(E2E.C<TORRAVIO.Controls.DataGridView>(tax, "dgvSearchTax"), "Tax Name", "VAT"));
                await E2E.Do("frmTax: Active " + active, delegate
                {
                    E2E.C<CheckBox>(tax, "chkActive").IsChecked = active;
                });
                await E2E.Click(tax, "btnSave");
                await E2E.CloseAll();

                // The form is reopened after the save so that the check reads the state persisted
                // in the database, not the controls it just edited.
                tax = await E2E.Open<frmTax>();
                string t = E2E.GetText(tax, "lblTaxList");
                // The expected and actual values are both "Status|inactive label shown".
                // Deactivating should give "0|yes", because Status is 0 and the label contains
                // "VAT (inactive)"; activating should give "1|no".
                T(active ? "TAX-006" : "TAX-005", (active ? "activate" : "deactivate") + " VAT: saved and shown after reload",
                    active ? "1|no" : "0|yes",
                    $"{E2E.Num(E2E.Scalar("select Status from tblGSTTax where TaxName='VAT'"))}|{(t.Contains("VAT (inactive)") ? "yes" : "no")}", "");
                await E2E.CloseAll();
            }

            // ---------------------------------------------------------- HSN codes
            foreach (var h in new[] { ("FOOD", "996331"), ("BEVERAGE", "220299") })
            {
                string name = h.Item1;
                string code = h.Item2;
                // One form instance is opened per HSN entry, and it is closed after the save, so
                // each save starts from an empty form.
                frmHSN ed = await E2E.Open<frmHSN>();
                E2E.SetText(ed, "txtHSNName", name);
                E2E.SetText(ed, "txtHSNCode", code);
                await E2E.Click(ed, "btnSave");
                await E2E.CloseAll();
            }

            // ---------------------------------------------------------- HSN ladder
            int food = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='996331'"));
            int beverage = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='220299'"));
            foreach (var rate in new[] { (food, "CGST", "2.5"), (food, "SGST", "2.5"), (beverage, "CGST", "9"), (beverage, "SGST", "9") })
            {
                int hsn = rate.Item1;
                string code = rate.Item2;
                string percent = rate.Item3;
                frmRate ed = await E2E.Open<frmRate>();
                // The tax ID is looked up by name each time, so the recreated SGST row from
                // TAX-004 is the one used.
                int taxId = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='" + code + "'"));
                // SelectedValue is set inside E2E.Do, like the other control changes that are made
                // directly rather than through SetText.
                await E2E.Do($"frmRate: HSN {hsn} tax {code}", delegate
                {
                    E2E.C<ComboBoxEx>(ed, "cmbHSNCode").SelectedValue = hsn;
                    E2E.C<ComboBoxEx>(ed, "cmbTaxCode").SelectedValue = taxId;
                });
                E2E.SetText(ed, "txtTaxPercentage", percent);
                await E2E.Click(ed, "btnSave");
                await E2E.CloseAll();
            }
            E2E.LogTable("select h.HSNCode, t.TaxName, r.TaxPercentage from tblTax_Rate r, tblTax_HSN h, tblGSTTax t where r.HSNCode=h.ID and r.TaxCode=t.ID", 30);
            // Each sum adds the CGST and SGST rows for one HSN: food 2.5 + 2.5 = 5 and beverage 9
            // + 9 = 18, which gives "5|18".
            T("TAX-007", "test tax rates configured: food 5 % and beverage 18 % (sum of CGST + SGST per HSN)",
                "5|18",
                $"{E2E.Num(E2E.Scalar($"select sum(TaxPercentage) from tblTax_Rate where HSNCode={food}"))}|{E2E.Num(E2E.Scalar($"select sum(TaxPercentage) from tblTax_Rate where HSNCode={beverage}"))}");

            // Create an IGST rate: RATE says it is not added to bills.
            {
                frmRate ed = await E2E.Open<frmRate>();
                // IGST has existed since TAX-002; if it were absent, the lookup would return no ID
                // for the combo box.
                int igst = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='IGST'"));
                await E2E.Do($"frmRate: HSN {food} tax IGST", delegate
                {
                    E2E.C<ComboBoxEx>(ed, "cmbHSNCode").SelectedValue = food;
                    E2E.C<ComboBoxEx>(ed, "cmbTaxCode").SelectedValue = igst;
                });
                E2E.SetText(ed, "txtTaxPercentage", "5");
                int markIgst = MessageBox.SilentLog.Count;
                await E2E.Click(ed, "btnSave");
                // The count query requires exactly one food/IGST rate row, so a duplicate insert
                // would fail the check as well.
                TCheck("TAX-008", "an IGST rate can be entered; RATE says it is not added to bills (the food bills below stay at 5 %)",
                    LastMsg(markIgst).Contains("not added to bills")
                    && E2E.Num(E2E.Scalar($"select count(*) from tblTax_Rate where HSNCode={food} and TaxCode={igst}")) == 1,
                    LastMsg(markIgst), "");
            }
            await E2E.CloseAll();
        }

        private static async Task PlanRestaurant()
        {
            // ---------------------------------------------------------- company
            frmCompanySetUp comp = await E2E.Open<frmCompanySetUp>();
            // Row 0 is loaded because the company master is edited in place rather than added to.
            await E2E.GridClick(comp, "dgvCompanyMaster", 1, 0);        // open the single record for editing
            E2E.SetText(comp, "txtCompanyName", "EvnoRix Demo Restaurant");
            E2E.SetText(comp, "txtShortName", "DEMO");
            E2E.SetText(comp, "txtAddress1", "1 Test Street");
            E2E.SetText(comp, "txtCity", "New Delhi");
            E2E.SetText(comp, "txtEmailAddress", "demo@evnorix.test");
            E2E.SetText(comp, "txtPhoneNo", "01100000000");
            E2E.SetText(comp, "txtMobileNo", "9000000001");
            E2E.SetText(comp, "txtFaxNo", "AAAAA0000A");         // PAN
            E2E.SetText(comp, "txtPinCode", "110001");
            E2E.SetText(comp, "txtWebsite", "07AAAAA0000A1Z5");  // GSTIN
            await E2E.Click(comp, "btnSave");
            await E2E.CloseAll();
            // Only the company name is verified, by reading the first value of tblCompanyInfo.
            T("SET-001", "restaurant name", "EvnoRix Demo Restaurant", E2E.Scalar("select CompanyName from tblCompanyInfo"));

            // ---------------------------------------------------------- groups
            foreach (string groupName in new[] { "Food", "Beverages" })
            {
                frmGroup ed = await E2E.Open<frmGroup>();
                E2E.SetText(ed, "txtGroupName", groupName);
                await E2E.Click(ed, "btnSave");
                await E2E.CloseAll();
            }
            // ---------------------------------------------------------- tables
            foreach (string tableName in new[] { "Table 1", "Table 2" })
            {
                frmTableMaster ed = await E2E.Open<frmTableMaster>();
                E2E.SetText(ed, "txtTableMaster", tableName);
                await E2E.Click(ed, "btnSave");
                await E2E.CloseAll();
            }
            // ---------------------------------------------------------- waiter
            frmWaiterMaster waiter = await E2E.Open<frmWaiterMaster>();
            E2E.SetText(waiter, "txtWaiterName", "Test Cashier");
            E2E.SetText(waiter, "txtContactNo", "9000000000");
            await E2E.Click(waiter, "btnSave");
            await E2E.CloseAll();
            // The three counts are joined as "groups|tables|waiter", so "2|2|1" needs both groups,
            // both tables and exactly one waiter row with that name.
            T("SET-002", "groups Food and Beverages, tables Table 1 and Table 2, waiter/cashier Test Cashier", "2|2|1",
                $"{E2E.Num(E2E.Scalar("select count(*) from tblGroup where GroupName in ('Food','Beverages')"))}|{E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName in ('Table 1','Table 2')"))}|{E2E.Num(E2E.Scalar("select count(*) from tblWaiter where WaiterName='Test Cashier'"))}");
        }

        // ------------------------------------------------------ plan_units_and_items.md

        /// <summary>Units: standard catalog with kind and base size, suggestion list and quantity lookup.</summary>
        private static async Task PlanUnitsAndItems()
        {
            // UNIT-001 - the shipped catalog (pieces + weight + volume, base pcs/g/ml, base-size factors).
            var units = Inventory.Units.All();
            // Size gives "factor base", such as "1000 g" for kg, or "missing" when no unit in the
            // snapshot has that exact name.
            string Size(string unitName)
            {
                Inventory.Unit u = units.FirstOrDefault(x => x.Name == unitName);
                return u == null ? "missing" : S(u.Factor) + " " + u.Base;
            }
            T("UNIT-001", "standard units with kind and size: pcs, g, kg, ml, L",
                "1 pcs|1 g|1000 g|1 ml|1000 ml",
                $"{Size("pcs")}|{Size("g")}|{Size("kg")}|{Size("ml")}|{Size("L")}");

            // UNIT-002 - categories and tiles
            MenuTest menu = await E2E.Open<MenuTest>(new Window());
            // Tiles whose Content is not a string appear as null in the list and cannot match any
            // expected name.
            List<string> tiles = menu.SearchableTiles().Select(t => t.Item1.Content as string).ToList();
            TCheck("UNIT-002", "units can be found: MASTER has UNITS, RAW MATERIALS, RECIPES, SUPPLIERS; TRANSACTION has PURCHASE",
                new[] { "UNITS", "RAW MATERIALS", "RECIPES", "SUPPLIERS", "PURCHASE" }.All(tiles.Contains),
                string.Join(", ", tiles));
            // The private field is set by name through reflection. If the field were renamed,
            // GetField would return null and SetValue would throw.
            typeof(MenuTest).GetField("exiting", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, true);
            await E2E.CloseAll();

            // UNIT-003 - create a new unit from the screen, with the base size (1 dozen = 12 pcs)
            UnitsWindow w = await E2E.Open<UnitsWindow>();
            E2E.Field<System.Windows.Controls.TextBox>(w, "_name").Text = "dozen";
            ((System.Windows.Controls.ComboBox)E2E.Field<System.Windows.Controls.ComboBox>(w, "_kind")).SelectedIndex = 0;
            E2E.Field<System.Windows.Controls.TextBox>(w, "_factor").Text = "12";
            await Press(w, "_Save");
            // Size2 is used because "dozen" did not exist when the units snapshot was taken.
            T("UNIT-003", "add a unit through UNITS: 1 dozen = 12 pcs", "12 pcs", Size2("dozen"));
            await E2E.CloseAll();

            // UNIT-004 - edit the (unused) unit row picked from the grid
            w = await E2E.Open<UnitsWindow>();
            System.Windows.Controls.DataGrid grid = E2E.Field<System.Windows.Controls.DataGrid>(w, "_grid");
            DataView view = (DataView)grid.ItemsSource;
            // The dozen row is located by its Name column in the bound DataView. First throws when
            // dozen was not saved.
            int dozenRow = Enumerable.Range(0, view.Count).First(
                i => view[i]["Name"] as string == "dozen");
            await E2E.Do("UNITS: pick dozen", delegate
            {
                grid.SelectedIndex = dozenRow;
            });
            // Only the factor is changed, so the same row is updated in place, from 12 pcs to 6
            // pcs.
            E2E.Field<System.Windows.Controls.TextBox>(w, "_factor").Text = "6";               // 6 x pcs = dozen
            await Press(w, "_Save");
            T("UNIT-004", "edit an unused unit (dozen -> 6 pcs, persisted)", "6 pcs", Size2("dozen"));

            // UNIT-005 - delete the unit
            view = (DataView)E2E.Field<System.Windows.Controls.DataGrid>(w, "_grid").ItemsSource;
            int deleteRow = Enumerable.Range(0, view.Count).First(i => view[i]["Name"] as string == "dozen");
            await E2E.Do("UNITS: pick dozen", delegate
            {
                grid.SelectedIndex = deleteRow;
            });
            await Press(w, "_Delete");
            // After the delete, Size2 has to report "missing".
            T("UNIT-005", "delete an unused unit", "missing", Size2("dozen"));
            await E2E.CloseAll();

            // ITEM-001 - Enter in the group box with no valid selection keeps
            // focus instead of reading a null suggestion.
            int mark = MessageBox.SilentLog.Count;
            frmItem itemForm = await E2E.Open<frmItem>();
            await E2E.Do("frmItem: type group 'Foo'", delegate { E2E.C<System.Windows.Controls.TextBox>(itemForm, "txtGroupName").Text = "Foo"; });
            // No row selected in the group suggestions. Enter must not read a null suggestion here.
            await E2E.Do("frmItem: select nothing in the suggestion list", delegate { E2E.C<TORRAVIO.Controls.DataGridView>(itemForm, "dgvGroup").ClearSelection(); });
            await E2E.Enter(itemForm, "txtGroupName");
            // "Foo" matches no group, yet the box is expected to read "Food" after Enter.
            T("ITEM-001", "Enter in the group box with nothing selected: no crash, the suggested group 'Food' is taken", "Food",
                E2E.GetText(itemForm, "txtGroupName"));

            // ITEM-002 - the item master is for items that are sold: the RAW MATERIAL option
            // is gone (raw materials are managed through RAW MATERIALS).
            TCheck("ITEM-002", "the item master (items that are sold) has no RAW MATERIAL option",
                !E2E.C<FrameworkElement>(itemForm, "chkRawMaterial").IsVisible, "");

            // KEY-002 - an HSN list accepts typed text and selects the matching HSN.
            ComboBoxEx hsnCombo = E2E.C<ComboBoxEx>(itemForm, "cmbHSN");
            // The characters are sent one key at a time, so the combo box's type-ahead sees each
            // prefix, as it would from a keyboard.
            await E2E.Do("frmItem: type 'foo' in the HSN list", delegate
            {
                foreach (char key in "foo")
                {
                    E2E.Key(hsnCombo, key);
                }
            });
            // Success needs "foo" to select the FOOD entry created in PlanTaxes, whose value is
            // its HSN code.
            T("KEY-002", "type assist in a list: typing 'foo' in HSN selects FOOD (996331)", "996331",
                Convert.ToString(hsnCombo.SelectedValue));

            // ITEM-004 - Save with 'Seasoning' (an item that is sold).
            E2E.SetText(itemForm, "txtItemName", "Seasoning");
            E2E.SetText(itemForm, "txtRate", "1");
            await E2E.Click(itemForm, "btnSave");
            string savedSeasoning = LastMsg(mark);
            // The expected "0|1" means RawMaterial is 0 and the save message did not contain the
            // index-range error text.
            T("ITEM-004", "'Seasoning' saved as an item that is sold, without an error", "0|1",
                $"{E2E.Num(E2E.Scalar("select RawMaterial from tblItem where ItemName='Seasoning'"))}|{(!savedSeasoning.Contains("Index was out of range") ? 1 : 0)}");
            await E2E.CloseAll();

            // RAW-001/002/003 - the raw materials as stock units (hidden from the billing
            // menus); a name that exists as a menu item says what it is.
            foreach ((string name, string unit, decimal qty, string lo, decimal sell, decimal cost, decimal equiv, (decimal fqty, decimal fpack)) in Raw)
            {
                RawMaterialsWindow rw = await E2E.Open<RawMaterialsWindow>();
                E2E.Field<System.Windows.Controls.TextBox>(rw, "_name").Text = name;
                // The unit is entered through the type-assist box, as a user would, rather than by
                // setting a value directly.
                await TypeAssist(E2E.Field<TypeAssistBox>(rw, "_unit"), unit, "RAW MATERIALS: unit " + unit);
                int rawMark = MessageBox.SilentLog.Count;
                await Press(rw, "_Save");
                // Seasoning already exists as a sold item from ITEM-004, so only this name
                // exercises the existing-item path.
                if (name == "Seasoning")
                {
                    // The check requires the existing row to be converted, with RawMaterial 1 and
                    // Visibility 0, and still exactly one Seasoning row, so no duplicate is
                    // inserted.
                    TCheck("RAW-003",
                        "a name that exists as an item that is sold: the screen says so and offers to make it a raw material (owner: 'Burger Bun already exists but not in the grid')",
                        LastMsg(rawMark).Contains("already exists as a MENU item (group Food")
                        && E2E.Num(E2E.Scalar("select RawMaterial from tblItem where ItemName='Seasoning'")) == 1
                        && E2E.Num(E2E.Scalar("select Visibility from tblItem where ItemName='Seasoning'")) == 0
                        && E2E.Num(E2E.Scalar("select count(*) from tblItem where ItemName='Seasoning'")) == 1,
                        LastMsg(rawMark));
                }
                await E2E.CloseAll();
            }
            E2E.LogTable("select I.ID, I.ItemName, I.ItemUnit, I.RawMaterial, I.Visibility, G.GroupName from tblItem I, tblGroup G where I.GroupID=G.ID and I.RawMaterial=1", 30);
            // The expected value is the count 13 followed by the Raw units in list order; a raw
            // material that cannot be found shows as "?" in its place.
            T("RAW-001", "13 raw materials with their stock units", "13|" + string.Join(",", Raw.Select(r => r.Item2)),
                $"{Inventory.Stock.RawItems().Count}|" + string.Join(",", Raw.Select(r =>
                    Inventory.Stock.RawItems().FirstOrDefault(x => x.Name == r.Item1)?.UnitName ?? "?")));
            // Any raw-material row with a nonzero Visibility raises the count above the expected
            // 0.
            T("RAW-002", "raw materials are hidden from the billing menus (Visibility 0)",
                0, E2E.Num(E2E.Scalar("select count(*) from tblItem where RawMaterial=1 and Visibility<>0")));

            // The item master lists only items that are sold (raw-material rows are filtered out).
            frmItem itemForm2 = await E2E.Open<frmItem>();
            // Cell 1 of each row of the main grid is read as the item name.
            List<string> masterItems = Enumerable.Range(0, E2E.C<TORRAVIO.Controls.DataGridView>(itemForm2, "dgvMain").Rows.Count)
                .Select(i => Convert.ToString(E2E.C<TORRAVIO.Controls.DataGridView>(itemForm2, "dgvMain").Rows[i].Cells[1].Value)).ToList();
            // The check passes when no row name matches any raw-material name from Raw.
            TCheck("ITEM-003", "the item master lists only items that are sold (no raw materials)",
                !masterItems.Intersect(Raw.Select(r => r.Item1)).Any(), string.Join(", ", masterItems));
            await E2E.CloseAll();

            // ---------------------------------------------------------- menu items
            foreach ((string name, string group, string rate, string hsn, _) in Menu)
            {
                frmItem form = await E2E.Open<frmItem>();
                await E2E.Do("frmItem: group '" + group + "'", delegate
                {
                    E2E.C<System.Windows.Controls.TextBox>(form, "txtGroupName").Text = group;
                });
                TORRAVIO.Controls.DataGridView grp = E2E.C<TORRAVIO.Controls.DataGridView>(form, "dgvGroup");
                // The group row is found by matching cell 1 against the group name. First throws
                // if the typed text did not bring that group into the list.
                await E2E.GridClick(form, "dgvGroup", 1, Enumerable.Range(0, grp.Rows.Count).First(
                    r => Convert.ToString(grp.Rows[r].Cells[1].Value) == group));
                E2E.SetText(form, "txtItemName", name);
                E2E.SetText(form, "txtRate", rate);
                ComboBoxEx hsnList = E2E.C<ComboBoxEx>(form, "cmbHSN");
                await E2E.Do("frmItem: type the HSN name", delegate
                {
                    // The HSN is chosen by typing its name prefix, "foo" for 996331 and "bev"
                    // otherwise, not by setting the value directly.
                    foreach (char key in hsn == "996331" ? "foo" : "bev")
                    {
                        E2E.Key(hsnList, key);
                    }
                });
                await E2E.Click(form, "btnSave");
                await E2E.CloseAll();
            }
            // The expected strings follow the order of Menu, so reordering Menu would require
            // reordering these expected values.
            T("MENU-002", "HSN chosen by typing: food items 996331, Cold Coffee 220299", "996331|996331|996331|220299",
                string.Join("|", Menu.Select(m => Convert.ToString(E2E.Scalar("select HSNCode from tblItem where ItemName='" + m.Item1 + "'")))));
            T("MENU-001", "4 menu items with price before tax", "Veg Burger 200|Chicken Burger 280|French Fries 120|Cold Coffee 150",
                string.Join("|", Menu.Select(m => $"{m.Item1} {E2E.Num(E2E.Scalar("select Rate from tblItem where ItemName='" + m.Item1 + "'"))}")));
        }

        // --------------------------------------------------------------- helpers

        /// <summary>Size of a unit as "factor base", or "missing" when the unit does not exist.</summary>
        private static string Size2(string unit)
        {
            // Find is called on each use, unlike the Size snapshot, so it reflects units created
            // or deleted during the test.
            Inventory.Unit u = Inventory.Units.Find(unit);
            return u == null ? "missing" : S(u.Factor) + " " + u.Base;
        }
    }
}
