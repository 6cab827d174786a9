/*
 * Shows each table that has open transactions as a tile and lets staff mark each ordered item as
 * served. Loading the window builds one tile per table. Clicking a tile stores its ID in TblID and
 * fills the grid with that table's order lines. Clicking a line's Serve Status cell writes the
 * serve time and flag to tblTranDetail, then reloads the grid from the database so the colours and
 * times show the change. A tile must be clicked before the grid is filled, because the grid's
 * filter is built from TblID.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class frmOrderServe : FormWindow
    {
        OleDbCommand Cmd;
        OleDbDataAdapter da;
        ClsUtility Util;
        /// <summary>
        /// ID of the table whose tile was last clicked; ShowTableDetails builds its query filter
        /// from it.
        /// </summary>
        int TblID;
        int TrancId;
        public frmOrderServe()
        {
            InitializeComponent();
            Util= new ClsUtility();
        }

        private void frmOrderServe_Load(object sender, RoutedEventArgs e)
        {
            FetchTable();
        }
        void FetchTable()
        {
            // Joins table names with transaction master rows that have TableStatus 0; Distinct
            // collapses several open transactions on one table into a single row, so each such
            // table gets one tile.
            System.Data.DataTable dt = Util.SelectParticular("tblTableName as TN,tblTranMaster as T", "Distinct TN.ID,TN.TableName,TN.Status,T.TableIDNo,T.TableStatus", "TN.ID=T.TableIDNo and T.TableStatus=0");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button button1 = new Button();
                button1.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                button1.MinWidth = 76;
                button1.MinHeight = 54;
                button1.Margin = new Thickness(0, 0, 8, 8);
                button1.FontSize = 15;
                button1.FontWeight = System.Windows.FontWeights.Bold;

                button1.Content = dt.Rows[i]["TableName"].ToString();
                // The filter only admits TableStatus 0, so every tile built here is coloured red.
                if (Convert.ToInt32(dt.Rows[i]["TableStatus"].ToString()) == 0)
                    button1.Background = Brushes.Red;

                // Column 0 is TN.ID; the click handler parses this tag back into TblID.
                button1.Tag = dt.Rows[i][0].ToString();
                button1.Click += new RoutedEventHandler(buttonT_Click);
                pnlTable.Children.Add(button1);
            }
        }
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            var senderButton = sender as Button;
            if (senderButton != null)
            {
                TblID = Convert.ToInt32(senderButton.Tag.ToString());
            }
            this.label4.Text = "Selected table: " + senderButton.Content.ToString();
            ShowTableDetails();

        }
        /// <summary>
        /// Adds a button column named btn with header SERVE whose every cell shows the fixed text
        /// Click Here; any failure while adding it is swallowed.
        /// </summary>
        public void add_GridViewButton(string Button)
        {
            try
            {
                DataGridViewButtonColumn buttonColumn = new DataGridViewButtonColumn();
                dgvServeOrder.Columns.Add(buttonColumn);
                buttonColumn.HeaderText = "SERVE";
                buttonColumn.Text = "Click Here";
                buttonColumn.Name = "btn";
                buttonColumn.UseColumnTextForButtonValue = true;
            }
            catch (Exception)
            {
            }
        }
        void ShowTableDetails()
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            // Lists the order lines of the selected table's open transactions of type 1. Serve
            // Status reads SERVED when ServeOrder is 1 and SERVE otherwise. TIME TAKEN divides the
            // seconds between KOTDATE and Order_ServeTime by 60 and rounds to one decimal, so 150
            // seconds reads 2.5 mint, while unserved lines show 0.
            dt = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "T.ID,T.BillNo as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.QTY,TD.Rate,T.TableStatus ,td.ID,iif(tD.ServeOrder = 1,'SERVED','SERVE') as [Serve Status],td.ServeOrder,(CStr([BillDate] ) +  ' ' +CStr([KOTDATE] ) ) as [KOT DATE TIME],iif(Order_ServeTime is  null,0,(CStr([BillDate] )+' ' + CStr([Order_ServeTime] ) )) as [ORDER SERVED TIME],iif((Round((DateDiff(\"s\",[KOTDATE] ,[Order_ServeTime])/60),1)) is  null ,0,(CStr(Round((DateDiff(\"s\",[KOTDATE] ,[Order_ServeTime])/60),1)) +'  mint'))  as [TIME TAKEN]", "T.TableIDNo=" + TblID.ToString() + "and T.TableStatus=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=1");
            // When the table has no matching rows, the grid is cleared.
            if (dt.Rows.Count > 0)
            {
                dgvServeOrder.DataSource = dt;
                foreach (TORRAVIO.Controls.DataGridViewRow row in dgvServeOrder.Rows)
                {
                    // By select order, cell 9 is Serve Status: served lines turn green and pending
                    // lines red.
                    if (row.Cells["Serve Status"].Value.ToString() == "SERVED")
                    {
                        row.Cells[9].Style.BackColor = System.Drawing.Color.Green;
                        row.Cells[9].Style.ForeColor = System.Drawing.Color.White;
                    }
                    else
                    {
                        row.Cells[9].Style.BackColor = System.Drawing.Color.Red;
                        row.Cells[9].Style.ForeColor = System.Drawing.Color.White;
                    }

                }
                // Moves Serve Status to the last display position, since the query yields 14
                // columns, indices 0 to 13.
                dgvServeOrder.Columns["Serve Status"].DisplayIndex = 13;
                dgvServeOrder.Columns["Serve Status"].DisplayIndex = 13;
                dgvServeOrder.Columns["td.ID"].Visible = false;
                dgvServeOrder.Columns["TableIDNo"].Visible = false;
                dgvServeOrder.Columns["t.id"].Visible = false;
                // Column 3 is TD.ItemID.
                dgvServeOrder.Columns[3].Visible = false;
                dgvServeOrder.Columns["t.id"].Visible = false;
                
                dgvServeOrder.Columns["qty"].Width = 50;
                dgvServeOrder.Columns["KOTNO"].Width = 100;
                dgvServeOrder.Columns["RATE"].Width =100;
                dgvServeOrder.Columns["TableStatus"].Visible = false;
                
                // Column 10 is ServeOrder; it is hidden but still read by the cell click handler.
                dgvServeOrder.Columns[10].Visible = false;

            }
            else
            {
                dgvServeOrder.DataSource = null;
            }
        }
        public void Re_fresh()
        {

        }

        private void dgvServeOrder_CellContentClick(object sender, Controls.DataGridViewCellEventArgs e)
        {

        }

        private void dgvServeOrder_CellClick(object sender, Controls.DataGridViewCellEventArgs e)
        {
            // Only clicks on the Serve Status column act.
            if (e.ColumnIndex == 9)
            {
                try
                {
                    // A ServeOrder of 0 means the item is not yet served. Serving only goes one
                    // way, so clicking a served line just raises a warning.
                    if (Convert.ToInt32(dgvServeOrder.Rows[e.RowIndex].Cells[10].Value) == 0)
                    {
                        int TDrowId = Convert.ToInt32(dgvServeOrder.Rows[e.RowIndex].Cells["td.ID"].Value);
                        string time = DateTime.Now.ToShortTimeString();
                        // Stores the current time of day as short text; the TIME TAKEN column
                        // later measures it against KOTDATE.
                        string query = "Update tblTranDetail  set [Order_ServeTime] = '" + time + "',[ServeOrder] = 1 where  id =" + TDrowId.ToString();
                        // The shared connection is opened only if it is closed, and it is left
                        // open afterwards.
                        if (Util.CON.State == System.Data.ConnectionState.Closed)
                        {
                            Util.CON.Open();
                        }
                        Cmd = new OleDbCommand(query, Util.CON);
                        Cmd.ExecuteNonQuery();
                        // Reloading from the database recolours the clicked cell and fills in the
                        // served time and time taken.
                        ShowTableDetails();
                        dgvServeOrder.Refresh();
                    }
                    else
                    {
                        MessageBox.Show("This item has already been served.", "Warning");
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error");
                }
            }
        }

        private void btnHide_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            Dispose();

        }

        private void label7_Click(object sender, EventArgs e)
        {

        }
    }
}
