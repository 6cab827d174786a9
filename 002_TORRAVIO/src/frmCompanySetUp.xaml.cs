/*
 * Maintains the company record in tblCompanyInfo through a grid and a set of text boxes. On load
 * every row is shown in the grid. Double-clicking a row copies its 14 columns into the boxes,
 * stores its ID in SupID and changes the save button text to "&Update". That button text is the
 * mode flag read by both validation and the write. Save runs ValidateFields, then InsertUpdate,
 * which opens Util.CON, runs an insert or an update, closes the connection and reopens the form.
 * OnSourceInitialized wraps the save handler so that a changed VAT number is saved through
 * RedesignHooks before the company save runs.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// Interaction logic for frmCompanySetUp.xaml
    /// </summary>

    public partial class frmCompanySetUp : FormWindow
    {
        ClsUtility Util;
        /// <summary>
        /// Used only in ValidateFields to read max(ID).
        /// </summary>
        OleDbDataAdapter da;
        /// <summary>
        /// Built by InsertUpdate for the insert or the update, then executed there.
        /// </summary>
        OleDbCommand cmd;
        /// <summary>
        /// Holds the result set bound to the grid.
        /// </summary>
        DataTable dt;
        /// <summary>
        /// ID of the row being edited. The grid double-click sets it and the update's WHERE clause
        /// uses it. In Save mode ValidateFields overwrites it with max(ID)+1.
        /// </summary>
        int SupID;

        /// <summary>
        /// The VAT box is editable only when RedesignHooks.R8Available is true, and it is prefilled
        /// from RedesignHooks.VatTin().
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            txtVatTin.IsEnabled = RedesignHooks.R8Available;
            txtVatTin.Text = RedesignHooks.VatTin();
            // Removing btnSave_Click first means it runs once per click, from the wrapper below.
            // Removing a handler that was never attached has no effect.
            btnSave.Click -= btnSave_Click;
            btnSave.Click += (o, a) =>
            {
                // The setting is written only when the trimmed text differs from the stored value.
                // If saving it throws, a message is shown and the company save still goes ahead.
                if (RedesignHooks.R8Available && txtVatTin.Text.Trim() != RedesignHooks.VatTin())
                {
                    try { RedesignHooks.SaveSetting("VatTin", txtVatTin.Text.Trim()); }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "The VAT number could not be saved: " + ex.Message, "Company master");
                    }
                }
                // Runs after the VAT attempt whether that attempt succeeded, failed or was
                // skipped.
                btnSave_Click(o, a);
            };
        }
        public frmCompanySetUp()
        {
            InitializeComponent();
            Util = new ClsUtility();
            Util.Init();
        }
        private void CompanySetUp_Load(object sender, RoutedEventArgs e)
        {
            RetrieveData();
        }
        
        private void RetrieveData()
        {
            try
            {
                // The column order matters, because the double-click reads cells by index 0 to 13.
                // Website is aliased TinNo but stays at index 9, which fills txtWebsite. Any error
                // is swallowed and the grid keeps its previous source.
                dt = (DataTable)Util.SelectParticular("tblCompanyInfo", "ID,CompanyName,ShortName,EmailId,PhoneNo,Address,MobileNo,CityName,FaxNo,Website as TinNo,Pincode,WEBS,GLINE1,GLINE2", "1=1");
                dgvCompanyMaster.DataSource = dt;
            }
            catch (Exception)
            {
            }
        }
        private void InsertUpdate()
        {
            try
            {
                // The verb comes from the button text: "&Save" gives Substring(1, 4) = "Save",
                // shown as "save", and "&Update" gives "update". Only those two texts build a
                // command below.
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    // The connection is opened only if it is closed. The finally block closes it
                    // in every outcome, including when the user answers No.
                    if (Util.CON.State == System.Data.ConnectionState.Closed)
                        Util.CON.Open();
                    if (btnSave.Text == "&Save")
                    {
                        // Each value is passed through FixQuotes before it is placed between
                        // single quotes.
                        cmd = new OleDbCommand("Insert into tblCompanyInfo(CompanyName,ShortName,EmailID,PhoneNo,Address,MobileNo,CityName,FaxNo,Website,PinCode,webs,gline1,gline2) " +
                                "VALUES ('" + Util.FixQuotes(txtCompanyName.Text.Trim()) +
                                                "', '" + Util.FixQuotes(txtShortName.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtEmailAddress.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtPhoneNo.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtAddress1.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtMobileNo.Text) +
                                                "','" + Util.FixQuotes(txtCity.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtFaxNo.Text.Trim()) +
                                                "', '" + Util.FixQuotes(txtWebsite.Text.Trim()) +
                                                "','" + Util.FixQuotes(txtPinCode.Text.Trim()) +
                                                "','" + Util.FixQuotes(website.Text) +
                                                "','" + Util.FixQuotes(GLINE1.Text) +
                                                "','" + Util.FixQuotes(GLINE2.Text) + "')", Util.CON);
                    }
                    else if (btnSave.Text == "&Update")
                    {

                        // Changes the row whose ID equals SupID, which the last grid double-click
                        // set.
                        cmd = new OleDbCommand("Update tblCompanyInfo set [CompanyName]='" + Util.FixQuotes(txtCompanyName.Text.Trim()) +
                                                    "',[ShortName]='" + Util.FixQuotes(txtShortName.Text.Trim()) +
                                                    "',[EmailID]='" + Util.FixQuotes(txtEmailAddress.Text.Trim()) +
                                                    "',[PhoneNo]='" + Util.FixQuotes(txtPhoneNo.Text.Trim()) +
                                                    "',[Address]='" + Util.FixQuotes(txtAddress1.Text.Trim()) +
                                                    "',[MobileNo]='" + Util.FixQuotes(txtMobileNo.Text.Trim()) +
                                                    "',[CityName]='" + Util.FixQuotes(txtCity.Text.Trim()) +
                                                    "',[FaxNo]='" + Util.FixQuotes(txtFaxNo.Text.Trim()) +
                                                    "',[Website]= '" + Util.FixQuotes(txtWebsite.Text.Trim()) +
                                                    "',[PinCode]='" + Util.FixQuotes(txtPinCode.Text.Trim()) +
                                                    "',webs='" + Util.FixQuotes(website.Text) +
                                                    "',gline1='" + Util.FixQuotes(GLINE1.Text) +
                                                    "',gline2='" + Util.FixQuotes(GLINE2.Text) + "' where ID=" + SupID, Util.CON);
                    }
                    cmd.ExecuteNonQuery();
                    // Each call lets the dispatcher process pending higher-priority work before
                    // the message box appears.
                    DoEvents();
                    DoEvents();
                    MessageBox.Show("Saved successfully");
                    // Reopens the form, which reloads the grid and resets the button to its
                    // initial text.
                    R_efresh();
                }
            }
            catch (Exception)
            {
                // Any exception in the confirm, build or execute steps ends here, and its details
                // are discarded.
                MessageBox.Show("Save failed due to an error");
            }
            finally
            {
                Util.CON.Close();
            }
        }

        private static void DoEvents()
        {
            // An empty delegate is run at Background priority, so the call returns only after work
            // already queued at higher priority has been processed.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
               System.Windows.Threading.DispatcherPriority.Background,
               new Action(delegate { }));
        }

        private void R_efresh()
        {
            // ShowDialog blocks, so code after a call to this method runs only once the new window
            // closes. In InsertUpdate, that includes the finally block that closes the connection.
            this.Close();
            this.Dispose();
            frmCompanySetUp Frm = new frmCompanySetUp();
            Frm.ShowDialog();
        }

        /// <summary>
        /// Returns the first failing message and focuses that field, or returns "" when every check
        /// passes. Email, address and PIN are compared without Trim, so whitespace-only text passes
        /// those three checks. The website, webs and GLINE fields are not checked.
        /// </summary>
        private string ValidateFields()
        {

            if (txtCompanyName.Text.Trim() == "")
            {
                this.txtCompanyName.Focus();
                return "Please Enter Company Name";
            }
            if (txtShortName.Text.Trim() == "")
            {
                this.txtShortName.Focus();
                return "Please Enter Short Name";
            }
           
            if (txtEmailAddress.Text == "")
            {
                this.txtEmailAddress.Focus();
                return "Please Enter Email ID";
            }
            if (txtPhoneNo.Text.Trim() == "")
            {
                this.txtPhoneNo.Focus();
                return "Please Enter Phone No.";
            }

            if (txtAddress1.Text == "")
            {
                this.txtAddress1.Focus();

                return "Please Enter Contact Address";
            }

            if (txtMobileNo.Text.Trim() == "")
            {
                this.txtMobileNo.Focus();
                return "Please Enter Mobile No";
            }
            if (txtCity.Text.Trim() == "")
            {
                this.txtCity.Focus();
                return "Please Enter City";
            }
           
            if (txtFaxNo.Text.Trim() == "")
            {
                txtFaxNo.Focus();
                return "Please enter the fax no.";
            }

            if (txtPinCode.Text == "")
            {
                txtPinCode.Focus();
                return "Please enter the PIN code";
            }

            if (btnSave.Text == "&Save")
            {
                // In Save mode any existing row blocks the insert, so this form keeps the table at
                // one company at most. The grid check is reached only when the table query returns
                // no rows.
                if (Util.SelectParticular("tblCompanyInfo", "*", "1=1").Rows.Count > 0)
                {
                    this.txtCompanyName.Focus();
                    return "Company already exists";
                }
                else if (dgvCompanyMaster.RowCount > 0)
                {
                    return "You cannot add more than one company record.";
                }
            }

            if (btnSave.Text == "&Save")
            {
                // On an empty table max(ID) returns one row holding DBNull, whose ToString is "",
                // so SupID becomes 1. If max(ID) is 4, SupID becomes 5.
                da = new OleDbDataAdapter("select max(ID) from tblCompanyInfo", Util.CON);
                DataTable dtTemp = new DataTable();
                da.Fill(dtTemp);
                if (dtTemp.Rows[0][0].ToString() == "")
                    SupID = 1;
                else
                    SupID = Convert.ToInt32(dtTemp.Rows[0][0].ToString()) + 1;
            }
            return "";
        }
        private void ShowMessage(String Msg)
        {
            // Shows a hint in the error label; the Enter handlers below use it.
            this.lblError.Visible = true;
            this.lblErrorText.Text = Msg;
        }

        private void HideMessage()
        {
            this.lblError.Visible = false;
            this.lblErrorText.Text = "";
        }

        private string CheckExistence()
        {
            // Returns the in-use message when CheckExistName gives false for tblTranMaster rows
            // with SupplierID equal to SupID; otherwise it returns "".
            if (!Util.CheckExistName("select * from tblTranMaster where  SupplierID = " + SupID))
            {
                return "This supplier is in use and cannot be deleted";
            }
            else
            {
                return "";
            }
        }

        private void dgvCompanyMaster_DoubleClick(Object sender, EventArgs e)
        {
            try
            {
                // Uses the row of the first selected cell. An empty selection or a null cell
                // throws, and the catch keeps any boxes already filled while the mode stays
                // unchanged.
                int RowID = dgvCompanyMaster.SelectedCells[0].RowIndex;
                SupID = Convert.ToInt32(dgvCompanyMaster.Rows[RowID].Cells[0].Value.ToString());
                txtCompanyName.Text = dgvCompanyMaster.Rows[RowID].Cells[1].Value.ToString();
                txtShortName.Text = dgvCompanyMaster.Rows[RowID].Cells[2].Value.ToString();
                txtEmailAddress.Text = dgvCompanyMaster.Rows[RowID].Cells[3].Value.ToString();
                txtPhoneNo.Text = dgvCompanyMaster.Rows[RowID].Cells[4].Value.ToString();
                txtAddress1.Text = dgvCompanyMaster.Rows[RowID].Cells[5].Value.ToString();
                txtMobileNo.Text = dgvCompanyMaster.Rows[RowID].Cells[6].Value.ToString();
                txtCity.Text = dgvCompanyMaster.Rows[RowID].Cells[7].Value.ToString();
                txtFaxNo.Text = dgvCompanyMaster.Rows[RowID].Cells[8].Value.ToString();
                txtWebsite.Text = dgvCompanyMaster.Rows[RowID].Cells[9].Value.ToString();
                txtPinCode.Text = dgvCompanyMaster.Rows[RowID].Cells[10].Value.ToString();
                website.Text = dgvCompanyMaster.Rows[RowID].Cells[11].Value.ToString();
                GLINE1.Text = dgvCompanyMaster.Rows[RowID].Cells[12].Value.ToString();
                GLINE2.Text = dgvCompanyMaster.Rows[RowID].Cells[13].Value.ToString();
                // Changing this text is what sends ValidateFields and InsertUpdate down the update
                // path.
                btnSave.Text = "&Update";
                btnDelete.Enabled = true;
                btnSave.Enabled = true;
            }
            catch (Exception)
            {
            }

        }

        private void btnSave_Click(Object sender, RoutedEventArgs e)
        {
            string V = ValidateFields();
            if (V == "")
            {
                InsertUpdate();
            }
            else
            {
                MessageBox.Show(V);
            }
        }

        private void btnClose_Click(Object sender, EventArgs e)
        {
            this.Close();
            this.Dispose();
        }
        private void btnClear_Click(Object sender, EventArgs e)
        {
            R_efresh();
        }
        /// <summary>
        /// Delete runs no query here; it only reopens the form, as Clear does.
        /// </summary>
        private void btnDelete_Click(Object sender, EventArgs e)
        {
            R_efresh();
        }

        private void lblFaxNo_Click(object sender, RoutedEventArgs e)
        {

        }

        private void txtCompanyName_Enter(Object sender, EventArgs e)
        {
            // Each Enter/Leave pair shows a field hint on focus and clears it when focus leaves.
            ShowMessage("Enter Company Name");
        }

        private void txtCompanyName_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtCompanyName_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // Enter in the company name box sets focus to that same box. The address and email
            // handlers do the same.
            if (e.KeyChar == '\r')
                this.txtCompanyName.Focus();
        }

        private void txtContactPerson_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Company Name");
        }

        private void txtContactPerson_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtContactPerson_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // The Enter-key focus chain runs: contact person to address, city to PIN, PIN to
            // phone, phone to mobile, mobile to fax, fax to email.
            if (e.KeyChar == '\r')
                this.txtAddress1.Focus();                       
        }

        private void txtAddress1_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Address of Company");
        }

        private void txtAddress1_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtAddress1_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
                this.txtAddress1.Focus();
        }

        private void txtPhoneNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Phone No");
        }

        private void txtCity_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter City");
        }

        private void txtCity_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtCity_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
                this.txtPinCode.Focus();
        }

        private void txtPinCode_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter PIN code");
        }

        private void txtPinCode_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtPinCode_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
                this.txtPhoneNo.Focus();

             
        }

      

        private void txtPhoneNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtPhoneNo_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // Only digits, '.' and backspace (char 8) are let through; any other key, Enter
            // included, is marked handled. The focus move below still runs on Enter because it
            // tests KeyChar, not Handled.
            if (((e.KeyChar >= '0' && e.KeyChar <= '9') || (e.KeyChar == '.') || (e.KeyChar == (char)8)))
                e.Handled = false;
            else
                e.Handled = true;

            if (e.KeyChar == '\r' && e.KeyChar == '\r')
                this.txtMobileNo.Focus();
        }

        private void txtMobileNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Mobile No");
        }

        private void txtMobileNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtMobileNo_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // Uses the same key filter as the phone number; here Enter moves focus on to the fax
            // box.
            if (((e.KeyChar >= '0' && e.KeyChar <= '9') || (e.KeyChar == '.') || (e.KeyChar == (char)8)))
                e.Handled = false;
            else
                e.Handled = true;

            if (e.KeyChar == '\r' && e.KeyChar == '\r')
                this.txtFaxNo.Focus();
        }

        private void label2_Click(object sender, RoutedEventArgs e)
        {

        }

        private void txtFaxNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Fax No");
        }

        private void txtFaxNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();

        }

        private void txtFaxNo_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
                this.txtEmailAddress.Focus();
        }

        private void txtEmailAddress_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Email Address");
        }

        private void txtEmailAddress_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtEmailAddress_KeyPress(Object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
                this.txtEmailAddress.Focus();
        }

        private void txtTinCSTNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Tin No");
        }

        private void txtTinCSTNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }
      

        private void txtTinvatNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter VAT/TIN No.");
        }

        private void txtTinvatNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

        private void txtServiceTaxNo_KeyPress(Object sender, KeyPressEventArgs e)
        {
            // Enter in this box moves focus to the Save button without clicking it.
            if (e.KeyChar == '\r')
                this.btnSave.Focus();
        }

        private void txtServiceTaxNo_Enter(Object sender, EventArgs e)
        {
            ShowMessage("Enter Service Tax No");
        }

        private void txtServiceTaxNo_Leave(Object sender, EventArgs e)
        {
            HideMessage();
        }

    }
}
