/*
 * Builds and prints the bill for one table, loads that table's open order lines into the form,
 * lists its tax breakdown and updates the customer's loyalty points. ShowTableDetails fills
 * dgvPurchase from the open, unbilled lines and sets the total text boxes (txtamt, SERV, servgst,
 * txtdisamt) from them. Print later reads that grid by column position and reads those text boxes,
 * then builds an item table and a summary table for the report. ShowTaxDetails queries the
 * database on its own and fills dgvtaxDetails. FillTotalPoints turns txtamt into points for the
 * customer. All of these work on the table selected in TblID, and Print relies on the column order
 * that ShowTableDetails sets up.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO;
using TORRAVIO.Controls;
using TORRAVIO.Reporting;

namespace TORRAVIO
{
    public partial class frmTableWiseSale : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Prints the bill for the lines picked by VATCOUNT and COUNT. VATCOUNT == 1 takes every
        /// grid row; otherwise COUNT == 0 takes only rows with a positive VATPer, and any other
        /// COUNT takes only rows whose VATPer is zero or less. It fills header text objects, builds
        /// the merged item list (dt1) and the tax and total rows (table), binds both to the report
        /// and its sub-report, then prints.
        /// </summary>
        void Print(int VATCOUNT, int COUNT)
        {
            // grouptotal runs first with the same arguments, before this method reads the grouptax
            // table further down.
            grouptotal(VATCOUNT, COUNT);

            CryTableSale rpt = new CryTableSale();
            CrySubSaleTax rptTax = new CrySubSaleTax();
            DataTable d = new DataTable();

            // Expects at least one row in tblCompanyInfo, because an empty result makes Rows[0]
            // throw. The ItemArray indices follow this select list: 1 is CompanyName, 4 is
            // PhoneNo, 5 is Address, 9 and 10 are the guide lines, and 11 is Website, aliased as
            // TinNo.
            DataTable dt = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            string myComName = dt.Rows[0].ItemArray[1].ToString();
            string myAddress = dt.Rows[0].ItemArray[5].ToString();
            string myPhone = dt.Rows[0].ItemArray[4].ToString();

            string gline1 = dt.Rows[0].ItemArray[9].ToString();
            string gline2 = dt.Rows[0].ItemArray[10].ToString();
            string TinNo = dt.Rows[0].ItemArray[11].ToString();

            double total = 0, VAT = 0, CGST = 0, SGST = 0, VATAMOUNT = 0;

            rpt.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            TextObject Waitername = (TextObject)rpt.ReportDefinition.ReportObjects["txtwaiterName"];
            TextObject txtCompanyName = (TextObject)rpt.ReportDefinition.ReportObjects["txtCompanyName"];
            TextObject txtAddress = (TextObject)rpt.ReportDefinition.ReportObjects["txtAddress"];
            TextObject txtNumber = (TextObject)rpt.ReportDefinition.ReportObjects["txtNumber"];
            TextObject oText_2 = (TextObject)rpt.ReportDefinition.ReportObjects["txtGuidLine1"];
            TextObject oText_3 = (TextObject)rpt.ReportDefinition.ReportObjects["txtGuidLine2"];
            TextObject txtNumber2 = (TextObject)rpt.ReportDefinition.ReportObjects["GSTINNO"];

            Waitername.Text = cmbwaiter.Text.Trim();
            txtCompanyName.Text = myComName;
            txtAddress.Text = myAddress;
            txtNumber.Text = myPhone;

            oText_2.Text = gline1;
            oText_3.Text = gline2;
            txtNumber2.Text = TinNo;

            // Runs after the GSTIN text object has been filled, so the heading logic receives that
            // object with its text already set.
            ApplyVatInvoiceHeading(rpt, txtNumber2);


            DataTable dtTable = Util.SelectParticular("tblTableName", "*", "ID=" + TblID);
            TextObject txttablename = (TextObject)rpt.ReportDefinition.ReportObjects["txttablename"];
            // When no tblTableName row has this ID, the bill shows "Take-away" as the table name.
            txttablename.Text = dtTable.Rows.Count > 0 ? dtTable.Rows[0]["TableName"].ToString() : "Take-away";
            TextObject txtReedem = (TextObject)rpt.ReportDefinition.ReportObjects["txtReedem"];
            txtReedem.Text = txtRedemPoint.Text;
            // When no points are redeemed, the caption object Text5 is blanked so that no empty
            // redemption line appears. Text6 below is blanked the same way when there is no points
            // amount.
            if (txtRedemPoint.Text == "") { rpt.ReportDefinition.ReportObjects["Text5"].Text = ""; }
            TextObject txtPoint = (TextObject)rpt.ReportDefinition.ReportObjects["txtAmountPoints"];
            if (txtPointsAmount.Text == "") { rpt.ReportDefinition.ReportObjects["Text6"].Text = ""; }
            txtPoint.Text = txtPointsAmount.Text;


            // Holds one row per included grid line. Lines with the same Description are merged
            // into dt1 later, before printing.
            DataTable dtTotal = new DataTable();
            dtTotal.Columns.Add("Description");
            dtTotal.Columns.Add("Qty", typeof(Int32));
            dtTotal.Columns.Add("Rate", typeof(double));
            dtTotal.Columns.Add("Amount", typeof(double));

            // Each of the three arms copies the same fields. They differ only in the row filter:
            // all rows, rows with VATPer > 0, or rows with VATPer <= 0. Cells 4, 5 and 6 are
            // ItemName, Qty and Rate in the column order that ShowTableDetails binds.
            for (int Rl = 0; Rl < dgvPurchase.Rows.Count; Rl++)
            {
                if (VATCOUNT == 1)
                {
                    dtTotal.Rows.Add();
                    dtTotal.Rows[dtTotal.Rows.Count - 1]["Description"] = dgvPurchase.Rows[Rl].Cells[4].Value.ToString();
                    dtTotal.Rows[dtTotal.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[Rl].Cells[5].Value.ToString();
                    dtTotal.Rows[dtTotal.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[Rl].Cells[6].Value.ToString();
                    // Amount is recomputed as Qty × Rate and does not use the grid's Amount or
                    // TOTAL. For example, Qty 2 at Rate 150 gives 300, with no discount or tax
                    // included.
                    dtTotal.Rows[dtTotal.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                    CGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value);
                    SGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["SGSTAmt"].Value);
                    // VATAMOUNT adds only the value of lines that carry a positive CGST amount.
                    // total adds the value of every included line.
                    if (Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value) > 0)
                    {
                        VATAMOUNT += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                    }
                    total += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                }
                else if (COUNT == 0)
                {

                    if (Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["VATPer"].Value.ToString()) > 0)
                    {
                        dtTotal.Rows.Add();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Description"] = dgvPurchase.Rows[Rl].Cells[4].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[Rl].Cells[5].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[Rl].Cells[6].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                        CGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value);
                        SGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["SGSTAmt"].Value);
                        if (Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value) > 0)
                        {
                            VATAMOUNT += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                        }
                        total += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                    }
                }
                else
                {
                    if (Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["VATPer"].Value.ToString()) <= 0)
                    {
                        dtTotal.Rows.Add();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Description"] = dgvPurchase.Rows[Rl].Cells[4].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[Rl].Cells[5].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[Rl].Cells[6].Value.ToString();
                        dtTotal.Rows[dtTotal.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                        CGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value);
                        SGST += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["SGSTAmt"].Value);
                        if (Convert.ToDouble(dgvPurchase.Rows[Rl].Cells["CGSTAmt"].Value) > 0)
                        {
                            VATAMOUNT += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                        }
                        total += Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[Rl].Cells[6].Value.ToString());
                    }
                }
            }

            DataTable dtTaxTable = Util.SelectParticular("tblTranDetail", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount,iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + tranid + " group by TaxName,TaxPer");
            DataTable dtDisTable = Util.SelectParticular("tblTranDetail", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount ,Sum(qty*rate) as Amount", "TranID=" + tranid + "  group by DiscountPer having  Sum(DiscountAmount)>0");
            DataTable dtSCTable = Util.SelectParticular("tblTranDetail", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges,iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + tranid + " and ServiceCharges>0");
            DataTable dtSCTable1 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");


            // Rows for the tax sub-report. Each row fills TaxName and TaxAmount, except the last
            // row, which fills only GrandTotal.
            DataTable table = new DataTable();
            table.Columns.Add("GrandTotal");
            table.Columns.Add("TaxName");
            table.Columns.Add("TaxAmount", typeof(Double));

            double Tax = 0, BillAmt = 0;

            double sgst = 0;
            double servamt = 0;
            double str = 0;
            double sgstser = 0;

            // Uses the discount layout when a discount percent is entered or TableBillTax reports
            // that the grid is active for bill tax. Both VATCOUNT arms inside write the same four
            // rows: discount, amount after discount, service charge and total amount.
            if (Convert.ToDouble(txtdisper.Text) > 0 || TableBillTax.Active(dgvPurchase))
            {
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                table.Rows[table.Rows.Count - 1]["TaxAmount"] = total.ToString("0.00");
                if (VATCOUNT == 1)
                {
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = DiscountLabel();
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = txtdisamt.Text;
                    double lessdis = Convert.ToDouble(txtdisamt.Text);
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    // For example, a total of 500 with txtdisamt 50 gives 450.00 here. With SERV
                    // at 20, the TOTAL AMOUNT row below becomes 470.
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = (total - lessdis).ToString("0.00");
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = total - lessdis + Convert.ToDouble(SERV.Text.ToString());
                }
                else
                {
                    double lessdis = Convert.ToDouble(txtdisamt.Text);
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = DiscountLabel();
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = txtdisamt.Text;
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = (total - lessdis).ToString("0.00");
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = total - lessdis + Convert.ToDouble(SERV.Text.ToString());
                }
            }
            else
            {
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                table.Rows[table.Rows.Count - 1]["TaxAmount"] = total.ToString("0.00");
                if (VATCOUNT == 1)
                {
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = total + Convert.ToDouble(SERV.Text.ToString());
                }
                else
                {
                    // For the non-VAT bill without a discount, the service charge and its tax are
                    // forced to zero. SERV.Text and servgst.Text on the form are overwritten, so
                    // the service-tax rows below read 0 from them.
                    str = 0;
                    servamt = Math.Round(str * 5 / 100, 2);
                    servgst.Text = servamt.ToString();
                    SERV.Text = str.ToString();
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = total + Convert.ToDouble(SERV.Text.ToString());
                }
            }
            // Tax rows are added only when grouptax has rows. Its rows are grouped by the value in
            // hsncode, and that value is then used as a tax rate below.
            if (grouptax.Rows.Count > 0)
            {
                DataView view = new DataView(grouptax);
                // Passing true to ToTable keeps only distinct hsncode values, so each code yields
                // one pass of this loop.
                DataTable Hsndt = view.ToTable(true, "hsncode");
                for (int Tl = 0; Tl < Hsndt.Rows.Count; Tl++)
                {
                    Tax = 0;
                    double gst = 0;
                    double totalvat = 0;
                    string hsncode = Hsndt.Rows[Tl][0].ToString();
                    DataView view1 = new DataView(grouptax) { RowFilter = "hsncode = '" + (Hsndt.Rows[Tl][0].ToString()) + "'" };
                    DataTable gstdt = view1.ToTable();
                    for (int gstq = 0; gstq < gstdt.Rows.Count; gstq++)
                    {
                        // Tax is always 0 at this point, so gst is simply the sum of gsamt over
                        // every grouptax row with this hsncode.
                        gst += Tax + Convert.ToDouble(gstdt.Rows[gstq]["gsamt"].ToString());
                    }
                    // The VAT row is written only for the "0" hsncode group. The VATPer check
                    // reads the grid row at the same index Tl as the distinct hsncode row.
                    if (dgvPurchase.Rows[Tl].Cells["VATPer"].Value.ToString() != "" && Hsndt.Rows[Tl][0].ToString() == "0")
                    {
                        for (int vl = 0; vl < dgvPurchase.Rows.Count; vl++)
                        {
                            // Takes the first grid row with a positive VATPER as the rate. If none
                            // is positive, totalvat keeps the last row's value.
                            totalvat = Convert.ToDouble(dgvPurchase.Rows[vl].Cells["VATPER"].Value.ToString());
                            if (totalvat > 0) break;
                        }
                        // For example, gst 1000 with totalvat 5 gives a VAT of 50.00 on 1000.
                        VAT = Math.Round(gst * totalvat / 100, 2);
                        BillAmt = gst;
                        table.Rows.Add();
                        table.Rows[table.Rows.Count - 1]["TaxName"] = "VAT @ " + (totalvat).ToString() + "% on " + Math.Round(BillAmt, 2);
                        table.Rows[table.Rows.Count - 1]["TaxAmount"] = VAT;
                    }
                    if (Hsndt.Rows[Tl][0].ToString() != "0")
                    {
                        // The hsncode text is parsed as the percentage. A group coded "6" with gst
                        // 1000 gives 60.00.
                        CGST = Math.Round(gst * Convert.ToDouble(Hsndt.Rows[Tl][0].ToString()) / 100, 2);
                        // Only the 2.5 group absorbs the service charge. Half of servgst is added
                        // to the tax, and SERV is added to the base. For example, gst 1000, SERV
                        // 100 and servgst 5 give 25 + 2.5 = 27.5 on 1100. sgstser = 1 then
                        // prevents the separate service-tax rows after the loop.
                        if (Hsndt.Rows[Tl][0].ToString() == "2.5")
                        {
                            CGST = Convert.ToDouble(servgst.Text) / 2 + CGST;
                            BillAmt = Convert.ToDouble(SERV.Text) + gst;
                            sgst = CGST;
                            sgstser = 1;
                        }
                        else
                        {
                            sgst += CGST;
                            BillAmt = gst;
                        }
                        table.Rows.Add();
                        // The row labelled SGST carries the value held in CGST, and the next row,
                        // labelled CGST, carries SGST. Both values are computed the same way, so
                        // the two rows show equal amounts.
                        table.Rows[table.Rows.Count - 1]["TaxName"] = "SGST @ " + Hsndt.Rows[Tl][0].ToString() + "% on " + Math.Round(BillAmt, 2);
                        table.Rows[table.Rows.Count - 1]["TaxAmount"] = CGST;
                    }
                    if (Hsndt.Rows[Tl][0].ToString() != "0")
                    {
                        SGST = Math.Round(gst * Convert.ToDouble(Hsndt.Rows[Tl][0].ToString()) / 100, 2);
                        if (Hsndt.Rows[Tl][0].ToString() == "2.5")
                        {
                            SGST = Convert.ToDouble(servgst.Text) / 2 + SGST;
                            BillAmt = Convert.ToDouble(SERV.Text) + gst;
                        }
                        else
                        {
                            BillAmt = gst;
                        }
                        table.Rows.Add();
                        table.Rows[table.Rows.Count - 1]["TaxName"] = "CGST @ " + Hsndt.Rows[Tl][0].ToString() + "% on " + Math.Round(BillAmt, 2);
                        table.Rows[table.Rows.Count - 1]["TaxAmount"] = SGST;
                    }
                }
                // When no 2.5 group took in the service charge, its tax is split evenly into
                // separate SGST and CGST rows. For example, servgst 5 on SERV 100 gives 2.5 each.
                if (sgstser == 0)
                {
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = (Convert.ToDouble(servgst.Text) / 2);
                    table.Rows.Add();
                    table.Rows[table.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    table.Rows[table.Rows.Count - 1]["TaxAmount"] = (Convert.ToDouble(servgst.Text) / 2);
                }
            }
            // Merges lines by Description (column 0). Qty (column 1) and Amount (column 3) are
            // summed, while Rate keeps the first occurrence's value. For example, Tea 1×20 and Tea
            // 2×20 become one Tea row with Qty 3 and Amount 60.
            DataTable dt1 = dtTotal.Clone();
            for (int i = 0; i < dtTotal.Rows.Count; i++)
            {
                bool match = false;
                for (int a = 0; a < dt1.Rows.Count; a++)
                {
                    if (dtTotal.Rows[i][0].ToString() == dt1.Rows[a][0].ToString())
                    {
                        dt1.Rows[a][3] = double.Parse(dt1.Rows[a][3].ToString()) + double.Parse(dtTotal.Rows[i][3].ToString());
                        dt1.Rows[a][1] = int.Parse(dt1.Rows[a][1].ToString()) + int.Parse(dtTotal.Rows[i][1].ToString());
                        match = true;
                        break;
                    }
                }
                if (!match)
                    dt1.ImportRow(dtTotal.Rows[i]);
            }

            double totalOtherTax = 0;
            // == binds tighter than ||, so the filter reads as VATCOUNT == 1 || ((COUNT == 0) ==
            // (VATPER > 0)). That selects the same rows as the item loop above. A blank VATPER
            // counts as 0. Each returned pair adds a name row and an amount row to the summary.
            foreach (var tax in KotTax.BillOtherLines(dgvPurchase, r
                => VATCOUNT == 1 || COUNT == 0 == (Convert.ToDouble((Convert.ToString(r.Cells["VATPER"].Value) == "" ? "0" : r.Cells["VATPER"].Value.ToString())) > 0)))
            {
                string otName = tax.Item1;
                double otAmount = tax.Item2;
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["TaxName"] = otName;
                table.Rows[table.Rows.Count - 1]["TaxAmount"] = otAmount;
                totalOtherTax += otAmount;
            }

            // The VAT bill uses plain Math.Round, which rounds a half to even, while the other two
            // arms round halves away from zero. For example, a txtamt of 12.50 prints as 12.00
            // here and as 13.00 below.
            if (VATCOUNT == 1)
            {
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");
            }
            else if (COUNT == 0)
            {
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim()), MidpointRounding.AwayFromZero).ToString("0.00");
            }
            else
            {
                table.Rows.Add();
                table.Rows[table.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim()), MidpointRounding.AwayFromZero).ToString("0.00");
            }
            // The item rows go to the main report and the summary rows to the CrySubSaleTax
            // sub-report. Both are bound before PrintToPrinter runs.
            rpt.SetDataSource(dt1);
            rpt.OpenSubreport("CrySubSaleTax.rpt").SetDataSource(table);

            rpt.PrintToPrinter(1, false, 0, 10);
        }

        /// <summary>
        /// Lists tax, discount and service-charge totals for the table's open dine-in transactions
        /// (TableStatus=0, TranType=1) in dgvtaxDetails. This list is read from the database and
        /// not from dgvPurchase.
        /// </summary>
        private void ShowTaxDetails()
        {
            // Groups by tax name and rate. Amount is the line value minus discount, and it becomes
            // the base shown in each row's label.
            DataTable dtTaxTable = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.TaxName,TD.TaxPer,Sum(TD.TaxAmount) as TaxAmount,Sum(TD.qty*TD.rate)-sum(TD.DiscountAmount) as Amount,T.TableStatus", "T.TableIDNo=" + TblID + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus, TD.TaxName,TD.TaxPer");
            // HAVING keeps only the discount rates that actually produced a discount, so
            // undiscounted lines add no rows.
            DataTable dtDisTable = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "TD.DiscountPer,Sum(TD.DiscountAmount) as DiscountAmount ,Sum(TD.qty*TD.rate) as Amount,T.TableStatus", "T.TableIDNo=" + TblID + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1  group by T.TableStatus, TD.DiscountPer having  Sum(TD.DiscountAmount)>0");
            DataTable dtSCTable = Util.SelectParticular("tblTranDetail as TD,tblTranMaster as T", "Sum(TD.ServiceCharges) as ServiceCharges,Sum(TD.qty*TD.rate) as Amount,T.TableStatus", "T.TableIDNo=" + TblID + " and T.ID=TD.TranID and T.TableStatus=0 and T.TranType=1 group by T.TableStatus,TD.ServiceCharges having Sum(TD.ServiceCharges)>0");
            DataTable dtSCTable1 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");

            DataTable dtTable = new DataTable();
            dtTable.Columns.Add("TaxName");
            dtTable.Columns.Add("TaxAmount", typeof(Double));

            for (int tl = 0; tl < dtTaxTable.Rows.Count; tl++)
            {
                dtTable.Rows.Add();
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxName"] = dtTaxTable.Rows[tl]["TaxName"].ToString() + " on " + dtTaxTable.Rows[tl]["Amount"].ToString();
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxAmount"] = dtTaxTable.Rows[tl]["TaxAmount"].ToString();
            }
            for (int tl = 0; tl < dtDisTable.Rows.Count; tl++)
            {
                dtTable.Rows.Add();
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxName"] = "Dis " + dtDisTable.Rows[tl]["DiscountPer"].ToString() + "% on " + dtDisTable.Rows[tl]["Amount"].ToString();
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxAmount"] = dtDisTable.Rows[tl]["DiscountAmount"].ToString();
            }
            for (int tl = 0; tl < dtSCTable.Rows.Count; tl++)
            {
                dtTable.Rows.Add();
                // The percent in the label comes from the first tblServiceCharges row. That table
                // needs a row whenever a service charge exists, or Rows[0] throws.
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxName"] = "Service Charge " + dtSCTable1.Rows[0]["ServiceCharge"].ToString() + "% on " + dtSCTable.Rows[tl]["Amount"].ToString();
                dtTable.Rows[dtTable.Rows.Count - 1]["TaxAmount"] = dtSCTable.Rows[tl]["ServiceCharges"].ToString();
            }
            dgvtaxDetails.DataSource = dtTable;
        }
        /// <summary>
        /// Resets the form's discount, loyalty and service boxes, then loads the table's open,
        /// unbilled lines into dgvPurchase and computes the GST, VAT, item and bill totals shown in
        /// the text boxes.
        /// </summary>
        private void ShowTableDetails()
        {
            txtdisper.Text = "0";
            ClearLoyalty();
            txtdisamt.Text = "0";
            SERV.Text = "0";
            servgst.Text = "0";
            double totalitemamount = 0.0;
            subtotal = 0.0;
            double Sumcgst = 0, Sumsgst = 0;
            DataTable dtMaster = new DataTable();

            // The waiter box is preset from the first open transaction found for the table.
            DataTable servampdt = Util.SelectParticular("tblTranMaster", "WaiterID", "TableStatus=0 and TranType=1 and TableIDNo=" + TblID);
            if (servampdt.Rows.Count > 0)
            {
                cmbwaiter.SelectedValue = Convert.ToInt32(servampdt.Rows[0]["WaiterID"].ToString());
            }

            // The select order fixes the column indices used here and in Print: 4 ItemName, 5 Qty,
            // 6 Rate, 14 VATPER (from IGST), 15 VATAMT, 16 TOTAL and 17 TableStatus.
            // KotTax.BillTotalPlus is inserted inside the TOTAL sum, and BillSelect appends
            // columns after TableStatus, so those indices stay fixed.
            dtMaster = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "TD.ID,T.BillNo as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-td.DiscountAmount" + KotTax.BillTotalPlus + ")AS TOTAL ,T.TableStatus" + KotTax.BillSelect, "T.TableIDNo=" + TblID + " and T.TableStatus=0 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=1 AND isbilled=0");



            dgvPurchase.DataSource = null;
            dgvPurchase.Refresh();

            // The extra column is added whether or not rows came back. TableBillTax.Keep then
            // receives the table before it is bound.
            dtMaster.Columns.Add("AfterDiscount", typeof(Double));
            TableBillTax.Keep(dtMaster);
            // With no open lines, the grid stays unbound and the totals keep the zeros set above.
            if (dtMaster.Rows.Count > 0)
            {
                dgvPurchase.DataSource = dtMaster;
                dgvPurchase.Columns[1].Width = 35;
                dgvPurchase.Columns[4].Width = 200;
                dgvPurchase.Columns[5].Width = 35;
                // Hides the detail ID, table ID and item ID columns (0, 2, 3) and TableStatus
                // (17).
                dgvPurchase.Columns[0].Visible = false;
                dgvPurchase.Columns[2].Visible = false;
                dgvPurchase.Columns[3].Visible = false;
                dgvPurchase.Columns[17].Visible = false;
                KotTax.HideBillColumns(dgvPurchase);
                TableBillTax.Hide(dgvPurchase);
                try
                {
                    // Item value sums Qty × Rate. subtotal sums the TOTAL column, which already
                    // includes tax minus discount, so txtamt reflects taxed amounts while
                    // txtTotalAMount does not.
                    for (int j = 0; j < dgvPurchase.Rows.Count; j++)
                    {
                        totalitemamount = totalitemamount + (Convert.ToDouble(dgvPurchase.Rows[j].Cells["Qty"].Value) * Convert.ToDouble(dgvPurchase.Rows[j].Cells["Rate"].Value));
                        subtotal += Convert.ToDouble(dgvPurchase.Rows[j].Cells[16].Value.ToString());
                        Sumcgst = Sumcgst + Convert.ToDouble(dgvPurchase.Rows[j].Cells["CGSTAmt"].Value);
                        Sumsgst = Sumsgst + Convert.ToDouble(dgvPurchase.Rows[j].Cells["SGSTAmt"].Value);
                        VATAMT = VATAMT + Convert.ToDouble(dgvPurchase.Rows[j].Cells["VATAMT"].Value);
                    }
                    // Totals are rounded to whole rupees with halves rounded up, then shown with
                    // two decimals. For example, 12.5 displays as 13.00.
                    GSTAMT.Text = (Math.Round(Sumcgst + Sumsgst, MidpointRounding.AwayFromZero)).ToString("0.00");
                    VATAMOUNT.Text = (Math.Round(VATAMT, MidpointRounding.AwayFromZero)).ToString("0.00");
                    txtTotalAMount.Text = (Math.Round(totalitemamount, MidpointRounding.AwayFromZero)).ToString("0.00");

                    double servampdtcal1 = Convert.ToDouble((Convert.ToDouble(txtTotalAMount.Text) * 10 / 100).ToString());
                    double servampdtcal = Math.Round((Math.Round(servampdtcal1, 2)) * 5 / 100, 2);
                    SERV.Text = "0";
                    servgst.Text = "0";
                    // subtotal is cleared right after use, so later code starts from zero.
                    txtamt.Text = (Math.Round(subtotal + 0 + 0, MidpointRounding.AwayFromZero)).ToString("0.00");
                    subtotal = 0.0;
                    ItemDiscountTotals(-1);
                }
                catch (Exception) { MessageBox.Show("PLEASE SELECT A TABLE"); }
            }
        }
        /// <summary>
        /// Credits the customer with points for the current bill and takes off any redeemed points.
        /// The customer is iCustomeMobileNo, or mobileno.Text when that field is empty.
        /// </summary>
        public void FillTotalPoints()
        {
            // Every exception, including a missing tblRoyalityPoint row with ID 1, is swallowed,
            // and nothing is written.
            try
            {
                // Both paths round the new balance and write it to tblClient.
                if (iCustomeMobileNo != "")
                {
                    string NewTotal = string.Empty;
                    double Amt = 0;
                    DataTable dtClient = new DataTable();
                    DataTable dt = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1");
                    // Points earned are column 1 (NUMBER_OF_RUPEE) times the bill amount in
                    // txtamt. For example, a factor of 0.01 and a bill of 1250 give 12.5.
                    double CurrentTotalPoint = Convert.ToDouble(dt.Rows[0][1].ToString()) * Convert.ToDouble(txtamt.Text);
                    if (txtRedemPoint.Text != "") { Amt = Convert.ToDouble(txtRedemPoint.Text); }
                    dtClient = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + (iCustomeMobileNo ?? "").Replace("'", "''") + "'");
                    // If no client has this mobile number, NewTotal stays empty. The update below
                    // then uses the same number, so it matches no row either.
                    if (dtClient.Rows.Count > 0)
                    {
                        double Total = Convert.ToDouble((dtClient.Rows[0][0]));
                        if (txtRedemPoint.Text != "")
                        {
                            // For example, a balance of 100, 20 redeemed and 12.5 earned give
                            // 92.5, which rounds away from zero to 93.00.
                            NewTotal = Math.Round(Total - Amt + CurrentTotalPoint, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            NewTotal = Math.Round(Total + CurrentTotalPoint, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    }
                    // This path passes its values as command parameters, while the other path
                    // builds the SQL text with single quotes doubled.
                    Inventory.Db.Run(db => db.Exec("Update tblClient set [RedemPoint] =? where [ContactMobile] = ?", NewTotal, iCustomeMobileNo ?? ""));
                }
                else
                {
                    // The typed number is kept in iCustomeMobileNo, so later calls take the first
                    // path with this number.
                    iCustomeMobileNo = mobileno.Text;
                    string NewTotal = string.Empty;
                    double Amt = 0;
                    DataTable dtClient = new DataTable();
                    DataTable dt = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1");
                    double CurrentTotalPoint = Convert.ToDouble(dt.Rows[0][1].ToString()) * Convert.ToDouble(txtamt.Text);
                    if (txtRedemPoint.Text != "") { Amt = Convert.ToDouble(txtRedemPoint.Text); }
                    dtClient = Util.SelectParticular("tblClient", "RedemPoint", "[ContactMobile]= '" + (iCustomeMobileNo ?? "").Replace("'", "''") + "'");
                    if (dtClient.Rows.Count > 0)
                    {
                        double Total = Convert.ToDouble((dtClient.Rows[0][0]));
                        if (txtRedemPoint.Text != "")
                        {
                            NewTotal = Math.Round(Total - Amt + CurrentTotalPoint, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                        else
                        {
                            NewTotal = Math.Round(Total + CurrentTotalPoint, MidpointRounding.AwayFromZero).ToString("0.00");
                        }
                    }
                    string sqlQ;
                    sqlQ = "Update tblClient set [RedemPoint] ='" + NewTotal + "' where [ContactMobile] = '" + (iCustomeMobileNo ?? "").Replace("'", "''") + "'";
                    Util.MultipleTransactions(sqlQ);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Disposes and closes this form, then opens a fresh frmTableWiseSale(0, 0) modally.
        /// ShowDialog does not return until the new form closes.
        /// </summary>
        public void R_efresh()
        {
            this.Dispose();
            this.Close();
            frmTableWiseSale frm = new frmTableWiseSale(0, 0);
            frm.ShowDialog();
        }

    }
}
