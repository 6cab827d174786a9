/*
 * Lists the sale bills of types 2 and 3 for a chosen date range and deletes the ones the user
 * marks. Year buttons built from tblyears set yeartxt, and a month button then turns Month and
 * yeartxt into the first and last day of that month in the two date boxes. Three view buttons load
 * a grouped register with a DELETE button column: all payment modes, cash, or non-cash. PRINTV
 * remembers which view was loaded so it can be reloaded after a deletion. Rows are marked by
 * painting them red, and btnExport_Click reads that colour back as the selection, then backs up
 * and deletes each marked bill in its own transaction.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO;

public partial class frmDeleteMonthlySaleRegister : FormWindow
{
	/// <summary>
	/// Query helper; each constructor runs Init on it before InitControls and the Load handler use
	/// it.
	/// </summary>
	private ClsUtility Util;

	private OleDbDataAdapter da;

	private OleDbDataAdapter da1;

	private OleDbDataAdapter da2;

	private OleDbDataAdapter da3;

	private OleDbCommand Cmd;

	private OleDbCommand Cmd1;

	private OleDbCommand Cmd2;

	private OleDbCommand Cmd3;

	/// <summary>
	/// Transaction of the bill currently being deleted in btnExport_Click; a new one is begun for
	/// each bill.
	/// </summary>
	private OleDbTransaction tran;

	private string title = "";

	private int ItemId;

	private int ID;

	private int trantype;

	/// <summary>
	/// Bill count written into the totals row of ShowReport.
	/// </summary>
	private int tBill;

	/// <summary>
	/// Month number 1 to 12, set to the current month on load or by a month button;
	/// GetdatefromMonth reads it.
	/// </summary>
	private int Month;

	private int isVoid;

	/// <summary>
	/// Year read by GetdatefromMonth; starts as the current year and is replaced by the Tag of a
	/// clicked year button.
	/// </summary>
	private string yeartxt = DateTime.Now.Year.ToString();

	/// <summary>
	/// First day of the chosen month; the end date in txtDateTo is derived from it.
	/// </summary>
	private DateTime DateTimename;

	/// <summary>
	/// View to reload after deleting: 0 for all payment modes (print1), 1 for PaymentMode '0'
	/// (printCASH), 2 for any other mode (printBANK).
	/// </summary>
	private int PRINTV;

	public frmDeleteMonthlySaleRegister()
	{
		InitializeComponent();
		Util = new ClsUtility();
		Util.Init();
		InitControls();
	}

	/// <summary>
	/// The title is kept only for the Load handler, which compares it with the two register titles.
	/// </summary>
	public frmDeleteMonthlySaleRegister(string title)
	{
		InitializeComponent();
		Util = new ClsUtility();
		Util.Init();
		this.title = title;
		InitControls();
	}

	private void InitControls()
	{
		DirectPortUi.AttachDateMask(txtDate);
		DirectPortUi.AttachDateMask(txtDateTo);
		txtDate.KeyPress(txtDate_KeyPress);
	}

	private void Fetchyear()
	{
		// Distinct applies to the ID and years pair, so one button is created per returned row.
		System.Data.DataTable dataTable = Util.SelectParticular("tblyears ", "Distinct ID,years", "1=1");
		for (int i = 0; i < dataTable.Rows.Count; i++)
		{
			System.Windows.Controls.Button button = new System.Windows.Controls.Button();
			button.MinWidth = 64.0;
			button.Margin = new System.Windows.Thickness(0.0, 0.0, 6.0, 0.0);
			WinFormsMemberExtensions.set_Text(button, dataTable.Rows[i]["years"].ToString());
			// The Tag carries the year text that buttonT_Click copies into yeartxt.
			button.Tag = dataTable.Rows[i]["years"].ToString();
			button.Click += buttonT_Click;
			panel2.Children.Add(button);
			// Resetting every button inside the row loop leaves all of them transparent once
			// loading ends, so no year looks chosen until one is clicked, although yeartxt already
			// holds the current year.
			foreach (object child in panel2.Children)
			{
				WinFormsMemberExtensions.set_BackColor((System.Windows.Controls.Button)child, System.Drawing.Color.Transparent);
			}
		}
	}

	/// <summary>
	/// Clears all year highlights, paints the clicked one red and stores its year; the date boxes
	/// change only when a month button later calls GetdatefromMonth.
	/// </summary>
	private void buttonT_Click(object sender, RoutedEventArgs e)
	{
		System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
		foreach (object child in panel2.Children)
		{
			WinFormsMemberExtensions.set_BackColor((System.Windows.Controls.Button)child, System.Drawing.Color.Transparent);
		}
		if (button != null)
		{
            WinFormsMemberExtensions.set_BackColor(button, System.Drawing.Color.Red);
            yeartxt = button.Tag.ToString();
		}
	}

	private void frmMonthlySaleRegister_Load(object sender, RoutedEventArgs e)
	{
		try
		{
			if (title == "MONTHLY SALE REGISTER")
			{
				isVoid = 0;
			}
			else if (title == "MONTHLY VOID SALE REGISTER")
			{
				isVoid = 1;
			}
			Fetchyear();
			Month = Convert.ToInt32(DateTime.Now.Month.ToString());
			txtYear.Text = DateTime.Now.Year.ToString();
			// Loaded in February 2024, this gives 2024-02-01 here and, one month on minus one day,
			// 2024-02-29 in txtDateTo. The boxes hold DateTime.ToString text in the current
			// culture, with a 00:00:00 time, which Convert.ToDateTime parses back later.
			DateTimename = new DateTime(Convert.ToInt32(txtYear.Text.Trim()), Month, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
		}
		catch (Exception)
		{
		}
	}

	private void GetdatefromMonth()
	{
		// Every case does the same with its own month number, e.g. Month 4 with yeartxt "2023"
		// gives 2023-04-01 to 2023-04-30. A Month outside 1 to 12 matches no case and leaves the
		// boxes as they were; a non-numeric yeartxt makes Convert.ToInt32 throw.
		switch (Month)
		{
		case 1:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 1, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 2:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 2, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 3:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 3, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 4:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 4, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 5:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 5, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 6:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 6, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 7:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 7, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 8:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 8, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 9:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 9, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 10:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 10, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 11:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 11, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		case 12:
			DateTimename = new DateTime(Convert.ToInt32(yeartxt), 12, 1);
			txtDate.Text = DateTimename.ToString();
			txtDateTo.Text = DateTimename.AddMonths(1).AddDays(-1.0).ToString();
			break;
		}
	}

	/// <summary>
	/// This instance closes, and a new one is shown modally; it is built with the parameterless
	/// constructor, so its title is empty. The call returns only after that new form is closed.
	/// </summary>
	private void R_efresh()
	{
		Close();
		Dispose();
		new frmDeleteMonthlySaleRegister().ShowDialog();
	}

	private void btnRefresh_Click(object sender, RoutedEventArgs e)
	{
		R_efresh();
	}

	private void btnClose_Click(object sender, RoutedEventArgs e)
	{
		Close();
		Dispose();
	}

	private void ShowReport()
	{
		// The #...# literals below get month-first text, so 5 March 2024 becomes #03/05/2024#.
		string text = Convert.ToDateTime(txtDate.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
		string text2 = Convert.ToDateTime(txtDateTo.Text).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
		double num = 0.0;
		// One row per bill: rate, discount and tax are summed over the bill's detail lines, while
		// GrandTotal and Trantype come from the master row and are grouped on. Only bills with
		// isvoid = 0 are taken here.
		System.Data.DataTable dataTable = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo,BillDate,sum(d.rate),sum(d.discountamount),sum(d.taxamount),GrandTotal,Trantype", "(BillDate >= #" + text + "# and BillDate <= #" + text2 + "#) and Trantype in(2,3) and isvoid=0 and t.id=d.tranid group by  t.ID,BillNo,BillDate,GrandTotal,Trantype");
		if (dataTable.Rows.Count > 0)
		{
			System.Data.DataTable dataTable2 = new System.Data.DataTable();
			dataTable2.Columns.Add("ID");
			dataTable2.Columns.Add("Bill No");
			dataTable2.Columns.Add("Bill Date");
			dataTable2.Columns.Add("rate");
			dataTable2.Columns.Add("discountamount");
			dataTable2.Columns.Add("taxamount");
			dataTable2.Columns.Add("Grand Total");
			dataTable2.Columns.Add("TranType");
			for (int i = 0; i < dataTable.Rows.Count; i++)
			{
				dataTable2.Rows.Add(Array.Empty<object>());
				dataTable2.Rows[dataTable2.Rows.Count - 1]["ID"] = dataTable.Rows[i][0]?.ToString();
				dataTable2.Rows[dataTable2.Rows.Count - 1]["Bill No"] = dataTable.Rows[i][1]?.ToString();
				// Keeps only the text before the first space, dropping the time part of the date.
				dataTable2.Rows[dataTable2.Rows.Count - 1]["Bill Date"] = dataTable.Rows[i][2]?.ToString().Split(' ')[0];
				dataTable2.Rows[dataTable2.Rows.Count - 1]["rate"] = dataTable.Rows[i][3]?.ToString();
				dataTable2.Rows[dataTable2.Rows.Count - 1]["discountamount"] = dataTable.Rows[i][4]?.ToString();
				dataTable2.Rows[dataTable2.Rows.Count - 1]["taxamount"] = dataTable.Rows[i][5]?.ToString();
				dataTable2.Rows[dataTable2.Rows.Count - 1]["Grand Total"] = dataTable.Rows[i]["GrandTotal"]?.ToString();
				dataTable2.Rows[dataTable2.Rows.Count - 1]["TranType"] = dataTable.Rows[i]["Trantype"]?.ToString();
				num += Convert.ToDouble(dataTable.Rows[i]["GrandTotal"].ToString());
			}
			tBill = dataTable.Rows.Count;
			// Totals row, e.g. two bills of 100.5 and 49.5 give "Total Bills: 2" and "Total Sale:
			// 150.00".
			dataTable2.Rows.Add(Array.Empty<object>());
			dataTable2.Rows[dataTable2.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill;
			dataTable2.Rows[dataTable2.Rows.Count - 1]["Grand Total"] = "Total Sale: " + num.ToString("0.00");
			dgvSaleRegister.DataSource = dataTable2;
			// The totals row is painted red like a marked bill, but its ID cell is empty, so the
			// int.TryParse in btnExport_Click skips it.
			dgvSaleRegister.Rows[dataTable2.Rows.Count - 1].DefaultCellStyle.BackColor = Color.Red;
			// Hides ID and the fifth column, discountamount.
			dgvSaleRegister.Columns[0].Visible = false;
			dgvSaleRegister.Columns[4].Visible = false;
		}
		else
		{
			// With no bills in range the form is replaced by a fresh one through R_efresh.
			dgvSaleRegister.DataSource = null;
			MessageBox.Show("Record Not Found");
			R_efresh();
		}
	}

	/// <summary>
	/// Loads the register for every payment mode and appends the DELETE button column; exceptions
	/// anywhere in it are swallowed and the grid keeps whatever it had.
	/// </summary>
	private void print1()
	{
		try
		{
			if (dgvSaleRegister.Columns.Count > 0)
			{
				// Each successful load appends a new btn column, so the previous one is removed
				// first.
				dgvSaleRegister.Columns.Remove("btn");
			}
			// MMM gives a month name, e.g. #Mar/05/2024#, which cannot be read as a day.
			string text = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			string text2 = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			// GST Amount adds 5 percent of serv to the summed CGST and SGST, e.g. serv 200 with 36
			// of CGST+SGST gives 46. serv and pointamt are master columns, so they are in the
			// GROUP BY; unlike ShowReport, void bills are not filtered out.
			System.Data.DataTable dataTable = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount],sum(d.IGSTAmt) as Vatamount,(t.GRANDTOTAL) as [Grand Total],Trantype" + KotTax.RegisterOtherSql, "(BillDate >= #" + text + "# and BillDate <= #" + text2 + "#) and Trantype in(2,3) and t.id=d.tranid  group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
			if (dataTable.Rows.Count > 0)
			{
				dgvSaleRegister.DataSource = dataTable;
				dgvSaleRegister.Columns[0].Visible = false;
				dgvSaleRegister.Columns["Bill No"].Width = 70;
				dgvSaleRegister.Columns["TranType"].Visible = false;
				dgvSaleRegister.Columns["POINT AMOUNT"].Visible = false;
				// The column is named btn so the next load can remove it, and every cell shows
				// "Click Here".
				DataGridViewButtonColumn dataGridViewButtonColumn = new DataGridViewButtonColumn();
				dgvSaleRegister.Columns.Add(dataGridViewButtonColumn);
				dataGridViewButtonColumn.HeaderText = "DELETE";
				dataGridViewButtonColumn.Text = "Click Here";
				dataGridViewButtonColumn.Name = "btn";
				dataGridViewButtonColumn.UseColumnTextForButtonValue = true;
				DirectPortUi.RefreshColumn(dgvSaleRegister, dataGridViewButtonColumn);
			}
			else
			{
				dgvSaleRegister.DataSource = null;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Same register as print1, limited to bills whose PaymentMode is '0'.
	/// </summary>
	private void printCASH()
	{
		try
		{
			if (dgvSaleRegister.Columns.Count > 0)
			{
				dgvSaleRegister.Columns.Remove("btn");
			}
			string text = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			string text2 = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			System.Data.DataTable dataTable = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount],sum(d.IGSTAmt) as Vatamount,(t.GRANDTOTAL) as [Grand Total],Trantype" + KotTax.RegisterOtherSql, "(BillDate >= #" + text + "# and BillDate <= #" + text2 + "#) and Trantype in(2,3) and t.id=d.tranid AND T.PaymentMode='0'  group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
			if (dataTable.Rows.Count > 0)
			{
				dgvSaleRegister.DataSource = dataTable;
				dgvSaleRegister.Columns[0].Visible = false;
				dgvSaleRegister.Columns["Bill No"].Width = 70;
				dgvSaleRegister.Columns["TranType"].Visible = false;
				dgvSaleRegister.Columns["POINT AMOUNT"].Visible = false;
				DataGridViewButtonColumn dataGridViewButtonColumn = new DataGridViewButtonColumn();
				dgvSaleRegister.Columns.Add(dataGridViewButtonColumn);
				dataGridViewButtonColumn.HeaderText = "DELETE";
				dataGridViewButtonColumn.Text = "Click Here";
				dataGridViewButtonColumn.Name = "btn";
				dataGridViewButtonColumn.UseColumnTextForButtonValue = true;
				DirectPortUi.RefreshColumn(dgvSaleRegister, dataGridViewButtonColumn);
			}
			else
			{
				dgvSaleRegister.DataSource = null;
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Same register as print1, limited to bills whose PaymentMode is anything other than '0'.
	/// </summary>
	private void printBANK()
	{
		try
		{
			if (dgvSaleRegister.Columns.Count > 0)
			{
				dgvSaleRegister.Columns.Remove("btn");
			}
			string text = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			string text2 = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
			System.Data.DataTable dataTable = Util.SelectParticular("tblTranmaster  t, tbltrandetail d", "t.ID,BillNo as [Bill No],BillDate as [Bill Date],SUM(AMOUNT) as SUBTOTAL,serv as serviceschgs,SUM(D.DisCOUNTAMOUNT) as [Discount Amount],pointamt as [POINT AMOUNT],sum(d.CGSTAmt+d.SGSTAmt)+((serv*5)/100) as [GST Amount],sum(d.IGSTAmt) as Vatamount,(t.GRANDTOTAL) as [Grand Total],Trantype" + KotTax.RegisterOtherSql, "(BillDate >= #" + text + "# and BillDate <= #" + text2 + "#) and Trantype in(2,3) and t.id=d.tranid AND T.PaymentMode<>'0'  group by  t.ID,BillNo,BillDate,GrandTotal,PaymentMode,TRANTYPE,pointamt,serv");
			if (dataTable.Rows.Count > 0)
			{
				dgvSaleRegister.DataSource = dataTable;
				dgvSaleRegister.Columns[0].Visible = false;
				dgvSaleRegister.Columns["Bill No"].Width = 70;
				dgvSaleRegister.Columns["TranType"].Visible = false;
				dgvSaleRegister.Columns["POINT AMOUNT"].Visible = false;
				DataGridViewButtonColumn dataGridViewButtonColumn = new DataGridViewButtonColumn();
				dgvSaleRegister.Columns.Add(dataGridViewButtonColumn);
				dataGridViewButtonColumn.HeaderText = "DELETE";
				dataGridViewButtonColumn.Text = "Click Here";
				dataGridViewButtonColumn.Name = "btn";
				dataGridViewButtonColumn.UseColumnTextForButtonValue = true;
				DirectPortUi.RefreshColumn(dgvSaleRegister, dataGridViewButtonColumn);
			}
			else
			{
				dgvSaleRegister.DataSource = null;
			}
		}
		catch (Exception)
		{
		}
	}

	private void btnShow_Click(object sender, RoutedEventArgs e)
	{
		ShowReport();
	}

	private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
	{
		// Enter in the start date moves focus to the end date.
		if (e.KeyChar == '\r')
		{
			txtDateTo.Focus();
		}
	}

	private void keyboardcontrol1_UserKeyPressed(object sender, EventArgs e)
	{
	}

	private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
	{
	}

	private void btnPrint_Click(object sender, RoutedEventArgs e)
	{
		// Records the cash view so btnExport_Click reloads it after deleting.
		PRINTV = 1;
		printCASH();
	}

	private void btnJan_Click(object sender, RoutedEventArgs e)
	{
		// Each month button only sets the range from Month and yeartxt; the grid is not reloaded
		// until a view button is pressed.
		Month = 1;
		GetdatefromMonth();
	}

	private void btnfeb_Click(object sender, RoutedEventArgs e)
	{
		Month = 2;
		GetdatefromMonth();
	}

	private void btnmar_Click(object sender, RoutedEventArgs e)
	{
		Month = 3;
		GetdatefromMonth();
	}

	private void btnapr_Click(object sender, RoutedEventArgs e)
	{
		Month = 4;
		GetdatefromMonth();
	}

	private void btnmay_Click(object sender, RoutedEventArgs e)
	{
		Month = 5;
		GetdatefromMonth();
	}

	private void btnjun_Click(object sender, RoutedEventArgs e)
	{
		Month = 6;
		GetdatefromMonth();
	}

	private void btnjul_Click(object sender, RoutedEventArgs e)
	{
		Month = 7;
		GetdatefromMonth();
	}

	private void btnaug_Click(object sender, RoutedEventArgs e)
	{
		Month = 8;
		GetdatefromMonth();
	}

	private void btnsep_Click(object sender, RoutedEventArgs e)
	{
		Month = 9;
		GetdatefromMonth();
	}

	private void btnoct_Click(object sender, RoutedEventArgs e)
	{
		Month = 10;
		GetdatefromMonth();
	}

	private void btnnov_Click(object sender, RoutedEventArgs e)
	{
		Month = 11;
		GetdatefromMonth();
	}

	private void btndec_Click(object sender, RoutedEventArgs e)
	{
		Month = 12;
		GetdatefromMonth();
	}

	private void txtYear_KeyPress(object sender, KeyPressEventArgs e)
	{
		Util.NumericOnly(e);
	}

	private void btnview_Click(object sender, RoutedEventArgs e)
	{
		// Records the all-modes view so btnExport_Click reloads it after deleting.
		PRINTV = 0;
		print1();
	}

	private void btnExport_Click(object sender, RoutedEventArgs e)
	{
		string empty = string.Empty;
		var rows = new System.Collections.Generic.List<int>();
		// First pass collects the IDs of the red rows; rows whose ID cell does not parse as an
		// integer are ignored.
		for (int i = 0; i < dgvSaleRegister.Rows.Count; i++)
		{
			if (dgvSaleRegister.Rows[i].DefaultCellStyle.BackColor == System.Drawing.Color.Red && int.TryParse(Convert.ToString(dgvSaleRegister.Rows[i].Cells["ID"].Value), out var billId))
			{
				rows.Add(billId);
			}
		}
		var empty2 = string.Empty;
		// When Inventory.Sales is not available, the lock check, approval and reason prompt are
		// all skipped, and the reason passed to the audit stays an empty string.
		if (rows.Count > 0 && Inventory.Sales.Available)
		{
			// Asks WhyLocked about each selected bill and keeps the non-null answers; any one of
			// them aborts the whole deletion before anything is changed.
			var lockedLines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where((System.Collections.Generic.IEnumerable<string?>)System.Linq.Enumerable.Select<int, string>((System.Collections.Generic.IEnumerable<int>)rows, (System.Func<int, string>)((int id) => Inventory.Sales.WhyLocked(id))), (System.Func<string, bool>)((string w) => w != null)));
			if (lockedLines.Count > 0)
			{
				MessageBox.Show(this, string.Join("\n", (System.Collections.Generic.IEnumerable<string>)lockedLines), "Delete a bill");
				return;
			}
			// A refused approval cancels the deletion with nothing changed.
			if (!Inventory.Users.Approve(this, "Delete " + rows.Count + " bill(s)", "DELETE"))
			{
				return;
			}
			// A null reason means the prompt was cancelled, so nothing is deleted.
			empty2 = ReasonWindow.Ask(this, "DELETE A BILL", "Why are " + rows.Count + " bill(s) deleted?");
			if (empty2 == null)
			{
				return;
			}
		}
		// Second pass repeats the same row test, so exactly the bills checked above are deleted.
		for (int j = 0; j < dgvSaleRegister.Rows.Count; j++)
		{
			if (dgvSaleRegister.Rows[j].DefaultCellStyle.BackColor == System.Drawing.Color.Red && int.TryParse(Convert.ToString(dgvSaleRegister.Rows[j].Cells["ID"].Value), out var result))
			{
				// Marks that at least one bill was attempted, even if its deletion then fails.
				empty = "d";
				if (Util.CON.State == ConnectionState.Closed)
				{
					Util.CON.Open();
				}
				tran = Util.CON.BeginTransaction();
				try
				{
					// Order matters: the audit and each backup copy must read a bill's rows before
					// they are deleted, and every statement runs on tran, so the commit applies
					// all of them together.
					Inventory.BillStock.AuditDeletion(Util.CON, tran, result, empty2);
					Cmd = new OleDbCommand("Insert into Backup_tblTranMaster select * from tblTranMaster where ID=" + result, Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					Cmd.Cancel();
					Cmd = new OleDbCommand("delete from tblTranMaster where ID=" + result, Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					Cmd.Cancel();
					Cmd = new OleDbCommand("Insert into Backup_tblTranDetail select * from tblTranDetail where TranID=" + result, Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					Cmd.Cancel();
					Cmd = new OleDbCommand("delete from tblTranDetail where TranID=" + result, Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					Cmd.Cancel();
					tran.Commit();
				}
				catch (Exception ex)
				{
					// The failed bill's audit, copies and deletion are undone; the bills after it
					// are left untouched.
					tran.Rollback();
					MessageBox.Show(ex.Message);
					break;
				}
				// Runs after each committed bill; the break in the catch skips it for the failed
				// one.
				Inventory.BillStock.SyncQuietly();
			}
		}
		// Still empty means no red row had a numeric ID.
		if (empty == "")
		{
			MessageBox.Show("Please select at least one bill to delete.");
		}
		// Reloads the last register view. After ShowReport, PRINTV keeps its earlier value, 0 on a
		// new form, so the print1 register replaces the report.
		switch (PRINTV)
		{
		case 0:
			print1();
			break;
		case 1:
			printCASH();
			break;
		case 2:
			printBANK();
			break;
		}
	}

	private void dgvSaleRegister_CellClick(object sender, DataGridViewCellEventArgs e)
	{
		try
		{
			int index = e.RowIndex;
			// Index 11 is the slot just after the eleven columns the three register queries list,
			// where the btn column lands; the header row (index -1) is ignored. Each click toggles
			// the row between red (marked) and white.
			if (e.ColumnIndex == 11 && index >= 0)
			{
				if (dgvSaleRegister.Rows[index].DefaultCellStyle.BackColor != System.Drawing.Color.Red)
				{
					dgvSaleRegister.Rows[index].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
				}
				else
				{
					dgvSaleRegister.Rows[index].DefaultCellStyle.BackColor = System.Drawing.Color.White;
				}
			}
		}
		catch
		{
			tran.Rollback();
		}
	}

	private void button1_Click(object sender, RoutedEventArgs e)
	{
		// Records the non-cash view so btnExport_Click reloads it after deleting.
		PRINTV = 2;
		printBANK();
	}

	/// <summary>
	/// Marks every row for deletion; rows without a numeric ID, such as the ShowReport totals row,
	/// are still skipped at delete time.
	/// </summary>
	private void button2_Click(object sender, RoutedEventArgs e)
	{
		for (int i = 0; i < dgvSaleRegister.Rows.Count; i++)
		{
			dgvSaleRegister.Rows[i].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
		}
	}
}
