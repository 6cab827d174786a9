/*
 * Lists every detail line of TranType 1 bills on one chosen date, with serve status and the
 * minutes between KOT time and serve time, sorted by bill number from highest to lowest. Show runs
 * the query and fills the grid; both other buttons only close the window.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO;
using TORRAVIO.Data;


namespace TORRAVIO
{
	/// <summary>
	/// Interaction logic for frmDateWisekotReport.xaml
	/// </summary>
	public partial class frmDateWisekotReport : TORRAVIO.Controls.FormWindow
	{
        ClsUtility Util = null;
		OleDbDataAdapter da;
		public frmDateWisekotReport()
		{
			this.InitializeComponent();
            Util = new ClsUtility();
		}

        private void btnShow_Click(object sender, RoutedEventArgs e)
        {
            // Only the from-date picker is used; its long date text is parsed back by cDate in the
            // query, so BillDate must equal that single day.
            string date1 = this.dtFrom.Value.ToLongDateString();

            DataTable dtbl = new DataTable();
            DataTable dtb = new DataTable();

            // Joins master, detail and item rows; iif puts 0 in place of a missing KOT or serve
            // time, and Time Taken is the seconds between KOTDATE and Order_ServeTime divided by
            // 60 and rounded to one decimal, so 150 seconds becomes "2.5  mint".
            string q = "select T.ID,T.BillNo as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.QTY,TD.Rate,T.TableStatus ,td.ID,iif(tD.ServeOrder = 1,'SERVED','SERVE') as [Serve Status],td.ServeOrder,  iif([KOTDATE]   is  null,0,(CStr([BillDate] ) +  ' ' +CStr([KOTDATE] ) ) )  as [KOT DATE TIME],iif(Order_ServeTime  is  null,0,(CStr([BillDate] )+' ' + CStr([Order_ServeTime]))) as [ORDER SERVED TIME],iif((Round((DateDiff(\"s\",[KOTDATE] ,[Order_ServeTime])/60),1)) is  null ,0,(CStr(Round((DateDiff(\"s\",[KOTDATE] ,[Order_ServeTime])/60),1)) +'  mint')) as [Time Taken] from tblTranMaster as T,tblTranDetail as TD,tblItem as I where T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType in (1) and  BillDate = cDate('" + date1 + "') ORDER BY T.BillNo DESC";
            da = new OleDbDataAdapter(q, Util.CON);
            da.Fill(dtb);
           
                if (dtb.Rows.Count > 0)
                {
                    this.dgvSaleRegister.DataSource = dtb;
                    // Counts detail lines, not distinct bills.
                    this.lblBills.Text = dtb.Rows.Count.ToString();
                    // Hides ID, TableIDNo, ItemID, TableStatus, the detail ID, Serve Status and
                    // ServeOrder by position, so reordering the select list changes which columns
                    // are hidden.
                    this.dgvSaleRegister.Columns[0].Visible = false;
                    this.dgvSaleRegister.Columns[2].Visible = false;
                    this.dgvSaleRegister.Columns["itemId"].Visible = false;
                    this.dgvSaleRegister.Columns[7].Visible = false;
                    this.dgvSaleRegister.Columns[8].Visible = false;
                    this.dgvSaleRegister.Columns[9].Visible = false;
                    this.dgvSaleRegister.Columns[10].Visible = false;
                }
                else
                {
                    MessageBox.Show("No Record Available");
                }
            
        }

        /// <summary>
        /// Closes the window without rerunning the query.
        /// </summary>
        private void btnRefesh_Click(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.Dispose();
        }
	}
}
