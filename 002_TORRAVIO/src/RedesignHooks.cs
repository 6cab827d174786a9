using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using TORRAVIO.Inventory;

namespace TORRAVIO
{
    /// <summary>
    /// Hooks through which the new screens record order type, document links, settings and
    /// bill requests. On a database that has not been migrated far enough they do nothing.
    /// </summary>
    public static class RedesignHooks
    {
        // tblTranMaster.OrderType values.
        public const string DineIn = "DineIn";
        public const string TakeAway = "TakeAway";

        public const string Qsr = "QSR";

        public const string Direct = "Direct";

        /// <summary>
        /// Cached answer for S2Available. Only true is kept, so a false read is asked again and
        /// notices a migration made while the program runs.
        /// </summary>
        private static bool? _s2;

        // tblTranMaster.DocKind values.
        public const string DocGst = "GST";

        public const string DocVat = "VAT";

        /// <summary>
        /// Cached answer for R8Available, kept the same way as _s2: a false result is rechecked on
        /// every read.
        /// </summary>
        private static bool? _r8;

        /// <summary>Bills are always saved without asking.</summary>
        public static bool SaveBillWithoutAsking
        {
            get
            {
                return true;
            }
        }

        /// <summary>True when the schema is at version 3 or later. A true answer is kept.</summary>
        public static bool S2Available
        {
            get
            {
                if (_s2 == true)
                {
                    return true;
                }
                try
                {
                    DataTable dt = new DataTable();
                    new OleDbDataAdapter("select max(Version) as V from tblSchemaVersion", new ClsUtility().CON).Fill(dt);
                    // An empty tblSchemaVersion gives max(Version) as DBNull, which counts as not
                    // migrated. Version 2 gives false and version 3 gives true.
                    _s2 = dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value && Convert.ToInt32(dt.Rows[0][0]) >= 3;
                }
                catch
                {
                    // A database without tblSchemaVersion has not been migrated.
                    _s2 = false;
                }
                return _s2.Value;
            }
        }


