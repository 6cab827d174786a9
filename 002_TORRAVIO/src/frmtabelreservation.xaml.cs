/*
 * Shows each visible restaurant table as a tile in pnlTable and lets the user reserve it for a
 * customer or cancel its reservation. FetchTable builds the tiles from tblTableName, then marks
 * reserved ones from tblTableReservation. Clicking a tile stores its ID in TblID and, when it is
 * reserved, loads the customer details and switches btnReserve to unreserve mode. btnReserve_Click
 * validates the input, confirms before reserving a busy or already-reserved table, writes or
 * deletes the reservation, and then calls Reload. Reload replaces this window with a new instance
 * so the tiles are read again from the database.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public partial class frmTabelReservation : TORRAVIO.Controls.FormWindow
    {
        #region local data
        TORRAVIO.Data.OleDbCommand Cmd;
        TORRAVIO.Data.OleDbDataAdapter da;
        private ClsUtility Util;
        TORRAVIO.Data.OleDbTransaction tran;
        /// <summary>
        /// The ID of the last clicked tile. It stays 0 until a tile is clicked, and validate uses
        /// that 0 to mean no table is selected.
        /// </summary>
        private int TblID;
        /// <summary>
        /// The clicked tile's caption; a trailing "RES" marks it as already reserved for
        /// ValidateTableReservtion.
        /// </summary>
        string iSelectedText = string.Empty;
        #endregion

        #region constructor
        public frmTabelReservation()
        {
            InitializeComponent();
            Util = new ClsUtility();
        }
        #endregion
        #region events
        private void frmTabelReservation_Load(object sender, RoutedEventArgs e)
        {
            FetchTable();
        }

        #endregion
        #region methods
        private void FetchTable()
        {
            Thread.Sleep(500);
            DataTable DT = Util.SelectParticular("tblTableName", "ID,TableName,Status", "Visibility=1");
            // Reservations are matched to tiles by comparing tableID with the table ID kept in
            // each tile's Tag.
            DataTable DTBS = Util.SelectParticular("[tblTableReservation] as TR", "TR.tableID", "1=1");
            for (int i = 0; i < DT.Rows.Count; i++)
            {
                Button button = new Button();
                button.SetResourceReference(FrameworkElement.StyleProperty, "TileButton");
                button.Text = DT.Rows[i]["TableName"].ToString();
                // Column 2 is Status; 1 marks the table busy with a red tile.
                if (Convert.ToInt32(DT.Rows[i][2].ToString()) == 1)
                {
                    button.BackColor = System.Drawing.Color.Red;
                }
                // The table ID goes into Tag as a string; buttonT_Click parses it back and the
                // reservation loop compares it with tableID text.
                button.Tag = DT.Rows[i][0].ToString();
                button.Click += new System.Windows.RoutedEventHandler(this.buttonT_Click);
                pnlTable.Children.Add(button);
            }
            for (int i = 0; i < DTBS.Rows.Count; i++)
            {
                string table = DTBS.Rows[i][0].ToString();
                // Every tile is scanned for each reservation row, so all tiles with a matching ID
                // are marked.
                foreach (Button item in pnlTable.Children.OfType<Button>().ToList<Button>())
                {
                    if (item.Tag.ToString() == table)
                    {
                        item.BackColor = System.Drawing.Color.Yellow;
                        // Appends a second line, so a tile "T4" reads "T4" then "RES".
                        // buttonT_Click and ValidateTableReservtion detect this suffix with
                        // Contains.
                        string tableRES = item.Text + "\r\nRES";
                        item.Text = tableRES;
                    }
                }
            }
        }

        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button clickButton = sender as Button;
            string text = clickButton.Text;
            if (clickButton != null)
            {
                // Converts the Tag back to the integer ID that the SQL in this class uses.
                TblID = Convert.ToInt32(clickButton.Tag.ToString());
            }
            this.iSelectedText = clickButton.Text;
            // The reservation is looked up only for tiles whose caption carries the RES marker.
            // For other tiles the fields keep their current text.
            if (text.Contains("RES"))
            {
                DataTable DT = new DataTable();
                // The reservation is looked up by the tile's ID, the same key FetchTable uses to
                // match reservations.
                DT = Util.SelectParticular("[tblTableReservation]", "[ID],[Customer_Name],[Customer_Mobile]", "[tableID] ='" + TblID.ToString() + "'");
                if (DT.Rows.Count > 0)
                {
                    txtcstName.Text = DT.Rows[0][1].ToString();
                    txtcstMobile.Text = DT.Rows[0][2].ToString();
                    // Puts btnReserve_Click into its else branch, which deletes the reservation.
                    btnReserve.Text = "UNRESERVE";
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            Reload();
        }
        #endregion
        /// <summary>
        /// Closing this window and showing a new modal instance resets TblID, the fields and the
        /// tiles. The new instance reloads the tiles from the database on Load.
        /// </summary>
        public void Reload()
        {
            Close();
            Dispose();
            frmTabelReservation frm = new frmTabelReservation();
            frm.ShowDialog();
        }

        /// <summary>
        /// In RESERVE mode the input is checked first, and a busy or already-reserved table needs a
        /// Yes answer before the insert. Any other caption, such as UNRESERVE, deletes the
        /// reservation. Both paths end in Reload.
        /// </summary>
        private void btnReserve_Click(object sender, RoutedEventArgs e)
        {
            if (btnReserve.Text == "RESERVE")
            {

                string Str = validate();
                if (Str == "")
                {
                    if (ValidateTableReservtion() != "")
                    {
                        // A Yes answer goes on to the same insert as a free table; any other
                        // answer leaves the form as it was, without reloading.
                        if (MessageBox.Show(this, "This table is already occupied. Are you sure you want to reserve it?", "ALERT", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                        {
                            MessageBox.Show(SaveSdetails());
                            Reload();
                        }
                    }
                    else
                    {
                        MessageBox.Show(SaveSdetails());
                        Reload();
                    }
                }
                else
                {
                    MessageBox.Show(Str);
                }
            }
            else
            {
                // Unreserve
                MessageBox.Show(Unresever());
                Reload();
            }
        }
        public string Unresever()
        {
            try
            {
                if (Util.CON.State == ConnectionState.Closed)
                {
                    Util.CON.Open();
                }
                // Deletes every reservation row for the selected table. Any failure comes back as
                // the exception message, which the caller shows in a message box.
                Cmd = new TORRAVIO.Data.OleDbCommand("Delete from tblTableReservation Where [tableID]='" + TblID.ToString() + "'", Util.CON);
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                return "The Table Has Been Unreserved";

            }
            catch (Exception ex)
            {
                return ex.Message;

            }
        }
        public string SaveSdetails()
        {
            try
            {
                // The name and mobile fields have each single quote doubled before they go into
                // the quoted SQL literals.
                string QueryStr = "insert into tblTableReservation ([tableID],[Customer_Name],[Customer_Mobile])" +
                                  "Values ('" + TblID.ToString() + "','" + txtcstName.Text.Replace("'", "''") + "','" + txtcstMobile.Text.Replace("'", "''") + "')";
                if (Util.CON.State == ConnectionState.Closed)
                {
                    Util.CON.Open();
                }
                Cmd = new TORRAVIO.Data.OleDbCommand(QueryStr, Util.CON);
                Cmd.ExecuteNonQuery();
                Cmd.Cancel();
                return "Table Has Been Reserved";

            }
            catch (Exception ex)
            {
                return ex.Message;

            }
        }
        public string ValidateTableReservtion()
        {
            DataTable dt = new DataTable();
            // The busy status is found by matching ID to the table ID.
            dt = Util.SelectParticular("tblTableName", "[Status]", "[ID]=" + TblID.ToString());
            // A table ID with no matching row counts as free and returns "".
            if (dt.Rows.Count > 0)
            {
                // The busy check runs before the reservation check, so a table that is busy and
                // reserved reports "busy".
                if (Convert.ToInt16(dt.Rows[0].ItemArray[0]) == 1)
                {
                    return "This Table Is Already Busy";
                }
                else if (iSelectedText.Contains("RES"))
                {
                    return "This table has already been reserved";
                }
            }


            return "";

        }
        public string validate()
        {
            // The checks run in order, name, then mobile, then table selection, and only the first
            // failure is returned.
            if (string.IsNullOrEmpty(txtcstName.Text))
            {
                return "Please enter the customer name";
            }
            else if (string.IsNullOrEmpty(txtcstMobile.Text))
            {
                return "Please Enter Customer Mobile Number";
            }
            else if (TblID == 0)
            {
                return "Select the table you want to reserve";
            }
            return "";
        }
    }
}
