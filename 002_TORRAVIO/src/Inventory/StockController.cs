using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

// The menu items a dearer UPDATE 12 database counts per batch: "Made in batches - sold from its
// own stock". They are still in the menu and sold from FINISHED STOCK counted in its own unit -
// static recipes and by-the-serving deduction stay as they are for every other item.

public static class Finished
{
    /// <summary>
    /// This is its own exception type, so a caller can tell "ask the administrator" apart from
    /// other refusals.
    /// </summary>
    public sealed class NeedsApproval : InventoryException
    {
        public NeedsApproval(string m) : base(m) { }
    }

    public static List<RawItem> Items()
    {
        // Before the database is updated, the list is empty rather than an error, so screens can
        // still open.
        if (!Combos.Available) { return new(); }
        return Db.Read("SELECT ID, ItemName, ItemUnit FROM tblItem WHERE StockMode='FINISHED' ORDER BY ItemName")
            .Rows.Cast<System.Data.DataRow>().Select(r => new RawItem(Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Str(r["ItemUnit"]))).ToList();
    }

    public static decimal ApprovalAbove()
    {
        if (!Combos.Available) { return 0; }
        decimal v;
        // If TryParse fails it leaves v at 0, which makes every costed entry need the
        // administrator.
        decimal.TryParse(Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='StockApprovalAbove'")),
            NumberStyles.Number, CultureInfo.InvariantCulture, out v);
        return v;
    }
    public static void SetApprovalAbove(decimal value)
    {
        if (!Users.IsAdmin) { throw new InventoryException("Only the administrator sets the approval limit."); }
        if (value < 0) { throw new InventoryException("The limit cannot be negative."); }
        Db.Run(db =>
        {
            // UPDATE first, then INSERT only when no row was changed, so the key exists once.
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='StockApprovalAbove'",
                value.ToString(CultureInfo.InvariantCulture)) == 0)
            {
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES ('StockApprovalAbove', ?)",
                    value.ToString(CultureInfo.InvariantCulture));
            }
            Stock.Audit(db, "APPROVAL LIMIT", "SETTING", 0, "production and wastage above " + Stock.Money(value) + " need the administrator");
        });
    }
    internal static void CheckApproval(decimal value, string what)
    {
        // Only the administrator, or an action already approved, skips the limit. Everyone else is
        // held to the stored value.
        if (Users.IsAdmin || Sales.ApprovedThisAction) { return; }
        decimal limit = ApprovalAbove();
        // The absolute value is compared, so negative amounts are limited too. With no setting, or
        // one that does not parse, the limit is 0 and any non-zero cost needs approval. With a
        // limit of 50, a cost of 50.00 passes and 50.01 is refused.
        if (Math.Abs(value) > limit)
        {
            throw new NeedsApproval(what + " is worth " + Stock.Money(Math.Abs(value)) + " - above " + Stock.Money(limit) + ": the administrator must approve it.");
        }
    }

    // Turning an item into, or back out of, a made-in-batches item. Adopters are checked
    // one by one and the reason said: several of this database's "dishes" were raw-material
    // ingredients on the till (G 12.0), so a blanket switch would be worse than no switch.
    public static void SetFinished(int itemId, bool finished, string unitName = "pcs")
    {
        if (!Combos.Available) { throw new InventoryException("The database has not been updated yet (update 12)."); }
        if (!Users.IsAdmin) { throw new InventoryException("Only the administrator changes how an item is stocked."); }
        Db.Run(db =>
        {
            System.Data.DataRow it = db.Query("SELECT ItemName, RawMaterial, ItemKind FROM tblItem WHERE ID=?", itemId).Rows.Cast<System.Data.DataRow>().FirstOrDefault()
                ?? throw new InventoryException("The item does not exist.");
            // Raw materials and combos have no recipe of their own to produce from, so only plain
            // dishes qualify.
            if (Db.Int(it["RawMaterial"]) == 1 || Db.Str(it["ItemKind"]) == "COMBO")
            {
                throw new InventoryException("Only a menu dish can be made in batches.");
            }
            // An item with no ledger rows gives NULL. Dec turns that into 0, so it counts as empty
            // stock.
            decimal onHand = Db.Dec(db.Scalar("SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", itemId));
            if (!finished && onHand != 0)
            {
                throw new InventoryException(Db.Str(it["ItemName"]) + " still has finished stock (" + onHand.ToString("0.###") + "): sell, waste or count it to 0 first.");
            }
            // A made-in-batches item is counted in its own unit ("16 pieces"): Stock History and
            // Sales reports must show that, not the conversion base it used to be stored in.
            Unit u = Units.Find(unitName);
            // The unit is checked only when switching on. Switching off never uses it.
            if (finished && (u == null || !u.Known)) { throw new InventoryException("Choose the unit the item is counted in (for example pcs)."); }
            // Switching back clears both columns to NULL, so the item is again read as made per
            // order.
            db.Exec("UPDATE tblItem SET StockMode=?, ItemUnit=? WHERE ID=?",
                finished ? "FINISHED" : (object)DBNull.Value, finished ? u.Name : (object)DBNull.Value, itemId);
            Stock.Audit(db, "STOCK MODE", "ITEM", itemId, Db.Str(it["ItemName"]) + ": " + (finished ? "made in batches, sold from finished stock (" + u.Name + ")" : "made per order by its recipe"));
        });
    }

    // Records that a batch of a made-in-batches item was made (12.3). Units hold here too: the qty is in the
    // item's own unit and is turned into base units for the stock, so 1 litre adds 1 000 ml.
    public static int Produce(int itemId, decimal qty, DateTime date, string batch, string note, string token)
    {
        if (!Combos.Available) { throw new InventoryException("The database has not been updated yet (update 12)."); }
        if (qty <= 0) { throw new InventoryException("Enter the quantity made."); }
        // Only the day is compared, so any time today is accepted.
        if (date.Date > DateTime.Today) { throw new InventoryException("The date cannot be in the future."); }
        if (string.IsNullOrEmpty(token)) { throw new InventoryException("The entry has no token."); }

        RawItem item = Items().FirstOrDefault(i => i.Id == itemId) ?? throw new InventoryException("Choose an item made in batches (STOCK > PRODUCTION > made in batches).");
        var units = Units.All();
        Unit unit = Units.Find(units, item.UnitName) ?? throw new InventoryException(item.Name + " has no unit.");
        var recipe = Stock.Recipe(itemId);   // 11.B / 12.B: static recipe - production takes the ingredients WITHOUT portions
        if (recipe.Count == 0) { throw new InventoryException(item.Name + " has no recipe: production takes its ingredients by the recipe."); }

        return Db.Run(db =>
        {
            // This token check runs inside the transaction before anything is written, so saving
            // the same window twice adds no second production.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblProduction WHERE Token=?", token)) > 0) { throw new InventoryException("This production has already been saved."); }
            // Each ingredient at its average rate, counted on the date made (the cost is worked
            // out where the stock rows are written, and is not known before then).
            var lines = new List<(int Raw, decimal Base, decimal Rate)>();
            foreach (RecipeLine r in recipe)
            {
                Unit ingUnit = Units.Find(units, Db.Str(db.Scalar("SELECT ItemUnit FROM tblItem WHERE ID=?", r.RawItemId)));
                Unit ru = Units.Find(units, r.Unit);
                if (ingUnit == null || !ingUnit.Known || ru == null) { throw new InventoryException("The recipe line " + r.RawName + " has no valid unit."); }
                // Stored to 6 places: a 7.5 g portion of 1 200 g salt is 0,00625 base units
                // and to 3 places it became 0,006 - a 17% loss.
                decimal baseQty = Math.Round(Units.ToBase(Units.Convert(r.Qty, ru, ingUnit), ingUnit) * qty, 6);
                lines.Add((r.RawItemId, baseQty, Stock.AverageRate(db, r.RawItemId)));
            }
            // The cost and the approval are worked out HERE, from the rates now in the database, not from the
            // amount shown: while the window was open somebody else's wastage can move either up or down, and
            // a rate of a minute or two ago is what the stock rows are written at below (12.4, review B2).
            decimal cost = Math.Round(lines.Sum(u => u.Base * u.Rate), 2, MidpointRounding.AwayFromZero);
            CheckApproval(cost, "Production of " + qty.ToString("0.###") + " " + item.Name);
            // The finished item goes into stock in base units of its own unit, while Qty in
            // tblProduction keeps the quantity as entered.
            decimal baseOut = Units.ToBase(qty, unit);

            db.Exec("INSERT INTO tblProduction (ItemID, Qty, ProdDate, Batch, [Note], [Value], Status, UserName, CreatedAt, Token)" +
                " VALUES (?, ?, ?, ?, ?, ?, 'POSTED', ?, ?, ?)",
                itemId, (double)qty, date.Date, (batch ?? "").Trim(), (note ?? "").Trim(), cost, ClsUtility.UserName ?? "", DateTime.Now, token);
            // This must follow the INSERT directly on the same connection, or @@IDENTITY would
            // return another row's id.
            int id = db.LastId();
            foreach (var u in lines)
            {
                // Ingredients leave as QtyOut with a negative Amount. The token "PRD|id|raw id" is
                // what the cancel looks up later.
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount,"
                    + " UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'PRODUCTION USE', 'PROD', ?, ?, 0, ?, ?, ?, ?, ?, ?, ?)",
                    u.Raw, date.Date, id, "PRD" + id, u.Base, (double)u.Rate,
                    -Math.Round(u.Base * u.Rate, 2, MidpointRounding.AwayFromZero), ClsUtility.LoginAutoID, DateTime.Now, item.Name + " x " + qty.ToString("0.###"), "PRD|" + id + "|" + u.Raw);
            }
            // The guard keeps the division from failing when the unit converts the quantity to 0
            // base units. In that case the PRODUCED row gets a rate of 0 but still carries the
            // full cost.
            decimal unitCost = baseOut == 0 ? 0 : cost / baseOut;
            db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount,"
                + " UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'PRODUCED', 'PROD', ?, ?, ?, 0, ?, ?, ?, ?, ?, ?)",
                itemId, date.Date, id, "PRD" + id, baseOut, (double)unitCost, cost, ClsUtility.LoginAutoID, DateTime.Now, (batch ?? "").Trim(), "PRD|" + id + "|" + itemId);
            Stock.Audit(db, "PRODUCTION", "PROD", id, qty.ToString("0.###") + " " + unit.Name + " " + item.Name + " made (" + Stock.Money(cost) + ")" + ((batch ?? "") != "" ? ", batch " + batch.Trim() : ""));
            return id;
        });
    }

    // Cancelling a production reverses its stock rows (12.0 cancels an entry by a counter-entry too). It is
    // refused, rather than driving the balance negative, when part of the batch has already been sold or wasted.
    public static void CancelProduction(int id, string reason)
    {
        // An action already approved may cancel too, not just the administrator.
        if (!Users.IsAdmin && !Sales.ApprovedThisAction) { throw new InventoryException("Only the administrator can cancel a production."); }
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) { throw new InventoryException("Give the reason."); }
        Db.Run(db =>
        {
            System.Data.DataRow p = db.Query("SELECT * FROM tblProduction WHERE ID=?", id).Rows.Cast<System.Data.DataRow>().FirstOrDefault()
                ?? throw new InventoryException("The production does not exist.");
            if (Db.Str(p["Status"]) != "POSTED") { throw new InventoryException("This production has already been cancelled."); }
            int itemId = Db.Int(p["ItemID"]);
            // The check uses the item's whole balance, not this batch alone. If it has fallen
            // below what this production added, reversing the PRODUCED row would push the balance
            // negative, so the cancel is refused. Example: 16 made, 10 left gives "Only 10 of the
            // 16".
            decimal made = Db.Dec(db.Scalar("SELECT QtyIn FROM tblStockLedger WHERE Token=?", "PRD|" + id + "|" + itemId));
            decimal leftInStock = Db.Dec(db.Scalar("SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", itemId));
            if (leftInStock < made)
            {
                throw new InventoryException("Only " + leftInStock.ToString("0.###") + " of the " + made.ToString("0.###") + " made are still in stock: the rest was sold or wasted. Record wastage or a stock count instead.");
            }
            // The status is tested again in the WHERE clause. If another terminal cancelled the
            // production after it was read above, no row matches, the count is 0 and nothing is
            // reversed twice.
            if (db.Exec("UPDATE tblProduction SET Status='CANCELLED', CancelReason=?, CancelledAt=? WHERE ID=? AND Status='POSTED'", reason.Trim(), DateTime.Now, id) != 1)
            {
                throw new InventoryException("This production was changed meanwhile. Open it again.");   // G 5.13
            }
            // This picks up both the ingredient rows and the PRODUCED row of this production. Each
            // counter-entry swaps QtyIn and QtyOut and negates Amount. Its token starts with "X",
            // so it does not match "PRD|id|%" and is never picked up here again.
            foreach (System.Data.DataRow r in db.Query("SELECT * FROM tblStockLedger WHERE RefType='PROD' AND RefID=? AND Token LIKE ?", id, "PRD|" + id + "|%").Rows)
            {
                // Counter-entries are dated today rather than on the production date, so the stock
                // history of past days stays as it was.
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount,"
                    + " UserID, CreatedAt, [Note], Token) VALUES (?, ?, 'PRODUCTION CANCEL', 'PROD', ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    Db.Int(r["ItemID"]), DateTime.Today, id, "PRD" + id, Db.Dec(r["QtyOut"]), Db.Dec(r["QtyIn"]), Convert.ToDouble(r["Rate"]),
                    -Db.Dec(r["Amount"]), ClsUtility.LoginAutoID, DateTime.Now, reason.Trim(), "X" + Db.Str(r["Token"]));
            }
            Stock.Audit(db, "PRODUCTION CANCELLED", "PROD", id, "production " + id + " cancelled: " + reason.Trim());
        });
    }

    // The menu items made to order: not counted in batches, a current menu dish (never a combo).
    public static System.Collections.Generic.List<RawItem> MadeToOrderItems()
    {
        if (!Combos.Available) { return new(); }
        // Only visible dishes are listed. Raw materials, batch items and combos are left out,
        // matching the refusals in WasteMadeToOrder.
        return Db.Read("SELECT ID, ItemName, 'serving' AS U FROM tblItem"
            + " WHERE (RawMaterial=0 OR RawMaterial IS NULL) AND (StockMode IS NULL OR StockMode<>'FINISHED')"
            + " AND (ItemKind IS NULL OR ItemKind<>'COMBO') AND Visibility=1 ORDER BY ItemName")
            .Rows.Cast<System.Data.DataRow>().Select(r => new RawItem(Db.Int(r["ID"]), Db.Str(r["ItemName"]), "serving")).ToList();
    }

    public static decimal WasteMadeToOrder(int itemId, string kind, decimal qty, string reason, DateTime date, string token)
    {
        if (!Combos.Available) { throw new InventoryException("The database has not been updated yet (update 12)."); }
        // This is tested before the kind list, so a stock count always gets this explanation
        // rather than the generic one.
        if (kind == "STOCK COUNT") { throw new InventoryException("A dish made per order has no stock of its own to count: count its ingredients (raw materials), or make it a batch item."); }
        if (Array.IndexOf(Stock.AdjustKinds, kind) < 0) { throw new InventoryException("Choose the kind of entry."); }
        if (qty <= 0) { throw new InventoryException("Enter how many servings were wasted."); }
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) { throw new InventoryException("Give the reason (it is kept with the entry)."); }
        if (date.Date > DateTime.Today) { throw new InventoryException("The date cannot be in the future."); }
        System.Data.DataRow item = Db.Read("SELECT ItemName, ItemKind, StockMode, RawMaterial FROM tblItem WHERE ID=?", itemId).Rows.Cast<System.Data.DataRow>().FirstOrDefault() ?? throw new InventoryException("Choose the item.");
        string name = Db.Str(item["ItemName"]);
        if (Db.Str(item["ItemKind"]) == "COMBO") { throw new InventoryException(name + " is a combo: record the wastage of its components (each dish or item)."); }
        // Stocked items keep their own balance. Taking their recipe as well would count the
        // ingredients twice.
        if (Db.Str(item["StockMode"]) == "FINISHED" || Db.Int(item["RawMaterial"]) == 1) { throw new InventoryException(name + " is kept in stock: record it as a raw material or batch item."); }
        var recipe = Stock.Recipe(itemId);
        // Without a recipe the entry would write no rows, so it is refused rather than saved as
        // worth 0.
        if (recipe.Count == 0)
        {
            throw new InventoryException(name + " has no recipe, so its wastage would take nothing from stock. "
                + "Give it a recipe (MASTER > RECIPES), or make it a batch item (STOCK > PRODUCTION), then record the wastage.");
        }
        var units = Units.All();
        // The whole entry runs inside one transaction: the approval inside the transaction is not open window
        // (12.4, review B2), and a half-written recipe is read the same way as a recorded one (12.5).
        return Db.Run(db =>
        {
            // Waste rows carry "MW|token|raw id", so one row of any ingredient is enough to show
            // the entry was already saved.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblStockLedger WHERE Token LIKE ?", "MW|" + token + "|%")) > 0) { throw new InventoryException("This entry has already been saved."); }
            // 12.5: the approval is checked on the cost the lines are now going to carry - the same rates, and
            // not in the open window any more, so a wastage price change in another terminal cannot slip through (B2).
            var lines = new System.Collections.Generic.List<(int Raw, decimal Base, decimal Rate)>();
            foreach (RecipeLine r in recipe)
            {
                Unit ingUnit = Units.Find(units, Db.Str(db.Scalar("SELECT ItemUnit FROM tblItem WHERE ID=?", r.RawItemId)));
                Unit ru = Units.Find(units, r.Unit);
                if (ingUnit == null || !ingUnit.Known || ru == null) { throw new InventoryException("The recipe line " + r.RawName + " of " + name + " has no valid unit."); }
                // The line is worked out the same way as in production: the recipe qty is
                // converted into the ingredient's unit, then to base, then multiplied by servings
                // and kept to 6 places.
                lines.Add((r.RawItemId, Math.Round(Units.ToBase(Units.Convert(r.Qty, ru, ingUnit), ingUnit) * qty, 6), Stock.AverageRate(db, r.RawItemId)));
            }
            decimal cost = Math.Round(lines.Sum(u => u.Base * u.Rate), 2, MidpointRounding.AwayFromZero);
            CheckApproval(cost, kind + " of " + qty.ToString("0.###") + " " + name);
            foreach (var u in lines)
            {
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount,"
                    + " UserID, CreatedAt, [Note], Token) VALUES (?, ?, ?, 'MENUWASTE', ?, ?, 0, ?, ?, ?, ?, ?, ?, ?)",
                    u.Raw, date.Date, kind, itemId, name.Length > 50 ? name.Substring(0, 50) : name, u.Base, (double)u.Rate,
                    -Math.Round(u.Base * u.Rate, 2, MidpointRounding.AwayFromZero), ClsUtility.LoginAutoID, DateTime.Now,
                    ((qty.ToString("0.###") + " x " + name + ": " + reason.Trim()).Length > 255 ? (qty.ToString("0.###") + " x " + name + ": " + reason.Trim()).Substring(0, 255) : qty.ToString("0.###") + " x " + name + ": " + reason.Trim()),
                    "MW|" + token + "|" + u.Raw);
            }
            Stock.Audit(db, "MENU ITEM " + kind, "ITEM", itemId, qty.ToString("0.###") + " " + name + " (" + Stock.Money(cost) + ", recipe taken from stock); reason: " + reason.Trim());
            return cost;
        });
    }

    // ---------------------------------------------------------------- reports

    public static DataTable Productions(DateTime from, DateTime to)
    {
        if (!Combos.Available) { return new DataTable(); }
        return Db.Read("SELECT P.ID AS [_id], P.ProdDate AS [Date], I.ItemName AS [Item], P.Qty, I.ItemUnit AS [Unit], P.[Value], P.Batch, P.[Note],"
            + " P.Status, P.UserName AS [By], P.CreatedAt AS [Entered at] FROM tblProduction P, tblItem I WHERE P.ItemID=I.ID"
            + " AND P.ProdDate>=? AND P.ProdDate<?"
            + " ORDER BY P.ProdDate, P.ID", from.Date, to.Date.AddDays(1));
    }
}
/// <summary>A small reader/writer over the OleDb stock database, positional parameters.</summary>
internal sealed class Db : IDisposable
{
    private OleDbTransaction? _tran;
    private readonly OleDbConnection _con = new();

