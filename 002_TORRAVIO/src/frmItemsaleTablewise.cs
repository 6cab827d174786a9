/*
 * Builds an item sales report over a date range that can be narrowed to one item, one table, or
 * both. Table tiles come from tblTableName; clicking one sets TblID and runs the report, while
 * choosing a row in the item search grid sets ItemId. ShowReport picks one of four queries by
 * which of ItemId and TblID is zero. It copies the rows into a display table with a trailing
 * total-quantity row and binds that to the grid. Both filters persist until R_efresh replaces the
 * form with a fresh instance, and double-clicking a report row opens the bill in a form chosen by
 * its trantype.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmItemsaleTablewise.xaml
    /// </summary>
    public partial class frmItemsaleTablewise : TORRAVIO.Controls.FormWindow
    {
        #region Global Variables

        ClsUtility Util;
        /// <summary>
        /// ItemId and TblID start at zero, meaning no filter, and ShowReport reads them. Once set,
        /// they are only cleared by opening a new form through R_efresh. ID and trantype hold the
        /// bill last opened from the grid.
        /// </summary>
        int ID,trantype, ItemId, TblID, tBill;
        private OleDbDataAdapter da, da1, da2, da3;

        #endregion

        #region Constructor and Load
        public frmItemsaleTablewise()
        {
            InitializeComponent();
            Compat.KeyPress(txtDate, txtDate_KeyPress);
            Compat.KeyPress(txtDateTo, txtDateTo_KeyPress);
            // Init runs before the load handler, so FetchTable and ShowReport can query through
            // Util and its connection.
            Util = new ClsUtility();
            Util.Init();
        }

        private void frmItemsaleTablewise_Load(object sender, RoutedEventArgs e)
        {
            txtDate.Focus();
            // Both boxes start at the current date and time. ShowReport parses them back with
            // Convert.ToDateTime, so the text must stay in a form the current culture can parse.
            txtDate.Text = System.DateTime.Now.ToString();
            txtDateTo.Text = System.DateTime.Now.ToString();
            FetchTable();

        }

        private void FetchTable()
        {

            // Only tables whose Visibility is 1 get a tile, in the order the query returns them.
            DataTable dt = Util.SelectParticular("tblTableName", "ID,TableName", "Visibility=1");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button b = new Button();
                b.SetResourceReference(Button.StyleProperty, "TileButton");
                b.Content = new TextBlock { Text = dt.Rows[i]["TableName"].ToString() };
                b.SetValue(Compat.LegacyTextProperty, dt.Rows[i]["TableName"].ToString());
                // Tag carries the table ID, the first selected column, as text; buttonT_Click
                // converts it back to TblID.
                b.Tag = dt.Rows[i][0].ToString();
                b.Click += buttonT_Click;
                pnlTable.Children.Add(b);
            }
        }
        #endregion

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button != null)
            {
                // Selecting a table keeps any chosen ItemId, so when both are set the next report
                // uses the item-and-table query.
                TblID = Convert.ToInt32(button.Tag.ToString());
            }
            Random rnd = new Random();
            Array values = Enum.GetValues(typeof(System.Drawing.KnownColor));
            // A new color is drawn from all KnownColor values on each click, so repeated clicks on
            // one tile can change its color.
            Color randomColor = Color.FromKnownColor((System.Drawing.KnownColor)values.GetValue(rnd.Next(values.Length)));
            button.BackColor = randomColor;

            this.lblTable.Text = "Table Name : " + button.Text;
            // The report runs at once, using whatever dates the two boxes hold at this moment.
            ShowReport();
        }

        #region Methods
        #region Refresh
         private void R_efresh()
         {
             // The new instance starts with ItemId and TblID at zero and both date boxes reset.
             // ShowDialog blocks here until that new form closes.
             this.Close();
             Dispose();
             frmItemsaleTablewise ofrm = new frmItemsaleTablewise();
             ofrm.ShowDialog();
         }
            #endregion
            #region FetchItem
       
        private void FillItem()
        {
            pnlGroup.Visible = true;

            // Single quotes in the search text are doubled so they stay literal inside the LIKE
            // pattern. The pattern matches the text anywhere in the name, so typing "ch" lists
            // every item containing "ch".
            DataTable dt = Util.SelectParticular("tblItem", "ID,ItemName", "ItemName like '%" + txtItemName.Text.Trim().Replace("'", "''") + "%'");
            dgvGroup.DataSource = dt;
            // The ID column stays in the grid, hidden, because the selection handlers read it from
            // cell 0.
            dgvGroup.Columns["ID"].Visible = false;
        }


        #endregion
            #region FetchSales

       
        private void ShowReport()
        {

            try
            {

                // Both dates become invariant-culture text with a three-letter month name,
                // two-digit day and four-digit year, placed between # signs as date literals. The
                // time part is dropped, so each bound is midnight of its day, and a BillDate later
                // than midnight on the to-date falls outside the range.
                string s = Convert.ToDateTime(txtDate.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string s1 = Convert.ToDateTime(txtDateTo.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                double TotalWaiterSale = 0;
                DataTable dt = new DataTable();
                // Each branch unions two parts. Trantype 3 rows are joined to tblTableName for a
                // table name. Trantype 2 rows get a blank table name and no join to it. In this
                // item-only branch, both parts filter on I.ID.
                if (ItemId != 0 && TblID == 0)
                {
                    da = new OleDbDataAdapter("select T.ID,I.ItemName,TD.Qty as Qty,TB.TableName,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I ,tblTableName as TB  where  T.ID=TD.Tranid and TD.ItemID=I.ID  and I.ID=" + ItemId.ToString() + " and  T.tableIDno=  TB.ID and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.Trantype in(3) union all select T.ID,I.ItemName,TD.Qty as Qty,' ' as Tablename,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I   where  T.ID=TD.Tranid and TD.ItemID=I.ID  and I.ID=" + ItemId.ToString() + " and  (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.Trantype in(2)", Util.CON);
                    
                }
                else if (ItemId != 0 && TblID != 0)
                {
                    // With both filters set, the trantype 3 part matches TB.ID and the trantype 2
                    // part matches T.TableIDNo against the same TblID.
                    da = new OleDbDataAdapter("select T.ID,I.ItemName,TD.Qty as Qty,TB.TableName,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I ,tblTableName as TB  where  T.ID=TD.Tranid and TD.ItemID=I.ID  and I.ID=" + ItemId.ToString() + " and  T.tableIDno=TB.ID and TB.ID=" + TblID.ToString() + "and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.Trantype in(3) union all select T.ID,I.ItemName,TD.Qty as Qty,' ' as Tablename,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I   where  T.ID=TD.Tranid and TD.ItemID=I.ID  and I.ID=" + ItemId.ToString() + " and T.TableIDNo=" + TblID.ToString()+ " and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#)  and T.Trantype in(2)", Util.CON);
                }
                else if (ItemId == 0 && TblID == 0)
                {
                    // UNION ALL keeps rows that are identical in every selected column. So two equal
                    // lines for the same item on one bill show as two rows.
                    da = new OleDbDataAdapter("select T.ID,I.ItemName,TD.Qty as Qty,TB.TableName,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I ,tblTableName as TB  where  T.ID=TD.Tranid and TD.ItemID=I.ID and  T.tableIDno=TB.ID and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.Trantype in(3) union all " +
                        " select T.ID,I.ItemName,TD.Qty as Qty,' ' as Tablename,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I   where  T.ID=TD.Tranid and TD.ItemID=I.ID   and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#)  and T.Trantype in(2)", Util.CON);
                }

                else if(ItemId==0&& TblID !=0)
                {
                    // With only a table chosen, both parts filter T.TableIDNO by TblID and have no
                    // item condition.
                    da=new OleDbDataAdapter("select T.ID,I.ItemName,TD.Qty as Qty,TB.TableName,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I ,tblTableName as TB  where  T.ID=TD.Tranid and TD.ItemID=I.ID and  T.tableIDno=TB.ID and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#) and T.TableIDNO=" + TblID.ToString() + " and  T.Trantype in(3) union all " +
                        " select T.ID,I.ItemName,TD.Qty as Qty,' ' as Tablename,T.BillNo,T.Billdate,T.trantype  from tblTranmaster as T,tblTranDetail as TD,tblItem as I   where  T.ID=TD.Tranid and TD.ItemID=I.ID   and (T.BillDate >= #" + s + "# and T.BillDate <= #" + s1 + "#)and T.TableIDNO="+ TblID.ToString() + "  and T.Trantype in(2)", Util.CON);
                }




   

                dt = new DataTable();
                // If no branch assigned da, this throws and the catch below ends the report
                // with the error message.
                da.Fill(dt);
                // Zero rows skips building the table and falls to the message and refresh.
                if (dt.Rows.Count > 0)
                {
                    // Columns are added as untyped text so the total row can hold a label in Qty.
                    DataTable dt1 = new DataTable();
                    dt1.Columns.Add("ID");
                    dt1.Columns.Add("Item Name");
                    dt1.Columns.Add("Qty");
                    dt1.Columns.Add("Table Name");
                    dt1.Columns.Add("Bill No");
                    dt1.Columns.Add("Bill Date");
                    dt1.Columns.Add("Trantype");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        dt1.Rows.Add();
                        dt1.Rows[dt1.Rows.Count - 1]["ID"] = dt.Rows[i][0].ToString();
                        dt1.Rows[dt1.Rows.Count - 1]["Item Name"] = dt.Rows[i][1].ToString();
                        // The text before the first space is kept, so a date-and-time value shows
                        // only its date part.
                        string[] l = dt.Rows[i][5].ToString().Split(' ');
                        dt1.Rows[dt1.Rows.Count - 1]["Bill Date"] = l[0].ToString();
                        dt1.Rows[dt1.Rows.Count - 1]["Qty"] = dt.Rows[i][2].ToString();
                        dt1.Rows[dt1.Rows.Count - 1]["Table Name"] = dt.Rows[i][3].ToString();
                        dt1.Rows[dt1.Rows.Count - 1]["Bill No"] = dt.Rows[i][4].ToString();
                        dt1.Rows[dt1.Rows.Count - 1]["Trantype"] = dt.Rows[i][6].ToString();
                        // A Qty that is not numeric throws here. The catch then abandons the whole
                        // report and shows the error message.
                        TotalWaiterSale += Convert.ToDouble(dt.Rows[i][2].ToString());
                    }

                    // The total row is added after all data rows and leaves ID empty, so
                    // dgvSaleRegister_DoubleClick ignores it. Example: quantities 2, 1.25 and 1
                    // total 4.25, shown as "Total Qty: 4" because the format "0" keeps no
                    // decimals.
                    dt1.Rows.Add();
                    dt1.Rows[dt1.Rows.Count - 1]["Qty"] = "Total Qty: " + TotalWaiterSale.ToString("0");

                    dgvSaleRegister.DataSource = dt1;
                    // Index dt1.Rows.Count - 1 is the total row, since the grid rows follow the
                    // bound table's order.
                    dgvSaleRegister.Rows[dt1.Rows.Count - 1].DefaultCellStyle.BackColor = System.Drawing.Color.Red;

                    // Columns 0 and 6 are ID and Trantype. They are hidden but still read by
                    // dgvSaleRegister_DoubleClick.
                    dgvSaleRegister.Columns[0].Visible = false;
                    dgvSaleRegister.Columns[6].Visible = false;
                }
                else
                {
                    MessageBox.Show("Record Not Found");
                    // An empty result replaces this form with a fresh one, so the chosen item and
                    // table are lost.
                    R_efresh();
                }

            }
            catch (Exception ex)
            { MessageBox.Show(ex.Message); }

        }
        #endregion
        #endregion

        #region Buttons and Others Events
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
         {
             R_efresh();
         }
        private void btnClose_Click(object sender, RoutedEventArgs e)
         {
             this.Close();
             Dispose();
         }
        #endregion

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            ShowReport();
        }

        private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
        {

            // Key code 13 is Enter, which moves focus to the to-date box.
            if (e.KeyChar == 13)
            {
                txtDateTo.Focus();
            }
        }


       private void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
        {
        }



       
        private void txtItemName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any non-empty text searches again on each change. Clearing the box hides and empties
            // the list but leaves ItemId as it was.
            if (txtItemName.Text != "")
            {
                FillItem();
            }
            else
            {
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
            }
        }

        private void dgvGroup_DoubleClick(object sender, EventArgs e)
        {
            if (dgvGroup.Rows.Count > 0)
            {
                int nrow = dgvGroup.SelectedCells[0].RowIndex;
                // Cell 0 holds the hidden item ID and cell 1 the name, in the column order
                // FillItem selects.
                ItemId = Convert.ToInt32(dgvGroup.Rows[nrow].Cells[0].Value.ToString());
                txtItemName.Text = dgvGroup.Rows[nrow].Cells[1].Value.ToString();
                // Hiding and clearing come after the Text assignment. Setting Text can raise
                // TextChanged, which calls FillItem and shows the list again.
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
            }
        }

        private void txtItemName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                dgvGroup.Select();
                FillItem();
                // The second Select is queued at Input priority so it runs after pending input is
                // handled, keeping focus on the grid once it has its new rows.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    dgvGroup.Select(); // Ensure DataGridView has focus
                }), System.Windows.Threading.DispatcherPriority.Input); ;

            }
        }
        private void dgvGroup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (dgvGroup.Rows.Count > 0)
                {
                    // Enter applies the same selection as a double click.
                    int nrow = dgvGroup.SelectedCells[0].RowIndex;

                    ItemId = Convert.ToInt32(dgvGroup.Rows[nrow].Cells[0].Value.ToString());
                    txtItemName.Text = dgvGroup.Rows[nrow].Cells[1].Value.ToString();
                    pnlGroup.Visible = false;
                    dgvGroup.DataSource = null;
                }
            }
        }

        private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
        {
            int nrow = dgvSaleRegister.SelectedCells[0].RowIndex;
            // The total row has an empty ID cell, so it opens nothing.
            if (string.IsNullOrEmpty(Convert.ToString(dgvSaleRegister.Rows[nrow].Cells[0].Value)))
                return;
            ID = Convert.ToInt32(dgvSaleRegister.Rows[nrow].Cells[0].Value.ToString());
            trantype = Convert.ToInt32(dgvSaleRegister.Rows[nrow].Cells[6].Value.ToString());
            // Trantype 2 opens frmDirectSale and 3 opens frmTableWiseSale with the bill ID; any
            // other value does nothing.
            if (trantype == 2)
            {
                frmDirectSale ofrm = new frmDirectSale(ID, trantype);
                ofrm.ShowDialog();
            }
            else if (trantype == 3)
            {
                frmTableWiseSale ofrm = new frmTableWiseSale(ID, trantype);
                ofrm.ShowDialog();
            }
        }

       
    }
}
