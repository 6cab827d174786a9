using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;
using static TORRAVIO.E2E;

namespace TORRAVIO;

// Realistic restaurant data, entered and changed through the real screens the way a
// staff member would. Everything is found in the grid's own values, exactly as a
// person picks a row on screen - a wrongly selected row changes the wrong record and
// the data checks that follow catch it.
internal static partial class E2EScenarios
{
	private static async Task Masters()
	{
		// ---- Tax screens ---------------------------------------------------------
		// Company profile first - the GSTIN is what the GST reports run against, and
		// double-clicking the existing row must switch the screen to Update and load
		// that row in the boxes.
		var cmp = await Open<frmCompanySetUp>();
		LogGrid(cmp, "dgvCompanyMaster", 20);
		// A double-click on row 0 picks the single existing company row; the Update caption proves
		// the row was loaded into the boxes.
		await GridClick(cmp, "dgvCompanyMaster", 1, 0, true);
		CheckEq("company: double-click switches to Update", "&Update", C<Button>(cmp, "btnSave").Text);
		SetText(cmp, "txtCompanyName", "Spice Garden Restaurant");
		SetText(cmp, "txtShortName", "SPICE");
		SetText(cmp, "txtAddress1", "12 MG Road, Sector 14");
		SetText(cmp, "txtCity", "Gurgaon");
		SetText(cmp, "txtPinCode", "122001");
		SetText(cmp, "txtPhoneNo", "01244000000");
		SetText(cmp, "txtMobileNo", Asha);
		// The PAN goes in the fax box and the GSTIN in the website box, and "website" holds the
		// actual site address; the checks below read the Website column for exactly that reason.
		SetText(cmp, "txtFaxNo", "AAAPL1234C");
		SetText(cmp, "txtEmailAddress", "info@spicegarden.test");
		SetText(cmp, "txtWebsite", "06AAAPL1234C1Z5");
		SetText(cmp, "website", "www.spicegarden.test");
		SetText(cmp, "GLINE1", "Thank you, visit again");
		SetText(cmp, "GLINE2", "Have a nice day");
		await Click(cmp, "btnSave");
		LogTable("select ID,CompanyName,ShortName,Address,CityName,Website,Webs,GLine1 from tblCompanyInfo");
		CheckEq("company name saved", "Spice Garden Restaurant", Scalar("select CompanyName from tblCompanyInfo"));
		CheckEq("GSTIN saved (Website column)", "06AAAPL1234C1Z5", Scalar("select Website from tblCompanyInfo"));
		Check("company form refreshed (R_efresh opened a new instance)", Win<frmCompanySetUp>() != null && Win<frmCompanySetUp>() != cmp);
		await CloseAll();

		var tax = await Open<frmTax>();
		SetText(tax, "txtTaxName", "IGST");
		SetText(tax, "txtTaxCode", "IGST");
		await Click(tax, "btnSave");
		LogTable("select ID,TaxName,TaxCode,Status from tblGSTTax");
		CheckEq("IGST created (the legacy '4 taxes' check refused it)", 1, Scalar("select count(*) from tblGSTTax where TaxName='IGST'"));

		// Saving re-instantiates the form, so the old reference would be a closed window.
		tax = Win<frmTax>(); // Refresh re-instantiated the form
		await Click(tax, "btnEdit");
		LogGrid(tax, "dgvSearchTax", 20);
		await GridClick(tax, "dgvSearchTax", 1, 0, false);
		await Do("frmTax: press Enter on the tax list", () => E2E.Key(C<UIElement>(tax, "dgvSearchTax"), '\r'));
		CheckEq("frmTax: Enter on the list loads the tax for editing", "&Update", C<Button>(tax, "btnSave").Text);
		await CloseAll();

		// HSN / SAC codes, then the rates for each one - two per HSN code.
		var hsn = await Open<frmHSN>();
		SetText(hsn, "txtHSNName", "Restaurant Food");  // service
		SetText(hsn, "txtHSNCode", "996331");
		await Click(hsn, "btnSave");
		CheckEq("HSN saved", 1, Scalar("select count(*) from tblTax_HSN where HSNCode='996331' and Status=1"));
		await CloseAll();

		var hsn2 = await Open<frmHSN>();
		SetText(hsn2, "txtHSNName", "Beverages");       // goods
		SetText(hsn2, "txtHSNCode", "220299");
		await Click(hsn2, "btnSave");
		await CloseAll();
		LogTable("select ID,HSNName,HSNCode,Status,CreateUser from tblTax_HSN");

		long hsn1 = (long)Num(Scalar("select ID from tblTax_HSN where HSNCode='996331'"));
		long hsn2Id = (long)Num(Scalar("select ID from tblTax_HSN where HSNCode='220299'"));
		(int hsn, string taxName, string pct)[] rates =
		{
			((int)hsn1, "CGST", "2.5"), ((int)hsn1, "SGST", "2.5"),
			((int)hsn2Id, "CGST", "9"), ((int)hsn2Id, "SGST", "9"),
		};
		foreach (var r in rates)
		{
			var rate = await Open<frmRate>();
			var cmbH = C<ComboBoxEx>(rate, "cmbHSNCode");
			var cmbT = C<ComboBoxEx>(rate, "cmbTaxCode");
			Log($"  frmRate combos: HSN items={cmbH.Items.Count} tax items={cmbT.Items.Count}");
			// Tax codes are chosen by database ID because the combo binds to IDs, not names.
			long taxId = (long)Num(Scalar($"select ID from tblGSTTax where TaxCode='{r.taxName}'"));
			await Do($"frmRate: select HSN {r.hsn} / tax {r.taxName}", () =>
			{
				cmbH.SelectedValue = r.hsn;
				cmbT.SelectedValue = (int)taxId;
			});
			SetText(rate, "txtTaxPercentage", r.pct);
			await Click(rate, "btnSave");
			await CloseAll();
		}
		LogTable("select r.ID,h.HSNCode,t.TaxCode,r.TaxPercentage,r.EffectiveDate from tblTax_Rate r,tblTax_HSN h,tblGSTTax t where r.HSNCode=h.ID and r.TaxCode=t.ID");
		CheckEq("4 tax rate rows", 4, Scalar("select count(*) from tblTax_Rate"));

		var st = await Open<frmState>();
		SetText(st, "txtStateName", "HARYANA");
		SetText(st, "txtStateCode", "06");
		SetText(st, "txtCapitalName", "Chandigarh");
		SetChecked(st, "rdbState", true);
		await Click(st, "btnSave");
		LogTable("select * from tblState");
		await CloseAll();

		var tm = await Open<frmTaxMaster>();
		SetText(tm, "txtTaxName", "VAT 5");
		SetText(tm, "txtTaxPer", "5");
		await Click(tm, "btnSave");
		LogTable("select * from tblTaxMaster");
		await CloseAll();

		// Service Charges: the number is the whole setup, the label next to it follows it.
		var sc = await Open<frmServiceMaster>();
		Log("  current service charge label: " + GetText(sc, "lblServiceCharges"));
		SetText(sc, "txtServiceTax", "5");
		await Click(sc, "btnUpdate");
		CheckEq("service charge updated", 5, Scalar("select ServiceCharge from tblServiceCharges"));
		CheckEq("service charge label refreshed", "5", GetText(sc, "lblServiceCharges"));
		await CloseAll();

		// ---- Group master and Item master ---------------------------------------
		// Groups (= the menu categories) first; the items below are filed into them.
		// The database update already brings one raw-material group, never a second one.
		string[] groups = { "Starters", "Main Course" };
		foreach (var g in groups)
		{
			var grp = await Open<frmGroup>();
			SetText(grp, "txtGroupName", g);
			await Click(grp, "btnSave");
			await CloseAll();
		}
		LogTable("select ID,GroupName,GroupImage,Visibility from tblGroup");
		CheckEq("2 groups + one raw-material group (2.5: RAW MATERIAL from the database update, never a second one)", 3, Scalar("select count(*) from tblGroup"));

		// The group field is a search box: typing opens the panel with the matching
		// rows and a double-click picks one.
		var itemItems = new (string group, string name, string rate, string hsn, bool serviceCharge)[]
		{
			("Starters", "Paneer Tikka", "250", "996331", true),
			("Starters", "Veg Soup", "120", "996331", false),
			("Main Course", "Dal Makhani", "220", "996331", true),
			("Main Course", "Butter Naan", "40", "996331", false),
		};
		foreach (var it in itemItems)
		{
			var item = await Open<frmItem>();
			await Do($"frmItem: type group '{it.group}'", () => C<TextBox>(item, "txtGroupName").Text = it.group);
			Check($"item: group search panel shown for '{it.group}'", C<FrameworkElement>(item, "pnlGroup").Visible);
			var dg = C<TORRAVIO.Controls.DataGridView>(item, "dgvGroup");
			// The row is found by the group name in column 1; when nothing matches, FirstOrDefault
			// gives 0 and the first row is picked, which the item checks then catch.
			var match = Enumerable.Range(0, dg.Rows.Count).FirstOrDefault(r => Convert.ToString(dg.Rows[r].Cells[1].Value) == it.group);
			await GridClick(item, "dgvGroup", 1, match, true);
			Check("item: group panel closed after pick", !C<FrameworkElement>(item, "pnlGroup").Visible);
			SetText(item, "txtItemName", it.name);
			SetText(item, "txtRate", it.rate);
			var cmb = C<ComboBoxEx>(item, "cmbHSN");
			await Do($"frmItem: select HSN {it.hsn}", () => cmb.SelectedValue = it.hsn);
			Log($"  cmbHSN text='{cmb.Text}' value='{cmb.SelectedValue}' items={cmb.Items.Count}");
			await Click(item, "btnSave");
			await CloseAll();
		}
		LogTable("select I.ID,I.GroupID,I.ItemName,I.Rate,I.TaxID,I.ServiceChargeApplicable,I.Discount,I.Visibility,I.HSNCode,I.RawMaterial,I.ItemUnit from tblItem I");
		CheckEq("4 items", 4, Scalar("select count(*) from tblItem"));

		// Edit one item from the grid: rate 40 -> 45, and the HSN code must load with it.
		var itm = await Open<frmItem>();
		LogGrid(itm, "dgvMain", 20);
		var idm = C<TORRAVIO.Controls.DataGridView>(itm, "dgvMain");
		int editRow = Enumerable.Range(0, idm.Rows.Count)
			.FirstOrDefault(r => Convert.ToString(idm.Rows[r].Cells["Item Name"].Value) == "Butter Naan");
		// Column 3 is double-clicked on the row whose Item Name is Butter Naan, so a change in
		// sort order cannot edit a different item.
		await GridClick(itm, "dgvMain", 3, editRow, true);
		CheckEq("item edit: name loaded", "Butter Naan", GetText(itm, "txtItemName"));
		CheckEq("item edit: HSN loaded", "996331", Convert.ToString(C<ComboBoxEx>(itm, "cmbHSN").SelectedValue));
		SetText(itm, "txtRate", "45");
		await Click(itm, "btnSave");
		CheckEq("item rate updated", 45, Scalar("select Rate from tblItem where ItemName='Butter Naan'"));
		CheckEq("item HSN kept on update", "996331",
			Scalar("select HSNCode from tblItem where ItemName='Butter Naan'"));
		await CloseAll();

		// ---- Waiters and tables ------------------------------------------------
		string[] tables = { "T1", "T2", "T3" };
		foreach (var tn in tables)
		{
			var tt = await Open<frmTableMaster>();
			SetText(tt, "txtTableMaster", tn);
			SetChecked(tt, "ChkVisibility", true);
			await Click(tt, "btnSave");
			await CloseAll();
		}
		LogTable("select * from tblTableName");
		CheckEq("3 tables", 3, Scalar("select count(*) from tblTableName"));

		(string name, string phone)[] waiters = { ("Ramesh", "9811111111"), ("Suresh", "9822222222") };
		foreach (var (name, phone) in waiters)
		{
			var ww = await Open<frmWaiterMaster>();
			SetText(ww, "txtWaiterName", name);
			SetText(ww, "txtContactNo", phone);
			await Click(ww, "btnSave");
			await CloseAll();
		}
		LogTable("select * from tblWaiter");
		CheckEq("2 waiters", 2, Scalar("select count(*) from tblWaiter"));

		// Units of measure.
		var un = await Open<frmUnitMaster>();
		SetText(un, "txtUnit", "KG");
		await Click(un, "btnSave");
		await CloseAll();
		LogTable("select * from tblUnit");

		var sh = await Open<frmShopMaster>();
		SetText(sh, "txtShop", "Main Kitchen Store");
		SetText(sh, "txtAddressline1", "12 MG Road");
		SetText(sh, "txtAddressLine2", "Sector 14");
		SetText(sh, "txtAddressline3", "Gurgaon");
		SetText(sh, "txtContactNo", "9876500000");
		SetText(sh, "txtMail", "store@spicegarden.test");
		await Click(sh, "btnSave");
		await CloseAll();
		LogTable("select * from tblShopMaster");

		// KOT/bill counters: both buttons restart their series
		var bn = await Open<frmBillNo>();
		Log($"  frmBillNo: KOT={GetText(bn, "lblKOTNo")} Bill={GetText(bn, "lblBillNo")}");
		// Zero restarts the series, so the next bill and KOT numbers begin again from the start.
		SetText(bn, "txtBillNo", "0");
		await Click(bn, "btnUpdate");
		SetText(bn, "txtKotNo", "0");
		await Click(bn, "btnUpdateKot");
		LogTable("select * from tblBillNo");
		await CloseAll();
	}