    public Db() { _con.Open(); }

    /// <summary>Run the work as one transaction (12.4): the stock rows and the document are all or nothing.</summary>
    public static T Run<T>(Func<Db, T> work)
    {
        using var db = new Db();
        db._tran = db._con.BeginTransaction();
        try
        {
            T result = work(db);
            db._tran.Commit();
            return result;
        }
        catch
        {
            // A failing rollback is swallowed so that the original exception is the one rethrown.
            try { db._tran.Rollback(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// This is the non-returning form, run through the same transaction path.
    /// </summary>
    public static void Run(Action<Db> work) => Run<object>(db => { work(db); return null; });

    public static DataTable Read(string sql, params object[] args)
    {
        using var db = new Db();
        return db.Query(sql, args);
    }

    public static object? ReadScalar(string sql, params object[] args)
    {
        using var db = new Db();
        return db.Scalar(sql, args);
    }

    public int Exec(string sql, params object[] args) => Command(sql, args).ExecuteNonQuery();
    public object? Scalar(string sql, params object[] args)
    {
        object? v = Command(sql, args).ExecuteScalar();
        // DBNull is turned into null so that the Dec, Int and Str helpers read an empty result as
        // 0 or "".
        return v == DBNull.Value ? null : v;
    }

    public DataTable Query(string sql, params object[] args)
    {
        var t = new DataTable();
        new OleDbDataAdapter(Command(sql, args)).Fill(t);
        return t;
    }

    public int LastId() => Convert.ToInt32(Scalar("SELECT @@IDENTITY"));

    private OleDbCommand Command(string sql, object?[] args)
    {
        var cmd = new OleDbCommand(sql, _con, _tran);
        // Positional parameters bind in the ORDER they are added - params are not
        // named - so the SQL says "?" and the values go in one by one.
        for (int i = 0; i < args.Length; i++) { cmd.Parameters.AddWithValue("p" + i, Value(args[i])); }
        return cmd;
    }

    /// <summary>
    /// Decimals are sent as double. DateTimes are cut to whole seconds (12:00:00.750 becomes
    /// 12:00:00). Bools are sent as 1 or 0.
    /// </summary>
    private static object Value(object? v) => v switch
    {
        null => DBNull.Value,
        decimal d => (double)d,
        DateTime dt => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second),
        bool b => b ? 1 : 0,
        _ => v
    };

    public void Dispose() => _con.Close();

    public static decimal Dec(object? v) => v == null || v == DBNull.Value ? 0 : Convert.ToDecimal(v);
    public static int Int(object? v) => v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
    /// <summary>
    /// Strings come back trimmed, so padded values compare equal to the literals used above.
    /// </summary>
    public static string Str(object? v) => v == null || v == DBNull.Value ? "" : Convert.ToString(v)!.Trim();
}
