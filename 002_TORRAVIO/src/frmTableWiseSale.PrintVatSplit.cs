/*
 * Prints one part of a table's bill: when VATCOUNT is 1 every grid line is printed, otherwise
 * COUNT 0 picks the lines with a positive VATPER and any other COUNT picks the lines with zero or
 * less. It reads the company header and table name from the database and copies the chosen grid
 * lines into an item table, merging lines that share a description. It then builds a summary table
 * holding net amount, discount, service charge, per-slab VAT, SGST and CGST rows, other charges
 * and a grand total. The item table feeds the main report and the summary feeds the CrySubSaleTax
 * subreport before the print call. In split mode it overwrites the form fields txtdisamt, SERV and
 * servgst, so later steps and later calls read those new values.
 */
using TORRAVIO.Controls;
using TORRAVIO.Reporting;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmTableWiseSale.xaml
    /// </summary>
    public partial class frmTableWiseSale : FormWindow
    {
        /// <summary>
        /// VATCOUNT 1 means one bill for the whole table; any other value prints the part chosen by
        /// COUNT, and each step below branches on the same pair of values.
        /// </summary>
        private void Printdis(int VATCOUNT,int COUNT)
        {
            // grouptotal runs first with the same part arguments, and grouptax is read only after
            // it returns, in the slab section further down.
            grouptotal(VATCOUNT, COUNT);

            TORRAVIO.Reporting.CryTableSale customerCashpointnojc = new TORRAVIO.Reporting.CryTableSale();
            CrySubSaleTax cssalecsgt = new CrySubSaleTax();

            DataTable dt_main = new DataTable();
            DataTable dtSer = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
            // Rows[0] needs at least one company row, and an empty table throws here. The
            // positions follow the column list above: 1 is CompanyName, 4 PhoneNo, 5 Address, 9
            // and 10 the two gline columns, and 11 the Website column under the TinNo alias.
            string cName = dtSer.Rows[0].ItemArray[1].ToString();
            string cAddr = dtSer.Rows[0].ItemArray[5].ToString();
            string cTel = dtSer.Rows[0].ItemArray[4].ToString();
            string cg1 = dtSer.Rows[0].ItemArray[9].ToString();
            string cg2 = dtSer.Rows[0].ItemArray[10].ToString();
            string cGSTIN = dtSer.Rows[0].ItemArray[11].ToString();
            double dis = 0, tax = 0, taxamount = 0;
            double Alltaxamount = 0; double gstamount = 0;
            customerCashpointnojc.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            // The as casts give null if a named object is not a TextObject, and the Text
            // assignments below would then throw.
            TextObject waitername = customerCashpointnojc.ReportDefinition.ReportObjects["txtwaiterName"] as TextObject;
            TextObject companynametxt = customerCashpointnojc.ReportDefinition.ReportObjects["txtCompanyName"] as TextObject;
            TextObject addrtxt = customerCashpointnojc.ReportDefinition.ReportObjects["txtAddress"] as TextObject;
            TextObject numbertxt = customerCashpointnojc.ReportDefinition.ReportObjects["txtNumber"] as TextObject;
            TextObject gline1txt = customerCashpointnojc.ReportDefinition.ReportObjects["txtGuidLine1"] as TextObject;
            TextObject gline2txt = customerCashpointnojc.ReportDefinition.ReportObjects["txtGuidLine2"] as TextObject;
            TextObject gstin = customerCashpointnojc.ReportDefinition.ReportObjects["GSTINNO"] as TextObject;
            waitername.Text = cmbwaiter.Text.Trim();
            companynametxt.Text = cName;
            addrtxt.Text = cAddr;
            numbertxt.Text = cTel;
            gline1txt.Text = cg1;
            gline2txt.Text = cg2;
            gstin.Text = cGSTIN;
            // TblID is joined straight into the filter text, and the result decides between a
            // table name and the take-away caption.
            DataTable dt11 = Util.SelectParticular("tblTableName", "*", "ID=" + TblID.ToString() + "");

            TextObject tablename = customerCashpointnojc.ReportDefinition.ReportObjects["txttablename"] as TextObject;
            TextObject txtReedem = customerCashpointnojc.ReportDefinition.ReportObjects["txtReedem"] as TextObject;
            // No matching table row means the bill is printed as Take-away.
            tablename.Text = dt11.Rows.Count > 0 ? dt11.Rows[0]["TableName"].ToString() : "Take-away";
            txtReedem.Text = txtRedemPoint.Text;
            // With no redeemed value, the paired Text5 object is cleared so nothing shows beside
            // the empty field.
            if (txtRedemPoint.Text == "")
            {
                customerCashpointnojc.ReportDefinition.ReportObjects["Text5"].Text = "";
            }
            TextObject txtPoints = customerCashpointnojc.ReportDefinition.ReportObjects["txtAmountPoints"] as TextObject;
            // Text6 is cleared in the same way when there is no points amount.
            if (txtPointsAmount.Text == "")
            {
                customerCashpointnojc.ReportDefinition.ReportObjects["Text6"].Text = "";
            }
            txtPoints.Text = txtPointsAmount.Text;
            DataTable dtPrint = new DataTable();
            dtPrint.Columns.Add("Description");
            // Qty is an int column, so a grid quantity such as 1.5 fails conversion when it is
            // assigned.
            dtPrint.Columns.Add("Qty", typeof(int));
            dtPrint.Columns.Add("Rate", typeof(double));
            dtPrint.Columns.Add("Amount", typeof(double));
            // Each grid row is taken or skipped by the part rule, and the three branches differ
            // only in their filter.
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                if (VATCOUNT == 1)
                {
                    dtPrint.Rows.Add(new object[] { });
                    dtPrint.Rows[dtPrint.Rows.Count - 1]["Description"] = dgvPurchase.Rows[i].Cells[4].Value.ToString();
                    dtPrint.Rows[dtPrint.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[i].Cells[5].Value.ToString();
                    dtPrint.Rows[dtPrint.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[i].Cells[6].Value.ToString();
                    // Amount is qty times rate, so 2 at 150 gives 300.
                    dtPrint.Rows[dtPrint.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                    tax = tax + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                    taxamount = taxamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                    if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value) > 0)
                    {
                        gstamount = gstamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                    }
                    // dis is the gross subtotal of the printed lines before any discount, and
                    // every total below starts from it.
                    dis = dis + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                }
                else
                {
                    if (COUNT == 0)
                    {
                        if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString()) > 0)
                        {
                            dtPrint.Rows.Add(new object[] { });
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Description"] = dgvPurchase.Rows[i].Cells[4].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[i].Cells[5].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[i].Cells[6].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                            tax = tax + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            taxamount = taxamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value) > 0)
                            {
                                gstamount = gstamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                            }
                            dis = dis + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                        }
                    }
                    else
                    {
                        // This is the exact complement of the COUNT 0 filter, so the two parts
                        // together cover every grid row once.
                        if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString()) <= 0)
                        {
                            dtPrint.Rows.Add(new object[] { });
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Description"] = dgvPurchase.Rows[i].Cells[4].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Qty"] = dgvPurchase.Rows[i].Cells[5].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Rate"] = dgvPurchase.Rows[i].Cells[6].Value.ToString();
                            dtPrint.Rows[dtPrint.Rows.Count - 1]["Amount"] = Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                            tax = tax + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
                            taxamount = taxamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
                            if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value) > 0)
                            {
                                gstamount = gstamount + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                            }
                            dis = dis + Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
                        }
                    }
                }

            }




            DataTable dt1 = Util.SelectParticular("tblTranDetailp", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount,iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + tranid.ToString() + " group by TaxName,TaxPer");
            DataTable dt2 = Util.SelectParticular("tblTranDetailp", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount ,Sum(qty*rate) as Amount", "TranID=" + tranid.ToString() + "  group by DiscountPer having  Sum(DiscountAmount)>0");
            DataTable dt3 = Util.SelectParticular("tblTranDetailp", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges,iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + tranid.ToString() + " and ServiceCharges>0");
            DataTable dt5 = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
            DataTable dt_main1 = new DataTable();
            dt_main1.Columns.Add("GrandTotal");
            dt_main1.Columns.Add("TaxName");
            dt_main1.Columns.Add("TaxAmount", typeof(double));
            double hsncodetax = 0, vatamt = 0, vatpertax = 0, final = 0, server = 0, vatline = 0;
            double getvat = 0; double cgstbase = 0;
            double servchargegst = 0;
            // txtdisper must parse as a number. Either a positive discount percent or an active
            // bill tax adds the discount rows.
            if (Convert.ToDouble(txtdisper.Text) > 0 || TableBillTax.Active(dgvPurchase))
            {
                dt_main1.Rows.Add(new object[] { });
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = dis.ToString("0.00");
                if (VATCOUNT == 1)
                {
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = DiscountLabel();
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = txtdisamt.Text;
                    // This holds the discount amount from txtdisamt, not a percent: with dis 1000
                    // and 100 in the box, the after-discount row shows 900.
                    double discountper = Convert.ToDouble(txtdisamt.Text);
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (dis - discountper).ToString("0.00");
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    // This total is stored as an unformatted double, while the rows above use
                    // two-decimal strings.
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (dis - discountper) + Convert.ToDouble(SERV.Text.ToString());
                }
                else
                {
                    // In split mode the discount is recomputed from the percent on this part's
                    // subtotal: dis 1000 at 10 percent gives 100.
                    double disper = Convert.ToDouble(txtdisper.Text);
                    double discountpercent = (dis * disper) / 100;
                    // The discount is written back to the form, and the COUNT 0 and other-COUNT
                    // grand totals below subtract txtdisamt.
                    txtdisamt.Text = discountpercent.ToString();
                    // Split bills carry no service charge, so SERV and servgst are set to 0 on the
                    // form, and the slab rows and grand totals below read these zeros.
                    server = 0;
                    servchargegst = Math.Round(((server * 5) / 100), 2);
                    servgst.Text = servchargegst.ToString();
                    SERV.Text = server.ToString();
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = DiscountLabel();
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = txtdisamt.Text;
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "AMOUNT AFTER DISCOUNT";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (dis - discountpercent).ToString("0.00");
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = server;
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (dis - discountpercent) + server;
                }
            }
            else
            {
                // Without a discount no discount rows are added, and txtdisamt keeps whatever
                // value it already held.
                dt_main1.Rows.Add(new object[] { });
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "NET AMOUNT Rs. ";
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = dis.ToString("0.00");
                if (VATCOUNT == 1)
                {
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = SERV.Text.ToString();
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = dis + Convert.ToDouble(SERV.Text.ToString());
                }
                else
                {
                    // The service charge is zeroed here too, so both split paths leave SERV and
                    // servgst at 0.
                    server = 0;
                    servchargegst = Math.Round(((server * 5) / 100), 2);
                    servgst.Text = servchargegst.ToString();
                    SERV.Text = server.ToString();
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SERVICES CHGS @10%";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = server;
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "TOTAL AMOUNT";
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = dis + server;
                }
            }
            
            // With an empty grouptax, no VAT, SGST or CGST rows are added, and vatline and final
            // stay 0 in the grand totals.
            if (grouptax.Rows.Count > 0)
            {
                DataView view = new DataView(grouptax);
                // Each distinct hsncode value forms one group, and the value itself is used as the
                // tax percent below.
                DataTable distinctValues = view.ToTable(true, "hsncode");
                for (int i = 0; i < distinctValues.Rows.Count; i++)
                {
                    hsncodetax = 0;
                    double totalamount = 0;
                    string check = distinctValues.Rows[i][0].ToString();
                    DataView view2 = new DataView(grouptax);
                    view2.RowFilter = "hsncode = '" + distinctValues.Rows[i][0].ToString() + "'";
                    DataTable distinctValues2 = view2.ToTable();
                    for (int j = 0; j < distinctValues2.Rows.Count; j++)
                    {
                        // hsncodetax is reset to 0 per group, so this is a plain sum of gsamt:
                        // rows of 400 and 600 give 1000.
                        totalamount = totalamount + (hsncodetax + Convert.ToDouble(distinctValues2.Rows[j]["gsamt"].ToString()));
                    }
                    double percenttax = 0;
                    // The grid row is picked by the group's index i, and only a group whose key is
                    // 0 gets a VAT row.
                    if (dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString() != "" && distinctValues.Rows[i][0].ToString() == "0")
                    {
                        // Takes the first positive VATPER in the grid; if there is none, the last
                        // row's value is kept, and an empty grid leaves 0.
                        for (int k1 = 0; k1 < dgvPurchase.Rows.Count; k1++)
                        {
                            percenttax = Convert.ToDouble(dgvPurchase.Rows[k1].Cells["VATPER"].Value.ToString());
                            if (percenttax > 0)
                                break;
                        }
                        // With 500 at 5 percent, the VAT is 25.00, and vatline keeps it for the
                        // COUNT 0 grand total.
                        vatamt = Math.Round((totalamount * percenttax) / 100, 2);
                        vatline = vatamt;
                        vatpertax = totalamount;
                        dt_main1.Rows.Add(new object[] { });
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "VAT @ " + percenttax + "% on " + Math.Round(vatpertax, 2);
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = vatamt;

                    }
                    if (distinctValues.Rows[i][0].ToString() != "0")
                    {
                        // The SGST amount is the group total times the slab percent, rounded to
                        // two places: 1000 at 2.5 gives 25.
                        vatamt = Math.Round((totalamount * Convert.ToDouble(distinctValues.Rows[i][0].ToString())) / 100, 2);

                        // This is an exact text match, so a key written as 2.50 goes to the else
                        // branch.
                        if (distinctValues.Rows[i][0].ToString() == "2.5")
                        {
                            // Half of the service GST joins the 2.5 slab: with servgst 10 and SERV
                            // 200, 25 becomes 30 and the base shown is 1200.
                            vatamt = (Convert.ToDouble(servgst.Text) / 2) + vatamt;
                            final = final + vatamt;
                            vatpertax = Convert.ToDouble(SERV.Text) + totalamount;
                            // getvat records that the service GST has already been printed inside
                            // a slab.
                            getvat = 1;
                        }
                        else
                        {
                            // final adds up the SGST amounts of all slabs, the 2.5 slab included.
                            // The COUNT != 0 grand total doubles it to cover CGST.
                            final = final + vatamt;
                            vatpertax = totalamount;
                        }
                        dt_main1.Rows.Add(new object[] { });
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + Math.Round(vatpertax, 2);
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = vatamt;

                    }
                    if (distinctValues.Rows[i][0].ToString() != "0")
                    {
                        // CGST repeats the SGST calculation for the same slab, so each pair of
                        // rows shows equal amounts, which is why final is doubled later.
                        vatamt = Math.Round((totalamount * Convert.ToDouble(distinctValues.Rows[i][0].ToString())) / 100, 2);

                        if (distinctValues.Rows[i][0].ToString() == "2.5")
                        {
                            vatamt = (Convert.ToDouble(servgst.Text) / 2) + vatamt;
                            cgstbase = Convert.ToDouble(SERV.Text) + totalamount;
                        }
                        else
                        {
                            cgstbase = totalamount;
                        }
                        dt_main1.Rows.Add(new object[] { });
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "CGST @ " + distinctValues.Rows[i][0].ToString() + "% on " + Math.Round(cgstbase, 2);
                        dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = vatamt;

                    }
                }
                // With no 2.5 slab present, the service GST still gets its own SGST and CGST rows,
                // each half of servgst on the SERV base; in split mode both show 0.
                if (getvat == 0)
                {
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "SGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (Convert.ToDouble(servgst.Text) / 2);
                    dt_main1.Rows.Add(new object[] { });
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = "CGST @ 2.5% on " + Convert.ToDouble(SERV.Text).ToString();
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = (Convert.ToDouble(servgst.Text) / 2);
                }
            }
            // The clone copies only the schema, and the loop merges lines that share a
            // description.
            DataTable finaltaxdt = dtPrint.Clone();
            for (int i = 0; i < dtPrint.Rows.Count; i++)
            {
                bool flag = false;
                for (int iTax = 0; iTax < finaltaxdt.Rows.Count; iTax++)
                {
                    // Matching is by exact description text. Two Tea lines of qty 1 and 2 at 20
                    // become one line with qty 3 and amount 60, keeping the first line's rate.
                    if (dtPrint.Rows[i][0].ToString() == finaltaxdt.Rows[iTax][0].ToString())
                    {
                        
                        finaltaxdt.Rows[iTax][3] = double.Parse(finaltaxdt.Rows[iTax][3].ToString()) + double.Parse(dtPrint.Rows[i][3].ToString());
                        finaltaxdt.Rows[iTax][1] = int.Parse(finaltaxdt.Rows[iTax][1].ToString()) + int.Parse(dtPrint.Rows[i][1].ToString());
                        flag = true;
                        break;
                    }
                }
                if (!flag)
                {
                    // The first line with a given description is imported as it is and becomes the
                    // row that later matches add to.
                    finaltaxdt.ImportRow(dtPrint.Rows[i]);
                }
            }

            // Other charges for the lines on this bill.
            double kotOtherTotal = 0;
            // The filter keeps all rows when VATCOUNT is 1; otherwise it applies the same part
            // rule as the item loop, but reads an empty VATPER as 0. With COUNT 1 and an empty
            // cell, the test 0 > 0 is false, and false equals false, so the row is kept.
            foreach (var kotOtherLine in KotTax.BillOtherLines(
                dgvPurchase,
                r => VATCOUNT == 1 || (COUNT == 0) ==
                    (Convert.ToDouble(Convert.ToString(r.Cells["VATPER"].Value) == ""
                        ? "0" : r.Cells["VATPER"].Value.ToString()) > 0)))
            {
                dt_main1.Rows.Add(new object[] { });
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxName"] = kotOtherLine.Item1;
                dt_main1.Rows[dt_main1.Rows.Count - 1]["TaxAmount"] = kotOtherLine.Item2;
                // Item2 is summed as a number, and the COUNT 0 and other-COUNT grand totals add
                // kotOtherTotal.
                kotOtherTotal += kotOtherLine.Item2;
            }

            if (VATCOUNT == 1)
            {
                dt_main1.Rows.Add(new object[] { });
                // For a whole-table bill, the grand total comes from txtamt rounded to a whole
                // unit; it is not rebuilt from the rows above.
                dt_main1.Rows[dt_main1.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");
            }
            else
            {
                if (COUNT == 0)
                {
                    dt_main1.Rows.Add(new object[] { });
                    // On the VAT part, the VAT line and any SGST and CGST lines are all added.
                    // Math.Round rounds to the nearest even whole unit, so 342.5 becomes 342.
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["GrandTotal"] = Math.Round(((dis - Convert.ToDouble(txtdisamt.Text)) + Convert.ToDouble(SERV.Text) + Convert.ToDouble(servgst.Text) + vatline + final * 2 + kotOtherTotal)).ToString("0.00");
                }
                else
                {
                    dt_main1.Rows.Add(new object[] { });
                    // Here the service GST and vatline are not added: dis 1000, discount 100, SERV
                    // 0 and final 25 give 900 + 50 = 950.
                    dt_main1.Rows[dt_main1.Rows.Count - 1]["GrandTotal"] = Math.Round((dis - Convert.ToDouble(txtdisamt.Text)) + Convert.ToDouble(SERV.Text) + Convert.ToDouble(final) * 2 + kotOtherTotal).ToString("0.00");
                }
            }
            // The main report shows the merged item lines, while the subreport shows the summary
            // rows, including the grand total row.
            customerCashpointnojc.SetDataSource(finaltaxdt);
            var cssaleMain = customerCashpointnojc.OpenSubreport("CrySubSaleTax.rpt");
            cssaleMain.SetDataSource(dt_main1);

            // Both data sources must be set before this call, because printing uses whatever data
            // is bound at that moment.
            customerCashpointnojc.PrintToPrinter(1, false, 0, 10);
        }
        private void SERV_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