        /// <summary>
        /// Stamps the order type and opening time on an order that has no type yet.
        /// </summary>
        public static void OrderSaved(OleDbConnection con, OleDbTransaction tran, int tranId, string orderType)
        {
            if (!S2Available)
            {
                return;
            }
            try
            {
                // The "OrderType is null" test stamps only the first save of an order, so later
                // saves keep the original type and opening time.
                OleDbCommand cmd = new OleDbCommand("update tblTranMaster set OrderType=?, OpenedAt=? where ID=? and OrderType is null", con);
                // The command must join the caller's transaction, or OleDb rejects it on a
                // connection that has an open transaction.
                cmd.Transaction = tran;
                cmd.Parameters.AddWithValue("@t", orderType);
                cmd.Parameters.AddWithValue("@o", DateTime.Now);
                cmd.Parameters.AddWithValue("@id", tranId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception es)
            {
                // Errors are logged and swallowed so a failed stamp never rolls back the order
                // save around it.
                Log("OrderSaved", es);
            }
        }


        /// <summary>True when the schema is at version 4 or later. A true answer is kept.</summary>
        public static bool R8Available
        {
            get
            {
                if (_r8 == true)
                {
                    return true;
                }
                try
                {
                    DataTable dt = new DataTable();
                    new OleDbDataAdapter("select max(Version) as V from tblSchemaVersion", new ClsUtility().CON).Fill(dt);
                    _r8 = dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value && Convert.ToInt32(dt.Rows[0][0]) >= 4;
                }
                catch
                {
                    _r8 = false;
                }
                return _r8.Value;
            }
        }

        /// <summary>
        /// The invoice number the next VAT bill will carry, without saving or advancing anything.
        /// </summary>
        public static string NextVatNumber()
        {
            if (BillStock.Available)
            {
                // With bill stock in use, the number comes from BillNumbers rather than tblBillNo.
                return BillNumbers.Next(4);
            }
            DataTable dt = new DataTable();
            new OleDbDataAdapter("select max(BillNo) from tblBillNo where Type=4", new ClsUtility().CON).Fill(dt);
            // With no Type=4 row, or a null maximum, the count starts at 0, so the first number is
            // "VA1". A stored 41 gives "VA42".
            int n = dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value ? 0 : Convert.ToInt32(dt.Rows[0][0]);
            return "VA" + (n + 1).ToString();
        }

        /// <summary>
        /// Claims the bill number inside the save transaction and works out the next order ID.
        /// </summary>
        public static void ClaimInSave(OleDbConnection con, OleDbTransaction tran, int type, ref int tranId, TextBox billNo)
        {
            if (!BillStock.Available)
            {
                return;
            }
            // The number is claimed on the same connection and transaction as the save, so a
            // rollback gives the number up again.
            billNo.Text = BillNumbers.Claim(con, tran, type);
            // The next ID is read inside the transaction, after the claim. An empty table gives
            // DBNull, which makes tranId 1.
            object newStr = new OleDbCommand("select max(ID) from tblTranMaster", con) { Transaction = tran }.ExecuteScalar();
            // The maximum ID plus one, for example 57 becomes 58. The caller's tranId is
            // overwritten only when bill stock is available.
            tranId = (newStr == null || newStr == DBNull.Value ? 0 : Convert.ToInt32(newStr)) + 1;
        }

        /// <summary>Advances the VAT counter in tblBillNo.</summary>
        public static void AdvanceVatCounter(OleDbConnection con, OleDbTransaction tran)
        {
            // Only an existing Type=4 row is advanced. If there is none, nothing is updated and no
            // row is created.
            new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=4", con) { Transaction = tran }.ExecuteNonQuery();
        }

        /// <summary>Records the kind of a document and the order it belongs to.</summary>
        public static void LinkDocument(OleDbConnection con, OleDbTransaction tran, int tranId, string docKind, int parentId)
        {
            if (!S2Available)
            {
                return;
            }
            try
            {
                // ParentOrderID is written even when parentId is 0. The caller decides what a
                // missing parent is stored as.
                OleDbCommand cmd = new OleDbCommand("update tblTranMaster set DocKind=?, ParentOrderID=? where ID=?", con);
                cmd.Transaction = tran;
                cmd.Parameters.AddWithValue("@k", docKind);
                cmd.Parameters.AddWithValue("@p", parentId);
                cmd.Parameters.AddWithValue("@id", tranId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception es)
            {
                Log("LinkDocument", es);
            }
        }

        // ------------------------------------------------------------------
        // Mixed tables (VAT and GST items)
        // ------------------------------------------------------------------

        /// <summary>A table with VAT or cess items cannot be billed here; returns true when it is blocked.</summary>
        public static bool BlockVatOrder(Window owner, DataGridView grid)
        {
            if (!R8Available || grid == null)
            {
                return false;
            }

            bool hasVat = false;
            for (int i = 0; i < grid.Rows.Count && !hasVat; i++)
            {
                object v = grid.Rows[i].Cells["VATPer"].Value;
                // Any positive rate in the VATPer cell marks the table as having VAT. A blank cell
                // or text that does not parse counts as no VAT. The loop stops at the first hit.
                hasVat = v != null && double.TryParse(Convert.ToString(v), NumberStyles.Any, CultureInfo.InvariantCulture, out double n) && n > 0;
            }

            // Items with another tax besides GST (cess) are looked for only when no VAT rate was found.
            if (!hasVat && Taxes.HasS8 && grid.Columns.Contains("ID"))
            {
                var ids = new System.Collections.Generic.List<string>();
                for (int i = 0; i < grid.Rows.Count; i++)
                {
                    string t = Convert.ToString(grid.Rows[i].Cells["ID"].Value);
                    // Only whole-number IDs go into the IN list. This keeps the built SQL to
                    // digits and commas and skips rows with an empty ID.
                    if (int.TryParse(t, out _))
                    {
                        ids.Add(t);
                    }
                }
                // One count query over all the gathered detail IDs. Any row with a non-zero
                // OtherTaxAmt blocks the table.
                if (ids.Count > 0 && Convert.ToInt32(new ClsUtility().SelectParticular("tblTranDetail", "count(*)", "OtherTaxAmt<>0 and ID in (" + string.Join(",", ids) + ")").Rows[0][0]) > 0)
                {
                    MessageBox.Show(owner, "This table has items with a CESS (or another tax besides GST).\r\nBill it in SALE WITH TABLE: it charges, prints and records that tax.", "Items with cess", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }
            }

            if (!hasVat)
            {
                return false;
            }
            MessageBox.Show(owner, "This table has liquor (VAT) items.\r\nBill it in SALE WITH TABLE: it issues the VAT invoice and the GST bill separately.", "VAT items", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        public static string VatTin()
        {
            return Setting("VatTin");
        }

        /// <summary>
        /// Returns "" when the schema is below version 4, when the key is missing, when the value
        /// is null, or when the read fails. Callers cannot tell these cases apart.
        /// </summary>
        public static string Setting(string key)
        {
            if (!R8Available)
            {
                return "";
            }
            try
            {
                DataTable dt = new DataTable();
                OleDbCommand cmd = new OleDbCommand("select SettingValue from tblSettings where SettingKey=?", new ClsUtility().CON);
                cmd.Parameters.AddWithValue("@k", key);
                new OleDbDataAdapter(cmd).Fill(dt);
                return dt.Rows.Count == 0 ? "" : (Convert.ToString(dt.Rows[0][0]) ?? "");
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// An upsert: update first and insert only when no row matched. There is no R8Available
        /// check, so it needs tblSettings to exist and lets failures reach the caller.
        /// </summary>
        public static void SaveSetting(string key, string value)
        {
            OleDbConnection con = new ClsUtility().CON;
            con.Open();
            try
            {
                OleDbCommand upd = new OleDbCommand("update tblSettings set SettingValue=? where SettingKey=?", con);
                upd.Parameters.AddWithValue("@v", value);
                upd.Parameters.AddWithValue("@k", key);
                if (upd.ExecuteNonQuery() == 0)
                {
                    OleDbCommand ins = new OleDbCommand("insert into tblSettings (SettingKey, SettingValue) values (?, ?)", con);
                    ins.Parameters.AddWithValue("@k", key);
                    ins.Parameters.AddWithValue("@v", value);
                    ins.ExecuteNonQuery();
                }
            }
            finally
            {
                con.Close();
            }
        }

        // ------------------------------------------------------------------
        // The bill-request flag.
        // ------------------------------------------------------------------

        /// <summary>
        /// Marks the open order on a table as having asked for its bill, stamped now.
        /// </summary>
        public static void BillRequested(int tableId)
        {
            // A tableId of zero or less is treated as no table.
            if (tableId <= 0 || !S2Available)
            {
                return;
            }
            OleDbConnection con = new ClsUtility().CON;
            try
            {
                con.Open();
                // Runs on its own connection without a transaction, so it is committed straight away.
                OleDbCommand cmd = new OleDbCommand("update tblTranMaster set BillRequestedAt=? where TableIDNo=? and TranType=1 and TableStatus=0 and BillRequestedAt is null", con);
                cmd.Parameters.AddWithValue("@b", DateTime.Now);
                cmd.Parameters.AddWithValue("@t", tableId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception es)
            {
                Log("BillRequested", es);
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Logging must never throw from inside the hooks' catch blocks, so Trace failures are
        /// ignored too.
        /// </summary>
        private static void Log(string what, Exception ex)
        {
            try
            {
                Trace.WriteLine("RedesignHooks." + what + ": " + ex.Message);
            }
            catch
            {
            }
        }
    }
}
