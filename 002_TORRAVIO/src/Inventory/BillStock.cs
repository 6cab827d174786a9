/*
 * Posts raw-material stock for saved bills of TranType 2, 3 or 4 as SALE rows in tblStockLedger,
 * and writes matching SALE REVERSAL rows when a bill disappears or is edited. Sync is the entry
 * point: under a lock it runs Post for each unlogged bill, oldest first, each inside its own
 * Db.Run call, then runs Reverse for logged bills whose key no longer matches any master row, then
 * calls Sales.Sync. Post inserts the tblBillStock key first, so a duplicate-key failure means the
 * bill was already taken. Rebook runs inside the caller's bill-edit transaction and stamps the
 * tokens it reverses so they are never put back twice.
 */
using System.Globalization;
using System.Windows;
using TORRAVIO.Data;
using System.Data;
namespace TORRAVIO.Inventory;

/// <summary>Takes raw-material stock for saved sales, refunds and damage entries, and puts it
/// back when a bill is deleted or edited. tblBillStock holds one row per bill whose stock has
/// been taken (BillKey = id & "|" & BillNo), so running the sync again never posts a bill twice.</summary>
public static class BillStock
{
    /// <summary>
    /// Serializes Sync within this process so two callers cannot pick up the same unlogged bills at
    /// once.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Test hook: when set and E2E.Active is true, the next SyncAfterBill clears the flag and skips
    /// posting, leaving the bill for a later Sync to pick up.
    /// </summary>
    internal static bool SimulateCrashAfterNextBill;
    public static bool Available
    {
        get
        {
            // Stock posting is on only from schema version 5; any failure reading the version
            // counts as unavailable.
            try { return Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 5; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Must produce the same text as the SQL expression CSTR(ID) &amp; '|' &amp; TRIM(...) in Sync.
    /// Example: id 42 with bill " A17 " gives "42|A17", and a null bill number gives "42|".
    /// </summary>
    static string Key(int id, string billNo) => id + "|" + (billNo ?? "").Trim();

    /// <summary>Posts the stock of every bill not yet in tblBillStock, oldest first, and
    /// reverses posted bills that no longer exist. Idempotent.</summary>
    public static SyncResult Sync()
    {
        SyncResult result = new();
        if (!Available) return result;
        lock (Gate)
        {
            // Bills whose ID is not above the StockStartTranID setting are never posted.
            int from = Db.Int(Db.ReadScalar(
                "SELECT SettingValue FROM tblSettings WHERE SettingKey='StockStartTranID'"));
            foreach (DataRow sale in Db.Read(
                "SELECT ID, BillNo, BillDate FROM tblTranMaster WHERE TranType IN (2,3,4) " +
                "AND ID>? AND (CSTR(ID) & '|' & TRIM(IIF(BillNo IS NULL,'',BillNo))) NOT " +
                "IN (SELECT BillKey FROM tblBillStock) ORDER BY ID", from).Rows)
            {
                // Only InventoryException is caught, so a bad recipe on one bill is recorded and
                // the loop goes on to the next bill; any other exception leaves Sync.
                try
                {
                    // Post returns false when the key was already logged, so Posted counts only
                    // bills taken in this run.
                    if (Post(Db.Int(sale["ID"]), Db.Str(sale["BillNo"]),
                             Convert.ToDateTime(sale["BillDate"]), result))
                        result.Posted++;
                }
                catch (InventoryException ex)
                {
                    result.Errors.Add("Bill " + Db.Str(sale["BillNo"]) + ": " + ex.Message);
                }
            }
            // Reversal pass: logged, unreversed keys with no matching master row, either because
            // the bill was deleted or because its ID or bill number changed.
            foreach (DataRow gone in Db.Read(
                "SELECT BillKey, TranID, BillNo FROM tblBillStock WHERE ReversedAt IS NULL AND " +
                "BillKey NOT IN (SELECT CSTR(ID) & '|' & TRIM(IIF(BillNo IS NULL,'',BillNo)) " +
                "FROM tblTranMaster WHERE TranType IN (2,3,4))").Rows)
                if (Reverse(Db.Str(gone["BillKey"]), Db.Int(gone["TranID"]), Db.Str(gone["BillNo"])))
                    result.Reversed++;
        }

        // Runs outside the lock, and a failure here only adds an error message.
        try { Sales.Sync(); }
        catch (Exception ex) { result.Errors.Add("Customer / loyalty posting: " + ex.Message); }
        return result;
    }

    /// <summary>Runs the sync after a bill is saved and shows any shortages or errors.
    /// Stock never blocks the bill itself.</summary>
    public static void SyncAfterBill(Window owner = null)
    {
        if (SimulateCrashAfterNextBill && E2E.Active)
        {
            SimulateCrashAfterNextBill = false;
            Log("test: stock posting skipped after a bill (simulated power cut)");
            return;
        }
        SyncResult result;
        // A failed sync is only written to the log, so the caller's bill save is never affected.
        try { result = Sync(); }
        catch (Exception ex) { Log("stock sync failed: " + ex.Message); return; }

        List<string> notes = [];
        // Distinct because the same item can fall short on several bills in one run.
        if (result.Shortages.Count > 0)
            notes.Add("Stock is short (recorded below zero) for:\n" +
                string.Join("\n", result.Shortages.Distinct()));
        if (result.Errors.Count > 0)
            notes.Add("Stock could not be updated:\n" + string.Join("\n", result.Errors) +
                "\nCorrect the recipe; stock is updated as soon as it is valid.");
        if (notes.Count == 0) return;
        // Message box failures are swallowed so a stock notice can never break the caller.
        try
        {
            if (owner != null)
                MessageBox.Show(owner, string.Join("\n\n", notes), "Stock");
            else
                MessageBox.Show(string.Join("\n\n", notes), "Stock");
        }
        catch { }
    }

    /// <summary>Runs the sync and only logs a failure.</summary>
    public static void SyncQuietly()
    {
        try { Sync(); }
        catch (Exception ex) { Log("stock sync failed: " + ex.Message); }
    }

    static bool Post(int tranId, string billNo, DateTime billDate, SyncResult result)
    {
        string key = Key(tranId, billNo);
        // Units are loaded once per bill, before the transaction, and shared by every recipe and
        // item lookup below.
        List<Unit> units = Units.All();
        return Db.Run(db =>
        {
            // Claims the bill before any stock moves. A duplicate-key error, recognized by
            // IsDuplicate, means the bill is already logged, so Post returns false and writes no
            // ledger rows.
            try { db.Exec("INSERT INTO tblBillStock (BillKey, TranID, BillNo, PostedAt) VALUES (?, ?, ?, ?)",
                          key, tranId, billNo, DateTime.Now); }
            catch (Exception ex) when (IsDuplicate(ex)) { return false; }

            // need sums the base-unit quantity per stock item over every line of the bill, so each
            // item gets one ledger row; names keeps the name and unit for shortage messages.
            Dictionary<int, decimal> need = [];
            Dictionary<int, (string Name, Unit Unit)> names = [];
            // Converts each ingredient's per-portion quantity from the recipe unit to the raw
            // item's stock unit, then to its base unit. An unknown unit throws InventoryException,
            // which fails the whole bill.
            List<(int Raw, decimal Per)> Recipe(int menuItem)
            {
                List<(int Raw, decimal Per)> list = [];
                foreach (DataRow r in db.Query(
                    "SELECT R.RawItemID, R.Qty, R.Unit, I.ItemName, I.ItemUnit FROM tblRecipe R, tblItem I " +
                    "WHERE R.RawItemID=I.ID AND R.MenuItemID=?", menuItem).Rows)
                {
                    int raw = Db.Int(r["RawItemID"]);
                    string name = Db.Str(r["ItemName"]);
                    Unit unit = Units.Find(units, Db.Str(r["ItemUnit"]));
                    Unit recipeUnit = Units.Find(units, Db.Str(r["Unit"]));
                    if (unit == null || !unit.Known)
                        throw new InventoryException(name + " has no valid stock unit.");
                    if (recipeUnit == null)
                        throw new InventoryException("the recipe unit of " + name + " (\"" + Db.Str(r["Unit"]) + "\") does not exist.");
                    list.Add((raw, Units.ToBase(Units.Convert(Db.Dec(r["Qty"]), recipeUnit, unit), unit)));
                    names[raw] = (name, unit);
                }
                return list;
            }
            (int SId, decimal Qty) Ingredient(int item, decimal qty)
            {
                // Returns (0, 0) when the item should be expanded through its recipe, and the
                // item's own id and base quantity when it is stocked directly. Without combos
                // support the result is always (0, 0).
                if (!Combos.Available) return (0, 0);
                DataRow row = db.Query("SELECT ItemName, ItemUnit, RawMaterial, StockMode FROM tblItem WHERE ID=?", item)
                    .Rows.Cast<DataRow>().FirstOrDefault();
                // && binds tighter than ||, so the item is stocked directly only when it exists
                // and is either a raw material or has StockMode FINISHED.
                if (row == null || Db.Int(row["RawMaterial"]) != 1 && Db.Str(row["StockMode"]) != "FINISHED")
                    return (0, 0);
                Unit unit = Units.Find(units, Db.Str(row["ItemUnit"]));
                if (unit == null || !unit.Known)
                    throw new InventoryException(Db.Str(row["ItemName"]) + " has no valid stock unit.");
                names[item] = (Db.Str(row["ItemName"]), unit);
                return (item, Units.ToBase(qty, unit));
            }
            void Take(int item, decimal qty)
            {
                (int SId, decimal Qty) = Ingredient(item, qty);
                if (SId != 0) { need[item] = need.GetValueOrDefault(item) + Math.Round(Qty, 6); return; }
                foreach ((int Raw, decimal Per) in Recipe(item))
                {
                    // Each line is rounded to 6 places before it is added. Example: Per 0.0333333
                    // times qty 3 is 0.0999999, which rounds to 0.1.
                    need[Raw] = need.GetValueOrDefault(Raw) + Math.Round(Per * qty, 6);
                }
            }
            // Cost of one unit of an item at the current average rates, either directly or as the
            // sum over its recipe; passed as a callback to Combos.Expand.
            decimal Cost(int item)
            {
                (int SId, decimal Qty) = Ingredient(item, 1);
                if (SId != 0) return Qty * Stock.AverageRate(db, item);
                return Recipe(item).Sum(x => x.Per * Stock.AverageRate(db, x.Raw));
            }
            // Without combos, lines are summed per item first, so a net total of zero or below
            // (for example, a line cancelled by a negative line) takes nothing.
            if (!Combos.Available)
            {
                foreach (DataRow d in db.Query(
                    "SELECT ItemID, SUM(Qty) AS Q FROM tblTranDetail WHERE TranID=? " +
                    "GROUP BY ItemID", tranId).Rows)
                    if (Db.Dec(d["Q"]) > 0) Take(Db.Int(d["ItemID"]), Db.Dec(d["Q"]));
            }
            else
                foreach (DataRow d in db.Query(
                    "SELECT D.*, I.ItemKind FROM tblTranDetail D LEFT JOIN tblItem I ON D.ItemID=I.ID " +
                    "WHERE D.TranID=? ORDER BY D.ID", tranId).Rows)
                {
                    // With combos, each detail row is handled on its own, in ID order, because a
                    // combo line is expanded from its own row.
                    decimal q = Db.Dec(d["Qty"]);
                    if (q <= 0) continue;
                    if (Db.Str(d["ItemKind"]) == "COMBO")
                    {
                        // A combo line is broken into component items and quantities by
                        // Combos.Expand, and each one is taken like an ordinary line.
                        foreach (var (item, drawn) in Combos.Expand(db, key, tranId, d, Cost))
                            Take(item, drawn);
                        continue;
                    }
                    Take(Db.Int(d["ItemID"]), q);
                }
            foreach (var (item, qtyItem) in need)
            {
                // Valued at the item's average rate as it stands now, not at the bill date.
                decimal rate = Stock.AverageRate(db, item);
                // Rounded half away from zero. Example: 1.5 × 0.03 = 0.045 gives 0.05, and 2.5 ×
                // 12.345 = 30.8625 gives 30.86. The amount is stored negated.
                decimal amount = Math.Round(qtyItem * rate, 2, MidpointRounding.AwayFromZero);
                // The token SALE|key|item, for example "SALE|42|A17|7", has four parts, which is
                // the form that Reverse and Rebook look for.
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, " +
                        "QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'SALE', 'BILL', " +
                        "?, ?, 0, ?, ?, ?, ?, ?, '', ?)", item, billDate.Date, tranId, billNo,
                        qtyItem, (double)rate, -amount, ClsUtility.LoginAutoID, DateTime.Now,
                        "SALE|" + key + "|" + item);
                // Balance over all of the item's ledger rows, including the one just written. A
                // negative balance is reported, but posting still goes ahead.
                decimal left = Db.Dec(db.Scalar(
                    "SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", item));
                if (left < 0) result.Shortages.Add(
                    names[item].Name + ": " + Stock.ShowQty(left, names[item].Unit));
            }
            return true;
        });
    }

    /// <summary>Puts a deleted bill's stock back. The row is kept with ReversedAt set, so
    /// the bill is reversed only once.</summary>
    static bool Reverse(string key, int tranId, string billNo) => Db.Run(db =>
    {
        // Setting ReversedAt first, and going on only if exactly one row changed, makes the
        // reversal happen once. A bill that is already reversed returns false.
        if (db.Exec("UPDATE tblBillStock SET ReversedAt=? WHERE BillKey=? AND ReversedAt IS NULL",
                    DateTime.Now, key) != 1) return false;
        foreach (DataRow s in db.Query(
            "SELECT ItemID, QtyOut, Rate, Amount, Token FROM tblStockLedger WHERE Kind='SALE' " +
            "AND Token LIKE ?", "SALE|" + key + "|%").Rows)
        {
            // Only tokens still in their posted form (SALE|id|billNo|item) are put back.
            if (Db.Str(s["Token"]).Split('|').Length != 4) continue;
            // Mirrors the sale: the quantity comes back in, the amount is negated back to
            // positive, and the row is dated today rather than the bill date.
            db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, " +
                    "QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'SALE REVERSAL', " +
                    "'BILL', ?, ?, ?, 0, ?, ?, ?, ?, 'bill deleted', ?)",
                    Db.Int(s["ItemID"]), DateTime.Today, tranId, billNo,
                    Db.Dec(s["QtyOut"]), Convert.ToDouble(s["Rate"]), -Db.Dec(s["Amount"]),
                    ClsUtility.LoginAutoID, DateTime.Now, "SALEREV|" + key + "|" + Db.Int(s["ItemID"]));
        }
        Stock.Audit(db, "BILL STOCK REVERSED", "BILL", tranId,
            "Bill " + billNo + " deleted: its ingredients were put back");
        return true;
    });

    /// <summary>Inside the bill-edit transaction: puts back the stock this bill had taken.
    /// With <paramref name="repost"/> the log row is removed so the next sync posts the bill
    /// again; otherwise the row is marked reversed.</summary>
    internal static void Rebook(Db db, int tranId, string billNo, string why, bool repost = true)
    {
        if (!Available) return;
        string key = Key(tranId, billNo);
        // Tick count that makes this rebook's reversal tokens and stamped sale tokens unique.
        string stamp = DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture);
        // Nothing taken and unreversed: with repost, any reversed log row is deleted so the next
        // Sync posts the edited bill from scratch.
        if (db.Query("SELECT BillKey FROM tblBillStock WHERE BillKey=? AND ReversedAt IS NULL", key).Rows.Count == 0)
        {
            if (repost) db.Exec("DELETE FROM tblBillStock WHERE BillKey=?", key);
            return;
        }
        foreach (DataRow r in db.Query(
            "SELECT ID, ItemID, QtyOut, Rate, Amount, Token FROM tblStockLedger WHERE Kind='SALE' " +
            "AND Token LIKE ?", "SALE|" + key + "|%").Rows)
        {
            // Only tokens still in their posted form (SALE|id|billNo|item) are put back.
            if (Db.Str(r["Token"]).Split('|').Length != 4) continue;
            db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, " +
                    "QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'SALE REVERSAL', " +
                    "'BILL', ?, ?, ?, 0, ?, ?, ?, ?, ?, ?)", Db.Int(r["ItemID"]), DateTime.Today, tranId, billNo,
                    Db.Dec(r["QtyOut"]), Convert.ToDouble(r["Rate"]), -Db.Dec(r["Amount"]),
                    ClsUtility.LoginAutoID, DateTime.Now, why, "SALEREV|" + key + "|" +
                    Db.Int(r["ItemID"]) + "|" + stamp);
            // The appended stamp gives the sale token five parts, so a later Reverse or Rebook
            // skips it and never puts it back again.
            db.Exec("UPDATE tblStockLedger SET Token=? WHERE ID=?",
                    Db.Str(r["Token"]) + "|" + stamp, Db.Int(r["ID"]));
        }
        // Flags this bill's combo rows by negating their positive DetailID and adding the stamp to
        // their Token; rows that are already negative are left alone.
        if (repost && Combos.Available)
            db.Exec("UPDATE tblBillCombo SET DetailID=-DetailID, Token=Token & ? WHERE TranID=? AND DetailID>0",
                    "|" + stamp, tranId);
        // With repost, deleting the log row makes the next Sync post the bill again; otherwise
        // ReversedAt keeps the reversal pass of Sync from touching it.
        if (repost) db.Exec("DELETE FROM tblBillStock WHERE BillKey=?", key);
        else db.Exec("UPDATE tblBillStock SET ReversedAt=? WHERE BillKey=?", DateTime.Now, key);
        Stock.Audit(db, "BILL STOCK REVERSED", "BILL", tranId,
            "Bill " + billNo + " " + why + ": its ingredients were put back");
    }

    /// <summary>Writes an audit row for a deleted bill inside the caller's transaction.</summary>
    public static void AuditDeletion(
        Data.OleDbConnection con, Data.OleDbTransaction tran, int tranId, string reason = "")
    {
        // Runs on the caller's connection and transaction, so the audit row commits or rolls back
        // with the deletion. It reads the master row, so it must run before that row is deleted,
        // and it writes nothing if the row is missing.
        if (!Available) return;
        DataTable bill = new();
        Data.OleDbCommand cmd = new(
            "SELECT BillNo, BillDate, GrandTotal, TranType FROM tblTranMaster WHERE ID=?", con, tran);
        cmd.Parameters.AddWithValue("p0", tranId);
        new Data.OleDbDataAdapter(cmd).Fill(bill);
        if (bill.Rows.Count == 0) return;
        DataRow b = bill.Rows[0];
        Data.OleDbCommand ins = new(
            "INSERT INTO tblAuditLog ([At], UserID, UserName, [Action], RefType, RefID, Details) " +
            "VALUES (?, ?, ?, 'BILL DELETED', 'BILL', ?, ?)", con, tran);
        DateTime now = DateTime.Now;
        // Milliseconds are dropped; the time is kept only to the second.
        ins.Parameters.AddWithValue("p0", new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second));
        ins.Parameters.AddWithValue("p1", ClsUtility.LoginAutoID);
        ins.Parameters.AddWithValue("p2", ClsUtility.UserName ?? "");
        ins.Parameters.AddWithValue("p3", tranId);
        string dtls = "Bill " + Db.Str(b["BillNo"]) + " of " +
            Convert.ToDateTime(b["BillDate"]).ToString("dd/MM/yyyy") + ", total " +
            Db.Dec(b["GrandTotal"]).ToString("0.00") + ", type " + Db.Int(b["TranType"]) +
            (string.IsNullOrWhiteSpace(reason) ? "" : "; reason: " + reason.Trim());
        // Caps Details at 255 characters: 252 characters plus "..." is 255.
        ins.Parameters.AddWithValue("p4", dtls.Length > 255 ? dtls[..252] + "..." : dtls);
        ins.ExecuteNonQuery();
    }

    /// <summary>
    /// Detects a duplicate key from the exception message text, ignoring case, not from an error
    /// code.
    /// </summary>
    static bool IsDuplicate(Exception ex) =>
        ex.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0 ||
        ex.Message.IndexOf("primary key", StringComparison.OrdinalIgnoreCase) >= 0 ||
        ex.Message.IndexOf("would create duplicate values", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Appends a timestamped line to stock.log under local application data; any IO failure is
    /// swallowed.
    /// </summary>
    static void Log(string text)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TORRAVIO Restaurant", "Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "stock.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
        catch { }
    }
}
