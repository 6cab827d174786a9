using System.Data;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// The helper the older screens are written against: the signed-in user, a connection of the
    /// screen's own (CON), table reads, single statements, combo filling, key filters and the
    /// export of a grid to a spreadsheet file.
    /// </summary>
    public class ClsUtility
    {
        private static int UserAutoID;
        private static string UName;

        /// <summary>The signed-in login (tblUserLogin.UserAutoID); the administrator is 4.</summary>
        public static int LoginAutoID => UserAutoID;
        public static string UserName => UName;

        /// <summary>The screen's connection; commands on it need it open (Init, or Open when closed).</summary>
        public OleDbConnection CON { get; } = new OleDbConnection();

        private static string ExcelFile => Path.Combine(AppPaths.StartupPath, "Report", "Report.xls");

        public void Init()
        {
            if (CON.State == ConnectionState.Closed) CON.Open();
        }

        /// <summary>
        /// Signs in through the data gateway; on success the login, its name and the session token
        /// are kept for every later call.
        /// </summary>
        public bool Verifyuser(string user, string password)
        {
            Restaurant.Contracts.LoginResult r = GatewayClient.Call(g => g.VerifyLogin(user ?? "", password ?? ""));
            if (!r.Ok) return false;
            GatewayClient.SessionToken = r.SessionToken;
            UserAutoID = r.UserAutoID;
            UName = r.UserName;
            return true;
        }

        public string FixQuotes(string text) => (text ?? "").Replace("'", "''");

        public DataTable ExecQuery(string sql)
        {
            var table = new DataTable();
            new OleDbDataAdapter(sql, CON).Fill(table);
            return table;
        }

        public DataTable SelectParticular(string table, string columns, string where) =>
            ExecQuery("select " + columns + " from " + table + " where " + where);

        public DataTable sGetAllData(string table, string orderBy) =>
            ExecQuery("select * from " + table + " order by " + orderBy);

        /// <summary>False when the query finds a row, so a name or record in use is refused.</summary>
        public bool CheckExistName(string sql) => ExecQuery(sql).Rows.Count == 0;

        /// <summary>
        /// Runs one statement in a transaction of its own: "Successfull", or the error's message
        /// with nothing changed.
        /// </summary>
        public string MultipleTransactions(string sql)
        {
            bool opened = CON.State == ConnectionState.Closed;
            if (opened) CON.Open();
            OleDbTransaction tran = CON.BeginTransaction();
            try
            {
                new OleDbCommand(sql, CON, tran).ExecuteNonQuery();
                tran.Commit();
                return "Successfull";
            }
            catch (Exception e)
            {
                try { tran.Rollback(); } catch { }
                return e.Message;
            }
            finally
            {
                if (opened) CON.Close();
            }
        }

        public void FillComboBox(ComboBoxEx combo, OleDbConnection con, string sql, string display, string value)
        {
            var table = new DataTable();
            new OleDbDataAdapter(sql, con).Fill(table);
            combo.DisplayMember = display;
            combo.ValueMember = value;
            combo.DataSource = table;
        }

        /// <summary>The rows with a first entry carrying the prompt (value 0) in the given column.</summary>
        public void FillCombo(ComboBoxEx combo, string column, DataTable table, string prompt, string display, string value)
        {
            DataRow first = table.NewRow();
            first[column] = prompt;
            if (table.Columns.Contains(value) && table.Columns[value].DataType != typeof(string)) first[value] = 0;
            table.Rows.InsertAt(first, 0);
            combo.DisplayMember = display;
            combo.ValueMember = value;
            combo.DataSource = table;
        }

        /// <summary>The address of the SMS gateway set in MESSAGES, with the number and the text filled in.</summary>
        public string SMSAPI(string message, string mobile)
        {
            DataTable t = SelectParticular("tblSettings", "SettingValue", "SettingKey='MsgSmsUrl'");
            string url = t.Rows.Count > 0 ? Convert.ToString(t.Rows[0][0]) : "";
            if (!url.Contains("{mobile}") || !url.Contains("{text}"))
                throw new InvalidOperationException("No SMS gateway is set up (MESSAGES).");
            return url.Replace("{mobile}", Uri.EscapeDataString(mobile ?? "")).Replace("{text}", Uri.EscapeDataString(message ?? ""));
        }

        // Key filters: control keys (Backspace, Enter, Escape) always pass.
        public void digitonly(KeyPressEventArgs e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);

        public void NumericOnly(KeyPressEventArgs e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.';

        public void charonly(KeyPressEventArgs e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsLetter(e.KeyChar) && e.KeyChar != ' ';

        /// <summary>Digits and one decimal point, with at most two digits after it.</summary>
        public void DecimalAllowOnlyTwoDigitAfterDigit(KeyPressEventArgs e, object sender)
        {
            if (char.IsControl(e.KeyChar)) return;
            var box = sender as TextBox;
            string text = box == null ? "" : box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, e.KeyChar.ToString());
            int dot = text.IndexOf('.');
            e.Handled = !(char.IsDigit(e.KeyChar) || e.KeyChar == '.')
                || (dot >= 0 && (text.IndexOf('.', dot + 1) >= 0 || text.Length - dot - 1 > 2));
        }

        /// <summary>Makes the report folder and takes away the last report, so a fresh one can be written.</summary>
        public void CheckExcelExist()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExcelFile));
            if (File.Exists(ExcelFile)) File.Delete(ExcelFile);
        }

        /// <summary>
        /// Writes the grid's visible columns under the title as a table a spreadsheet program
        /// opens, and opens it.
        /// </summary>
        public static void DisplayExcelReport(DataGridView grid, string path, string title)
        {
            var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToList();
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">");
            html.Append("<tr><th colspan=\"").Append(Math.Max(1, cols.Count)).Append("\">").Append(WebUtility.HtmlEncode(title)).Append("</th></tr><tr>");
            foreach (var c in cols) html.Append("<th>").Append(WebUtility.HtmlEncode(c.HeaderText)).Append("</th>");
            html.Append("</tr>");
            for (int r = 0; r < grid.Rows.Count; r++)
            {
                if (grid.Rows[r].IsNewRow) continue;
                html.Append("<tr>");
                foreach (var c in cols)
                    html.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(grid.Rows[r].Cells[c.Index].FormattedValue))).Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table></body></html>");
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, html.ToString(), Encoding.UTF8);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
