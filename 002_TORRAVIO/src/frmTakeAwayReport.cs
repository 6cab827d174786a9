/*
 * Builds a filter string from check boxes, a search box and two dates, then loads the matching
 * rows of tblOrderStatus into dgvCustomerReport through Util.SelectParticular. Filters cover the
 * order type (SELF, DELIVARY or both), a date range, a name or mobile search, and a
 * cancelled-order mode that adds Status = 0. checkBox1 switches to search mode, which clears and
 * disables the other filters so that only the FillDialog clause is used. Refresh closes this form
 * and opens a new instance, which resets every filter.
 */
using System;
using System.Data;
using System.Globalization;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace TORRAVIO
{
    public partial class frmTakeAwayReport : FormWindow
    {
        private OleDbCommand Cmd;
        private OleDbDataAdapter da;
        ClsUtility Util = new ClsUtility();
        public frmTakeAwayReport()
        {
            InitializeComponent();
            // Checked and Unchecked share one handler per box; the handlers keep chkByName and
            // chkBycntNo from being checked together.
            chkByName.Checked += new System.Windows.RoutedEventHandler(this.chkByName_CheckedChanged);
            chkByName.Unchecked += new System.Windows.RoutedEventHandler(this.chkByName_CheckedChanged);
            chkBycntNo.Checked += new System.Windows.RoutedEventHandler(this.chkBycntNo_CheckedChanged);
            chkBycntNo.Unchecked += new System.Windows.RoutedEventHandler(this.chkBycntNo_CheckedChanged);
        }
        private void tableLayoutPanel1_Paint(object sender, EventArgs e)
        {

        }

        private void notifyIcon1_MouseDoubleClick(object sender, EventArgs e)
        {

        }

        private void pnlfiltertype_Paint(object sender, EventArgs e)
        {

        }

        private void txtDateTo_MaskInputRejected(object sender, EventArgs e)
        {

        }

        private void panel2_Paint(object sender, EventArgs e)
        {

        }


      

        /// <summary>
        /// The date panel is shown only while the date filter is on; btnShowData reads the dates
        /// only in that case too.
        /// </summary>
        private void chkDateWise_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkDateWise.IsChecked == true)
            {
                pnlDate.Visible = true;

            }
            else
            {
                pnlDate.Visible = false;
            }
        }

        /// <summary>
        /// Search mode unchecks and disables the four other filters, so btnShowData takes the plain
        /// branch with no type or date clause, and Condition is just the search clause.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (checkBox1.IsChecked == true)
            {
                chkCancelOrder.IsChecked = false;
                chkDateWise.IsChecked = false;
                chkSelf.IsChecked = false;
                chkDelivaryOrder.IsChecked = false;
                chkCancelOrder.Enabled = false;
                chkDateWise.Enabled = false;
                chkSelf.Enabled = false;
                chkDelivaryOrder.Enabled = false;
                panel3.Visible = true;
            }
            else
            {
                // Turning search mode off re-enables the filters but does not restore their
                // earlier checks.
                chkCancelOrder.Enabled = true;
                chkDateWise.Enabled = true;
                chkSelf.Enabled = true;
                chkDelivaryOrder.Enabled = true;
                panel3.Visible = false;
            }
        }

        private void panel2_Paint_1(object sender, EventArgs e)
        {

        }

        private void tableLayoutPanel3_Paint(object sender, EventArgs e)
        {

        }

        private void chkCancelOrder_CheckedChanged(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Returns a LIKE clause on mobile or name, doubling single quotes so the text stays inside
        /// the literal. For example, O'Neil gives [Customer_Name] like '%O''Neil%'. With neither
        /// box checked, it returns "".
        /// </summary>
        public string FillDialog()
        {
            string search = (textBox1.Text ?? "").Replace("'", "''");
            if (chkBycntNo.IsChecked == true)
            {
                return string.Format("[Customer_mobile] like '%{0}%'", search);
            }
            else if (chkByName.IsChecked == true)
            {
                return string.Format("[Customer_Name] like '%{0}%'", search);
            }
            else return "";

        }

        private void btnShowData_Click(object sender, RoutedEventArgs e)
        {
            // ID comes first so that it can be hidden as column 0 once the grid is filled.
            string selectionQuery =
            "ID,[Order],Customer_Name,Customer_mobile,Delivery_PersonName, Deliver_PersonNo";
            string Condition = "";
            if (checkBox1.IsChecked == true)
            {
                // Only the text is checked here; if neither the name nor the mobile box is ticked,
                // FillDialog still returns "" and the search adds no filter.
                if (textBox1.Text == "")
                {
                    MessageBox.Show("THE SEARCH BOX CANNOT BE EMPTY");
                    return;
                }
                Condition = FillDialog();
            }

            DataTable bt = new DataTable();
            // In this branch, clauses carry no trailing "and". The second check below skips
            // DELIVARY when SELF is also ticked, because the SELF block already wrote both values.
            if (chkCancelOrder.IsChecked != true)
            {
                if (chkSelf.IsChecked == true)
                {
                    if (chkDelivaryOrder.IsChecked == true)
                    {
                        Condition += @"[ORDER] in ('SELF','DELIVARY')";
                    }
                    else
                    {
                        Condition += @"[ORDER] in ('SELF')";
                    }


                }
                if (chkDelivaryOrder.IsChecked == true)
                {
                    if (chkSelf.IsChecked != true)
                        Condition += "[ORDER] in ('DELIVARY')";
                }
                if (chkDateWise.IsChecked == true)
                {
                    // Dates are put in the text as month/day/year strings between # marks, the same
                    // under every culture. Example: 5 March 2024 becomes #03/05/2024#.
                    string dt1 = dtStartDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    string dt2 = dtDateFrom.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

                    // " and " is added only when a clause already precedes the dates. For example,
                    // SELF from 1 to 5 March 2024 gives [ORDER] in ('SELF') and
                    // (Customer_orderDate>=#03/01/2024# and Customer_orderDate<=#03/05/2024#).
                    if (Condition != "")
                        Condition = Condition + " and ";
                    Condition = Condition + "(Customer_orderDate>=#" + dt1 + "# and Customer_orderDate<=#" + dt2 + "#)";





                }

            }

            else
            {
                // Cancelled-order branch: every piece ends with "and" so that the Status = 0
                // appended last completes the expression. For example, DELIVARY without dates
                // gives [ORDER] in ('DELIVARY') and Status = 0.
                if (chkDateWise.IsChecked == true)
                {
                    string dt1 = dtStartDate.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    // dtDateFrom supplies the upper bound of the range, and dtStartDate the lower.
                    string dt2 = dtDateFrom.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    if (chkSelf.IsChecked == true || chkDelivaryOrder.IsChecked == true)
                    {
                        if (chkSelf.IsChecked == true)
                        {
                            string str = "SELF";
                            if (chkDelivaryOrder.IsChecked != true)
                                Condition = Condition + "[ORDER] in ('" + str + "') and  ";
                            else
                                Condition = Condition + "[ORDER] in ('" + str + "','DELIVARY') and  ";

                        }
                        if (chkDelivaryOrder.IsChecked == true)
                        {
                            if (chkSelf.IsChecked != true)
                            {
                                string str = "DELIVARY";
                                Condition = Condition + "[ORDER] in ('" + str + "') and  ";
                            }
                        }
                    }



                    // The trailing AND is completed by the Status = 0 clause added after this
                    // block.
                    Condition = Condition + "(Customer_orderDate>=#" + dt1 + "# and Customer_orderDate<=#" + dt2 + "#) AND ";



                }
                else
                {
                    if (chkSelf.IsChecked == true)
                    {
                        string str = "SELF";
                        if (chkDelivaryOrder.IsChecked == true)
                            Condition = Condition + "[ORDER] in ('" + str + "','DELIVARY') and  ";
                        else
                            Condition = Condition + "[ORDER] in ('" + str + "') and  ";
                    }
                    if (chkDelivaryOrder.IsChecked == true)
                    {
                        if (chkSelf.IsChecked != true)
                        {
                            string str = "DELIVARY";
                            Condition = Condition + "[ORDER] in ('" + str + "') and ";
                        }
                    }
                }

                Condition = Condition + "Status = 0";
            }

            // Condition may be "" when no filter is ticked outside the cancelled-order mode.
            bt = Util.SelectParticular("tblOrderStatus", selectionQuery, Condition);
            if (bt.Rows.Count > 0)
            {
                dgvCustomerReport.DataSource = bt;
                // Hides the ID column.
                dgvCustomerReport.Columns[0].Visible = false;
            }
            else
            {
                // With no rows, the grid's DataSource is not replaced, so it keeps showing the
                // previous result.
                MessageBox.Show("NO RECORD AVAILABLE");
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Dispose();
            Close();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog does not return until the new form is closed, so this handler stays on
            // the stack for that long.
            Dispose();
            Close();
            frmTakeAwayReport TR = new frmTakeAwayReport();
            TR.ShowDialog();
        }

        private void chkByName_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Unchecking one box does not check the other; when both are off, FillDialog returns
            // "".
            if (chkByName.IsChecked == true)
                chkBycntNo.IsChecked = false;
        }

        private void chkBycntNo_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (chkBycntNo.IsChecked == true)
                chkByName.IsChecked = false;
        }

        private void button1_Click(object sender, EventArgs e)
        {

        }
    }
}
