/*
 * Creates and edits rows of tblItem, the table that holds both items for sale and raw materials. A
 * grid lists the items that are not raw materials, filtered by visibility or by a name search, and
 * double-clicking a row loads it into the edit fields. Saving goes through validation, a
 * confirmation prompt, price approval for a changed rate, writing the picture to the image folder,
 * and finally an INSERT or UPDATE built as SQL text. The button text, "&Save" or "&Update", is the
 * mode flag that validation, image upload and saving all read. DID, GroupID, TaxID and the 0/1
 * flags are fields shared between the pickers, the validation step and the save step. When the
 * stock module is available, a per-item tax editor is shown and saved after the item row; after a
 * successful save the form closes and reopens a fresh copy.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORRAVIO;
using TORRAVIO.Controls;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>
    /// Create / edit an item.
    /// </summary>
    public partial class frmItem : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// ID of the item being edited. It is 0 for a new item until a grid row is double-clicked.
        /// IU_Group uses DID != 0 to decide on price approval and the tax item ID, and the UPDATE
        /// statements target this row.
        /// </summary>
        int DID;
        ClsUtility Util = null;
        TORRAVIO.Data.OleDbCommand Cmd;
        TORRAVIO.Data.OleDbDataAdapter da;
        DataTable dt;
        /// <summary>
        /// GroupID and TaxID come from the pickers or the loaded row. ValidateFeilds recomputes
        /// Visibility, ServiceCharge and iRawMaterial on every save, so all of them are set before
        /// IU_Group builds its SQL.
        /// </summary>
        int Visibility = 0, GroupID = 0, TaxID = 0, ServiceCharge = 0, iRawMaterial = 0;
        /// <summary>
        /// One editor instance is reused for every load. IU_Group treats pnlItemTax.Content being
        /// non-null as the sign that this editor is shown.
        /// </summary>
        private readonly ItemTaxEditor _taxEditor = new ItemTaxEditor();
        /// <summary>
        /// photoid is "&lt;id&gt;.jpg" once UploadImage has written a picture. An empty value makes
        /// the UPDATE leave the stored ItemImage untouched.
        /// </summary>
        private string Stimagepath = "", photoid = "";
        public frmItem()
        {
            InitializeComponent();
            Util = new ClsUtility();
            // Enter-key behaviour for the group, item name and rate boxes is wired through
            // Compat.KeyPress rather than in markup.
            Compat.KeyPress(txtGroupName, new KeyPressEventHandler(txtDepartmentName_KeyPress));
            Compat.KeyPress(txtItemName, new KeyPressEventHandler(txtItemName_KeyPress));
            Compat.KeyPress(txtRate, new KeyPressEventHandler(txtRate_KeyPress));
        }
        string targetpath = AppPaths.StartupPath;
        private void frmDepartment_Load(object sender, RoutedEventArgs e)
        {
            // With the filter ticked and no search text, the first listing shows only visible
            // items.
            chkfilter.IsChecked = true;
            RetrieveData();
            Util.FillComboBox(cmbHSN, Util.CON, "SELECT HSNName,HSNCode FROM tblTax_HSN", "HSNName", "HSNCode");
            // Preselects the HSN entry whose value is 1 as the default for a new item.
            cmbHSN.SelectedValue = 1;
            FillUnits();

            // Without stock support pnlItemTax stays empty, so IU_Group skips saving per-item
            // taxes.
            if (Inventory.BillStock.Available)
            {
                pnlItemTax.Content = _taxEditor;
                // Point the editor at the chosen HSN class, and redraw when the user changes it.
                _taxEditor.Load(0, () => Convert.ToString(cmbHSN.SelectedValue));
                cmbHSN.SelectionChanged += (o, a) => _taxEditor.RefreshHsnInfo();
            }
        }
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            IU_Group();
        }
        /// <summary>
        /// Chooses one of three queries. Filter ticked with an empty search lists visible items;
        /// filter unticked with an empty search lists hidden items; any search text lists items
        /// whose name contains it, whatever their visibility. A NULL RawMaterial counts as "not
        /// raw", and TaxID and Tax Name are constant placeholders in every query.
        /// </summary>
        private void RetrieveData()
        {
            try
            {
                DataTable dt = new DataTable();
                // Example: with the filter ticked and "pan" typed in the search box, this test
                // fails and the name search below runs, ignoring visibility.
                if (chkfilter.IsChecked == true && txtsearchgroup.Text.Trim() == "")
                {
                    dt = Util.SelectParticular("tblItem I,tblGroup G", "I.ID as Sn,I.GroupID,G.GroupName as GroupName,I.ItemName as [Item Name],I.Rate,0 as TaxID,' ' as [Tax Name],I.Discount,iif(I.ServiceChargeApplicable=0,'No','Yes') as [Service Charge Applicable],I.Visibility,I.itemimage,I.HSNCode,[RawMaterial],[ItemUnit]", "I.GroupID=G.ID and I.Visibility=1 and (I.RawMaterial=0 or I.RawMaterial is null) order by ItemName");
                }
                else
                {
                    if (chkfilter.IsChecked == false && txtsearchgroup.Text.Trim() == "")
                    {
                        dt = Util.SelectParticular("tblItem I,tblGroup G", "I.ID as Sn,I.GroupID,G.GroupName as GroupName,I.ItemName as [Item Name],I.Rate,0 as TaxID,' ' as [Tax Name],I.Discount,iif(I.ServiceChargeApplicable=0,'No','Yes') as [Service Charge Applicable],I.Visibility,I.itemimage,I.HSNCode,[RawMaterial],[ItemUnit]", "I.GroupID=G.ID and I.Visibility=0 and (I.RawMaterial=0 or I.RawMaterial is null) order by ItemName");
                    }
                    else if (txtsearchgroup.Text.Trim() != "")
                    {
                        dt = Util.SelectParticular("tblItem I,tblGroup G", "I.ID as Sn,I.GroupID,G.GroupName as GroupName,I.ItemName as [Item Name],I.Rate,0 as TaxID,' ' as [Tax Name],I.Discount,iif(I.ServiceChargeApplicable=0,'No','Yes') as [Service Charge Applicable],I.Visibility,I.itemimage,I.HSNCode,[RawMaterial],[ItemUnit]", "I.GroupID=G.ID and (I.RawMaterial=0 or I.RawMaterial is null) and I.itemname like '%" + Util.FixQuotes(txtsearchgroup.Text.Trim()) + "%' order by ItemName");
                    }
                }
                // The index-based columns rely on the select list order: 0 Sn (ID), 1 GroupID, 3
                // Item Name, 8 Service Charge Applicable, 10 itemimage. dgvDepartment_DoubleClick
                // reads Cells[0] and Cells[10] by those same positions.
                dgvMain.DataSource = dt;
                this.dgvMain.Columns[0].Width = 50;
                this.dgvMain.Columns[3].Width = 250;
                this.dgvMain.Columns["Visibility"].Visible = false;
                this.dgvMain.Columns["GroupID"].Visible = false;
                this.dgvMain.Columns["TaxID"].Visible = false;
                this.dgvMain.Columns["Tax Name"].Visible = false;
                this.dgvMain.Columns["itemimage"].Visible = false;
                // Hidden columns stay in each row, so the double-click handler can still read the
                // ID, group, tax, visibility and image name.
                this.dgvMain.Columns[0].Visible = false;
                this.dgvMain.Columns[1].Visible = false;
                this.dgvMain.Columns[8].Visible = false;
            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Returns "" when every check passes, or else the message for the first check that fails.
        /// Along the way it sets GroupID through ResolveGroup, and sets Visibility, iRawMaterial
        /// and ServiceCharge, which the SQL in IU_Group then uses.
        /// </summary>
        private string ValidateFeilds()
        {
            string itemunit = cmbUnit.GetItemText(cmbUnit.SelectedItem);
            // The group must already exist.
            ResolveGroup();
            if (GroupID == 0)
            {
                txtGroupName.Focus();
                return txtGroupName.Text.Trim() == ""
                    ? "Enter Group Name"
                    : "There is no item group \"" + txtGroupName.Text.Trim() + "\". Choose one from the list, or create it in MASTER > ITEM GROUP MASTER.";
            }

            // A raw material item belongs to the raw material group only.
            if ((chkRawMaterial.IsChecked ?? false) && !string.Equals(txtGroupName.Text.Trim(), "RAW MATERIAL", System.StringComparison.OrdinalIgnoreCase))
            {
                // Example: with raw material ticked, a group typed as "raw material" passes the
                // check above, while "Bakery" stops here.
                return "Raw material items belong to the group \"RAW MATERIAL\" (it is not shown on the billing screens).\nTick RAW MATERIAL again to select it, or use MASTER > RAW MATERIALS.";
            }
            // ValidateUnit returns a message only when raw material is ticked and no unit is
            // selected.
            if (ValidateUnit(itemunit) != "")
            {
                return "Please select a raw material unit from the list";
            }
            if (txtItemName.Text.Trim() == "")
            {
                txtItemName.Focus();
                return "Enter Item Name";
            }
            if (txtRate.Text.Trim() == "")
            {
                txtRate.Focus();
                return "Enter Rate";
            }
            if (txtDiscount.Text.Trim() != "" && !double.TryParse(txtDiscount.Text.Trim(), out _))
            {
                txtDiscount.Focus();
                return "Enter a valid discount";
            }
            if (txtGroupName.Text.Trim() == "")
            {
                txtGroupName.Focus();
                return "Enter Group Name";
            }
            if (cmbHSN.Text.Trim() == "")
            {
                cmbHSN.Focus();
                return "Enter HSN code";
            }
            // The "(none)" entry in the HSN list counts the same as leaving the HSN empty.
            if (cmbHSN.Text.Trim() == "(none)")
            {
                cmbHSN.Focus();
                return "Enter HSN code";
            }
            if (ChkVisibility.IsChecked == true)
            {
                Visibility = 1;
            }
            else
            {
                Visibility = 0;
            }
            // A raw material is always saved with Visibility 0, even when the visibility box is
            // ticked.
            if (chkRawMaterial.IsChecked == true)
            {
                iRawMaterial = 1;
                Visibility = 0;
            }
            else
            {
                iRawMaterial = 0;
            }
            if (chkServiceCharge.IsChecked == true)
            {
                ServiceCharge = 1;
            }
            else
            {
                ServiceCharge = 0;
            }
            // Duplicate names are checked only when adding a new item. In update mode a rename is
            // not compared against other rows here.
            if (btnSave.Text =="&Save")
            {
                DataTable dt = new DataTable();
                dt = Util.SelectParticular("tblItem", "*", "ItemName='" + Util.FixQuotes(txtItemName.Text.Trim()) + "'");
                if (dt.Rows.Count > 0)
                {
                    // Raw materials and items that are sold share tblItem, so say which one the name collides with.
                    if (Convert.ToString(dt.Rows[0]["RawMaterial"]) == "1")
                        return "\"" + txtItemName.Text.Trim() + "\" is a raw material (MASTER > RAW MATERIALS). An item that is sold needs another name.";
                    return "Item already exists";
                }
            }
            return "";
        }
        /// <summary>
        /// Shows the hint panel that the focus handlers fill in for the group fields.
        /// </summary>
        private void ShowMessage(string Msg)
        {
            Error.Visible = true;
            ErrorText.Text = Msg;
        }
        private void HideMessage()
        {
            Error.Visible = false;
            ErrorText.Text = "";
        }
        /// <summary>
        /// Resets the form by closing it and opening a new modal copy. That clears DID, every field
        /// and the button mode, and ShowDialog blocks until the new copy closes.
        /// </summary>
        private void R_efresh()
        {
            Close();
            Dispose();
            frmItem obj = new frmItem();
            obj.ShowDialog();
        }
        /// <summary>
        /// Only a BitmapSource gets written; any other kind of ImageSource leaves no file.
        /// FileMode.Create replaces a file that already has that name.
        /// </summary>
        private static void SaveImage(System.Windows.Media.ImageSource source, string path)
        {
            if (source is System.Windows.Media.Imaging.BitmapSource bitmap)
            {
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(stream);
                }
            }
        }
        /// <summary>
        /// Writes the picture shown in the form to the ItemImage folder, naming it after the item's
        /// ID. It runs before the SQL, so photoid is ready when the INSERT or UPDATE is built.
        /// </summary>
        private void UploadImage()
        {
            string maxid = "0";
            DataTable dt = new DataTable();

            // On a new item the row has no ID yet, so the image is numbered MAX(ID)+1,
            // the ID the item is about to be given.
            if (btnSave.Text == "&Save")
            {
                // The iif turns an empty table into 0, so the first item gets ID 1. With MAX(ID) =
                // 41, maxid becomes "42".
                dt = Util.SelectParticular("tblItem", "iif(Max(ID) is null,0,Max(ID))", "1=1");
                if (dt.Rows.Count > 0)
                {
                    maxid = (Convert.ToDouble(dt.Rows[0][0].ToString()) + 1).ToString();
                }
                else
                {
                    maxid = "1";
                }
            }
            else
            {
                maxid = DID.ToString();
            }

            // With no picture shown, no file is written and photoid keeps its current value.
            if (pictureBox1.Source != null)
            {
                if (btnSave.Text.Trim() == "&Save")
                {
                    if (!System.IO.Directory.Exists(ImageHelper.ImageFolder("ItemImage") + "\\"))
                    {
                        System.IO.Directory.CreateDirectory(ImageHelper.ImageFolder("ItemImage") + "\\");
                    }
                    SaveImage(pictureBox1.Source, ImageHelper.ImageFolder("ItemImage") + "\\" + maxid + ".jpg");
                    photoid = maxid + ".jpg";
                }
                else
                {
                    // Update mode: the file named in the row's itemimage is deleted, then the
                    // picture is written as "<DID>.jpg". For an empty itemimage the path is the
                    // folder itself, File.Exists returns false, and nothing is deleted.
                    DataTable dtp = new DataTable();
                    dtp = Util.SelectParticular("tblItem", "itemimage", "ID=" + DID.ToString() + "");
                    string path = ImageHelper.ImageFolder("ItemImage") + "\\" + dtp.Rows[0]["itemimage"].ToString();
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                    }
                    SaveImage(pictureBox1.Source, ImageHelper.ImageFolder("ItemImage") + "\\" + DID.ToString() + ".jpg");
                    photoid = DID.ToString() + ".jpg";
                }
            }
        }
        /// <summary>
        /// Returns the unit message only for raw materials with no unit selected, and "" in every
        /// other case.
        /// </summary>
        public string ValidateUnit(string unit)
        {
            // Only a raw material item must name its unit.
            if (chkRawMaterial.IsChecked == true)
            {
                if (unit == "") { return "Please select a raw material unit from the list"; }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Runs the whole save: validate, confirm, approve any price change, store the image, write
        /// the row, save taxes, then report and refresh. The variable b holds first the validation
        /// message, then the SQL text, then the result string from MultipleTransactions.
        /// </summary>
        private void IU_Group()
        {
            string Q = string.Empty;
            string b = "";

            b = ValidateFeilds();
            if (b == "")
            {
                // The verb comes from the button text without its leading '&': "&Update" becomes
                // "update" and "&Save" becomes "save".
                if (MessageBox.Show(this, "Are you sure you want to " + btnSave.Text.Substring(1, btnSave.Text.Length - 1).ToLower() + " this record?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    // A changed rate on an existing item must be approved before it is saved.
                    if (DID != 0
                        && decimal.TryParse(txtRate.Text.Trim(), System.Globalization.NumberStyles.Number,
                                            System.Globalization.CultureInfo.InvariantCulture, out var newRate))
                    {
                        var current = Inventory.Db.Dec(Inventory.Db.ReadScalar("SELECT Rate FROM tblItem WHERE ID=?", DID));
                        if (!Inventory.Users.ApprovePrice(this, txtItemName.Text.Trim(), current, newRate))
                        {
                            MessageBox.Show(this, "Not saved: the price change was not approved.", "RetailKey Dine");
                            // Returning here writes nothing, not even the image, and leaves the
                            // form open with the user's edits.
                            return;
                        }
                    }
                    UploadImage();

                    double Discount = 0.0;

                    // Q holds the selected unit text used for ItemUnit in both UPDATE statements.
                    Q = cmbUnit.GetItemText(cmbUnit.SelectedItem);

                    if (txtDiscount.Text.Trim() != "")
                    {
                        Discount = Convert.ToDouble(Util.FixQuotes(txtDiscount.Text.Trim()));
                    }

                    if (btnSave.Text == "&Save")
                    {
                        // Despite its name, GroupName holds the selected unit text here and goes
                        // into the ItemUnit column.
                        string GroupName = cmbUnit.GetItemText(cmbUnit.SelectedItem);
                        b = "Insert Into tblItem (GroupID,ItemName,TaxID,Rate,ServiceChargeApplicable,Discount,ItemImage,Visibility,HSNCode,RawMaterial,ItemUnit) values (" + GroupID + ",'" + Util.FixQuotes(txtItemName.Text.Trim()) + "'," + TaxID + "," + Util.FixQuotes(txtRate.Text.Trim()) + "," + ServiceCharge + "," + Discount + ",'" + photoid + "'," + Visibility + ",'" + cmbHSN.SelectedValue?.ToString() + "'," + iRawMaterial + ",'" + Util.FixQuotes(GroupName) + "')";
                    }
                    else
                    {
                        // When no new picture was written, this UPDATE omits ItemImage, so the
                        // stored file name stays as it is.
                        if (photoid != "")
                        {
                            b = "Update  tblItem  set [GroupID]=" + GroupID + ",[TaxID]=" + TaxID + ",[Rate]=" + Util.FixQuotes(txtRate.Text.Trim()) + ",[ServiceChargeApplicable]=" + ServiceCharge + ",[Discount]=" + Discount + ",[ItemName]='" + Util.FixQuotes(txtItemName.Text.Trim()) + "',[ItemImage]='" + photoid + "',[Visibility]=" + Visibility + ",HSNCode='" + cmbHSN.SelectedValue?.ToString() + "',[RawMaterial]=" + iRawMaterial + ",[ItemUnit]='" + Util.FixQuotes(Q) + "' where id=" + DID + "";
                        }
                        else
                        {
                            b = "Update  tblItem  set [GroupID]=" + GroupID + ",[TaxID]=" + TaxID + ",[Rate]=" + Util.FixQuotes(txtRate.Text.Trim()) + ",[ServiceChargeApplicable]=" + ServiceCharge + ",[Discount]='" + Discount + "',[ItemName]='" + Util.FixQuotes(txtItemName.Text.Trim()) + "',[Visibility]=" + Visibility + ",HSNCode='" + cmbHSN.SelectedValue?.ToString() + "',[RawMaterial]=" + iRawMaterial + ",[ItemUnit]='" + Util.FixQuotes(Q) + "'   where id=" + DID + "";
                        }
                    }

                    // Only the exact result "Successfull" counts as success in the checks below.
                    b = Util.MultipleTransactions(b);

                    // Tax per item. Done only when the tax editor is shown, and only after the item
                    // itself saved, so a save that failed above never leaves tax rows behind.
                    if (b == "Successfull" && pnlItemTax.Content != null)
                    {
                        // A new item has no DID yet, so its ID is looked up by name.
                        int itemId = DID != 0
                            ? DID
                            : Convert.ToInt32(Util.SelectParticular("tblItem", "max(ID)",
                                "ItemName='" + Util.FixQuotes(txtItemName.Text.Trim()) + "'").Rows[0][0]);
                        // If the taxes fail to save, the item row stays saved. The user gets the
                        // message, the form refreshes, and the success message below is skipped.
                        try { _taxEditor.Save(itemId); }
                        catch (Exception exTax)
                        {
                            MessageBox.Show(this, "The item is saved, but its taxes are not: " + exTax.Message
                                + "\nOpen the item again to set its taxes.", "Item taxes");
                            R_efresh(); return;
                        }
                    }

                    if (b == "Successfull")
                    {
                        // btnSave.Text still shows the mode at this point, because R_efresh runs
                        // only afterwards.
                        MessageBox.Show(btnSave.Text == "&Save" ? "Item saved successfully" : "Item updated successfully");
                        R_efresh();
                    }
                    else
                    {
                        MessageBox.Show("Something went wrong. Please check the data you entered.");
                    }
                }
            }
            else
            {
                MessageBox.Show(b);
            }
        }
        private void txtDepartmentCode_Enter(object sender, RoutedEventArgs e)
        {
            // Hint shown while the group code box has focus and cleared when focus leaves.
            ShowMessage("Enter Group Code");
        }
        private void txtDepartmentCode_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }
        private void txtDepartmentCode_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtGroupName.Focus();
            }
        }
        private void txtDepartmentName_Enter(object sender, RoutedEventArgs e)
        {
            ShowMessage("Enter Group Name");
        }
        private void txtDepartmentName_Leave(object sender, RoutedEventArgs e)
        {
            HideMessage();
        }
        private void txtDepartmentName_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter with text in the box picks a group from the suggestion grid; Enter on an empty
            // box jumps to the Save button.
            if (e.KeyChar == 13 && txtGroupName.Text != "")
            {
                // Enter picks the highlighted row, else the first one.
                int pick = dgvGroup.SelectedCells.Count > 0 ? dgvGroup.SelectedCells[0].RowIndex
                         : (dgvGroup.Rows.Count > 0 ? 0 : -1);
                if (pick >= 0)
                {
                    // Cells[0] is the hidden ID and Cells[1] is GroupName, both from the FillGroup
                    // query.
                    GroupID = Convert.ToInt32(dgvGroup.Rows[pick].Cells[0].Value.ToString());
                    txtGroupName.Text = dgvGroup.Rows[pick].Cells[1].Value.ToString();
                }
                else
                {
                    // With no suggestion rows, the typed text is matched exactly. GroupID may end
                    // up 0, and validation then reports the missing group.
                    ResolveGroup();
                }
                // The list is hidden and cleared after the name is set, so the suggestions close
                // once a group is chosen.
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
                txtItemName.Focus();
            }
            else if (e.KeyChar == 13)
            {
                btnSave.Focus();
            }
        }
        // Looks up the typed group name; GroupID is 0 when there is no such group.
        private void ResolveGroup()
        {
            string name = txtGroupName.Text.Trim();
            // Both sides are upper-cased, so "raw material" matches "RAW MATERIAL". When several
            // rows match, the first one is used.
            DataTable dt = Util.SelectParticular("tblGroup", "ID,GroupName",
                "UCASE(GroupName)='" + Util.FixQuotes(name.ToUpperInvariant()) + "'");
            GroupID = dt.Rows.Count > 0 ? Convert.ToInt32(dt.Rows[0]["ID"]) : 0;
            // Replaces the typed text with the group name as it is stored.
            if (dt.Rows.Count > 0) { txtGroupName.Text = dt.Rows[0]["GroupName"].ToString(); }
        }
        /// <summary>
        /// Rebuilds the unit list from Units.All() and reselects the unit named by select, or else
        /// the current selection. Units.Find maps that text onto the current unit name. When
        /// nothing matches, SetComboText leaves the combo with no selection.
        /// </summary>
        private void FillUnits(string select = null)
        {
            string keep = select ?? cmbUnit.GetItemText(cmbUnit.SelectedItem);
            cmbUnit.Items.Clear();
            foreach (Unit u in Units.All())
                cmbUnit.Items.Add(u.Name);
            SetComboText(cmbUnit, Units.Find(keep)?.Name ?? keep);
        }
        private void btnManageUnits_Click(object sender, RoutedEventArgs e)
        {
            new UnitsWindow().ShowDialog();
            // Reloads the list after the units dialog closes, so added or renamed units appear
            // while the current choice is kept.
            FillUnits();
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }
        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }
        /// <summary>
        /// Loads the selected grid row into the edit fields and switches the form to update mode.
        /// It reads cells by name, plus index 0 for the ID and 10 for the image, following the
        /// column layout from RetrieveData.
        /// </summary>
        private void dgvDepartment_DoubleClick(object sender, EventArgs e)
        {
            #region Edit
            try
            {
                int rowIndex = dgvMain.SelectedCells[0].RowIndex;
                DID = Convert.ToInt32(dgvMain.Rows[rowIndex].Cells[0].Value.ToString());
                GroupID = Convert.ToInt32(dgvMain.Rows[rowIndex].Cells["GroupID"].Value.ToString());
                txtGroupName.Text = dgvMain.Rows[rowIndex].Cells["GroupName"].Value.ToString();
                txtItemName.Text = dgvMain.Rows[rowIndex].Cells["Item Name"].Value.ToString();
                txtRate.Text = dgvMain.Rows[rowIndex].Cells["Rate"].Value.ToString();
                TaxID = Convert.ToInt32(dgvMain.Rows[rowIndex].Cells["TaxID"].Value.ToString());
                cmbHSN.SelectedValue = dgvMain.Rows[rowIndex].Cells["HSNCode"].Value.ToString();
                SetComboText(cmbUnit, dgvMain.Rows[rowIndex].Cells["ItemUnit"].Value.ToString());
                txtDiscount.Text = dgvMain.Rows[rowIndex].Cells["Discount"].Value.ToString();

                // A missing file, or an empty image name that resolves to the folder itself,
                // clears the picture.
                if (System.IO.File.Exists(ImageHelper.ImageFolder("ItemImage") + "\\" + dgvMain.Rows[rowIndex].Cells[10].Value.ToString()))
                {
                    pictureBox1.Source = ImageHelper.Load(ImageHelper.ImageFolder("ItemImage") + "\\" + dgvMain.Rows[rowIndex].Cells[10].Value.ToString(), 0);
                }
                else
                {
                    pictureBox1.Source = null;
                }

                if (dgvMain.Rows[rowIndex].Cells["Service Charge Applicable"].Value.ToString() == "Yes")
                {
                    chkServiceCharge.IsChecked = true;
                }
                else
                {
                    chkServiceCharge.IsChecked = false;
                }
                if (dgvMain.Rows[rowIndex].Cells["RawMaterial"].Value.ToString() == "1")
                {
                    chkRawMaterial.IsChecked = true;
                }
                else
                {
                    chkRawMaterial.IsChecked = false;
                }
                if (dgvMain.Rows[rowIndex].Cells["Visibility"].Value.ToString() == "1")
                {
                    ChkVisibility.IsChecked = true;
                }
                else
                {
                    ChkVisibility.IsChecked = false;
                }
                // Setting this text is what puts ValidateFeilds, UploadImage and IU_Group into
                // update mode.
                btnSave.Text = "&Update";
                pnlTax.Visible = false;
                pnlGroup.Visible = false;
                // Show this item's own taxes in the panel where it is edited.
                if (pnlItemTax.Content != null)
                    _taxEditor.Load(DID, () => Convert.ToString(cmbHSN.SelectedValue));
            }
            catch (Exception ex)
            {

            }
            #endregion
        }

        /// <summary>
        /// Lets the user pick a file in a file dialog with the overwrite prompt turned off, and
        /// only shows it in the picture box. The file is copied to the image folder later, by
        /// UploadImage, when the item is saved.
        /// </summary>
        private void SelectImage()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog();
                dialog.OverwritePrompt = false;
                dialog.Title = "Save As Backup File...";
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                dialog.Filter = "All Files|*.*";
                if (dialog.ShowDialog() == true)
                {
                    if (null != dialog.FileName && !dialog.CheckFileExists)
                    {
                        pictureBox1.Source = ImageHelper.Load(dialog.FileName, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Backup failed!\n" + ex.Message);
            }
        }
        private void btnUploadImage_Click(object sender, RoutedEventArgs e)
        {
            SelectImage();
        }
        /// <summary>
        /// Shows the groups whose name contains the typed text. The ID column is hidden but kept,
        /// because the pickers read it from Cells[0].
        /// </summary>
        private void FillGroup()
        {
            pnlGroup.Visible = true;
            DataTable dt = Util.SelectParticular("tblGroup", "ID,GroupName", "GroupName like '%" + Util.FixQuotes(txtGroupName.Text.Trim()) + "%'");
            dgvGroup.DataSource = dt;
            this.dgvGroup.Columns["ID"].Visible = false;
        }
        // Selects the item whose text matches, or nothing.
        private static void SetComboText(ComboBoxEx combo, string text)
        {
            // FirstOrDefault gives null when no entry's text matches, which leaves the combo with
            // no selection.
            combo.SelectedItem = combo.Items.Cast<object>()
                .FirstOrDefault(i => combo.GetItemText(i) == text);
        }
        private void txtGroupName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change to the group text refreshes the suggestions; clearing the box hides
            // them.
            if (txtGroupName.Text != "")
            {
                FillGroup();
            }
            else
            {
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
            }
        }
        private void dgvGroup_DoubleClick(object sender, EventArgs e)
        {
            if (dgvGroup.Rows.Count > 0)
            {
                int rowIndex = dgvGroup.SelectedCells[0].RowIndex;
                GroupID = Convert.ToInt32(dgvGroup.Rows[rowIndex].Cells[0].Value.ToString());
                txtGroupName.Text = dgvGroup.Rows[rowIndex].Cells[1].Value.ToString();
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
                txtItemName.Focus();
            }
        }
        private void txtGroupName_KeyDown(object sender, KeyEventArgs e)
        {
            // The Down arrow moves focus into the suggestion grid and refills it from the current
            // text.
            if (e.Key == Key.Down)
            {
                dgvGroup.Select();
                FillGroup();
            }
        }
        private void dgvGroup_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the suggestion grid does the same as a double-click on a row.
            if (e.Key == Key.Return && dgvGroup.Rows.Count > 0)
            {
                int rowIndex = dgvGroup.SelectedCells[0].RowIndex;
                GroupID = Convert.ToInt32(dgvGroup.Rows[rowIndex].Cells[0].Value.ToString());
                txtGroupName.Text = dgvGroup.Rows[rowIndex].Cells[1].Value.ToString();
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
                txtItemName.Focus();
            }
        }

        // Shows the tax picker.
        private void FillTax()
        {
            pnlTax.Visible = true;
            // The ID column is hidden but stays readable as Cells[0] for the tax pickers below.
            this.dgvTax.Columns["ID"].Visible = false;
        }
        private void dgvTax_DoubleClick(object sender, EventArgs e)
        {
            if (dgvTax.Rows.Count > 0)
            {
                int rowIndex = dgvTax.SelectedCells[0].RowIndex;
                // The chosen tax ID goes into the TaxID column on the next save.
                TaxID = Convert.ToInt32(dgvTax.Rows[rowIndex].Cells[0].Value.ToString());
                pnlTax.Visible = false;
                dgvTax.DataSource = null;
                chkServiceCharge.Focus();
            }
        }
        private void dgvTax_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && dgvTax.Rows.Count > 0)
            {
                int rowIndex = dgvTax.SelectedCells[0].RowIndex;
                TaxID = Convert.ToInt32(dgvTax.Rows[rowIndex].Cells[0].Value.ToString());
                pnlTax.Visible = false;
                dgvTax.DataSource = null;
                chkServiceCharge.Focus();
            }
        }


        private void txtItemName_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == 13)
            {
                txtRate.Focus();
            }
        }
        private void txtRate_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Util.digitonly filters each key typed into the rate box.
            Util.digitonly(e);
        }
        private void chkfilter_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // The item list is queried again on every filter toggle and on every keystroke in the
            // search box.
            RetrieveData();
        }
        private void txtsearchgroup_TextChanged(object sender, TextChangedEventArgs e)
        {
            RetrieveData();
        }

        private void chkRawMaterial_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // A raw material item goes in the raw material group and asks for its unit.
            if (chkRawMaterial.IsChecked == true)
            {
                panel1.Visible = true;
                // Setting the name and resolving it points GroupID at the raw material group, or 0
                // if that group does not exist, in which case validation reports it.
                txtGroupName.Text = "RAW MATERIAL";
                ResolveGroup();
                pnlGroup.Visible = false;
                dgvGroup.DataSource = null;
            }
            else
            {
                // Unticking only hides the unit panel; the group name stays as it was.
                panel1.Visible = false;
            }
        }
    }
}