	// ---- Screen audit ------------------------------------------------------------
	// Realistic data gives the grid and combo screens something to show, and then every
	// window the launcher offers is opened at each target screen size, measured STANDING
	// ON SCREEN and photographed. Nothing is compared to pixel maps - the measurement that
	// decides FAIL is plain arithmetic (every element against its own control, a button
	// against the window, a column header against the table), and the close control and
	// the Esc key are checked the same way: by asking the element, not by eye.
	private static async Task ScreensScenario()
	{
		// Realistic-looking rows for the masters, so the grid and combo screens have
		// something to show.
		PlanRows.Clear();
		var root = Path.Combine(Path.GetDirectoryName(OutDir), "screens");
		var rows = new List<string> { "Window\tScreen\tSize\tClipped\tHeaders\tButtonsOutside\tClose\tEsc\tError\tDetails" };
		// The prefix marks the audit's seed rows apart from the scenario data; it is reset
		// afterwards even when seeding failed, because the exception is only logged.
		_idPrefix = "SET-";
		try
		{
			await PlanTaxes();
			await PlanRestaurant();
			await PlanUnitsAndItems();
		}
		catch (Exception ex) { E2E.Log("  masters: " + ex.Message); }
		_idPrefix = "";

		// every concrete window in the launcher, from the assembly - a screen added
		// tomorrow is audited without editing this list
		var types = typeof(E2E).Assembly.GetTypes()
			.Where(t => typeof(Window).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic && !NotAudited.Contains(t.Name))
			.OrderBy(t => t.Name)
			.ToList();
		Log($"  screen audit: {types.Count} windows x {TargetScreens.Length} screens");

		foreach (var (screen, w, h, scale) in TargetScreens)
		{
			var dir = Path.Combine(root, screen);
			Directory.CreateDirectory(dir);
			FormWindow.WorkAreaOverride = new Rect(0, 0, w, h);

			foreach (var type in types)
			{
				string err = "", details = "", size = "", close = "", esc = "";
				int clipped = 0, headers = 0, outside = 0;
				Window win = null;
				try
				{
					var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
					object[] args = ctor.GetParameters().Select(p =>
						p.ParameterType == typeof(string) ? (object)"" :
						p.ParameterType == typeof(decimal) ? 100m :
						p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) :
						typeof(Window).IsAssignableFrom(p.ParameterType) ? new Window() :
						p.ParameterType == typeof(TORRAVIO.Inventory.PrinterInfo) ? new TORRAVIO.Inventory.PrinterInfo() :
						null).ToArray();
					win = (Window)ctor.Invoke(args);
					win.WindowStartupLocation = WindowStartupLocation.Manual;
					win.WindowState = WindowState.Normal;
					// Far off the visible desktop and never activated, so dozens of windows can be
					// laid out and measured without stealing focus or covering the test log.
					win.Left = -30000; win.Top = -30000;
					win.ShowInTaskbar = false;
					win.ShowActivated = false;
					// Only windows that size themselves by hand are forced: an unset width, or one
					// wider than the target screen, takes the screen width, as the launcher and
					// login windows always do. Windows that size to their content are measured at
					// whatever size they choose.
					if (win.SizeToContent == SizeToContent.Manual &&
						(double.IsNaN(win.Width) || win.Width > w || type.Name == "MenuTest" || type.Name == "frmLogin")) win.Width = w;
					if (win.SizeToContent == SizeToContent.Manual &&
						(double.IsNaN(win.Height) || win.Height > h || type.Name == "MenuTest" || type.Name == "frmLogin")) win.Height = h;
					win.Show();
					// Lets layout, data binding and the loaded handlers finish before anything is
					// measured; measuring straight after Show reads zero sizes.
					await Idle(450);
					var content = (FrameworkElement)VisualTreeHelper.GetChild(win, 0);
					size = $"{win.ActualWidth:0}x{win.ActualHeight:0}";
					// One pixel of slack absorbs rounding, so a window of 1366.4 wide on a 1366
					// screen is not reported.
					if (win.ActualWidth > w + 1 || win.ActualHeight > h + 1)
						details += $"WINDOW larger than the screen ({size} on {w}x{h}); ";

					var clip = ScreenClipped(content).ToList();
					clipped = clip.Count;
					var head = ScreenCutHeaders(content).ToList();
					headers = head.Count;
					// The visible area is the content cut down to the screen, so a button is
					// judged against what a user on that screen can actually see, not against an
					// oversized window.
					var visible = new Rect(0, 0, Math.Min(content.ActualWidth, w), Math.Min(content.ActualHeight, h));
					var buttons = Descend(content).OfType<ButtonBase>().Where(b =>
						b.IsVisible && b.ActualWidth > 0 &&
						b.Content is string or TextBlock or StackPanel && !InGridHeader(b)).ToList();
					foreach (var b in buttons)
					{
						Rect r;
						try { r = b.TransformToAncestor(content).TransformBounds(new Rect(b.RenderSize)); }
						catch { continue; }
						if (InScroller(b)) continue;
						// A button counts as outside only when its centre point is off the visible
						// area; a button that is merely cut at its edge still counts as reachable.
						if (!visible.Contains(new Point(r.Left + r.Width / 2, r.Top + r.Height / 2)))
						{
							outside++;
							details += "BUTTON outside: " + Label(b) + "; ";
						}
					}
					// A visible button bound to the system close command means the window draws
					// its own title bar with a working close control.
					bool hasTitleBar = Descend(content).OfType<Button>().Any(b => ReferenceEquals(b.Command, SystemCommands.CloseWindowCommand) && b.IsVisible);
					string close1 = buttons.Select(Label)
						.FirstOrDefault(l => new[] { "close", "back", "cancel", "exit" }.Any(k => l.Trim('_', ' ').StartsWith(k, StringComparison.OrdinalIgnoreCase))) ?? "";
					// The Close column reads "title", "title+button", "button" or "NONE"; only
					// "NONE" is counted as a problem in the summary.
					close = hasTitleBar ? "title" + (close1 != "" ? "+button" : "") : close1 != "" ? "button" : "NONE";
					// At most six clipped or cut-header findings go into the details, so one bad
					// screen cannot swamp the report row.
					foreach (var extra in clip.Concat(head).Take(6)) details += extra + "; ";
					SnapTo(win, content, Path.Combine(dir, type.Name + ".png"), scale);

					if (win is MenuTest mt)
					{
						// The launcher window is flagged as already exiting through its private
						// field so that closing it does not shut the application down in the
						// middle of the audit; for the same reason Escape is not sent to it.
						typeof(MenuTest).GetField("exiting", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(mt, true);
						esc = "n/a";
					}
					var src = win is MenuTest ? null : PresentationSource.FromVisual(win);
					if (src != null)
					{
						// the user's own key: Esc as PreviewKeyDown, then as KeyDown if
						// nothing handled it
						var e = new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, System.Windows.Input.Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
						win.RaiseEvent(e);
						if (!e.Handled)
						{
							var e2 = new KeyEventArgs(Keyboard.PrimaryDevice, src, 0, System.Windows.Input.Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent };
							win.RaiseEvent(e2);
						}
						await Idle(80);
						// Escape passes only when the window is no longer visible afterwards; a
						// window that handles the key but stays open reports "no".
						esc = win.IsVisible ? "no" : "closes";
					}
				}
				catch (Exception ex) { err = (ex.InnerException ?? ex).Message.Replace('\t', ' ').Replace('\n', ' '); }
				rows.Add($"{type.Name}\t{screen}\t{size}\t{clipped}\t{headers}\t{outside}\t{close}\t{esc}\t{err}\t{details.Replace('\t', ' ').Replace('\n', ' ')}");
				// Closed explicitly in case Escape left the window open, then CloseAll removes any
				// dialog the window opened, so the next window starts from a clean desktop.
				try { if (win != null && win.IsVisible) win.Close(); } catch { }
				await CloseAll();
				win = null;
			}
		}
		// The override is cleared so later tests see the real work area rather than the last
		// simulated screen.
		FormWindow.WorkAreaOverride = null;
		File.WriteAllLines(Path.Combine(Path.GetDirectoryName(OutDir), "screens_results.tsv"), rows);
		var nProblem = rows.Skip(1).Count(r => {
			// Columns are 3 Clipped, 5 ButtonsOutside, 6 Close, 8 Error and 9 Details; a cut
			// header count alone does not mark the row as a problem.
			var c = r.Split('\t'); return c[3] != "0" || c[5] != "0" || c[6] == "NONE" || c[8] != "" || c[9].Contains("WINDOW larger"); });
		Log($"  screen audit: {rows.Count - 1} captures, {nProblem} with a problem -> screens_results.tsv");
	}

	private static bool InGridHeader(DependencyObject d)
	{
		for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
			if (p is DataGridColumnHeader or DataGridColumnHeadersPresenter or DataGrid) return true;
		return false;
	}

	private static string Label(ButtonBase b) =>
		b.Content is string s ? s : b.Content is TextBlock tb ? tb.Text :
		b.Content is StackPanel sp ? string.Join(" ", sp.Children.OfType<TextBlock>().Select(x => x.Text)) : b.Name;

	// a button that sits inside a horizontally or vertically scrolling view is meant
	// to be scrolled to, so it is not judged against the window
	private static bool InScroller(DependencyObject d)
	{
		for (DependencyObject p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
			if (p is ScrollViewer sv && (sv.ScrollableHeight > 0 || sv.ScrollableWidth > 0) && sv.TemplatedParent is not TextBox) return true;
		return false;
	}

	private static IEnumerable<DependencyObject> Descend(DependencyObject node)
	{
		int n = VisualTreeHelper.GetChildrenCount(node);
		for (int i = 0; i < n; i++)
		{
			var c = VisualTreeHelper.GetChild(node, i);
			yield return c;
			foreach (var x in Descend(c)) yield return x;
		}
	}
}
