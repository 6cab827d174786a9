/*
 * Works like the date-range sale register but also limits bills to one table, chosen from a row of
 * buttons. On load both date boxes get the current time and FetchTable builds one styled button
 * per visible row of tblTableName, keeping the table's ID in the button's Tag. A click stores that
 * ID in TblID, recolours the button, shows the table's name and runs ShowReport. ShowReport
 * queries tblTranmaster for bills of type 2 or 3 in the date range at that table and shows them in
 * the grid with a summary row. Double-clicking a row opens that bill.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmTablewisesaleregister.xaml
    /// </summary>
    public partial class frmTablewiseSaleRegister : TORRAVIO.Controls.FormWindow
    {
        //Variable Declaration
        ClsUtility Util;
        OleDbDataAdapter da;
        OleDbDataAdapter da1;
        OleDbDataAdapter da2;
        OleDbDataAdapter da3;
        int ItemId = 0;
        int ID = 0;
        int trantype = 0;
        /// <summary>
        /// ID of the last clicked table button; it is 0 until a button is clicked, and ShowReport
        /// puts it into the query either way.
        /// </summary>
        int TblID = 0;
        int tBill = 0;


        public frmTablewiseSaleRegister()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, new KeyPressEventHandler(txtDate_KeyPress));
            Compat.KeyPress(txtDateTo, new KeyPressEventHandler(txtDateTo_KeyPress));
            Util = new ClsUtility();
            Util.Init();
        }

        #region --------------------User Define Finction ------------------
     
        private void frmTablewiseSaleRegister_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            txtDate.Text = DateTime.Now.ToString();
            txtDateTo.Text = DateTime.Now.ToString();
            FetchTable();
        }
        /// <summary>
        /// Only rows with Visibility=1 get a button; the table name is set both as the visible
        /// content and as the legacy text property, which buttonT_Click reads back for the label.
        /// </summary>
        private void FetchTable()
        {
            DataTable dt = Util.SelectParticular("tblTableName", "ID,TableName", "Visibility=1");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button newButton = new Button();
                newButton.SetResourceReference(Control.StyleProperty, "TileButton");
                newButton.Content = new TextBlock { Text = dt.Rows[i]["TableName"].ToString() };
                newButton.SetValue(Compat.LegacyTextProperty, dt.Rows[i]["TableName"].ToString());
                // Tag holds the ID as a string; buttonT_Click converts it back with
                // Convert.ToInt32.
                newButton.Tag = dt.Rows[i][0].ToString();
                newButton.Click += new RoutedEventHandler(buttonT_Click);
                pnlTable.Children.Add(newButton);
            }
        }
        /// <summary>
        /// Each click replaces TblID with the clicked button's ID, so only one table is used per
        /// report.
        /// </summary>
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                TblID = Convert.ToInt32(btn.Tag.ToString());
            }
            // Next(2) returns 0 or 1, so the colour is one of the first two KnownColor values; a
            // new Random is created on each click.
            Random rnd = new Random();
            System.Drawing.Color randomColor = System.Drawing.Color.FromKnownColor(
                ((System.Drawing.KnownColor[])System.Enum.GetValues(typeof(System.Drawing.KnownColor)))
                [rnd.Next(2)]);
            WinFormsMemberExtensions.set_BackColor(btn, randomColor);
            lblTable.Text = "Table Name : " + WinFormsMemberExtensions.get_Text(btn);
            this.ShowReport();
        }

        /// <summary>
        /// Closing and reopening builds a new form, so the table buttons are rebuilt and TblID
        /// starts again at 0.
        /// </summary>
        private void R_efresh()
        {
            this.Close();
            this.Dispose();
            frmTablewiseSaleRegister c = new frmTablewiseSaleRegister();
            c.ShowDialog();
        }

        #endregion

        #region ----------Control Event-------------

       

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        #endregion

        #region --------Report----------

        /// <summary>
        /// Same steps as the sale register form's ShowReport with an extra TableIDNo condition.
        /// Example: clicking a button tagged "5" adds "and TableIDNo=5" to the filter.
        /// </summary>
        private void ShowReport()
        {
            string fdate = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string tdate = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
             double amt = 0;
            DataTable dtData = Util.SelectParticular("tblTranmaster", "ID,BillNo,BillDate,GrandTotal,Trantype", "(BillDate >= #" + fdate + "# and BillDate <= #" + tdate + "#) and TableIDNo=" + TblID.ToString() + " and Trantype in(" + 2 + "," + 3 + ")");
            if (dtData.Rows.Count > 0)
            {
                DataTable dt = new DataTable();
                dt.Columns.Add("ID");
                dt.Columns.Add("Bill No");
                dt.Columns.Add("Bill Date");
                dt.Columns.Add("Grand Total");
                dt.Columns.Add("TranType");
                for (int i = 0; i < dtData.Rows.Count; i++)
                {
                    dt.Rows.Add();
                    dt.Rows[dt.Rows.Count - 1]["ID"] = dtData.Rows[i][0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Bill No"] = dtData.Rows[i][1].ToString();
                    string[] SplitTime = dtData.Rows[i][2].ToString().Split(' ');
                    dt.Rows[dt.Rows.Count - 1]["Bill Date"] = SplitTime[0].ToString();
                    dt.Rows[dt.Rows.Count - 1]["Grand Total"] = dtData.Rows[i][3].ToString();
                    dt.Rows[dt.Rows.Count - 1]["TranType"] = dtData.Rows[i][4].ToString();
                    amt = amt + Convert.ToDouble(dtData.Rows[i][3].ToString());
                    tBill = i + 1;
                }
                // The summary row has empty ID and TranType cells, which the double-click handler
                // uses to ignore it.
                dt.Rows.Add();
                dt.Rows[dt.Rows.Count - 1]["Bill No"] = "Total Bills: " + tBill.ToString();
                dt.Rows[dt.Rows.Count - 1]["Grand Total"] = "Total Sale: " + amt.ToString("0.00");
                dgvSaleRegister.DataSource = dt;
                // The summary row is the last grid row; ID and TranType are hidden but stay in the
                // table for the double-click handler.
                dgvSaleRegister.Rows[dt.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;
                dgvSaleRegister.Columns[0].Visible = false;
                dgvSaleRegister.Columns[4].Visible = false;
            }
            else
            {
                MessageBox.Show("Record Not Found");
                // With no bills for that table and range the form is replaced by a fresh one, so
                // the selected table and dates are reset.
                this.R_efresh();
            }
        }


        #endregion

        #region ------------------ Form Close -------------

        #endregion

        #region --------------------Keyboard Control---------------------
        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }
        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                txtDateTo.Focus();
            }
        }
        private void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// Takes the row of the first selected cell; the summary row has an empty ID and is
        /// ignored. Type 2 opens frmDirectSale and type 3 opens frmTableWiseSale with the bill ID,
        /// and any other type opens nothing.
        /// </summary>
        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            int rowindex = dgvSaleRegister.SelectedCells[0].RowIndex;
            if (Convert.ToString(dgvSaleRegister.Rows[rowindex].Cells[0].Value) == "")
                return;
            ID = Convert.ToInt32(dgvSaleRegister.Rows[rowindex].Cells[0].Value.ToString());
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[rowindex].Cells[4].Value.ToString());

            if (trantype == 2)
            {
                frmDirectSale a = new frmDirectSale(ID, trantype);
                a.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale b = new frmTableWiseSale(ID, trantype);
                b.ShowDialog();
            }
        }
      
    }
}
