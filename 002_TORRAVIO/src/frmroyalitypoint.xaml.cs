/*
 * Maintains the one loyalty conversion setting in tblRoyalityPoint, a number of points paired with
 * a number of rupees, through two text boxes and a grid. The fields show a red placeholder when
 * empty. The caption of btnModify sets the mode: "SAVE" inserts a row, while "MODIFY" (set by
 * double-clicking a grid row) updates the stored values. validateField blocks a second insert once
 * a row exists. After each write the grid is reloaded and the fields are cleared.
 */
using Microsoft.Win32;
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmRoyalityPoint.xaml
    /// </summary>
    public partial class frmRoyalityPoint : TORRAVIO.Controls.FormWindow
    {
     #region local data
        /// <summary>
        /// Supplies the shared connection CON; btnModify_Click opens it when closed, and the data
        /// adapters use it.
        /// </summary>
        ClsUtility Util;
        TORRAVIO.Data.OleDbDataAdapter da;
        TORRAVIO.Data.OleDbCommand cmd;
        #endregion
        #region constructor
        public frmRoyalityPoint()
        {
            Util = new ClsUtility();
            InitializeComponent();

        }

        #endregion
        #region Events

        private void txtPoint_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Removes the placeholder on focus so typed input does not get appended to it. A real
        /// value is left as it is.
        /// </summary>
        private void txtPoint_Enter(object sender, RoutedEventArgs e)
        {
            if (txtPoint.Text == "ENTER NO. OF POINTS")
            {
                txtPoint.Text = "";
                txtPoint.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Puts the red placeholder back only when the box was left fully empty, so validateField
        /// can treat it as missing input.
        /// </summary>
        private void txtPoint_Leave(object sender, RoutedEventArgs e)
        {
            if (txtPoint.Text == "")
            {
                txtPoint.Text = "ENTER NO. OF POINTS";
                txtPoint.ForeColor = Color.Red;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns an empty string when input is acceptable, otherwise the message to show.
        /// Placeholder text counts as empty in these checks.
        /// </summary>
        public string validateField()
        {
            // Checks the placeholder string as well as empty text, because an untouched box holds
            // the placeholder rather than "".
            if (string.IsNullOrEmpty(txtPoint.Text) || txtPoint.Text == "ENTER NO. OF POINTS")
            {
                return "Please enter the number of points";
            }
            else if (string.IsNullOrEmpty(txtNoofRupee.Text) || txtNoofRupee.Text == "ENTER NO. OF RUPEES")
            {
                return "Please enter the number of rupees";
            }
            // In any mode other than MODIFY, an existing row means a new insert would add a second
            // setting, so the user is sent to MODIFY instead. The caption becomes "MODIFY" only
            // through a grid double-click.
            if (btnModify.Text !="MODIFY")
            {
                DataTable dt = new DataTable();
             
                 da = new TORRAVIO.Data.OleDbDataAdapter("Select * from tblRoyalityPoint", Util.CON);
                da.Fill(dt);
                if (dt.Rows.Count>0)
                {
                    return "LOYALTY VALUE IS ALREADY SET - USE MODIFY";
                }
            }
            return "";
        }
        public void FillGridView()
        {
            try
            {
                DataTable dt = new DataTable();
                da = new TORRAVIO.Data.OleDbDataAdapter("Select * from tblRoyalityPoint", Util.CON);
                da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    // The grid is bound only when rows exist. With an empty table it keeps
                    // whatever it showed before.
                    dgvPoints.DataSource = dt;
                    // Column 0 is hidden so only the point and rupee columns, cells 1 and 2 read
                    // on double-click, are shown.
                    dgvPoints.Columns[0].Visible = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        public void Refresh()
        {

        }
        #endregion
        #region Events
        private void btnModify_Click(object sender, RoutedEventArgs e)
        {
            string str = validateField();
            if (str == "")
            {
                string CmdStr = string.Empty;
                if (Util.CON.State == ConnectionState.Closed)
                {
                    Util.CON.Open();


                }
                // Both inputs are placed inside quoted SQL literals with each single quote
                // doubled, so an input such as 10'5 becomes '10''5'.
                if (btnModify.Text == "SAVE")
                {
                    //Save Details 
                    CmdStr = "Insert into tblRoyalityPoint(NUMBER_OF_POINT,NUMBER_OF_RUPEE)values('" + txtPoint.Text.Replace("'", "''") + "','" + txtNoofRupee.Text.Replace("'", "''") + "')";


                }
                if (btnModify.Text == "MODIFY")
                {

                    // The UPDATE has no WHERE clause and rewrites every row; validateField keeps
                    // the table to one row.
                    CmdStr = "Update tblRoyalityPoint set [NUMBER_OF_POINT]='" + txtPoint.Text.Replace("'", "''") + "',[NUMBER_OF_RUPEE] ='" + txtNoofRupee.Text.Replace("'", "''") + "'";

                }
                cmd = new TORRAVIO.Data.OleDbCommand(CmdStr, Util.CON);
                cmd.ExecuteNonQuery();
                cmd.Cancel();
                MessageBox.Show(btnModify.Text == "MODIFY" ? "UPDATED SUCCESSFULLY" : "SAVED SUCCESSFULLY");
                // Rebinds the grid first so it shows the committed values, then clears the inputs.
                FillGridView();
                Re_fresh();
            }
            else
            {
                MessageBox.Show(str);
            }
        }
        public void Re_fresh()
        {
            txtNoofRupee.Clear();
            txtPoint.Clear();

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        private void txtNoofRupee_Enter(object sender, RoutedEventArgs e)
        {
            if (txtNoofRupee.Text == "ENTER NO. OF RUPEES")
            {
                txtNoofRupee.Text = "";
                txtNoofRupee.ForeColor = Color.Black;
            }
        }

        private void txtNoofRupee_Leave(object sender, RoutedEventArgs e)
        {
            if (txtNoofRupee.Text == "")
            {
                txtNoofRupee.Text = "ENTER NO. OF RUPEES";
                txtNoofRupee.ForeColor = Color.Red;
            }
        }

        private void frmRoyalityPoint_Load(object sender, RoutedEventArgs e)
        {
            FillGridView();
        }

        private void dgvPoints_CellDoubleClick(object sender, TORRAVIO.Controls.DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.RowIndex < 0)
                {
                    return;
                }
                // Reads cells 1 and 2, the point and rupee columns after the hidden column 0, from
                // the double-clicked row.
                txtPoint.Text = dgvPoints.Rows[e.RowIndex].Cells[1].Value.ToString();
                txtNoofRupee.Text = dgvPoints.Rows[e.RowIndex].Cells[2].Value.ToString();
                txtNoofRupee.ForeColor = Color.Black;
                txtPoint.ForeColor = Color.Black;
                // Switches to update mode, so the next click runs the UPDATE branch and skips the
                // duplicate-row check.
                btnModify.Text = "MODIFY";
            }
            catch (Exception)
            {

                throw;
            }
        }
        #endregion
    }
}
