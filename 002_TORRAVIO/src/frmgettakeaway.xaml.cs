/*
 * Lists takeaway and delivery orders from tblOrderStatus in a grid and lets the user delete an
 * order, change its status, pick a delivery person or view delivered orders, all through OLE DB
 * commands on the shared Util.CON connection. On load, only rows with status 1, 2 or 3 are shown,
 * with cell 0 holding the ID, cells 1 to 3 the order type, name and mobile, and cell 4 the status
 * text. A click in column 5 stores the row index and customer mobile that later status updates and
 * delivery assignment use in their WHERE clauses, so that click must come before the combo change.
 * After each database write, RefreshPage closes this window and opens a new modal copy, whose Load
 * reloads the grid.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


using TORRAVIO.Data;
using TORRAVIO.Controls;
namespace TORRAVIO
{
    public partial class frmGetTakeAway : FormWindow
    {

        OleDbCommand Cmd;
        OleDbDataAdapter da;
        ClsUtility Util = new ClsUtility();
        DataTable dt;
        OleDbTransaction tran;
        int iSelectCustomer = 0;
        /// <summary>
        /// Holds the row index of the last clicked cell in any column, not a column index; the
        /// BILLED checks read cell 4 of this row.
        /// </summary>
        int IselectedColoumn = 0;
        /// <summary>
        /// Order ID captured when DELIVERED is chosen for a delivery order; the delivery-person
        /// double-click updates the row with this ID.
        /// </summary>
        int iSeleDelivary = 0;
        string supdateStatus;
        /// <summary>
        /// Set only by a click in column 5, and reset by each new window; the IDs passed to
        /// UpdateStatus come from this row, which can differ from the IselectedColoumn row.
        /// </summary>
        int irowsIndex = 0;
        /// <summary>
        /// Mobile from cell 3 of the row clicked in column 5; every status update matches both this
        /// mobile and the order ID, so a mismatch updates no row.
        /// </summary>
        string sCustomerno;
        /// <summary>
        /// The grid can hand out the same editing ComboBox on repeated edits; this set makes sure
        /// each instance gets its SelectionChanged handler only once.
        /// </summary>
        private readonly HashSet<ComboBox> wiredCombos = new HashSet<ComboBox>();

        public frmGetTakeAway()
        {
            InitializeComponent();

            ((DataGridViewComboBoxColumn)this.dgvCustomerOrder.Columns["cmbCurrentStatus"]).Items.Add("PREPARED");
            ((DataGridViewComboBoxColumn)this.dgvCustomerOrder.Columns["cmbCurrentStatus"]).Items.Add("DELIVERED");
            // Both Checked and Unchecked go to the same handler, which acts only when its button
            // ends up checked.
            rdbundelivared.Checked +=new RoutedEventHandler( rdbundelivared_CheckedChanged);
            rdbundelivared.Unchecked +=new RoutedEventHandler( rdbundelivared_CheckedChanged);
            rdbDelivared.Checked +=new RoutedEventHandler( rdbDelivared_CheckedChanged);
            rdbDelivared.Unchecked +=new RoutedEventHandler( rdbDelivared_CheckedChanged);
            dgvCustomerOrder.EditingControlShowing += new EventHandler<DataGridViewEditingControlShowingEventArgs>(dgvCustomerOrder_EditingControlShowing);

        }
        private void frmGetTakeAway_Load(object sender, RoutedEventArgs e)
        {
            Fillgridview();
        }
        public void Fillgridview()
        {
            try
            {
                // Waits one second on the calling thread before querying.
                System.Threading.Thread.Sleep(1000);

                DataTable DT = new DataTable();

                string Str = "Select *  from tblOrderStatus where status <> 0";
                da = new OleDbDataAdapter(Str, Util.CON);
                da.Fill(DT);

                if (DT.Rows.Count > 0)
                {
                    for (int i = 0; i < DT.Rows.Count; i++)
                    {
                        // Column 4 is the numeric status; text that is not a 16-bit integer makes
                        // Convert throw, and the catch rethrows it.
                        int int_status = Convert.ToInt16( DT.Rows[i].ItemArray[4].ToString());
                        switch (int_status)
                        {
                            case 1:
                                {

                                    break;
                                }
                            case 2:
                                {

                                    break;
                                }
                          
                            case 3:
                                {

                                    break;
                                }
                            // Any status other than 1, 2 or 3 skips the row, so status 4 rows
                            // returned by the query never appear here.
                            default:
                                {
                                    continue;
                                }
                        }

                        // This local shadows the field, so loading does not change the row used by
                        // status updates.
                        int irowsIndex = dgvCustomerOrder.Rows.Count;

                        dgvCustomerOrder.Rows.Add();

                        dgvCustomerOrder.Rows[irowsIndex].Cells[0].Value = DT.Rows[i].ItemArray[0].ToString();

                        dgvCustomerOrder.Rows[irowsIndex].Cells[1].Value = DT.Rows[i].ItemArray[1].ToString();

                        dgvCustomerOrder.Rows[irowsIndex].Cells[2].Value = DT.Rows[i].ItemArray[2].ToString();

                        dgvCustomerOrder.Rows[irowsIndex].Cells[3].Value = DT.Rows[i].ItemArray[3].ToString();

                        int int_Status = Convert.ToInt16(DT.Rows[i].ItemArray[4].ToString());

                        // Maps the status code to display text and colour, for example 2 becomes
                        // PREPARED on yellow.
                        if (int_Status == 1)
                        {
                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Value = "PREPARING";
                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Style.BackColor = System.Drawing.Color.Pink;
                            
                        }
                        if (int_Status == 2)
                        {
                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Value = "PREPARED";

                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Style.BackColor = System.Drawing.Color.Yellow;


                        }
                        if (int_Status ==3)
                        {

                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Value = "BILLED";

                            dgvCustomerOrder.Rows[irowsIndex].Cells[4].Style.BackColor = System.Drawing.Color.Green;
                        }
                    }

                }

            }
            catch (Exception)
            {
              
                throw;
            }

        }

        private void panel2_Paint(object sender, EventArgs e)
        {

        }

        private void dgvCustomerOrder_CellClick(object sender, DataGridViewCellEventArgs e)
        {

            IselectedColoumn = e.RowIndex;

            // Column 5 records the row and mobile for the next status change; no update runs here.
            if (e.ColumnIndex == 5)
            {

                irowsIndex = 0;
                irowsIndex = e.RowIndex;

                sCustomerno = dgvCustomerOrder.Rows[e.RowIndex].Cells[3].Value.ToString();

            }
            iSelectCustomer = 0;

            if (e.ColumnIndex == 6)
            
            {
                // Reads the status text of the clicked row; BILLED orders are refused before any
                // prompt.
                if (dgvCustomerOrder.Rows[IselectedColoumn].Cells[4].Value.ToString() == "BILLED")
                {
                    MessageBox.Show("The order cannot be deleted", "Warning");
                    return;
                }
                else
                {
                    DialogResult dlgresult = MessageBox.Show("Are you sure you want to delete this KOT?", "ALERT", MessageBoxButtons.YesNo);

                    if (dlgresult == DialogResult.Yes)
                    {
                        // Cell 0 holds the order ID from tblOrderStatus.
                        int status = Convert.ToInt32(dgvCustomerOrder.Rows[e.RowIndex].Cells[0].Value);

                        string cstno = dgvCustomerOrder.Rows[e.RowIndex].Cells[3].Value.ToString();

                        DeleteKOT(status, cstno);

                    }
                }
            }

        }

        /// <summary>
        /// Doubles single quotes so the value fits inside a quoted SQL literal; null is returned as
        /// null, and concatenating it adds nothing.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Soft-deletes an order by setting its status to 0, which the load query filters out, then
        /// marks the matching client's open takeaway transactions.
        /// </summary>
        private void DeleteKOT(int ID, string sCstNo)
        {
            try
            {
                DataTable dt = new DataTable();

                string Str = "Update tblOrderStatus set[Status] = 0 where ID = " + ID.ToString();

                if (Util.CON.State == ConnectionState.Closed)
                {
                    Util.CON.Open();
                }

                // The client lookup runs before the status update, and both use the connection
                // opened just above.
                da = new OleDbDataAdapter("select ID from tblClient where ContactMobile='" + SqlQuote(sCstNo) + "'", Util.CON);
                da.Fill(dt);

                Cmd = new OleDbCommand(Str, Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();

                // Takes the first client whose ContactMobile matches the order's mobile. If no
                // client matches, the tblTranMaster update is skipped.
                if (dt.Rows.Count > 0)
                {
                    int ical = Convert.ToInt32(dt.Rows[0].ItemArray[0].ToString());

                    // Moves only transactions whose TakeAway is still 1 to 2; transactions already
                    // at another value are left alone.
                    Str = "Update tblTranMaster set[TakeAway] = 2 where TakeAwayCustomerid = " + ical.ToString() + " and  TakeAway =1";
                    Cmd = new OleDbCommand(Str, Util.CON);
                    Cmd.Transaction = tran;
                    Cmd.ExecuteNonQuery();
                }

                // RefreshPage closes this window and opens a fresh one with ShowDialog. The call
                // blocks until that new window is closed.
                RefreshPage();
            }
            catch (Exception)
            {
                throw;

            }
        }
        /// <summary>
        /// Differs from RefreshPage only in skipping Dispose; ShowDialog blocks until the new
        /// window closes.
        /// </summary>
        public void refresh()
        {
            this.Close();
            frmGetTakeAway myobj = new frmGetTakeAway();
            myobj.ShowDialog();

        }

  
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.Dispose();
            this.Close();
        }

        /// <summary>
        /// Nested here, this type and the enum below are the ones the DataError handler's signature
        /// uses.
        /// </summary>
        private class DataGridViewDataErrorEventArgs : EventArgs
        {
            public DataGridViewDataErrorContexts Context { get; set; }
            public Exception Exception { get; set; }
            public int RowIndex { get; set; }
            public int ColumnIndex { get; set; }
            public bool ThrowException { get; set; }
        }
        /// <summary>
        /// Values are powers of two, so one context value can combine several flags.
        /// </summary>
        private enum DataGridViewDataErrorContexts
        {
            Formatting = 1,
            Display = 2,
            PreferredSize = 4,
            RowDeletion = 8,
            Parsing = 256,
            Commit = 512,
            InitialValueRestoration = 1024,
            LeaveControl = 2048,
            CurrentCellChange = 4096,
            Scroll = 8192,
            ClipboardContent = 16384
        }

        /// <summary>
        /// Each check compares the whole Context value for equality, so a context made of several
        /// flags shows none of the four messages.
        /// </summary>
        private void dgvCustomerOrder_DataError(object sender, DataGridViewDataErrorEventArgs anError)
        {
            if (anError.Context == DataGridViewDataErrorContexts.Commit)
            {
                MessageBox.Show("Commit error");
            }

            if (anError.Context == DataGridViewDataErrorContexts.CurrentCellChange)
            {
                MessageBox.Show("Cell change");
            }

            if (anError.Context == DataGridViewDataErrorContexts.Parsing)
            {
                MessageBox.Show("parsing error");
            }

            if (anError.Context == DataGridViewDataErrorContexts.LeaveControl)
            {
                MessageBox.Show("leave control error");
            }

            // For constraint violations the row and cell get error text and ThrowException is
            // cleared so the grid does not rethrow.
            if (anError.Exception is ConstraintException)
            {

                TORRAVIO.Controls.DataGridView view = (TORRAVIO.Controls.DataGridView)sender;
                view.Rows[anError.RowIndex].ErrorText = "an error";
                view.Rows[anError.RowIndex].Cells[anError.ColumnIndex].ErrorText = "an error";

                anError.ThrowException = false;
            }
        }

     
        /// <summary>
        /// WPF SelectionChanged is used where the grid's combo would raise SelectedIndexChanged;
        /// BeginInvoke defers the handler to a later dispatcher pass instead of running it inside
        /// the event.
        /// </summary>
        private void dgvCustomerOrder_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            var comboBox = e.Control as ComboBox;
            if (comboBox != null && wiredCombos.Add(comboBox))
            {
                comboBox.SelectionChanged += (s,a) =>
                    Dispatcher.BeginInvoke(new Action(() => comboCell_SelectedIndexChanged(s, EventArgs.Empty)));
            }
        }
       
        /// <summary>
        /// Decides from the combo's Text what happens to the order in row irowsIndex.
        /// </summary>
        private void comboCell_SelectedIndexChanged(object sender, EventArgs e)
        {

            switch (((ComboBox)sender).Text)
            {
                case null:
                    break;

                // Delivery orders open the delivery-person panel; for other orders
                // checkForDelivary has already written status 4 and refreshed the window.
                case "DELIVERED":
                    if (checkForDelivary() == 1)
                    {
                        button1.Visible = true;
                        pnlDelivaryBoy.Visible = true;
                        // Stored so the later double-click on a delivery person updates this
                        // order.
                        iSeleDelivary = Convert.ToInt16(dgvCustomerOrder.Rows[irowsIndex].Cells[0].Value);

                        fillDelivaryboy();

                    }
                    break;

                // Any other text, including PREPARED or an empty string, sets status 2 unless the
                // clicked row shows BILLED.
                default:

                    if (dgvCustomerOrder.Rows[IselectedColoumn].Cells[4].Value.ToString() == "BILLED")
                    {

                        MessageBox.Show("The order status cannot be changed");
                        return;
                    }
                  
                    int iIDCus = Convert.ToInt16(dgvCustomerOrder.Rows[irowsIndex].Cells[0].Value);
                    UpdateStatus(2, iIDCus);
                    break;
            }
        }

        /// <summary>
        /// Returns 1 when cell 1 reads DELIVARY; otherwise it writes status 4 straight away, and
        /// because RefreshPage blocks in ShowDialog, 0 is returned only after the new window
        /// closes.
        /// </summary>
        public int checkForDelivary()
        {

            if (dgvCustomerOrder.Rows[irowsIndex].Cells[1].Value.ToString() == "DELIVARY")
            {
                return 1;
            }
            else
            {
                int iIDCus = Convert.ToInt16(dgvCustomerOrder.Rows[irowsIndex].Cells[0].Value);
                UpdateStatus(4, iIDCus);
                return 0;

            }

        }
        /// <summary>
        /// Disposes and closes this window, then shows a fresh modal copy that reloads the grid in
        /// its Load handler.
        /// </summary>
        public void RefreshPage()
        {
            this.Dispose();
            this.Close();
            frmGetTakeAway myobj = new frmGetTakeAway();
            myobj.ShowDialog();
        }

        /// <summary>
        /// The first parameter is the new status value, not a row ID; for example UpdateStatus(2,
        /// 15) sets Status to 2 on order 15 when its mobile equals sCustomerno.
        /// </summary>
        public void UpdateStatus(int id, int iIDCustomer)
        {
            string Straupdate = "Update tblOrderStatus Set [Status]=" + id.ToString() + " where Customer_mobile = '" + SqlQuote(sCustomerno) + "' and ID=" + iIDCustomer.ToString();
            if (Util.CON.State == ConnectionState.Closed)
            {
                Util.CON.Open();
            }
            Cmd = new OleDbCommand(Straupdate, Util.CON);
            Cmd.ExecuteNonQuery();
            RefreshPage();
        }

        /// <summary>
        /// Loads every delivery person into the side grid and hides the first column; button1 is
        /// hidden again after the DELIVERED branch showed it.
        /// </summary>
        public void fillDelivaryboy()
        {
            try
            {
                DataTable dt = new DataTable();
                string str = "Select * from tblDelivaryPerson";
                da = new OleDbDataAdapter(str, Util.CON);
                da.Fill(dt);
                dgvDelivaryBoy.DataSource = dt;
                dgvDelivaryBoy.Columns[0].Visible = false;

                button1.Visible = false;

            }
            catch (Exception)
            {
                throw;
            }
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            pnlDelivaryBoy.Visible = false;
        }
        /// <summary>
        /// Reads name from cell 1 and number from cell 2 of the double-clicked row, stores them on
        /// the order saved in iSeleDelivary and moves it to status 4.
        /// </summary>
        private void dgvDelivaryBoy_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {

                string sDelName = dgvDelivaryBoy.Rows[e.RowIndex].Cells[1].Value.ToString();
                string sDelNo = dgvDelivaryBoy.Rows[e.RowIndex].Cells[2].Value.ToString();

                string Straupdate = "Update tblOrderStatus Set Delivery_PersonName ='" + SqlQuote(sDelName) + "',Deliver_PersonNo ='" + SqlQuote(sDelNo) + "',[Status]=" + 4.ToString() + " where Customer_mobile = '" + SqlQuote(sCustomerno) + "' and ID =" + iSeleDelivary.ToString ();
                if (Util.CON.State == ConnectionState.Closed)
                {
                    Util.CON.Open();
                }
                Cmd = new OleDbCommand(Straupdate, Util.CON);
                Cmd.ExecuteNonQuery();
                
                RefreshPage();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private void dgvDelivaryBoy_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }

        private void panel3_Paint(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shows status 4 orders up to today, adding two delivery-person columns and hiding the
        /// edit, delete and status columns.
        /// </summary>
        public void FillDelivaredorder()

        {
            DataTable DT = new DataTable();
            string sFromB;


            DateTime FromB = DateTime.Now;

            FromB = FromB.Date;

            sFromB = FromB.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

            // The date is inserted as a #...# literal in month/day/year format.
            // The filter keeps orders dated up to and including today.
            string Str = "Select *  from tblOrderStatus where status = 4 AND Customer_orderDate <=#" + sFromB + "#";
            try
            {


                da = new OleDbDataAdapter(Str, Util.CON);
                da.Fill(DT);

                if (DT.Rows.Count > 0)
                {
                    // Columns are added on each call with data rows, after the caller has cleared
                    // only the rows.
                    dgvCustomerOrder.Columns.Add("delivaryBoyname", "DELIVERY BOY NAME");
                    dgvCustomerOrder.Columns.Add("delivaryBoyNO", "DELIVERY BOY CONTACT");
                    for (int i = 0; i <= DT.Rows.Count - 1; i++)
                    {

                        // Rows are addressed by i, which lines up because the caller clears the
                        // grid first; cell 0, the order ID, stays empty in this view.
                        dgvCustomerOrder.Rows.Add();

                        dgvCustomerOrder.Rows[i].Cells["Order_Type"].Value = DT.Rows[i].ItemArray[1].ToString();

                        dgvCustomerOrder.Rows[i].Cells["CUSTOMER_NAME"].Value = DT.Rows[i].ItemArray[2].ToString();

                        dgvCustomerOrder.Rows[i].Cells["CUSTOMER_MOBILE"].Value = DT.Rows[i].ItemArray[3].ToString();

                        dgvCustomerOrder.Rows[i].Cells["delivaryBoyname"].Value = DT.Rows[i].ItemArray[5].ToString();
                        dgvCustomerOrder.Rows[i].Cells["delivaryBoyNO"].Value = DT.Rows[i].ItemArray[6].ToString();




                    }
                    dgvCustomerOrder.Columns[6].Visible = false;
                    dgvCustomerOrder.Columns["btnDeleteKot"].Visible = false;
                    dgvCustomerOrder.Columns["CurrentStatus"].Visible = false;
                    dgvCustomerOrder.Columns["cmbCurrentStatus"].Visible = false;
                }
            }
            catch (Exception)
            {
                // Shown for any exception from the query or fill; an empty result shows no message
                // and leaves the grid empty.
                MessageBox.Show("NO ORDERS FOR TODAY");
            }
        }
        void rdbDelivared_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (rdbDelivared.IsChecked == true)
            {
                // Unchecking the other button fires its handler, which does nothing because that
                // button is no longer checked.
                rdbundelivared.IsChecked = false;
                dgvCustomerOrder.Rows.Clear();
                dgvCustomerOrder.Refresh();
                FillDelivaredorder();
            }
        }
        void rdbundelivared_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (rdbundelivared.IsChecked == true)
            {
                rdbDelivared.IsChecked = false;
                dgvCustomerOrder.Rows.Clear();
                // Closes this window and opens a new one whose Load shows the undelivered orders
                // again.
                refresh();
            }
        }

        private void dgvCustomerOrder_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
           
        }
    }
}
