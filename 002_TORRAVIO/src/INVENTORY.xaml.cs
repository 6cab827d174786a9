/*
 * Builds a per-item raw material balance. Purchases summed from tblRowMaterial and issues summed
 * from tblIssuedItem are joined in memory by item code into a NAME/UNIT/PURCHASED/ISSUED/BALANCE
 * table, which is shown in the grid. Show builds the table and Export writes the grid to Excel,
 * both through the ClsUtility made and initialised in the constructor.
 */
using TORRAVIO.Controls;
using TORRAVIO.Data;
using System;
using System.Data;
using System.Windows;

namespace TORRAVIO;

/// <summary>
/// Raw material stock: what was purchased and issued of each item, and what is left.
/// </summary>
public partial class INVENTORY : FormWindow
{
    private ClsUtility Util;

    public INVENTORY()
    {
        InitializeComponent();
        Util = new ClsUtility();
        // Init runs here, before any button can run a query or an export through Util.
        Util.Init();
    }

    private void ShowReport()
    {
        try
        {
            // The "1=1" condition only carries the GROUP BY. Grouping by code, description and
            // unit gives one row per combination, and each row is matched against the whole issued
            // total of its code: bought as kg 10 and bag 2 with 5 issued shows 5 issued on both
            // rows.
            DataTable bought = Util.SelectParticular("tblRowMaterial", "item_Code,item_Description,Unit,Sum(Qty) as Purchased", "1=1 group by item_Code,item_Description,Unit order by item_Description");
            DataTable issued = Util.SelectParticular("tblIssuedItem", "ItemCode,Sum(IssuedQty) as Issued", "1=1 group by ItemCode");
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("NAME");
            dataTable.Columns.Add("UNIT");
            dataTable.Columns.Add("PURCHASED", typeof(double));
            dataTable.Columns.Add("ISSUED", typeof(double));
            dataTable.Columns.Add("BALANCE", typeof(double));
            foreach (DataRow row in bought.Rows)
            {
                // Issues are matched to purchases by item code; an item never issued has 0 issued.
                double purchased = row["Purchased"] == DBNull.Value ? 0 : Convert.ToDouble(row["Purchased"]);
                double used = 0;
                // Codes are compared as text, so a numeric 7 and a string "7" match.
                foreach (DataRow issue in issued.Rows)
                {
                    if (Convert.ToString(issue["ItemCode"]) == Convert.ToString(row["item_Code"]) && issue["Issued"] != DBNull.Value)
                    {
                        used += Convert.ToDouble(issue["Issued"]);
                    }
                }
                // Balance is purchased minus issued, for example 12.5 - 4 = 8.5, and it goes
                // negative when more was issued than bought. An item that was issued but never
                // purchased gets no row.
                dataTable.Rows.Add(row["item_Description"].ToString(), row["Unit"].ToString(), purchased, used, purchased - used);
            }
            // An empty result keeps the grid's earlier data and only shows the message.
            if (dataTable.Rows.Count > 0)
            {
                dgvSaleRegister.DataSource = dataTable;
            }
            else
            {
                MessageBox.Show("Record Not Found");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void btnShow_Click(object sender, RoutedEventArgs e)
    {
        ShowReport();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
        Dispose();
    }

    private void btnExport_Click(object sender, RoutedEventArgs e)
    {
        if (dgvSaleRegister.Rows.Count > 0)
        {
            Util.CheckExcelExist();
            ClsUtility.DisplayExcelReport(dgvSaleRegister, AppPaths.StartupPath + "\\Report\\Report.xls", DateTime.Today.ToString("dd/MM/yyyy") + " inventory report ");
        }
    }
}
