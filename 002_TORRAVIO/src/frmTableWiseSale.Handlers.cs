/*
 * Handlers for a table-wise sale screen: listing take-away bills, loyalty point lookup and
 * redemption, adding a customer, choosing a payment mode, and a print path that writes the current
 * order into tblTranMasterp and tblTranDetailp before printing. Redemption runs in order:
 * btnReddem_Click opens the panel, btnSearch_Click finds the customer, btnSelect_Click subtracts
 * the points value from txtamt. insertTranmasterP later reads txtRedemPoint and txtPointsAmount,
 * so that order matters. The handlers share the Util.CON connection and the Cmd, da and tran
 * fields, and button3_Click drives the insert methods within one transaction per bill.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using QRCoder;
using System.Text.Json;

namespace TORRAVIO
{
	public partial class frmTableWiseSale
	{
		public void FillTakeAwayGrid()
		{
			// Joins each sale to its client through TakeAwayCustomerid, keeps only TranType 3 rows
			// with TakeAway=0, and sorts them newest first.
			DataTable dtdiv = Util.SelectParticular("tblTranMaster as T,tblClient as CL", "T.ID,T.BillNo,T.BillDate,T.GRANDTOTAL AS TOTAL,CL.MainName as Name,CL.ContactMobile", "T.TakeAway=0 and T.TakeAwayCustomerid=CL.ID and t.TranType=3 " +
			" order by T.ID desc");
			dgvKotdetails.DataSource = dtdiv;
			// Columns are hidden by position, so the select list order matters: 0 is ID and 3 is
			// TOTAL.
			dgvKotdetails.Columns[0].Visible = false;
			dgvKotdetails.Columns[3].Visible = false;
		}

		private void chkTableWise_CheckedChanged(object sender, System.Windows.RoutedEventArgs e)
		{
			// Only the change to checked does anything; unchecking leaves both the grid and
			// tblGrid as they are.
			if (((System.Windows.Controls.Primitives.ToggleButton)chkTableWise).IsChecked == true)
			{
				chkTakeAway.IsChecked = false;
				fillsaledetails();
				tblGrid = 1;
			}
		}

		private void txtKOT_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{


		}

		private void txtFilter_KeyPress(object sender, KeyPressEventArgs e)
		{
			// With contact-number mode on, only digits, control keys and '.' get through;
			// otherwise only letters, control keys and '.'. Setting Handled discards the key.
			if (((System.Windows.Controls.Primitives.ToggleButton)chkContactNo).IsChecked == true)
			{
				if (!(char.IsControl(e.KeyChar)) && !(char.IsDigit(e.KeyChar)) && (e.KeyChar != '.'))
				{
					e.Handled = true;
				}
			}
			else if (!(char.IsControl(e.KeyChar)) && !(char.IsLetter(e.KeyChar)) && (e.KeyChar != '.'))
			{
				e.Handled = true;
			}
		}

		private void KeyBoard_Load(object sender, System.EventArgs e)
		{
		}




		private void btnCloseCoupon_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			txtMobileNumber.Clear();
			// Returns the redeem panel to its first tab and re-enables panel1, which
			// btnSelect_Click and exi_t also re-enable.
			tabControl1.SelectedIndex = 0;
			pnlRedemCoupon.Visible = false;
			panel1.Enabled = true;

		}
		//btnSearch
		private void btnSearch_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			DataTable dt = new DataTable();

			// Matches the mobile number exactly; single quotes are doubled so one typed in the box
			// cannot end the SQL string literal.
			da = new OleDbDataAdapter(
					"select ID,MainName,ContactMobile,RedemPoint as [value]  " +
						"from tblClient  " +
						"where [ContactMobile]='" + txtMobileNumber.Text.Replace("'", "''") + "'",
					Util.CON);
			da.Fill(dt);

			// Grid columns are 0 ID, 1 MainName, 2 ContactMobile, 3 value. If several clients
			// share the number, only the first row is used.
			if (dt.Rows.Count > 0)
			{
				dgvCustomerDetails.Visible = true;
				dgvCustomerDetails.DataSource = dt;
				dgvCustomerDetails.Columns[0].Visible = false;

				iCustomeMobileNo = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();

				tabControl1.SelectedIndex = 1;

				mobileno.Text = dgvCustomerDetails.Rows[0].Cells[2].Value.ToString();
				customername.Text = dgvCustomerDetails.Rows[0].Cells[1].Value.ToString();
				txtPreviousPoints.Text = dgvCustomerDetails.Rows[0].Cells[3].Value.ToString();

				MessageBox.Show("CUSTOMER ALREADY EXISTS WITH THIS MOBILE NO");
				return;
			}

			// Tab index 2 is selected only when no client matches the number.
			tabControl1.SelectedIndex = 2;
		}

		private void tableLayoutPanel2_Paint(object sender, System.EventArgs e)
		{

		}

		private void btnSaveCoupon_Click(object sender, System.Windows.RoutedEventArgs e)
		{
		}

		public void hidetabPage()
		{
			// Clears the header text of every tab item; the tab is then changed only through
			// SelectedIndex in these handlers.
			foreach (System.Windows.Controls.TabItem page in tabControl1.Items) page.Header = "";
		}

		private void btnReddem_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// When Inventory.Sales.Available26 is set, OpenLoyalty takes over and the panel path
			// below is skipped.
			if (Inventory.Sales.Available26)
			{
				OpenLoyalty();
				return;
			}

			// An amount in txtamt is required, since btnSelect_Click subtracts the redeemed value
			// from it.
			if (txtamt.Text == "")
			{
				MessageBox.Show("PLEASE SELECT AN ORDER TO EARN POINTS");
			}
			else
			{
				pnlRedemCoupon.Visible = true;
				hidetabPage();
				fillconversion();
			}
		}
		//fillconversion
		public void fillconversion()
		{
			try
			{
				DataTable dt = new DataTable();
				// Reads the row with ID 1. If that row is missing, Rows[0] throws and the catch
				// passes the exception on unchanged.
				dt = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID = 1");
				textBox1.Text = dt.Rows[0][0].ToString();
				textBox2.Text = dt.Rows[0][1].ToString();
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void txtMobileNumber_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Allows digits, control keys such as Backspace, and '.'; every other key is
			// discarded.
			if (!(char.IsControl(e.KeyChar)) && !(char.IsDigit(e.KeyChar)) && (e.KeyChar != '.'))
			{
				e.Handled = true;
			}
		}

		private void btnSelect_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Uses the customer ID from the first grid row. Any exception in this method, such
				// as an empty grid or non-numeric text, is caught with no message, so the click
				// has no effect.
				iCstCouponAvailID = Convert.ToInt16(dgvCustomerDetails.Rows[0].Cells[0].Value);

				if (txtAmountofPoints.Text == "")
				{
					MessageBox.Show("PLEASE ENTER THE NUMBER OF POINTS TO REDEEM");
				}
				else
				{

					int num_points;

					// Convert.ToInt16 rounds to the nearest whole number, and halves go to the
					// even number: 25.6 gives 26, 25.5 gives 26 and 26.5 gives 26.
					num_points = Convert.ToInt16(Convert.ToDouble(txtAmountofPoints.Text));

					DataTable coupon_avail = new DataTable();

					// Asking for more points than the balance is rejected; asking for exactly the
					// balance is accepted.
					if (Convert.ToInt16(Convert.ToDouble(txtPreviousPoints.Text)) < num_points)
					{
						MessageBox.Show("Please Enter a Valid Range of Points");
						return;
					}
					else
					{
						coupon_avail = Util.SelectParticular("tblRoyalityPoint", "NUMBER_OF_POINT,NUMBER_OF_RUPEE", "ID=1");

						double perpointamt;

						// The value of one point is read from column 0 of tblRoyalityPoint, the
						// NUMBER_OF_POINT column.
						perpointamt = Convert.ToDouble(coupon_avail.Rows[0][0]);

						double reedem_amt = Convert.ToDouble(num_points) * perpointamt;
						// insertTranmasterP parses this text with Convert.ToInt32 for
						// PointsApplied, so it needs to be a whole number.
						txtRedemPoint.Text = txtAmountofPoints.Text;

						double total = Convert.ToDouble(txtamt.Text) - reedem_amt;
						// Math.Round with no digit count rounds to a whole number before
						// formatting. For example, 500 - 26 × 0.5 = 487 gives "487.00", and 486.5
						// rounds away from zero to "487.00".
						txtamt.Text = Math.Round(total, MidpointRounding.AwayFromZero).ToString("0.00");
						txtPointsAmount.Text = Math.Round(reedem_amt, MidpointRounding.AwayFromZero).ToString("0.00");

						pnlRedemCoupon.Visible = false;
						panel1.Enabled = true;

					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void panel4_Paint(object sender, System.EventArgs e)
		{
		}

		private void tabPage1_Click(object sender, System.EventArgs e)
		{
		}

		private void panel1_Paint(object sender, System.EventArgs e)
		{
		}

		private void dgvCustomerDetails_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			// Clicking content in the first column opens tab index 1.
			if (e.ColumnIndex == 0)
			{
				tabControl1.SelectedIndex = 1;
			}
		}

		private void tabPage2_Click(object sender, System.EventArgs e)
		{
		}

		private void label30_Click(object sender, System.EventArgs e)
		{
		}

		public void exi_t()
		{
			// Clears the redemption inputs, hides btnReddem and re-enables panel1.
			// btnSaveCst_Click calls it after adding a client.
			pnlRedemCoupon.Visible = false;
			txtPreviousPoints.Clear();

			txtAmountofPoints.Clear();
			btnReddem.Visible = false;
			panel1.Enabled = true;
			txtMobileNumber.Clear();
		}

		private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			exi_t();
		}

		private void textBox2_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
		}

		private void button2_Click_1(object sender, System.Windows.RoutedEventArgs e)
		{
			// Unlike exi_t, this leaves panel1's enabled state unchanged.
			pnlRedemCoupon.Visible = false;
			txtCustomerName.Clear();
			txtMobileNumber.Clear();
			btnReddem.Visible = false;
		}

		private void btnSaveCst_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Adds the client with its name and mobile only, doubling single quotes in both
			// values.
			string Query = "insert into tblclient(MainName,ContactMobile) values('" + txtCustomerName.Text.Replace("'", "''") + "','" + txtMobileNumber.Text.Replace("'", "''") + "')";

			Util.MultipleTransactions(Query);
			// Keeps the mobile number before the text boxes are cleared below.
			iCustomeMobileNo = txtMobileNumber.Text;
			MessageBox.Show("NEW CUSTOMER HAS BEEN ADDED");

			pnlRedemCoupon.Visible = false;
			txtMobileNumber.Clear();
			txtCustomerName.Clear();
			exi_t();
		}

		private void dgvtaxDetails_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
		}

		private void label22_Click(object sender, System.EventArgs e)
		{
		}

		private void chqueno_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
		}

		private void chqueno_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Key filtering is left to Util.NumericOnly.
			Util.NumericOnly(e);
		}

		private void mobileno_KeyPress(object sender, KeyPressEventArgs e)
		{
			Util.NumericOnly(e);
		}

		private void CREDITB_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Clears any split-payment state (_payParts, _tendered, _change) so it does not carry
			// into this mode. This button sets Payment to 2, which insertTranmasterP stores as
			// PaymentMode.
			_payParts = null; _tendered = _change = 0;

			CREDITBOX.Visible = false;
			CHEQUEBOX.Visible = false;
			Payment = 2;
			btnSave.Enabled = true;
		}

		private void CHQE_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			_payParts = null; _tendered = _change = 0;

			CREDITBOX.Visible = false;
			// Only this button (Payment 3) shows CHEQUEBOX; bankname and chqueno from it go into
			// the master row.
			CHEQUEBOX.Visible = true;
			Payment = 3;
			btnSave.Enabled = true;
		}

		private void btnUpi_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			_payParts = null; _tendered = _change = 0;

			CREDITBOX.Visible = false;
			CHEQUEBOX.Visible = false;
			// Payment 4; like the other mode buttons, this enables btnSave.
			Payment = 4;
			btnSave.Enabled = true;
			btnSave.Focus();
		}

		private void button3_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				int valuevat = 0, valuewithoutvat = 0;

				// An empty txtKOT sends the click down the write-then-print path; otherwise the
				// current bill is only reprinted.
				if (txtKOT.Text == "")// Auto MAX NO
				{
					if (Util.CON.State == System.Data.ConnectionState.Closed)
						Util.CON.Open();
					
					// Empties both staging tables before this order is written to them.
					Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);

					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					if (btnSave.Text.Trim() == "&Save")
					{
						da = new OleDbDataAdapter("select max(ID) from tblTranMasterp", Util.CON);
						DataTable dt = new DataTable();
						da.Fill(dt);
						// max(ID) of an empty table comes back as DBNull, whose ToString() is
						// empty, so numbering starts at 1; otherwise it is the highest ID plus 1.
						if (dt.Rows[0][0].ToString() == "")
						{
							tranidp = 1;
						}
						else
						{
							tranidp = Convert.ToInt32(dt.Rows[0][0].ToString()) + 1;
						}
					}
					string message = "";

					int VATCount = 0;
					// Sets VATCount to 1 if any row has VATPer > 0, and valuewithoutvat to 1 if
					// any row has VATPer <= 0; a bill with both kinds of row sets both.
					for (int aa = 0; aa < dgvPurchase.Rows.Count; aa += 1)
					{
						if (Convert.ToDouble(dgvPurchase.Rows[aa].Cells["VATPer"].Value.ToString()) > 0)
								VATCount = 1; else valuewithoutvat = 1;
					}
					if (valuewithoutvat == 1 && VATCount == 1 && valuevat == 0)
					{
						// With a mixed bill, valuevat becomes 2 (two bills) when
						// RedesignHooks.R8Available is set or the user answers Yes; otherwise it
						// becomes 1.
						if (RedesignHooks.R8Available || MessageBox.Show(this, "This bill has VAT items. Do you want to generate a separate bill?", "RetailKey Dine", MessageBoxButtons.YesNo) == DialogResult.Yes)
							valuevat = 2;
						else
							valuevat = 1;
					}

					if (valuevat == 0) valuevat = 1;
					// One pass per bill. With two passes, InsertDetailsp writes the VAT rows on
					// pass 0 and the rest on pass 1.
					for (int iLOP = 0; iLOP < valuevat; iLOP += 1)
					{
						// Validation runs on every pass; a non-empty message is shown and that
						// pass writes nothing.
						message = ValidateFieldspreview();

						if (message == "")
						{
							if (Util.CON.State == System.Data.ConnectionState.Closed)
								Util.CON.Open();

							// Each pass gets its own transaction, committed before Printdis runs.
							tran = Util.CON.BeginTransaction();
							// Rows are written and printed only when lblCustomerName is empty.
							if (lblCustomerName.Text == "")
							{
								// On the second pass, the rows already printed on pass 0 are
								// removed inside the new transaction, before that pass's own
								// insert.
								if (iLOP > 0)
								{
									Cmd = new OleDbCommand("delete from tblTranMasterp where 1=1", Util.CON);
									Cmd.Transaction = tran;
									Cmd.ExecuteNonQuery();
									Cmd = new OleDbCommand("delete from tblTranDetailp where 1=1", Util.CON);
									Cmd.Transaction = tran;
									Cmd.ExecuteNonQuery();
								}
								// insertTranmasterP inserts only while btnSave reads "&Save"; on
								// "&Update", DeleteKOTp runs instead, before the detail rows.
								insertTranmasterP();

								if (btnSave.Text == "&Update")
								{
									DeleteKOTp();
								}
								InsertDetailsp(valuevat,iLOP);
								tran.Commit();

								// FillTotalPoints runs only when Inventory.Sales.Available is
								// false.
								if (!(Inventory.Sales.Available)) FillTotalPoints();
								Util.CON.Close();
								Printdis(valuevat,iLOP);
							}
						}
						else
						{
							MessageBox.Show(message);
						}
					}

					R_efresh();

				}
				else
				{
					// For an existing bill with a tranid, Inventory.Sales.PrintDuplicate is used
					// when available; otherwise Printdis(1, 0) prints it as a single bill.
					if (Inventory.Sales.Available && tranid > 0) { Inventory.Sales.PrintDuplicate(tranid); return; }
					Printdis(1, 0);
				}

				return;

			}
			catch (Exception Ex)
			{

				if (tran != null)
				{
					// Rollback throws InvalidOperationException if the transaction has already
					// been committed or has ended; that case is ignored so the error message still
					// shows.
					try
					{
						tran.Rollback();
					}
					catch (InvalidOperationException)
					{
					}
				}
				MessageBox.Show(Ex.ToString());

				return;
			}
			finally
			{
				// Runs on every exit, including the early returns, so the connection is always
				// closed.
				Util.CON.Close();
			}




		}

		private void insertTranmasterP()
		{
			double d_tot, d_pointamt;
			int i_disper,rpotn=0;
			d_tot = 0;
			d_pointamt = 0;
			i_disper = 0;
			// A blank redeem field stores 0 in PointsApplied.
			if (txtRedemPoint.Text != "") rpotn = Convert.ToInt32(txtRedemPoint.Text);
			if (btnSave.Text.Trim() == "&Save")
			{
				// Blank discount and points-amount boxes become 0 rather than failing to parse.
				if (txtdisper.Text == "")
				{ i_disper = 0; }
				else
				{ i_disper = Convert.ToInt32(txtdisper.Text); }


				if (txtdisamt.Text == "")
				{ d_tot = 0; }
				else
				{ d_tot = Convert.ToDouble(txtdisamt.Text); }

				if (txtPointsAmount.Text == "")
				{ d_pointamt = 0; }
				else
				{ d_pointamt = Convert.ToDouble(txtPointsAmount.Text); }

				String Nowdt;
				// The bill date goes into the SQL text as a MM/dd/yyyy string.
				Nowdt = DateTime.Now.ToString("MM/dd/yyyy");

				// The ID column is filled from tranid. TableStatus 1 and TranType 3 are fixed
				// values, and the quoted text fields have their single quotes doubled.
				Cmd = new OleDbCommand("Insert into tblTranMasterp(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,PaymentMode,CardNo,CardAmount,[PointsApplied],disper,disamt,pointamt,[bank],[cheque_no],[customer_name],[customer_no]) VALUES (" + tranid + ",'" + txtKOT.Text.Trim().Replace("'", "''") + "', '" + Nowdt + "', " + TblID + ",1," + Convert.ToInt32(cmbwaiter.SelectedValue) + "," + Convert.ToDouble(txtTotalAMount.Text.Trim()) + "," + Convert.ToDouble(txtamt.Text.Trim()) + ",3," + ClsUtility.LoginAutoID + ",'" + Payment + "','" + txtCardNo.Text.Trim().Replace("'", "''") + "','" + txtCardAmount.Text.Trim().Replace("'", "''") + "'," + rpotn + "," + i_disper + "," + d_tot + "," + d_pointamt + ",'" + bankname.Text.Replace("'", "''") + "','" + chqueno.Text.Replace("'", "''") + "','" + customername.Text.Replace("'", "''") + "','" + mobileno.Text.Replace("'", "''") + "')", Util.CON);
				Cmd.Transaction = tran;
				Cmd.ExecuteNonQuery();
				Cmd.Cancel();
			}
		}

		private void InsertDetailsp(int valuevat,int LOPI)
		{
			int i;
			// Rows are filtered by valuevat and pass. With one bill every row is written. With two
			// bills, pass 0 writes rows with VATPer > 0 and pass 1 writes the rest: rows A (VAT 5)
			// and B (VAT 0) go A first, then B.
			for (i = 0; i <= (dgvPurchase.Rows.Count - 1); i += 1)
			{
				if (valuevat == 1)
				{
					// Cell mapping: 3 ItemID, 5 Qty, 6 Rate, 7 DiscountPer, 8 DiscountAmount, 9
					// Amount, 1 KotNo, 0 KotID, 10–13 the CGST and SGST pairs, and VATPER/VATAMT
					// into the IGST columns.
					Cmd = new OleDbCommand("insert into tblTranDetailp (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()) + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()) + ",'" + dgvPurchase.Rows[i].Cells[9].Value.ToString() + "','" + dgvPurchase.Rows[i].Cells[1].Value.ToString() + "'," + dgvPurchase.Rows[i].Cells[0].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[10].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[11].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[12].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[13].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATAMT"].Value.ToString() +")", Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					// KotTax.SaveOther runs for every row inserted here, on the same connection
					// and transaction, so a rollback covers it too.
					KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetailp", "OTHER");
				}
				else if (LOPI == 0)
				{
					if(Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString())>0)
					{ 
					Cmd = new OleDbCommand("insert into tblTranDetailp (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()) + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()) + ",'" + dgvPurchase.Rows[i].Cells[9].Value.ToString() + "','" + dgvPurchase.Rows[i].Cells[1].Value.ToString() + "'," + dgvPurchase.Rows[i].Cells[0].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[10].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[11].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[12].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[13].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATAMT"].Value.ToString() + ")", Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetailp", "OTHER");
					}
				}
				else if(Convert.ToDouble(dgvPurchase.Rows[i].Cells["VATPer"].Value.ToString())<=0)
				{ 				
					Cmd = new OleDbCommand("insert into tblTranDetailp (TranId,ItemID,Qty,Rate,DiscountPer,DiscountAmount,Amount,KotNo,KotID,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt) VALUES (" + tranid + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[3].Value.ToString()) + "," + Convert.ToInt32(dgvPurchase.Rows[i].Cells[5].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[6].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[7].Value.ToString()) + "," + Convert.ToDouble(dgvPurchase.Rows[i].Cells[8].Value.ToString()) + ",'" + dgvPurchase.Rows[i].Cells[9].Value.ToString() + "','" + dgvPurchase.Rows[i].Cells[1].Value.ToString() + "'," + dgvPurchase.Rows[i].Cells[0].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[10].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[11].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[12].Value.ToString() + "," + dgvPurchase.Rows[i].Cells[13].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATPER"].Value.ToString() + "," + dgvPurchase.Rows[i].Cells["VATAMT"].Value.ToString() + ")", Util.CON);
					Cmd.Transaction = tran;
					Cmd.ExecuteNonQuery();
					KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetailp", "OTHER");
				}
			}
		}


		private void sendSMS()
		{

			try
			{

				{
					WebClient client = new WebClient();
					client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR1.0.3705;)");
					string message = "";
					string sms_mobileno = "";
					sms_mobileno = mobileno.Text;
					// A message is sent only when both a mobile number and a points amount are
					// present.
					if (sms_mobileno != "" && txtPointsAmount.Text.Trim() != "")
					{
						message = "Dear " + customername.Text + ",";
						// The text quotes txtPointsAmount and txtamt exactly as they are shown on
						// screen.
						message = message + "You have earned 1% of your bill, i.e. Rs " + txtPointsAmount.Text + ", on your bill of Rs " + txtamt.Text + ". Thank you for dining with us. Team Sample Kitchen, Shop 1, Main Road, Example City";

						// Util.SMSAPI builds the request address. The response stream is opened
						// only to make the request and is closed unread; any failure is discarded
						// by the catch.
						Stream data = client.OpenRead(Util.SMSAPI(message, sms_mobileno));
						data.Close();
					}
				}

			}
			catch (Exception)
			{
			}

		}
	}
}
