/*
 * Manages product groups in tblGroup. A grid lists visible groups, hidden groups or a name search,
 * and the form saves a new group or updates a picked one, with an optional picture stored as a
 * JPEG named by the group's ID. Double-clicking a grid row loads it into the form and sets the
 * save button's text to "&Update", and UploadImage and IU_Group read that text to choose between
 * insert and update. ValidateFeilds must run before the SQL is built because it sets the
 * Visibility field, and UploadImage must run before it because it sets photoid. A successful write
 * reopens the form as a fresh dialog.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TORRAVIO
{
    public partial class frmGroup : global::TORRAVIO.Controls.FormWindow {
        /// <summary>
        /// ID of the group last loaded by a grid double-click. It is the update key and, in update
        /// mode, the picture's file name.
        /// </summary>
        private int DID;
        private ClsUtility Util;
        private TORRAVIO.Data.OleDbCommand Cmd;
        private TORRAVIO.Data.OleDbDataAdapter da;
        private DataTable dt;
        private string Stimagepath = "";
        /// <summary>
        /// File name of the picture saved by UploadImage, such as "8.jpg". It keeps its value when
        /// no picture is shown at save time.
        /// </summary>
        private string photoid = "";
        /// <summary>
        /// Set to 1 or 0 from ChkVisibility by ValidateFeilds and written straight into the SQL.
        /// </summary>
        private int Visibility;
        private string targetpath = AppPaths.StartupPath;
        public frmGroup() {
            InitializeComponent();
            Util = new ClsUtility();
            // Pressing Enter in the group name box moves focus to the save button.
            Compat.KeyPress(txtGroupName, txtDepartmentName_KeyPress);
        }
        private void frmDepartment_Load(object sender, RoutedEventArgs e) {
            // Checking the filter before the first query makes the first load list the visible
            // groups.
            chkfilter.IsChecked = true;
            RetrieveData();
        }
        private void btnSave_Click(object sender, RoutedEventArgs e) {
            IU_Group();
        }
        /// <summary>
        /// Returns 1 as soon as any row's second column contains "Raw Material" (case-sensitive),
        /// otherwise 0. An empty table gives 0.
        /// </summary>
        public int sCheckRowExist(DataTable dt) {
            int result = 0;
            try {
                for (int i = 0; (i 
                            <= (dt.Rows.Count - 1)); i = (i + 1)) {
                    if ((dt.Rows[i][1].ToString().Contains("Raw Material") == true)) {
                        return result = 1;
                    }
                    result = 0;
                }
                return result;
            }
            catch (Exception ex) {
                throw;
            }
        }

        private void RetrieveData() {
            // Any exception, such as a Visibility value that is not a number, is swallowed and
            // leaves the grid as it was.
            try {
                DataTable dt2 = new DataTable();
                DataTable dt1;
                // There are three cases. A checked filter with no search lists visible groups. An
                // unchecked filter with no search lists hidden ones. Any search text lists name
                // matches whatever the filter says. An indeterminate filter with no search leaves
                // dt2 an empty table, so the grid ends up empty.
                if ((chkfilter.IsChecked == true 
                            && (txtsearchgroup.Text == ""))) {
                    dt2 = Util.SelectParticular("tblGroup", "ID as Sn,GroupName as GroupName,Groupimage,Visibility", "Visibility=1 order by GroupName");
                    // A "Raw Material" group is inserted only if none is among the visible rows
                    // and no stored name matches it ignoring case. The insert happens after dt2
                    // was read, so the new row first appears on the next refresh.
                    if ((sCheckRowExist(dt2) == 0 
                                && (Util.SelectParticular("tblGroup", "ID", "UCASE(GroupName)=\'RAW MATERIAL\'").Rows.Count == 0))) {
                        string insertraw = ("Insert Into tblGroup (GroupName,Visibility)values(\'Raw Material\'," + (1.ToString() + ")"));
                        Util.MultipleTransactions(insertraw);
                    }
                }
                else {
                    if (((chkfilter.IsChecked == false 
                                && (chkfilter.IsChecked.HasValue == true)) 
                                && (txtsearchgroup.Text == ""))) {
                        dt2 = Util.SelectParticular("tblGroup", "ID as Sn,GroupName as GroupName,Groupimage,Visibility", "Visibility=0 order by GroupName");
                    }
                    else {
                        if ((txtsearchgroup.Text != "")) {
                            dt2 = Util.SelectParticular("tblGroup", "ID as Sn,GroupName as GroupName,Groupimage,Visibility", ("GroupName like \'%" 
                                            + (Util.FixQuotes(txtsearchgroup.Text.Trim()) + "%\' order by GroupName")));
                        }
                    }
                }
                // The result is copied into a table with display headers plus a Visible column
                // that reads Yes for 1 and No for 0. Any other value leaves Visible blank.
                dt1 = new DataTable();
                dt1.Columns.Add("ID");
                dt1.Columns.Add("Group Name");
                dt1.Columns.Add("Groupimage");
                dt1.Columns.Add("Visibility");
                dt1.Columns.Add("Visible");
                for (int i = 0; (i 
                            <= (dt2.Rows.Count - 1)); i = (i + 1)) {
                    dt1.Rows.Add();
                    dt1.Rows[(dt1.Rows.Count - 1)]["ID"] = dt2.Rows[i]["Sn"].ToString();
                    dt1.Rows[(dt1.Rows.Count - 1)]["Group Name"] = dt2.Rows[i]["GroupName"].ToString();
                    dt1.Rows[(dt1.Rows.Count - 1)]["Groupimage"] = dt2.Rows[i]["Groupimage"].ToString();
                    dt1.Rows[(dt1.Rows.Count - 1)]["Visibility"] = dt2.Rows[i]["Visibility"].ToString();
                    if ((Convert.ToInt32(dt2.Rows[i]["Visibility"].ToString()) == 1)) {
                        dt1.Rows[(dt1.Rows.Count - 1)]["Visible"] = "Yes";
                    }
                    else {
                        if ((Convert.ToInt32(dt2.Rows[i]["Visibility"].ToString()) == 0)) {
                            dt1.Rows[(dt1.Rows.Count - 1)]["Visible"] = "No";
                        }
                    }
                }
                // Columns are addressed by position, so they follow the order added above. ID,
                // image file name and raw visibility are hidden.
                dgvDepartment.DataSource = dt1;
                dgvDepartment.Columns[1].Width = 200;
                dgvDepartment.Columns[0].Visible = false;
                dgvDepartment.Columns[2].Visible = false;
                dgvDepartment.Columns[3].Visible = false;
                dgvDepartment.Columns[4].Width = 100;
            }
            catch (Exception ex) {
            }
        }
        private string ValidateFeilds() {
            if ((txtGroupName.Text.Trim() == "")) {
                txtGroupName.Focus();
                return "Enter Group Name";
            }
            // Besides checking the name, this sets the Visibility field that IU_Group writes into
            // the SQL.
            if ((ChkVisibility.IsChecked == true)) {
                Visibility = 1;
            }
            else {
                Visibility = 0;
            }
            return "";
        }
        private void ShowMessage(string Msg) {
            Error.Visible = true;
            ErrorText.Text = Msg;
        }
        private void HideMessage() {
            Error.Visible = false;
            ErrorText.Text = "";
        }
        /// <summary>
        /// Reloads the form by closing this window and showing a new instance modally, which resets
        /// DID, photoid and the button text.
        /// </summary>
        private void R_efresh() {
            Close();
            Dispose();
            frmGroup f = new frmGroup();
            f.ShowDialog();
        }
        // Helper to save an ImageSource to JPEG file
        private static void SaveImage(System.Windows.Media.ImageSource source, string path) {
            // Only bitmap sources can be encoded, and any other image source is skipped without
            // writing a file. FileMode.Create overwrites an existing file of the same name.
            var bmpSource = source as System.Windows.Media.Imaging.BitmapSource;
            if (bmpSource != null) {
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmpSource));
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                    encoder.Save(fs);
            }
        }
        private void UploadImage() {
            string cmd = "0";
            DataTable dt1 = new DataTable();
            // In save mode the file name is one more than the highest ID. iif turns the null Max
            // of an empty table into 0, so the first group gets 1. For example, a highest ID of 7
            // gives "8".
            if (((string)(btnSave.Text) == "&Save")) {
                dt1 = Util.SelectParticular("tblGroup", "iif(Max(ID) is null,0,Max(ID))", "1=1");
                if ((dt1.Rows.Count > 0)) {
                    cmd = (Convert.ToDouble(dt1.Rows[0][0].ToString()) + 1).ToString();
                }
                else {
                    cmd = "1";
                }
            }
            else {
                cmd = DID.ToString();
            }
            // With no picture in the box, nothing is written and photoid keeps its current value.
            if ((pictureBox1.Source != null)) {
                if (((string)(btnSave.Text).Trim() == "&Save")) {
                    if ((!Directory.Exists((ImageHelper.ImageFolder("GroupImage") + @"\")))) {
                        Directory.CreateDirectory((ImageHelper.ImageFolder("GroupImage") + @"\"));
                    }
                    SaveImage(pictureBox1.Source, (ImageHelper.ImageFolder("GroupImage") + (@"\"
                                        + (cmd + ".jpg"))));
                    photoid = (cmd + ".jpg");
                    return;
                }
                else {
                    // In update mode, the file named in the row is deleted when it exists, and the
                    // picture is saved under the group's id.
                    DataTable ch = Util.SelectParticular("tblGroup", "groupimage", ("ID=" 
                                        + DID.ToString()));
                    // Rows[0] expects the group in DID to still exist in the table.
                    string path = (ImageHelper.ImageFolder("GroupImage") + (@"\" 
                                    + ch.Rows[0]["groupimage"].ToString()));
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                    SaveImage(pictureBox1.Source, (ImageHelper.ImageFolder("GroupImage") + (@"\" 
                                        + (DID.ToString() + ".jpg"))));
                    photoid = (DID.ToString() + ".jpg");
                }
            }
        }
        private void IU_Group() {
            string cmd = "";
            string ret = "";
            ret = ValidateFeilds();
            if ((ret == "")) {
                // The prompt uses the button text without its leading ampersand. "&Save" gives
                // "save this record?" and "&Update" gives "update this record?".
                if ((MessageBox.Show(this, (("Are you sure you want to " 
                                        + ((btnSave.Text.Substring(1, (btnSave.Text.Length - 1)).ToLower() + " this record?")))), "RetailKey Dine", TORRAVIO.MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)) {
                    // This runs before the SQL is built so that photoid holds the file name just
                    // saved.
                    UploadImage();
                    if (((string)(btnSave.Text) == "&Save")) {
                        cmd = ((("Insert Into tblGroup (GroupName,GroupImage,Visibility) values (\'" 
                                        + (Util.FixQuotes(txtGroupName.Text.Trim()) + "\',\'")) 
                                        + (photoid + ("\'," 
                                        + (Visibility.ToString() + ")")))));
                    }
                    else {
                        // The picture column changes only when a picture was saved. Otherwise the
                        // stored file name is kept.
                        if ((photoid != "")) {
                            cmd = (((("Update  tblGroup  set [GroupName]=\'" 
                                            + (Util.FixQuotes(txtGroupName.Text.Trim()) + "\',[GroupImage]=\'")) 
                                            + (photoid + ("\',[Visibility]=" 
                                            + (Visibility.ToString() + (" where id=" + DID.ToString())))))));
                        }
                        else {
                            cmd = (((("Update  tblGroup  set [GroupName]=\'" 
                                            + (Util.FixQuotes(txtGroupName.Text.Trim()) + "\',[Visibility]=")) 
                                            + (Visibility.ToString() + (" where id=" + DID.ToString())))));
                        }
                    }
                    cmd = Util.MultipleTransactions(cmd);
                    // MultipleTransactions returns the text "Successfull" on success, and any
                    // other text it returns is shown to the user.
                    if ((cmd == "Successfull")) {
                        R_efresh();
                    }
                    else {
                        MessageBox.Show(cmd);
                    }
                }
            }
            else {
                MessageBox.Show(ret);
            }
        }
        private void txtDepartmentCode_Enter(object sender, RoutedEventArgs e) {
            ShowMessage("Enter Group Code");
        }
        private void txtDepartmentCode_Leave(object sender, RoutedEventArgs e) {
            HideMessage();
        }
        private void txtDepartmentCode_KeyPress(object sender, KeyPressEventArgs e) {
            // Pressing Enter in the code box moves focus to the name box.
            if ((e.KeyChar == '\r')) {
                txtGroupName.Focus();
            }
        }
        private void txtDepartmentName_Enter(object sender, RoutedEventArgs e) {
            ShowMessage("Enter Group Name");
        }
        private void txtDepartmentName_Leave(object sender, RoutedEventArgs e) {
            HideMessage();
        }
        private void txtDepartmentName_KeyPress(object sender, KeyPressEventArgs e) {
            if ((e.KeyChar == '\r')) {
                btnSave.Focus();
            }
        }
        private void button2_Click(object sender, RoutedEventArgs e) {
            R_efresh();
        }
        private void btnExit_Click(object sender, RoutedEventArgs e) {
            Close();
            Dispose();
        }
        private void dgvDepartment_DoubleClick(object sender, EventArgs e) {
            // Errors, such as double-clicking with no selected cell, are ignored.
            try {
                // Reads from the row of the first selected cell. Cells 0 to 3 hold ID, name, image
                // file name and raw visibility, in the order RetrieveData built them.
                int pos = dgvDepartment.SelectedCells[0].RowIndex;
                DID = Convert.ToInt32(dgvDepartment.Rows[pos].Cells[0].Value.ToString());
                txtGroupName.Text = dgvDepartment.Rows[pos].Cells[1].Value.ToString();
                if ((dgvDepartment.Rows[pos].Cells[3].Value.ToString() == "1")) {
                    ChkVisibility.IsChecked = true;
                }
                else {
                    ChkVisibility.IsChecked = false;
                }
                pictureBox1.Source = ImageHelper.Load((ImageHelper.ImageFolder("GroupImage") + (@"\" 
                                + dgvDepartment.Rows[pos].Cells[2].Value.ToString())), 0);


                // This text switches UploadImage and IU_Group into update mode.
                btnSave.Text = "&Update";
            }
            catch (Exception ex) {
            }
        }
        private void SelectImage() {
            try {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                // Turning off OverwritePrompt means choosing an existing file raises no prompt.
                saveFileDialog.OverwritePrompt = false;

                saveFileDialog.Title = "Save As Backup File...";
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                saveFileDialog.Filter ="All Files|*.*";
                var result = saveFileDialog.ShowDialog();
                // Get the file name as a simple filename (and pass it to our method)
                if (result == true && saveFileDialog.FileName != null && !saveFileDialog.CheckFileExists) {
                    pictureBox1.Source = ImageHelper.Load(saveFileDialog.FileName, 0);
                }
            }
            catch (Exception exp) {
                MessageBox.Show(("Backup failed!\n" + exp.Message));
            }
        }
        private void btnUploadImage_Click(object sender, RoutedEventArgs e) {
            SelectImage();
        }

        private void groupBox1_Enter(object sender, RoutedEventArgs e) {
        }

        private void chkfilter_CheckedChanged(object sender, RoutedEventArgs e) {
            // Each filter change and each keystroke in the search box re-queries the grid.
            RetrieveData();
        }

        private void txtsearchgroup_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            RetrieveData();
        }
}
}
