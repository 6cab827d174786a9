/*
 * Runs a waiter's KOT screen. Group tiles load item tiles, and tapping an item goes through the
 * size, combo and add-on hooks before AddItem puts rows on the grid. LineAtEdit works out each row
 * and calculateTotal sums the rows into the total boxes. Save checks the fields, then writes the
 * header, lines, picks, price stamps and kitchen rows in one transaction, prints, and reopens a
 * fresh window. The caption of btnSave ("&Save" or "&Update", set by OpenKot) decides whether rows
 * are inserted or updated. The tran and tranid fields are shared by insertTranmaster and
 * InsertDetails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using TORRAVIO.Printing;
using Color = System.Drawing.Color;
using DataGridViewCellEventArgs = TORRAVIO.Controls.DataGridViewCellEventArgs;
using MessageBox = TORRAVIO.MessageBox;

namespace TORRAVIO
{
    /// <summary>
    /// The KOT of a table: the waiter picks the table and the dishes, Save sends the order to the
    /// kitchen. Modify reopens an open KOT of any table to add to it or take lines off.
    /// </summary>
    public partial class frmKot : FormWindow
    {
        #region Variables
        /// <summary>
        /// Cmd and da are reused for every query and command; each use builds a new object.
        /// </summary>
        OleDbCommand Cmd;
        OleDbDataAdapter da;
        ClsUtility Util;
        /// <summary>
        /// dt is reused: fetchGroup fills it with groups, and buttonv_Click replaces it with that
        /// group's items.
        /// </summary>
        DataTable dt;
        /// <summary>
        /// subtotal only holds a value during calculateTotal, which resets it to 0 at its end.
        /// </summary>
        double subtotal = 0;
        /// <summary>
        /// Opened in btnSave_Click; every command in insertTranmaster and InsertDetails is attached
        /// to it.
        /// </summary>
        OleDbTransaction tran;
        /// <summary>
        /// tranid is the KOT's master ID, TblID is the chosen table (0 until a tile is tapped), and
        /// rowindex and cellindex hold the last clicked grid cell for the keypad.
        /// </summary>
        int tranid, rowindex, cellindex, TblID, TrancId;

        /// <summary>
        /// The combo picks and add-on picks are filled by ComboHook.OnAdd and ModHook.OnAdd, and
        /// written in the save transaction by Combos.SavePicks and Modifiers.SavePicks.
        /// </summary>
        readonly Dictionary<int, List<List<ComboPick>>> _comboPicks = new Dictionary<int, List<List<ComboPick>>>();
        readonly Dictionary<int, List<List<ModPick>>> _modPicks = new Dictionary<int, List<List<ModPick>>>();
        /// <summary>
        /// Keyed by item ID. AddItem merges a repeated dish into one line, so each key matches one
        /// grid line.
        /// </summary>
        readonly Dictionary<int, LineInfo> _lineInfo = new Dictionary<int, LineInfo>();
        #endregion

        // order grid column indices (Sr No at 0)
        const int ColGroupId = 1, ColGroup = 2, ColItemId = 3, ColItem = 4, ColQty = 5, ColRate = 6, ColDisPer = 7, ColDisAmt = 8,
            ColCgstPer = 9, ColCgstAmt = 10, ColSgstPer = 11, ColSgstAmt = 12, ColVatPer = 13, ColVatAmt = 14, ColAmount = 15;

        #region Default Methods
        /// <summary>
        /// ID and TID name a saved KOT (TID 1) that opens for changing; 0, 0 starts a new KOT.
        /// </summary>
        public frmKot(int ID, int TID, string mobile)
        {
            InitializeComponent();
            Util = new ClsUtility();
            tranid = ID;
            TrancId = TID;
            // The caption is compared after Trim in ValidateFields and insertTranmaster, so the
            // leading space does not matter there.
            btnSave.SetValue(Compat.LegacyTextProperty, " &Save");

            // CellLeave recomputes the line and the totals when the user moves off a cell.
            DirectPortUi.AttachCellLeave(dgvPurchase, dgvPurchase_CellLeave);
            DirectPortUi.FixComboDisplay(cmbwaiter);
        }
        #endregion

        #region User Defined Methods
        private void frmKot_Load(object sender, RoutedEventArgs e)
        {
            fetchGroup();
            FetchTable();
            Util.FillComboBox(cmbwaiter, Util.CON, "Select ID,WaiterName from tblWaiter", "WaiterName", "ID");
            // OpenKot later replaces this number with the stored one when an existing KOT is
            // opened.
            txtKOT.Text = SerialNo();
            if (tranid > 0 && TrancId == 1)
            {
                OpenKot(tranid);
            }
        }

        private void fetchGroup()
        {
            da = new OleDbDataAdapter("Select ID,GroupName,GroupImage,Visibility from tblGroup where  Visibility=1", Util.CON);
            dt = new DataTable();
            da.Fill(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                Button GroupButton = new Button();
                GroupButton.SetResourceReference(StyleProperty, "TileButton");
                // The tile shows the group name (column 1) and an image from the GroupImage
                // folder.
                GroupButton.Content = DirectPortUi.Content(dt.Rows[i][1].ToString(), ImageHelper.Load(System.IO.Path.Combine(ImageHelper.ImageFolder("GroupImage"), dt.Rows[i]["GroupImage"].ToString() ?? ""), 160));
                // The Tag keeps the group ID as text; buttonv_Click converts it back for its item
                // query.
                GroupButton.Tag = dt.Rows[i][0].ToString();
                GroupButton.Click += new RoutedEventHandler(buttonv_Click);
                panel4.Children.Add(GroupButton);
            }
        }

        private void FetchTable()
        {
            DataTable dtTab = Util.SelectParticular("tblTableName", "ID,TableName,Status", "Visibility=1");
            for (int i = 0; i < dtTab.Rows.Count; i++)
            {
                Button btnTable = new Button();
                btnTable.SetResourceReference(StyleProperty, "TileButton");
                btnTable.Text = dtTab.Rows[i]["TableName"].ToString();
                // Tables with Status 1 are occupied and shown in red; another KOT may still go to them.
                if (Convert.ToInt32(dtTab.Rows[i][2].ToString()) == 1)
                {
                    btnTable.BackColor = Color.Red;
                }
                btnTable.Tag = dtTab.Rows[i][0].ToString();
                btnTable.Click += new RoutedEventHandler(buttonT_Click);
                pnlTable.Children.Add(btnTable);
            }
        }

        /// <summary>
        /// Remembers the chosen table for the master row; the chosen tile is marked.
        /// </summary>
        private void buttonT_Click(object sender, RoutedEventArgs e)
        {
            Button btnTable = sender as Button;
            if (btnTable != null)
            {
                TblID = Convert.ToInt32(btnTable.Tag.ToString());
                Subtitle = "Table " + btnTable.Text;
            }
        }

        private void buttonv_Click(object sender, RoutedEventArgs e)
        {
            Button MyButton = sender as Button;
            if (MyButton == null) { return; }
            MyButton.BackColor = Color.AliceBlue;
            // Columns are read by position later: 0 is the item ID and 2 is the name.
            dt = Db.Read("Select * from tblItem where Visibility=1 and GroupID=?", Convert.ToInt32(MyButton.Tag));
            // The previous group's item tiles are removed before this group's tiles are added.
            panel5.Children.Clear();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Add-ons, sizes and dishes outside their menu hours get no tile.
                if (!Combos.Offered(Convert.ToInt32(dt.Rows[i][0]))) { continue; }
                Button btChildbtn = new Button();
                btChildbtn.SetResourceReference(StyleProperty, "TileButton");
                btChildbtn.Content = DirectPortUi.Content(dt.Rows[i][2].ToString(), ImageHelper.Load(System.IO.Path.Combine(ImageHelper.ImageFolder("ItemImage"), dt.Rows[i]["ItemImage"].ToString() ?? ""), 160));
                btChildbtn.Tag = dt.Rows[i][0].ToString();
                btChildbtn.Click += new RoutedEventHandler(buttonI_Click);
                panel5.Children.Add(btChildbtn);
            }
        }

        /// <summary>
        /// Adds the tapped dish with quantity 1, or raises the quantity of its line when it is on
        /// the KOT already. A sized dish asks its size, a combo its parts and a dish with add-ons
        /// its add-ons first; the priced parts and add-ons follow as lines of their own.
        /// </summary>
        private void buttonI_Click(object sender, RoutedEventArgs e)
        {
            Button Mybtn = sender as Button;
            if (Mybtn == null) { return; }
            // SizeHook returns the item to add, which can be the chosen size rather than the
            // tapped dish, or 0 when the choice is cancelled.
            int itemId = SizeHook.OnTap(this, Convert.ToInt32(Mybtn.Tag));
            if (itemId == 0) { return; }
            var (comboOk, extras) = ComboHook.OnAdd(this, itemId, _comboPicks);
            // A cancel at the size, combo or add-on step returns before any row is added.
            if (!comboOk) { return; }
            var (modOk, modExtras) = ModHook.OnAdd(this, itemId, _modPicks);
            if (!modOk) { return; }
            AddItem(itemId);
            // Each extra goes through AddItem, so an extra that is already on the grid raises that
            // line's quantity.
            foreach (int extra in extras.Concat(modExtras))
            {
                AddItem(extra);
            }
            calculateTotal();
        }

        private void AddItem(int itemId)
        {
            DataTable dt1 = Db.Read("select I.ID,I.GroupID,G.GroupName,I.ItemName,I.Rate,I.Discount from tblItem as I,tblGroup as G where I.ID=? and I.GroupID=G.ID", itemId);
            // An item ID with no matching item and group row adds nothing.
            if (dt1.Rows.Count == 0) { return; }
            DataRow dr1 = dt1.Rows[0];
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                // Only the first line with the same item ID is raised, and its quantity goes up by
                // 1.
                if (Convert.ToString(dgvPurchase.Rows[i].Cells[ColItemId].Value) == itemId.ToString())
                {
                    dgvPurchase.Rows[i].Cells[ColQty].Value = (Num(dgvPurchase.Rows[i].Cells[ColQty].Value) + 1).ToString(CultureInfo.InvariantCulture);
                    LineAtEdit(i);
                    return;
                }
            }
            var tax = Taxes.For(itemId);
            // The list price wins over the master rate; a price that includes tax has the tax taken out.
            decimal price = PriceLists.RateFor(itemId, Convert.ToDecimal(dr1["Rate"]), null);
            int row = dgvPurchase.Rows.Count;
            dgvPurchase.Rows.Add();
            var cells = dgvPurchase.Rows[row].Cells;
            cells[0].Value = row + 1;
            cells[ColGroupId].Value = dr1["GroupID"].ToString();
            cells[ColGroup].Value = dr1["GroupName"].ToString();
            cells[ColItemId].Value = dr1["ID"].ToString();
            cells[ColItem].Value = dr1["ItemName"].ToString();
            cells[ColQty].Value = "1";
            // The rate is kept to 6 decimals so that the line amounts, worked out from the pre-tax
            // rate, stay close to the tax-inclusive price.
            cells[ColRate].Value = Math.Round(tax.RateBeforeTax(price), 6).ToString(CultureInfo.InvariantCulture);
            cells[ColDisPer].Value = Num(dr1["Discount"]).ToString(CultureInfo.InvariantCulture);
            // A VAT item carries no CGST or SGST; its tax sits in the VAT columns only.
            cells[ColCgstPer].Value = tax.IsVat ? "0" : tax.Cgst.ToString(CultureInfo.InvariantCulture);
            cells[ColSgstPer].Value = tax.IsVat ? "0" : tax.Sgst.ToString(CultureInfo.InvariantCulture);
            cells[ColVatPer].Value = tax.Vat.ToString(CultureInfo.InvariantCulture);
            cells["OTHERNAME"].Value = tax.OtherName;
            cells["OTHERPER"].Value = tax.OtherPercent.ToString(CultureInfo.InvariantCulture);
            cells["OTHERUNIT"].Value = tax.OtherPerUnit.ToString(CultureInfo.InvariantCulture);
            // An empty DetailID reads as 0 in InsertDetails, which marks the line as new and to be
            // inserted.
            cells["DetailID"].Value = "";
            LineAtEdit(row);
        }

        /// <summary>
        /// Works out one line from its quantity, rate and percentages: the discount on qty*rate,
        /// each tax on what is left, the other tax as a percentage plus a charge per unit. Example:
        /// qty 2, rate 100, no discount, CGST and SGST 2.5 % give 5 and 5 and an amount of 210.
        /// </summary>
        private void LineAtEdit(int row)
        {
            // A row index out of range, such as -1 from an event on no row, changes nothing.
            if (row < 0 || row >= dgvPurchase.Rows.Count) { return; }
            var cells = dgvPurchase.Rows[row].Cells;
            double qty = Num(cells[ColQty].Value), rate = Num(cells[ColRate].Value);
            double disc = qty * rate * Num(cells[ColDisPer].Value) / 100;
            double net = qty * rate - disc;
            double cgst = net * Num(cells[ColCgstPer].Value) / 100, sgst = net * Num(cells[ColSgstPer].Value) / 100, vat = net * Num(cells[ColVatPer].Value) / 100;
            // Example: qty 3, net 300, OTHERPER 5 and OTHERUNIT 2 give 15 + 6 = 21.
            double other = net * Num(cells["OTHERPER"].Value) / 100 + qty * Num(cells["OTHERUNIT"].Value);
            cells[ColDisAmt].Value = disc.ToString(CultureInfo.InvariantCulture);
            cells[ColCgstAmt].Value = cgst.ToString(CultureInfo.InvariantCulture);
            cells[ColSgstAmt].Value = sgst.ToString(CultureInfo.InvariantCulture);
            cells[ColVatAmt].Value = vat.ToString(CultureInfo.InvariantCulture);
            cells["OTHERAMT"].Value = other.ToString(CultureInfo.InvariantCulture);
            cells[ColAmount].Value = (net + cgst + sgst + vat + other).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null, DBNull and text that does not parse all read as 0, so an empty Qty cell gives a
        /// zero line.
        /// </summary>
        static double Num(object v) { double d; return v != null && v != DBNull.Value && double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0; }

        /// <summary>
        /// Returns "" when the fields pass, or the message for the first empty field. When the
        /// caption is Save, it also sets tranid to max(ID)+1 from tblTranMaster.
        /// </summary>
        string ValidateFields()
        {
            // The first failing check wins: table, then KOT number, then waiter, then items.
            if (TblID == 0)
            {
                return "Please Select Table";
            }
            else if (txtKOT.Text == "")
            {
                txtKOT.Focus();
                return "Please Enter KOT NO";
            }
            else if (cmbwaiter.Text == "")
            {
                cmbwaiter.Focus();
                return "Please Select Waiter";
            }
            else if (dgvPurchase.Rows.Count == 0)
            {
                return "Please Select Items";
            }
            else
            {
                if (btnSave.Text.Trim() == "&Save")
                {
                    da = new OleDbDataAdapter("select max(ID) from tblTranMaster", Util.CON);
                    DataTable dtMax = new DataTable();
                    da.Fill(dtMax);
                    // An empty table gives a NULL max, which reads as "", so the first KOT gets ID
                    // 1. btnSave_Click's ClaimInSave can still replace this value by ref.
                    tranid = dtMax.Rows[0][0].ToString() == "" ? 1 : Convert.ToInt32(dtMax.Rows[0][0].ToString()) + 1;
                }
                return "";
            }
        }

        /// <summary>
        /// Sums the line amounts and the two GST halves into the boxes. The amount is rounded to
        /// a whole number with midpoint away from zero, so 152.5 shows as "153.00".
        /// </summary>
        public void calculateTotal()
        {
            double cgst = 0, sgst = 0;
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                // Each line's Amount already holds its discount, VAT and other tax, so txtamt
                // includes them even though only the GST halves have boxes.
                subtotal += Num(dgvPurchase.Rows[i].Cells[ColAmount].Value);
                cgst += Num(dgvPurchase.Rows[i].Cells[ColCgstAmt].Value);
                sgst += Num(dgvPurchase.Rows[i].Cells[ColSgstAmt].Value);
            }
            txtamt.Text = Math.Round(subtotal, MidpointRounding.AwayFromZero).ToString("0.00");
            // The GST boxes keep their decimals; only the amount is rounded to a whole number.
            txtCGSTAmt.Text = cgst.ToString("0.00");
            txtSGSTAmt.Text = sgst.ToString("0.00");
            subtotal = 0;
        }

        private void switchcaseNumeric(int i)
        {
            // 10 is the dot key and 11 is Del, which sends "".
            if (i >= 0 && i <= 9) { key(i.ToString()); }
            else if (i == 10) { key("."); }
            else if (i == 11) { key(""); }
        }

        /// <summary>
        /// Digit keys append to the Qty cell when it was the last clicked cell; Del clears the
        /// last clicked cell.
        /// </summary>
        private void key(string i)
        {
            if (rowindex < 0 || rowindex >= dgvPurchase.Rows.Count) { return; }
            if (cellindex == ColQty)
            {
                // The digit is added to the cell's text, so 1 then 2 gives "12". The line is not
                // recomputed here; CellLeave, CellEndEdit or Save does that.
                dgvPurchase.Rows[rowindex].Cells[cellindex].Value = Convert.ToString(dgvPurchase.Rows[rowindex].Cells[cellindex].Value) + i;
            }
            // Del clears whichever cell was clicked last, not only the Qty cell.
            if (i == "")
            {
                dgvPurchase.Rows[rowindex].Cells[cellindex].Value = "";
            }
        }

        private string SerialNo()
        {
            if (BillStock.Available)
            {
                // With BillStock available, the next KOT number (type 2) comes from BillNumbers.
                // Otherwise it is the stored max of type 2 plus 1, and "1" when there is none.
                return BillNumbers.Next(2);
            }
            DataTable dtNo = Util.SelectParticular("tblBillNo", " Max(BillNo)", "Type=" + 2);
            return dtNo.Rows.Count == 0 || dtNo.Rows[0][0].ToString() == "" ? "1" : (Convert.ToInt32(dtNo.Rows[0][0].ToString()) + 1).ToString();
        }

        /// <summary>Course and kitchen note of a dish on this KOT, as the Course / note button sets them.</summary>
        internal void SetLineInfo(int itemId, int course, string note)
        {
            _lineInfo[itemId] = new LineInfo(course, note);
        }

        /// <summary>
        /// Writes a new KOT's header with TableStatus 0 and TranType 1, or the totals of the KOT
        /// being changed. The KOT counter (type 2) moves on under the same transaction.
        /// </summary>
        private void insertTranmaster()
        {
            if (btnSave.Text.Trim() == "&Save")
            {
                // The parameters bind by position, not by name, so their order must follow the ?
                // marks.
                Cmd = new OleDbCommand("Insert into tblTranMaster(ID,BillNo,BillDate,TableIDNo,TableStatus,WaiterID,SubTotal,GrandTotal,TranType,LoginAutoID,TakeAway) VALUES (?,?,?,?,0,?,?,?,1,?,0)", Util.CON);
                Cmd.Parameters.AddWithValue("@id", tranid);
                Cmd.Parameters.AddWithValue("@bill", txtKOT.Text.Trim());
                // The date is parsed from the text in txtdate, and only the date part is stored.
                Cmd.Parameters.AddWithValue("@date", Convert.ToDateTime(txtdate.Text.Trim()).Date);
                Cmd.Parameters.AddWithValue("@table", TblID);
                Cmd.Parameters.AddWithValue("@waiter", Convert.ToInt32(cmbwaiter.SelectedValue));
                Cmd.Parameters.AddWithValue("@sub", Convert.ToDouble(txtamt.Text.Trim()));
                // SubTotal and GrandTotal both take the rounded total from txtamt.
                Cmd.Parameters.AddWithValue("@grand", Convert.ToDouble(txtamt.Text.Trim()));
                Cmd.Parameters.AddWithValue("@login", ClsUtility.LoginAutoID);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                RedesignHooks.OrderSaved(Util.CON, tran, tranid, "DineIn");

                // This raises the stored KOT counter that SerialNo reads when BillStock is not
                // available.
                Cmd = new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=2", Util.CON);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
            else
            {
                // A changed KOT keeps its table, number and date; only the waiter and totals are
                // rewritten.
                Cmd = new OleDbCommand("update tblTranMaster set WaiterID=?, SubTotal=?, GrandTotal=? where ID=?", Util.CON);
                Cmd.Parameters.AddWithValue("@waiter", Convert.ToInt32(cmbwaiter.SelectedValue));
                Cmd.Parameters.AddWithValue("@sub", Convert.ToDouble(txtamt.Text.Trim()));
                Cmd.Parameters.AddWithValue("@grand", Convert.ToDouble(txtamt.Text.Trim()));
                Cmd.Parameters.AddWithValue("@id", tranid);
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
            }
            // Both paths mark the table as occupied, which FetchTable shows in red.
            Cmd = new OleDbCommand("update tblTableName set Status=1 where ID=?", Util.CON);
            Cmd.Parameters.AddWithValue("@table", TblID);
            Cmd.Transaction = tran;
            Cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Lines already saved keep their row (and their place on the kitchen display) and are
        /// updated; new lines are inserted; saved lines taken off the grid are deleted.
        /// </summary>
        private void InsertDetails()
        {
            var kept = new HashSet<int>();
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                var cells = dgvPurchase.Rows[i].Cells;
                // A saved line carries its tblTranDetail ID; a new line's empty DetailID gives 0.
                int detailId = (int)Num(cells["DetailID"].Value);
                if (detailId > 0)
                {
                    kept.Add(detailId);
                    // The update and the insert share the first eleven parameters, which are added
                    // below in the same order for both.
                    Cmd = new OleDbCommand("update tblTranDetail set Qty=?,Rate=?,DiscountPer=?,DiscountAmount=?,Amount=?,CGSTPer=?,CGSTAmt=?,SGSTPer=?,SGSTAmt=?,IGSTPer=?,IGSTAmt=? where ID=?", Util.CON);
                }
                else
                {
                    Cmd = new OleDbCommand("insert into tblTranDetail (Qty,Rate,DiscountPer,DiscountAmount,Amount,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,IGSTPer,IGSTAmt,TranId,ItemID,isbilled,kotdate) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,0,?)", Util.CON);
                }
                double qty = Num(cells[ColQty].Value), rate = Num(cells[ColRate].Value);
                // Quantity is stored whole; a fractional quantity typed with the dot key is refused.
                if (qty <= 0 || qty != Math.Floor(qty)) { throw new InventoryException(Convert.ToString(cells[ColItem].Value) + ": enter a whole quantity."); }
                Cmd.Parameters.AddWithValue("@qty", (int)qty);
                Cmd.Parameters.AddWithValue("@rate", rate);
                Cmd.Parameters.AddWithValue("@disper", Num(cells[ColDisPer].Value));
                Cmd.Parameters.AddWithValue("@disamt", Num(cells[ColDisAmt].Value));
                // Amount is stored as qty*rate, before discount and tax, while the grid's Amount
                // includes them.
                Cmd.Parameters.AddWithValue("@amount", qty * rate);
                Cmd.Parameters.AddWithValue("@cgstper", Num(cells[ColCgstPer].Value));
                Cmd.Parameters.AddWithValue("@cgst", Num(cells[ColCgstAmt].Value));
                Cmd.Parameters.AddWithValue("@sgstper", Num(cells[ColSgstPer].Value));
                Cmd.Parameters.AddWithValue("@sgst", Num(cells[ColSgstAmt].Value));
                // The VAT percent and amount go to the IGST columns, and OpenKot reads IGSTPer
                // back into the VAT column.
                Cmd.Parameters.AddWithValue("@vatper", Num(cells[ColVatPer].Value));
                Cmd.Parameters.AddWithValue("@vat", Num(cells[ColVatAmt].Value));
                if (detailId > 0)
                {
                    // The update's last ? is the row ID; the insert ends with TranId, ItemID and
                    // kotdate instead.
                    Cmd.Parameters.AddWithValue("@detail", detailId);
                }
                else
                {
                    Cmd.Parameters.AddWithValue("@tran", tranid);
                    Cmd.Parameters.AddWithValue("@item", Convert.ToInt32(cells[ColItemId].Value));
                    Cmd.Parameters.AddWithValue("@kotdate", DateTime.Now);
                }
                Cmd.Transaction = tran;
                Cmd.ExecuteNonQuery();
                if (detailId == 0)
                {
                    // A new line's other tax is written by KotTax.SaveOther. A kept line only has
                    // its OtherTaxAmt updated, and only when Taxes.HasS8 is set.
                    KotTax.SaveOther(Util.CON, tran, dgvPurchase.Rows[i], "tblTranDetail", "OTHER");
                }
                else if (Taxes.HasS8)
                {
                    Cmd = new OleDbCommand("update tblTranDetail set OtherTaxAmt=? where ID=?", Util.CON, tran);
                    Cmd.Parameters.AddWithValue("@other", Num(cells["OTHERAMT"].Value));
                    Cmd.Parameters.AddWithValue("@detail", detailId);
                    Cmd.ExecuteNonQuery();
                }
            }
            // Only a changed KOT can have saved lines removed from the grid; those whose ID was
            // not kept are deleted.
            if (btnSave.Text == "&Update")
            {
                DataTable saved = new DataTable();
                Cmd = new OleDbCommand("select ID from tblTranDetail where TranId=?", Util.CON, tran);
                Cmd.Parameters.AddWithValue("@tran", tranid);
                new OleDbDataAdapter(Cmd).Fill(saved);
                foreach (DataRow r in saved.Rows)
                {
                    if (kept.Contains(Convert.ToInt32(r["ID"]))) { continue; }
                    Cmd = new OleDbCommand("delete from tblTranDetail where ID=?", Util.CON, tran);
                    Cmd.Parameters.AddWithValue("@id", Convert.ToInt32(r["ID"]));
                    Cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The KOT slip through the sale report, for a PC with no KOT printer set up.
        /// </summary>
        private void Print()
        {
            Reporting.CrySale report = new Reporting.CrySale();
            // A changed KOT prints with the title "KOT - CHANGED" and lists every line on the
            // grid, not only the changes.
            report.ReportDefinition.ReportObjects["Text1"].Text = btnSave.Text == "&Update" ? "KOT - CHANGED" : "KOT";
            report.ReportDefinition.ReportObjects["txtBillNo"].Text = txtKOT.Text.Trim();
            report.ReportDefinition.ReportObjects["txtwaiterName"].Text = cmbwaiter.Text.Trim();
            report.ReportDefinition.ReportObjects["txttableNo"].Text = "Table No";
            report.ReportDefinition.ReportObjects["txtWaiter"].Text = "Waiter";
            report.ReportDefinition.ReportObjects["txttablename"].Text = Convert.ToString(Db.ReadScalar("select TableName from tblTableName where ID=?", TblID));
            DataTable lines = new DataTable();
            lines.Columns.Add("Description");
            lines.Columns.Add("Qty", typeof(int));
            for (int i = 0; i < dgvPurchase.Rows.Count; i++)
            {
                // Each slip line is the item name and its quantity, cut to a whole number.
                lines.Rows.Add(Convert.ToString(dgvPurchase.Rows[i].Cells[ColItem].Value), (int)Num(dgvPurchase.Rows[i].Cells[ColQty].Value));
            }
            report.SetDataSource(lines);
            report.PrintToPrinter(1, false, 0, 10);
        }

        /// <summary>
        /// Resets the screen by closing this window and showing a fresh one modally.
        /// </summary>
        public void R_efresh()
        {
            // CloseWithoutAsking is set before Close, and then a fresh form with no KOT loaded (0,
            // 0) opens.
            CloseWithoutAsking = true;
            Dispose();
            Close();
            frmKot _frmKot = new frmKot(0, 0, "");
            // ShowDialog returns only when the new window closes, so the caller's code after
            // R_efresh waits until then.
            _frmKot.ShowDialog();
        }

        /// <summary>
        /// Loads an open KOT for changing: its table, waiter and lines; Save becomes Update.
        /// </summary>
        private void OpenKot(int id)
        {
            // WhyNotOpen returns null for a KOT that can be opened, and a message otherwise; on a
            // message the screen is left as it was.
            string why = Kots.WhyNotOpen(id);
            if (why != null)
            {
                MessageBox.Show(this, why);
                return;
            }
            DataTable master = Db.Read("select * from tblTranMaster where ID=?", id);
            tranid = id;
            TblID = Convert.ToInt32(master.Rows[0]["TableIDNo"]);
            txtKOT.Text = master.Rows[0]["BillNo"].ToString();
            txtdate.Text = master.Rows[0]["BillDate"].ToString();
            cmbwaiter.SelectedValue = Convert.ToInt32(master.Rows[0]["WaiterID"]);
            dgvPurchase.Rows.Clear();
            // The lines come back in ID order, so the grid keeps the order in which they were
            // first saved.
            DataTable details = Db.Read("select TD.*,I.GroupID,G.GroupName,I.ItemName from tblTranDetail as TD,tblItem as I,tblGroup as G where TD.ItemID=I.ID and I.GroupID=G.ID and TD.TranID=? order by TD.ID", id);
            foreach (DataRow line in details.Rows)
            {
                int row = dgvPurchase.Rows.Count;
                dgvPurchase.Rows.Add();
                var cells = dgvPurchase.Rows[row].Cells;
                cells[0].Value = row + 1;
                cells[ColGroupId].Value = line["GroupID"].ToString();
                cells[ColGroup].Value = line["GroupName"].ToString();
                cells[ColItemId].Value = line["ItemID"].ToString();
                cells[ColItem].Value = line["ItemName"].ToString();
                // The stored rate and percentages are used as saved, and LineAtEdit recomputes the
                // amounts below.
                cells[ColQty].Value = Num(line["Qty"]).ToString(CultureInfo.InvariantCulture);
                cells[ColRate].Value = Num(line["Rate"]).ToString(CultureInfo.InvariantCulture);
                cells[ColDisPer].Value = Num(line["DiscountPer"]).ToString(CultureInfo.InvariantCulture);
                cells[ColCgstPer].Value = Num(line["CGSTPer"]).ToString(CultureInfo.InvariantCulture);
                cells[ColSgstPer].Value = Num(line["SGSTPer"]).ToString(CultureInfo.InvariantCulture);
                cells[ColVatPer].Value = Num(line["IGSTPer"]).ToString(CultureInfo.InvariantCulture);
                // The other-tax columns are read only when tblTranDetail has them; otherwise the
                // line gets no name and zero rates.
                cells["OTHERNAME"].Value = details.Columns.Contains("OtherTaxName") ? Convert.ToString(line["OtherTaxName"]) : "";
                cells["OTHERPER"].Value = details.Columns.Contains("OtherTaxPer") ? Num(line["OtherTaxPer"]).ToString(CultureInfo.InvariantCulture) : "0";
                cells["OTHERUNIT"].Value = details.Columns.Contains("OtherTaxUnit") ? Num(line["OtherTaxUnit"]).ToString(CultureInfo.InvariantCulture) : "0";
                // Keeping the detail ID makes InsertDetails update this line instead of inserting
                // a copy.
                cells["DetailID"].Value = line["ID"].ToString();
                LineAtEdit(row);
            }
            calculateTotal();
            // From here ValidateFields does not pick a new ID, insertTranmaster updates the
            // header, and InsertDetails deletes lines that were removed.
            btnSave.Text = "&Update";
        }
        #endregion

        #region Events
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Dispose();
        }

        private void dgvPurchase_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            LineAtEdit(e.RowIndex);
            calculateTotal();
        }

        private void dgvPurchase_CellLeave(object sender, DataGridViewCellEventArgs e)
        {
            LineAtEdit(e.RowIndex);
            calculateTotal();
        }

        /// <summary>
        /// The clicked row and column are recorded for the keypad. The Remove column takes the line
        /// off, with the add-on lines that came with the dish.
        /// </summary>
        private void dgvPurchase_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            rowindex = e.RowIndex;
            cellindex = e.ColumnIndex;
            if (e.ColumnIndex == dgvPurchase.Columns["MyButton"].Index && e.RowIndex >= 0)
            {
                if (MessageBox.Show(this, "Do you want to remove this row?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                {
                    // The item ID and quantity are read before the row is removed, because
                    // ModHook.OnDishRemoved needs them once the row is gone.
                    int itemId = (int)Num(dgvPurchase.Rows[e.RowIndex].Cells[ColItemId].Value);
                    int qty = (int)Num(dgvPurchase.Rows[e.RowIndex].Cells[ColQty].Value);
                    dgvPurchase.Rows.RemoveAt(e.RowIndex);
                    // OnDishRemoved returns the indexes of the add-on rows it changed; each is
                    // recomputed.
                    foreach (int changed in ModHook.OnDishRemoved(dgvPurchase, itemId, qty, _modPicks))
                    {
                        LineAtEdit(changed);
                    }
                }
                // The totals are recomputed after any click in the Remove column, whether or not
                // the row was removed.
                calculateTotal();
            }
        }

        private void btnone_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(1); }
        private void btntwo_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(2); }
        private void btnThree_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(3); }
        private void btnfour_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(4); }
        private void btnFive_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(5); }
        private void btnsix_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(6); }
        private void btnseven_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(7); }
        private void btneight_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(8); }
        private void btnnine_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(9); }
        private void btnZero_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(0); }
        private void btndot_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(10); }
        private void btndel2_Click(object sender, RoutedEventArgs e) { switchcaseNumeric(11); }

        /// <summary>Course and kitchen note of the dish on the selected line.</summary>
        private void btnLineInfo_Click(object sender, RoutedEventArgs e)
        {
            if (rowindex < 0 || rowindex >= dgvPurchase.Rows.Count) { MessageBox.Show(this, "Select a dish on the KOT first."); return; }
            int itemId = (int)Num(dgvPurchase.Rows[rowindex].Cells[ColItemId].Value);
            // Line info is looked up by item ID, so an earlier course and note for this dish opens
            // in the dialog.
            var w = new LineInfoWindow(Convert.ToString(dgvPurchase.Rows[rowindex].Cells[ColItem].Value), _lineInfo.TryGetValue(itemId, out var li) ? li : null) { Owner = this };
            if (w.ShowDialog() == TORRAVIO.DialogResult.OK && w.Info != null)
            {
                _lineInfo[itemId] = w.Info;
            }
        }

        private void btnModify_Click(object sender, RoutedEventArgs e)
        {
            DataTable open = Util.SelectParticular("tblTranMaster as T,tblTableName as TB", "T.ID,T.BillNo as KOTNo,TB.TableName,T.BillDate,T.GrandTotal",
                "T.TableIDNo=TB.ID and T.TranType=1 and T.TableStatus=0 and not exists (select 1 from tblTranDetail B where B.TranID=T.ID and B.isbilled<>0) order by T.ID desc");
            dgvKotdetails.DataSource = open;
            // Column 0 is the hidden master ID that the double-click reads.
            dgvKotdetails.Columns[0].Visible = false;
            pnlkotdetails.Visible = true;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            pnlkotdetails.Visible = false;
        }

        private void dgvKotdetails_DoubleClick(object sender, EventArgs e)
        {
            if (dgvKotdetails.Rows.Count == 0 || dgvKotdetails.CurrentCell == null) { return; }
            int id = Convert.ToInt32(dgvKotdetails.Rows[dgvKotdetails.CurrentCell.RowIndex].Cells[0].Value);
            pnlkotdetails.Visible = false;
            OpenKot(id);
        }

        /// <summary>
        /// Saving runs in a fixed order inside one transaction: the KOT number and id are claimed,
        /// the header, the table status and the lines are written, then the combo and add-on picks,
        /// the price lists and the kitchen display lines. After the commit the kitchen slips print:
        /// the whole KOT, or for a change only what was added or taken off.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keypad edits do not recompute their line, so every line is worked out again
                // before the totals and the save.
                for (int i = 0; i < dgvPurchase.Rows.Count; i++) { LineAtEdit(i); }
                calculateTotal();
                string str = ValidateFields();
                if (str != "")
                {
                    MessageBox.Show(str);
                    return;
                }
                bool update = btnSave.Text == "&Update";
                // For a change, the lines as saved before are captured first so the kitchen print
                // can show what was added or taken off.
                Dictionary<int, KotItem> before = update ? KotPrint.Saved(tranid) : null;
                if (!update)
                {
                    // The number is read again just before saving, so it counts KOTs saved since
                    // the window opened.
                    txtKOT.Text = SerialNo();
                }
                // A KOT billed meanwhile by another till cannot be changed any more.
                string why = update ? Kots.WhyNotOpen(tranid) : null;
                if (why != null)
                {
                    MessageBox.Show(why);
                    return;
                }
                if (Util.CON.State == System.Data.ConnectionState.Closed)
                {
                    Util.CON.Open();
                }
                // From here until Commit, any exception rolls back everything written in this
                // save.
                tran = Util.CON.BeginTransaction();
                if (!update)
                {
                    // ClaimInSave takes tranid and txtKOT by ref and may change the ID and the
                    // shown number.
                    RedesignHooks.ClaimInSave(Util.CON, tran, 2, ref tranid, txtKOT);
                }
                // The header is written before the lines, and the lines, picks, price stamps and
                // kitchen rows below all use tranid.
                insertTranmaster();
                InsertDetails();
                Combos.SavePicks(Util.CON, tran, tranid, _comboPicks);
                Modifiers.SavePicks(Util.CON, tran, tranid, _modPicks);
                PriceLists.StampLines(Util.CON, tran, tranid);
                Kitchen.OnKotSaved(Util.CON, tran, tranid, _lineInfo);
                tran.Commit();
                Util.CON.Close();

                // Printing runs after the commit, so a print error cannot undo the saved KOT.
                if (KotPrint.Enabled)
                {
                    KotPrint.AfterKotSaved(this, tranid, before);
                }
                else
                {
                    Print();
                }
                R_efresh();
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    // The error may come after the commit, during printing or R_efresh; a Rollback
                    // that throws then is ignored.
                    try { tran.Rollback(); } catch { }
                }
                // Only InventoryException messages, such as the whole-quantity check, reach the
                // user as written.
                MessageBox.Show(ex is InventoryException ? ex.Message : "The transaction failed due to an error");
            }
            finally
            {
                Util.CON.Close();
            }
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            R_efresh();
        }
        #endregion
    }
}
