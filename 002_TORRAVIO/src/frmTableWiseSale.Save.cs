/*
 * Saves table and take-away bills in one shared transaction, prints a take-away receipt, applies
 * coupons, sets the payment mode and reloads a saved bill into the grid. btnSave_Click checks the
 * discount, sorts the grid lines into VAT and GST kinds, and makes one or two bills. For each bill
 * it opens Util.CON, begins the form's tran, writes the master and detail rows, payments and
 * coupon use, commits, then prints. insertTakeTRansMaster and InsertTakeAwayDetails use the shared
 * Cmd and tran fields, so a caller must open the connection and begin tran first. FIllTablewise
 * loads the bill picked in dgvKotdetails into dgvPurchase and the total boxes that the print and
 * save code read later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using TORRAVIO.Inventory;
using TORRAVIO.Controls;
using TORRAVIO.Reporting;
using TORRAVIO.Data;
namespace TORRAVIO
{
	public partial class frmTableWiseSale : FormWindow
	{
		
		/// <summary>
		/// Writes the take-away master row and then runs four follow-up updates, all inside tran.
		/// An empty text box counts as zero. A filled one is parsed with Convert, so a discount
		/// percent such as "12.5" throws in Convert.ToInt32.
		/// </summary>
		public void insertTakeTRansMaster()
		{
			double disamt = 0;
			double pointamt = 0;
			int dper = 0;
			int PointRed = 0;
			if (txtRedemPoint.Text != "")
			{
				PointRed = Convert.ToInt32(txtRedemPoint.Text);
			}
			if (txtdisper.Text == "")
			{
				dper = 0;
			}
			else
			{
				dper = Convert.ToInt32(txtdisper.Text);
			}
			
			if (txtdisamt.Text == "")
			{
				disamt = 0;
			}
			else
			{
				disamt = Convert.ToDouble(txtdisamt.Text);
			}
			
			if (txtPointsAmount.Text == "")
			{
				pointamt = 0;
			}
			else
			{
				pointamt = Convert.ToDouble(txtPointsAmount.Text);
			}
			// OleDb matches ? placeholders by position, not by name. The AddWithValue calls below
			// must therefore stay in the order BillNo, BillDate, CardNo, CardAmount, bank,
			// cheque_no, customer_name, customer_no. SubTotal and GrandTotal both take txtamt,
			// TranType is 3 and TakeAway is 0.
			string strfilmaster = "Insert into tblTranMaster" + "(ID,BillNo,BillDate,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,TakeAwayCustomerid,TakeAway,PointsApplied,disper,disamt,pointamt,bank,cheque_no,customer_name,customer_no) " + "VALUES (" + tranid.ToString() + ",?,?," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + "," + Convert.ToDouble(txtamt.Text.Trim()).ToString() + ",3," + ClsUtility.LoginAutoID.ToString() + ","+"'" + Payment.ToString() + "',?,?," + ItakeAwayCustomerID.ToString() + ",0," + PointRed.ToString() + "," + dper.ToString() + "," + disamt.ToString() + "," + pointamt.ToString() + ",?,?,?,?)";
			Cmd = new OleDbCommand(strfilmaster, Util.CON);
			Cmd.Parameters.AddWithValue("@BillNo", txtKOT.Text.Trim());
			// The date text is parsed and then turned back into a string in the current culture
			// before it is bound.
			Cmd.Parameters.AddWithValue("@BillDate", Convert.ToDateTime(txtdate.Text.Trim()).ToString());
			Cmd.Parameters.AddWithValue("@CardNo", txtCardNo.Text.Trim());
			Cmd.Parameters.AddWithValue("@CardAmount", txtCardAmount.Text.Trim());
			Cmd.Parameters.AddWithValue("@bank", bankname.Text);
			Cmd.Parameters.AddWithValue("@cheque_no", chqueno.Text);
			Cmd.Parameters.AddWithValue("@customer_name", customername.Text);
			Cmd.Parameters.AddWithValue("@customer_no", mobileno.Text);
			Cmd.Transaction = tran;
			Cmd.ExecuteNonQuery();
			Cmd.Cancel();
			// Receives the same connection and transaction as the insert above, so it runs before
			// the commit.
			RedesignHooks.OrderSaved(Util.CON, tran, tranid, "TakeAway");
			// These updates run in this order inside tran. They clear the customer's
			// TakeAwayStatus, add one to the Type 1 bill counter, clear TakeAway on this
			// customer's earlier master rows, and set status 3 on the order row whose ID is
			// ICustomerMobile.
			Cmd = new OleDbCommand("update tblClient set TakeAwayStatus=0 where ID=" + ItakeAwayCustomerID.ToString(), Util.CON);
			Cmd.Transaction = tran;
			Cmd.ExecuteNonQuery();
			Cmd.Cancel();
			Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=1", Util.CON);
			Cmd.Transaction = tran;
			Cmd.ExecuteNonQuery();
			Cmd.Cancel();
			Cmd = new OleDbCommand("update tblTranMaster set TakeAway=0 where TakeAwayCustomerid=" + ItakeAwayCustomerID.ToString() + " and TakeAway=1", Util.CON);
			Cmd.Transaction = tran;
			Cmd.ExecuteNonQuery();
			Cmd.Cancel();
			Cmd = new OleDbCommand("update tblOrderStatus set Status= 3 where ID=" + ICustomerMobile, Util.CON);
			Cmd.Transaction = tran;
			Cmd.ExecuteNonQuery();
			Cmd.Cancel();
		}
		
		/// <summary>
		/// Inserts one tblTranDetail row per grid line inside tran, with IGST written as 0. The
		/// cells are read by index for this grid's layout: 0 KOT id, 1 KOT number, 2 item id, 4
		/// quantity, 5 rate, 6 discount percent, 7 discount amount and 8 amount.
		/// </summary>
		public void InsertTakeAwayDetails()
		{
			int i;
			int itemid;
			int qty;
			double rate;
			double disper;
			
			double disamt;
			string amount;
			string kotno;
			string iKOT;
			string CGSTPER;
			string CGSTAMT;
			string SGSTPER;
			string SGSTAMT;
			
			for (i = 0; i <= dgvPurchase.Rows.Count - 1; i++)
			{
				itemid = Convert.ToInt32(dgvPurchase.Rows[i].Cells[2].Value.ToString());
				// Quantity goes through Convert.ToInt32, so a cell such as "1.5" throws and stops
				// the loop part way through.
				qty = Convert.ToInt32(dgvPurchase.Rows[i].Cells[4].Value.ToString());
				rate = Convert.ToDouble(dgvPurchase.Rows[i].Cells[5].Value.ToString());
				disper = Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString());
				disamt = Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString());
				amount = dgvPurchase.Rows[i].Cells[8].Value.ToString();
				kotno = dgvPurchase.Rows[i].Cells[1].Value.ToString();
				iKOT = dgvPurchase.Rows[i].Cells[0].Value.ToString();
				CGSTPER = dgvPurchase.Rows[i].Cells["CGSTPer"].Value.ToString();
				CGSTAMT = dgvPurchase.Rows[i].Cells["CGSTAmt"].Value.ToString();
				SGSTPER = dgvPurchase.Rows[i].Cells["SGSTPer"].Value.ToString();
				SGSTAMT = dgvPurchase.Rows[i].Cells["SGSTAMT"].Value.ToString();
				// Only kotno is quoted. The amount and the tax percents and amounts are put in as
				// the cell text, and the numbers use the current culture's ToString.
				Cmd = new OleDbCommand("insert into tblTranDetail (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES " + "(" + tranid.ToString() + "," + itemid.ToString() + "," + qty.ToString() + "," + rate.ToString() + "," + disper.ToString() + "," + disamt.ToString() + "," + amount + ",'" + kotno + "'," +
				iKOT + "," + CGSTPER + "," + CGSTAMT + "," + SGSTPER + "," + SGSTAMT + ",0,0)", Util.CON);
				Cmd.Transaction = tran;
				Cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Returns with a message when Reach.Available is false. Otherwise it offers coupons for
		/// the total in txtTotalAMount, parsed in invariant culture, with 0 when it cannot be
		/// parsed. Choosing a coupon stores it in _coupon, copies its percent into txtdisper and
		/// shows its code on the button.
		/// </summary>
		private void btnCoupon_Click(object sender, RoutedEventArgs e)
		{
			if (!Reach.Available)
			{
				MessageBox.Show(this, "Coupons need the database update 21: restart the RetailKey Dine service.", "Coupon");
				return;
			}
			decimal total;
			var dlg = new CouponWindow(decimal.TryParse(txtTotalAMount.Text, System.Globalization.NumberStyles.Number,
				System.Globalization.CultureInfo.InvariantCulture, out total) ? total : 0m, BillCustomer()?.Id ?? 0) { Owner = this };
			if (dlg.ShowDialog() != DialogResult.OK || dlg.Chosen == null) return;
			_coupon = dlg.Chosen;
			txtdisper.Text = _coupon.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture);
			btnCoupon.Content = "% " + _coupon.Code;
		}

		internal string ApplyCoupon(string code)
		{
			// dummy only receives the parsed total, and total falls back to 0 when parsing fails.
			decimal total, dummy;
			total = decimal.TryParse(txtTotalAMount.Text, System.Globalization.NumberStyles.Number,
				System.Globalization.CultureInfo.InvariantCulture, out dummy) ? dummy : 0m;
			var coupon = Reach.Find(code);
			// Reach.WhyNot returns null when the coupon can be used. Any other value is passed
			// back to the caller as the refusal text, and nothing on the form changes.
			string why = Reach.WhyNot(coupon, total, BillCustomer()?.Id ?? 0, System.DateTime.Now);
			if (why != null) return why;
			_coupon = coupon;
			txtdisper.Text = coupon.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture);
			btnCoupon.Content = "% " + coupon.Code;
			// An empty string tells the caller the coupon was applied, with the same effects as
			// choosing it in the dialog.
			return "";
		}

		/// <summary>
		/// Saves the current grid as one bill, or as two when VAT and GST lines are mixed. It
		/// prints after each commit and refreshes the form at the end.
		/// </summary>
		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			// A coupon stays attached only while txtdisper still shows its percent. For example,
			// with a 10% coupon and the box changed to "15", the coupon is dropped and 15 is
			// treated as a typed discount.
			if (_coupon != null)
			{
				if (txtdisper.Text.Trim() != _coupon.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture))
				{ _coupon = null; btnCoupon.Content = "% COUPON"; }
			}
			decimal typedPer;
			// A typed discount above zero must pass Users.ApproveDiscount, or nothing is saved. A
			// coupon discount, or a zero or unparsable percent, skips this approval.
			if (_coupon == null && decimal.TryParse(txtdisper.Text.Trim(), System.Globalization.NumberStyles.Number,
					System.Globalization.CultureInfo.InvariantCulture, out typedPer) && typedPer > 0m
					&& !Users.ApproveDiscount(this, typedPer, "this table bill"))
			{ MessageBox.Show(this, "Not saved: the discount was not approved.", "RetailKey Dine"); return; }
			int continueOption = 0;
			int VATOPTION = 0;
			int GSTOPTION = 0;
			try
			{
				string val = "";
				
				// Lines with VATPer above zero set VATOPTION and all other lines set GSTOPTION. An
				// empty VATPer cell throws here and ends up in the catch block.
				for (int i = 0; i <= dgvPurchase.Rows.Count - 1; i++)
				{
					if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString()) > 0)
					{
						
						VATOPTION = 1;
					}
					else
					{
						GSTOPTION = 1;
					}
				}
				// Mixed lines give continueOption 2, which makes two passes and two bills. When
				// RedesignHooks.R8Available is true, the split happens without asking. With only
				// one kind of line, continueOption stays 0 and becomes 1 just below.
				if (GSTOPTION == 1 && VATOPTION == 1 && continueOption == 0)
				{
					if (RedesignHooks.R8Available || MessageBox.Show(this, "This bill has VAT items. Do you want to generate a separate bill?", "RetailKey Dine",
						MessageBoxButtons.YesNo) == DialogResult.Yes)
					{ continueOption = 2; }
					else
					{ continueOption = 1; }
				}
				if (continueOption == 0)
				{ continueOption = 1; }
				// When SaveBillWithoutAsking is false, the method does nothing after the checks
				// above.
				if (RedesignHooks.SaveBillWithoutAsking)
				{
					for (int k = 0; k < continueOption; k++)
					{
					
						// ValidateFields returns "" when the form is valid. CONTROLID is 1 while a
						// pass is saving and is reset after it. A nonzero CONTROLID at this point
						// skips the pass.
						val = ValidateFields();
						if (val == "" && CONTROLID == 0)
						{
							if (continueOption == 2)
							{
								// On split bills, RecalateTotalVAT gets the pass index k before
								// the bill is numbered and saved.
								RecalateTotalVAT(continueOption, k);
							}
							CONTROLID = 1;
							
							txtKOT.Text = SerialNo();
							// _docKind is "VAT" on pass 0 and "GST" on pass 1 only for split bills
							// with R8Available. The VAT bill then takes its number from
							// NextVatNumber instead of SerialNo.
							_docKind = continueOption == 2 && RedesignHooks.R8Available ? (k == 0 ? "VAT" : "GST") : (string)null;
							if (_docKind == "VAT") txtKOT.Text = RedesignHooks.NextVatNumber();
							// Each pass begins its own transaction. A bill already committed in
							// pass 0 stays saved if pass 1 fails and is rolled back.
							if (Util.CON.State == System.Data.ConnectionState.Closed) { Util.CON.Open(); }
							tran = Util.CON.BeginTransaction();
							// The type is 4 for a VAT document, otherwise 1 when Payment is 0 and
							// 3 for other modes. tranid is passed by ref, so every insert below
							// uses the id this call leaves in it.
							RedesignHooks.ClaimInSave(Util.CON, tran, _docKind == "VAT" ? 4 : (Payment == 0 ? 1 : 3), ref tranid, txtKOT);
							insertTranmaster();
							if (_docKind != null)
							{
								// Pass 0's tranid becomes the parent id that both linked documents
								// point to.
								if (k == 0) _orderParentId = tranid;
								RedesignHooks.LinkDocument(Util.CON, tran, tranid, _docKind, _orderParentId);
							}
							// An "&Update" caption means a saved bill is being edited, so its KOT
							// rows are deleted before the details are written again.
							if (WinFormsMemberExtensions.get_Text(btnSave) == "&Update")
							{
								DeleteKOT();
							}
							InsertDetails(continueOption, k);
							TORRAVIO.Inventory.Loyalty.SavePlan(Util.CON, tran, tranid, txtKOT.Text.Trim(), 0, PlanFor(k, continueOption));
							if (_payParts != null)
							{
								// Split payments cannot go with two bills. Throwing here sends
								// control to the catch block, which rolls back this pass.
								if (continueOption == 2) throw new TORRAVIO.Inventory.InventoryException("An order with liquor (VAT) and food (GST) makes two bills: pay each in one mode (no split).");
								// The customer for the payment is the credit customer, then the
								// bill customer, then 0.
								TORRAVIO.Inventory.Sales.SavePayments(Util.CON, tran, tranid, txtKOT.Text.Trim(), _payParts, _tendered, _change, 0, _payCreditCustomer?.Id ?? BillCustomer()?.Id ?? 0);
							}
							else
							{
								TORRAVIO.Inventory.Sales.SaveSinglePayment(Util.CON, tran, tranid, txtKOT.Text.Trim(), BillCustomer()?.Id ?? 0);
							}
							TORRAVIO.Inventory.PriceLists.CopyFromKot(Util.CON, tran, tranid);
							if (_coupon != null)
							{
								decimal sd;
								// The coupon use records the discount amount from txtdisamt,
								// parsed in invariant culture, with 0 when parsing fails.
								TORRAVIO.Inventory.Reach.Use(Util.CON, tran, tranid, _coupon.Code, BillCustomer()?.Id ?? 0,
									decimal.TryParse(txtdisamt.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out sd) ? sd : 0m);
							}
							// Everything after the commit works outside the transaction: the
							// points refresh, closing the connection, the stock sync, the SMS and
							// printing.
							tran.Commit();
							if (!Sales.Available) { FillTotalPoints(); }
							Util.CON.Close();
							BillStock.SyncAfterBill(this);
							sendSMS();
							if (Printing.AfterSave.Enabled) Printing.AfterSave.Receipt(this, tranid); else Print(continueOption, k);
							CONTROLID = 0;
						}
						else
						{
							
							MessageBox.Show(val);
						}
					}
					// Runs once after all passes, including passes that failed validation.
					R_efresh();
				}
			}
			catch (Exception ex)
			{
				// tran can already be committed or finished, so the InvalidOperationException from
				// Rollback is ignored and the real error is shown.
				if (tran != null) { try { tran.Rollback(); } catch (InvalidOperationException) { } }
				MessageBox.Show(ex.ToString());
			}
			finally
			{
				// Runs on every path, so a failed save leaves CONTROLID at 0 and the connection
				// closed.
				CONTROLID = 0;
				_docKind = null;
				Util.CON.Close();
			}
		}
		
		
		/// <summary>
		/// Prints a take-away bill. The header comes from the first company row and the customer
		/// from tblClient for ItakeAwayCustomerID, which must return a row. Item lines are read
		/// from the grid by column name, and the summary lines go to the CrySubSaleTax subreport.
		/// </summary>
		public void PrinterTakeAway()
		{
			cryTakeAway rpt = new cryTakeAway();
			CrySubSaleTax srpt = new CrySubSaleTax();
			DataTable dtpainame = new DataTable();
			// The ItemArray indexes below follow this column list: 1 CompanyName, 4 PhoneNo, 5
			// Address, 9 gline1 and 10 gline2.
			dtpainame = Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,gline1,gline2,Website as TinNo,Pincode", "1=1");
			string strcompanyname = dtpainame.Rows[0].ItemArray[1].ToString();
			string straddress = dtpainame.Rows[0].ItemArray[5].ToString();
			string strphone = dtpainame.Rows[0].ItemArray[4].ToString();
			string strgline1 = dtpainame.Rows[0].ItemArray[9].ToString();
			string strgline2 = dtpainame.Rows[0].ItemArray[10].ToString();
			double sgstamt = 0;
			double cgstamt = 0;
			double gstamt = 0;
			double gtotal = 0;
			double netamt = 0;
			double totalnetamt = 0;
			rpt.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
			TextObject txtcompanyname = rpt.ReportDefinition.ReportObjects["txtCompanyName"] as TextObject;
			TextObject txtaddress = rpt.ReportDefinition.ReportObjects["txtAddress"] as TextObject;
			TextObject txtphone = rpt.ReportDefinition.ReportObjects["txtNumber"] as TextObject;
			TextObject txtgline1 = rpt.ReportDefinition.ReportObjects["txtGuidLine1"] as TextObject;
			TextObject txtgline2 = rpt.ReportDefinition.ReportObjects["txtGuidLine2"] as TextObject;
			txtcompanyname.Text = strcompanyname;
			txtaddress.Text = straddress;
			txtphone.Text = strphone;
			txtgline1.Text = strgline1;
			txtgline2.Text = strgline2;
			DataTable dt = new DataTable();
			DataTable dt1 = new DataTable();
			DataTable dt2 = new DataTable();
			DataTable dt3 = new DataTable();
			dt = Util.SelectParticular("tblClient", "[MainName],[ContactMobile],[MainAddress2],[MainAddress1]", "ID=" + ItakeAwayCustomerID.ToString());
			TextObject txtname = rpt.ReportDefinition.ReportObjects["txtCstName"] as TextObject;
			TextObject txtmobile = rpt.ReportDefinition.ReportObjects["txtContactNo"] as TextObject;
			TextObject txtaddress1 = rpt.ReportDefinition.ReportObjects["txtAddressLine1"] as TextObject;
			TextObject txtaddress2 = rpt.ReportDefinition.ReportObjects["txtAddressline2"] as TextObject;
			rpt.ReportDefinition.ReportObjects["txtReedem"].Text = txtRedemPoint.Text;
			rpt.ReportDefinition.ReportObjects["txtAmountPoints"].Text = txtPointsAmount.Text;
			txtname.Text = dt.Rows[0]["MainName"].ToString();
			txtmobile.Text = dt.Rows[0]["ContactMobile"].ToString();
			txtaddress1.Text = dt.Rows[0]["MainAddress1"].ToString();
			txtaddress2.Text = dt.Rows[0]["MainAddress2"].ToString();
			
			DataTable dtt = new DataTable();
			dtt.Columns.Add("Description");
			dtt.Columns.Add("Qty", typeof(int));
			dtt.Columns.Add("Rate", typeof(Double));
			dtt.Columns.Add("Amount", typeof(double));
			// totalnetamt adds qty × rate only for lines with CGST above zero. For example, 2 ×
			// 100 with CGST plus 1 × 50 without gives 200. cgstamt and sgstamt add up every line's
			// tax.
			for (int i = 0; i <= dgvPurchase.Rows.Count - 1; i++)
			{
				dtt.Rows.Add();
				dtt.Rows[dtt.Rows.Count - 1]["Description"] = (dgvPurchase.Rows[i].Cells["ItemName"].Value.ToString());
				dtt.Rows[dtt.Rows.Count - 1]["Qty"] = (dgvPurchase.Rows[i].Cells["Qty"].Value.ToString());
				dtt.Rows[dtt.Rows.Count - 1]["Rate"] = (dgvPurchase.Rows[i].Cells["Rate"].Value.ToString());
				dtt.Rows[dtt.Rows.Count - 1]["Amount"] =
				Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value.ToString());
				cgstamt = cgstamt + Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value);
				sgstamt = sgstamt + Convert.ToDouble(dgvPurchase.Rows[i].Cells["SGSTAmt"].Value);
				if (Convert.ToDouble(dgvPurchase.Rows[i].Cells["CGSTAmt"].Value) > 0)
				{
					totalnetamt = totalnetamt + (Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value.ToString()));
				}
				gtotal = gtotal + Convert.ToDouble(dgvPurchase.Rows[i].Cells["Qty"].Value.ToString()) * Convert.ToDouble(dgvPurchase.Rows[i].Cells["Rate"].Value.ToString());
			}
			dt1 = Util.SelectParticular("tblTranDetail", "TaxName,TaxPer,iif(Sum(TaxAmount) is null,0,Sum(TaxAmount)) as TaxAmount," + "iif(Sum(qty*rate)-sum(DiscountAmount) is null,0,Sum(qty*rate)-sum(DiscountAmount)) as Amount", "TranID=" + tranid.ToString() + " group by TaxName,TaxPer");
			dt2 = Util.SelectParticular("tblTranDetail", "DiscountPer,iif(Sum(DiscountAmount) is null,0,Sum(DiscountAmount)) as DiscountAmount ,Sum(qty*rate) as Amount", "TranID=" + tranid.ToString() + "  group by DiscountPer having  Sum(DiscountAmount)>0");
			dt3 = Util.SelectParticular("tblTranDetail", "iif(Sum(ServiceCharges) is null,0,Sum(ServiceCharges)) as ServiceCharges,iif(Sum(qty*rate) is null,0,Sum(qty*rate)) as Amount", "TranID=" + tranid.ToString() + " and ServiceCharges>0");
			DataTable dservice = Util.SelectParticular("tblServiceCharges", "ServiceCharge", "1=1");
			
			DataTable dtgstamount = new DataTable();
			dtgstamount.Columns.Add("GrandTotal");
			dtgstamount.Columns.Add("TaxName");
			dtgstamount.Columns.Add("TaxAmount", typeof(double));
			// The printed net amount comes from txtTotalAMount, which replaces the gtotal summed
			// from the grid.
			gtotal = Convert.ToDouble(txtTotalAMount.Text);
			dtgstamount.Rows.Add();
			gstamt = Convert.ToDouble(GSTAMT.Text);
			dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "Net Amount Rs. ";
			dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = gtotal.ToString("0.00");
			// dt2 has one row per discount percent whose discount is above zero. After the last
			// "Dis" line, CGST and SGST are printed once on totalnetamt less all discounts, for
			// example 200 − 20 = 180, and only when cgstamt is above zero.
			if (dt2.Rows.Count > 0)
			{
				double discounttotal = 0;
				for (int discount = 0; discount <= dt2.Rows.Count - 1; discount++)
				{
					dtgstamount.Rows.Add();
					dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "Dis " + dt2.Rows[discount]["DiscountPer"].ToString() + "% on " + dt2.Rows[discount]["Amount"].ToString();
					dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = dt2.Rows[discount]["DiscountAmount"].ToString();
					discounttotal += Convert.ToDouble(dt2.Rows[discount]["DiscountAmount"].ToString());
					
					// The whole bill's CGST and SGST follow the last discount line, once.
					if (cgstamt > 0 && discount == dt2.Rows.Count - 1)
					{
						netamt = totalnetamt - discounttotal;
						dtgstamount.Rows.Add();
						dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "CGST @ 9% on Rs. " + netamt.ToString("0.00");
						dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = cgstamt.ToString("0.00");
						dtgstamount.Rows.Add();
						dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "SGST @ 9% on Rs. " + netamt.ToString("0.00");
						dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = sgstamt.ToString("0.00");
					}
				}
			}
			else
			{
				// With no discount rows, both GST lines are always printed on gtotal, even when
				// their amounts are zero. The 9% in the labels is fixed text.
				dtgstamount.Rows.Add();
				dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "CGST @ 9% on Rs. " + gtotal.ToString("0.00");
				dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = cgstamt.ToString("0.00");
				dtgstamount.Rows.Add();
				dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxName"] = "SGST @ 9% on Rs. " + gtotal.ToString("0.00");
				dtgstamount.Rows[dtgstamount.Rows.Count - 1]["TaxAmount"] = sgstamt.ToString("0.00");
			}
			
			dtgstamount.Rows.Add();
			// The grand total is txtamt rounded to a whole unit with default rounding, so 342.5
			// becomes 342.
			dtgstamount.Rows[dtgstamount.Rows.Count - 1]["GrandTotal"] = Math.Round(Convert.ToDouble(txtamt.Text.Trim())).ToString("0.00");
			rpt.SetDataSource(dtt);
			srpt = (CrySubSaleTax)rpt.OpenSubreport("CrySubSaleTax.rpt");
			srpt.SetDataSource(dtgstamount);
			rpt.PrintToPrinter(1, false, 0, 10);
		}
		/// <summary>
		/// Recalculates the discount for the row the user is leaving.
		/// </summary>
		private void dgvPurchase_CellLeave(object sender, DataGridViewCellEventArgs e)
		{
			int row = e.RowIndex;
			DiscountAtEdit(row);
		}
		private void btnRefresh_Click(object sender, RoutedEventArgs e)
		{
			R_efresh();
		}
		/// <summary>
		/// Enables saving and hides the card fields. Payment keeps its current value.
		/// </summary>
		private void btnPayment_Click(object sender, RoutedEventArgs e)
		{
			TORRAVIO.WinFormsMemberExtensions.set_Enabled(btnSave, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardAmount, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardAmount, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardName, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardNo, false);
		}
		/// <summary>
		/// Sets Payment to 1, shows the credit box and card fields, and hides the cheque box.
		/// </summary>
		private void btnCreditcard_Click(object sender, RoutedEventArgs e)
		{
			TORRAVIO.WinFormsMemberExtensions.set_Enabled(btnSave, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(CREDITBOX, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(CHEQUEBOX, false);
			Payment = 1;
			txtCardNo.Focus();
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardAmount, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardAmount, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardName, true);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardNo, true);
		}
		private void btnCash_Click(object sender, RoutedEventArgs e)
		{
			// Clearing _payParts makes btnSave_Click record one single payment instead of split
			// parts.
			_payParts = null; _tendered = _change = 0;
			TORRAVIO.WinFormsMemberExtensions.set_Enabled(btnSave, true);
			btnSave.Focus();
			Payment = 0;
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardAmount, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardAmount, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(lblCardName, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(txtCardNo, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(CREDITBOX, false);
			TORRAVIO.WinFormsMemberExtensions.set_Visible(CHEQUEBOX, false);
		}
		private void KeyBoard_UserKeyPressed(object sender, TouchKeyEventArgs e)
		{
		}
		private void cmbwaiter_SelectedIndexChanged(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Lets through only control keys, digits and one decimal point. For example, after "12.5"
		/// another '.' is rejected.
		/// </summary>
		private void txtCardAmount_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (!(Char.IsControl(e.KeyChar)) && !(Char.IsDigit(e.KeyChar)) && (e.KeyChar != '.'))
			{
				e.Handled = true;
			}
			// only allow one decimal point
			if ((e.KeyChar == '.') && ((sender as TextBox).Text.IndexOf('.') > -1))
			{
				e.Handled = true;
			}
		}
		private void fillsaledetails()
		{
			// Lists open table bills (TableStatus 1, TranType 3), newest first. The ID and
			// TableIDNo columns are hidden but are still read by name in FIllTablewise.
			DataTable dtsales = Util.SelectParticular("tblTranMaster as T,tblTableName as TB", "T.ID,T.BillNo,T.BillDate,T.TableIDNo,T.GRANDTOTAL AS TOTAL,TB.TableName", "T.TableStatus=1 and T.TableIDNo=TB.ID and T.TranType=3 order by T.ID desc");
			dgvKotdetails.DataSource = dtsales;
			dgvKotdetails.Columns[0].Visible = false;
			dgvKotdetails.Columns[3].Visible = false;
		}
		public void FIllTablewise()
		{
			double cgsttotal = 0;
			double sgsttotal = 0;
			double vat = 0;
			// Returns without changes when nothing is selected or the selected row index is out of
			// range.
			if (dgvKotdetails.Rows.Count == 0 || dgvKotdetails.SelectedCells.Count == 0) return;
			int r0 = dgvKotdetails.SelectedCells[0].RowIndex; if (r0 < 0 || r0 >= dgvKotdetails.Rows.Count) return; tranid = Convert.ToInt32(dgvKotdetails.Rows[r0].Cells["ID"].Value.ToString());
			txtKOT.Text = dgvKotdetails.Rows[r0].Cells["BillNo"].Value.ToString();
			// TblID falls back to 0 when the column is missing or not a whole number.
			TblID = dgvKotdetails.Columns.Contains("TableIDNo") && int.TryParse(Convert.ToString(dgvKotdetails.Rows[r0].Cells["TableIDNo"].Value), out int tid) ? tid : 0;
			TORRAVIO.WinFormsMemberExtensions.set_Visible(pnlkotdetails, false);
			dgvKotdetails.DataSource = null;
			DataTable dt = Util.SelectParticular("tblTranMaster", "*", "ID=" + tranid.ToString());
			if (dt.Rows.Count > 0)
			{
				// IGSTPer and IGSTAmt are aliased as VATPER and VATAMT, the names that the save
				// and print code read. With the base columns, positions 4, 5 and 6 hold ItemName,
				// Qty and Rate, which Printdis reads by index. TOTAL is tax plus amount less
				// discount, plus the text from KotTax.BillTotalPlus.
				DataTable dta = Util.SelectParticular("tblTranMaster as T,tblTranDetail as TD,tblItem as I", "  T.ID," + "TD.KOTNO as KOTNO,T.TableIDNo,TD.ItemID,I.ItemName,TD.Qty,TD.Rate,TD.DiscountPer,TD.DiscountAmount,TD.Amount,TD.CGSTPer,TD.CGSTAmt,TD.SGSTPer,TD.SGSTAmt,TD.IGSTPer AS VATPER,TD.IGSTAmt AS VATAMT,(TD.CGSTAmt+TD.SGSTAmt+TD.IGSTAmt+TD.Amount-TD.DiscountAmount" + TORRAVIO.Inventory.KotTax.BillTotalPlus + ")AS TOTAL ,T.TableStatus,T.PointsApplied" + TORRAVIO.Inventory.KotTax.BillSelect, "TD.Tranid=" + tranid.ToString() + " and T.TableStatus=1 and T.ID=TD.TranID and TD.ItemID=I.ID and T.TranType=3 ");
				dgvPurchase.DataSource = dta;
				dgvPurchase.Columns[0].Visible = false;
				dgvPurchase.Columns[2].Visible = false;
				dgvPurchase.Columns[3].Visible = false;
				dgvPurchase.Columns[15].Visible = false;
				dgvPurchase.Columns[0].Visible = false;
				dgvPurchase.Columns[2].Visible = false;
				txtKOT.Text = dt.Rows[0]["BillNo"].ToString();
				txtdate.Text = dt.Rows[0]["BillDate"].ToString();
// The waiter is selected only when WaiterID parses as a whole number.
int winW; if (int.TryParse(Convert.ToString(dt.Rows[0]["WaiterID"]), out winW)) cmbwaiter.SelectedValue = winW;
				txtamt.Text = dt.Rows[0]["GrandTotal"].ToString();
				txtTotalAMount.Text = dt.Rows[0]["subtotal"].ToString();
				txtRedemPoint.Text = dt.Rows[0]["PointsApplied"].ToString();
				txtdisper.Text = dt.Rows[0]["disper"].ToString();
				txtdisamt.Text = dt.Rows[0]["disamt"].ToString();
				txtPointsAmount.Text = dt.Rows[0]["pointamt"].ToString();
				// Mode 3 shows the cheque box with bank and cheque number, and mode 1 shows the
				// card box with its amount and number.
				Payment = Convert.ToInt32(dt.Rows[0]["PaymentMode"].ToString());
				if (Payment == 3)
				{
					TORRAVIO.WinFormsMemberExtensions.set_Visible(CHEQUEBOX, true);
					bankname.Text = dt.Rows[0]["bank"].ToString();
					chqueno.Text = dt.Rows[0]["cheque_no"].ToString();
				}
				else if (Payment == 1)
				{
					TORRAVIO.WinFormsMemberExtensions.set_Visible(CREDITBOX, true);
					txtCardAmount.Text = dt.Rows[0]["CARDAMOUNT"].ToString();
					txtCardNo.Text = dt.Rows[0]["CARDNO"].ToString();
				}
				mobileno.Text = dt.Rows[0]["customer_no"].ToString();
				customername.Text = dt.Rows[0]["customer_name"].ToString();
				// A null service charge reads as "0". servgst is 5% of it, for example 100 gives
				// 5, which Printdis later prints as 2.5 SGST and 2.5 CGST.
				SERV.Text = dt.Rows[0]["serv"] == DBNull.Value ? "0" : dt.Rows[0]["serv"].ToString();
				servgst.Text = (Convert.ToDouble(SERV.Text == "" ? "0" : SERV.Text) * 5 / 100).ToString();
				for (int j = 0; j <= dgvPurchase.Rows.Count - 1; j++)
				{
					cgsttotal += Convert.ToDouble(dgvPurchase.Rows[j].Cells["CGSTAmt"].Value);
					sgsttotal += Convert.ToDouble(dgvPurchase.Rows[j].Cells["SGSTAmt"].Value);
					vat += Convert.ToDouble(dgvPurchase.Rows[j].Cells["VATAmt"].Value);
				}
				// These totals round to whole units with midpoints away from zero, so 12.5 becomes
				// 13.
				GSTAMT.Text = Math.Round(cgsttotal + sgsttotal, MidpointRounding.AwayFromZero).ToString("0.00");
				VATAMOUNT.Text = Math.Round(vat, MidpointRounding.AwayFromZero).ToString("0.00");
				// Save stays disabled after a bill is loaded until a payment button enables it
				// again.
				TORRAVIO.WinFormsMemberExtensions.set_Enabled(btnSave, false);
			}
		}
		private void dgvKotdetails_DoubleClick(object sender, EventArgs e)
		{
			FIllTablewise();
		}
	}
}
