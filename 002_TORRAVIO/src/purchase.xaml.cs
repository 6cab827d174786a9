/*
 * Shows a purchase report: rows of tblRowMaterial joined to tblitem, filtered either by a date
 * range or by one shop, shown in a grid. Load fills the shop list from shops that have purchase
 * rows. Show requires one filter to be ticked, then ShowReport runs the query. Export writes the
 * grid to an Excel file. Once either check box changes, the two are kept opposite, so only one
 * filter is on.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;

namespace TORRAVIO;

public partial class PURCHASE : FormWindow
{
    private ClsUtility Util;

    private OleDbDataAdapter da;

    private OleDbDataAdapter da1;

    private OleDbDataAdapter da2;

    private OleDbDataAdapter da3;

    private int ItemId;

    private int ID;

    private int trantype;

    private int tBill;

    public PURCHASE()
    {
        InitializeComponent();
        Util = new ClsUtility();
        Util.Init();
        DirectPortUi.FixComboDisplay([cmbShopWise]);
    }

    private void PURCHASE_Load(object sender, RoutedEventArgs e)
    {
        FillComboBox();
    }

    public void FillComboBox()
    {
        try
        {
            // Joins purchase rows to tblShopMaster and keeps each shop once, so only shops with
            // purchases are offered. With no rows, the combo is left unfilled.
            DataTable dataTable = Util.SelectParticular("tblRowMaterial tr,tblShopMaster ts", "Distinct tr.Shop_ID,ts.Shop", "tr.Shop_ID = ts.ID");
            if (dataTable.Rows.Count > 0)
            {
                Util.FillCombo(cmbShopWise, "Shop", dataTable, "Select Shop", "Shop", "Shop_ID");
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Resets the screen by closing this window and opening a fresh modal copy. All filters and the
    /// grid start over.
    /// </summary>
    private void R_efresh()
    {
        Close();
        Dispose();
        PURCHASE pURCHASE = new PURCHASE();
        pURCHASE.ShowDialog();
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
        try
        {
            DataTable dataTable = new DataTable();
            if (chkDateWise.IsChecked == true)
            {
                // Both dates are written with the invariant culture and wrapped in # marks as date
                // literals in the filter. dateTimePicker2 is the start of the range and
                // dateTimePicker1 the end, both inclusive.
                string value = Convert.ToDateTime(dateTimePicker2.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                string value2 = Convert.ToDateTime(dateTimePicker1.Text).ToString("MMM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                dataTable = Util.SelectParticular("tblRowMaterial tr,tblitem Ti", " tr.item_Description AS NAME,tr.UNIT,Ti.Rate,tr.Qty ,tr.DateOfPurchase AS [DATE],tr.Amount,tr.CgstAmount,tr.SgstAmount,VATAMOUNT,tr.Total as GrandTotal", "(tr.DateOfPurchase >= #" + value + "# and tr.DateOfPurchase <= #" + value2 + "#) and Ti.ID = tr.item_Code");
            }
            if (chkShopWise.IsChecked == true)
            {
                // Index 0 is taken to be the "Select Shop" entry, so it counts as no choice.
                if (cmbShopWise.SelectedIndex != 0)
                {
                    int num = Convert.ToInt32(cmbShopWise.SelectedValue);
                    dataTable = Util.SelectParticular("tblRowMaterial tr,tblitem Ti", " tr.item_Description AS NAME,tr.UNIT,Ti.Rate,tr.Qty ,tr.DateOfPurchase AS [DATE],tr.Amount,tr.CgstAmount,tr.SgstAmount,VATAMOUNT,tr.Total as GrandTotal", "tr.Shop_ID = " + num + "  and Ti.ID = tr.item_Code");
                }
                else
                {
                    MessageBox.Show("Please select a shop from the drop-down list");
                    return;
                }
            }
            if (dataTable.Rows.Count > 0)
            {
                dgvSaleRegister.DataSource = dataTable;
            }
            else
            {
                // An empty result shows a message, then reopens the window from scratch.
                MessageBox.Show("Record Not Found");
                R_efresh();
            }
        }
        catch (Exception)
        {
        }
    }

    private void btnShow_Click(object sender, RoutedEventArgs e)
    {
        if (chkShopWise.IsChecked == false && chkDateWise.IsChecked == false)
        {
            MessageBox.Show("Please select shop-wise or date-wise");
            return;
        }
        ShowReport();
    }

    private void txtDate_KeyPress(object sender, KeyPressEventArgs e)
    {
    }

    private void txtDateTo_KeyPress(object sender, KeyPressEventArgs e)
    {
    }

    private void keyboardcontrol1_UserKeyPressed(object sender, EventArgs e)
    {
    }

    private void dgvSaleRegister_DoubleClick(object sender, EventArgs e)
    {
    }

    private void btnPrint_Click(object sender, RoutedEventArgs e)
    {
    }

    private void btnExport_Click(object sender, RoutedEventArgs e)
    {
        // Exports only when the grid has rows. The report title starts with the end-date picker's
        // text.
        if (dgvSaleRegister.Rows.Count > 0)
        {
            Util.CheckExcelExist();
            ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", dateTimePicker1.Text.Trim() + "purchase report Register ");
        }
    }

    /// <summary>
    /// Ticking one filter clears the other, and clearing it ticks the other, so the two boxes
    /// switch back and forth.
    /// </summary>
    private void chkShopWise_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (chkShopWise.IsChecked == true)
        {
            chkDateWise.IsChecked = false;
        }
        else
        {
            chkDateWise.IsChecked = true;
        }
    }

    private void chkDateWise_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (chkDateWise.IsChecked == true)
        {
            chkShopWise.IsChecked = false;
        }
        else
        {
            chkShopWise.IsChecked = true;
        }
    }
}
