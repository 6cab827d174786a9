using System.Data;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

/// <summary>
/// Combo meals. A combo is a menu item (tblItem, ItemKind=COMBO) made of other items.
/// At billing the line's revenue is split across the components, which carry their
/// own stock. The bill line stays as rung.
/// </summary>
public static class Combos
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    static bool _available;
    /// <summary>True once the database schema is at version 12 or later.</summary>
    public static bool Available
    {
        get
        {
            // Only a positive result is cached; a failed or older-schema check is repeated on
            // every read, so the flag turns true once the update has run without a restart.
            if (_available) return true;
            // Any error, such as the version table not existing yet, counts as not available.
            try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 12; }
            catch { _available = false; }
            return _available;
        }
    }

    // -------- the definition ------------------------------------------------

    public static bool IsCombo(int itemId) => Available &&
        Db.Str(Db.ReadScalar("SELECT ItemKind FROM tblItem WHERE ID=?", itemId)) == "COMBO";

    /// <summary>The combo items, for the master grid.</summary>
    public static List<(int Id, string Name, decimal Price)> ComboItems()
    {
        if (!Available) return [];
        return Db.Read("SELECT ID, ItemName, Rate FROM tblItem WHERE ItemKind='COMBO' " +
            "ORDER BY ItemName")
            .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Dec(r["Rate"]))).ToList();
    }

    public static ComboDef Load(int itemId) => Load(null, itemId);

    /// <summary>
    /// Inside a transaction the given connection is used so reads see uncommitted writes; without
    /// one the shared reader is used.
    /// </summary>
    static Func<string, object[], DataTable> Reader(Db? db) =>
        (sql, args) => db is { } d ? d.Query(sql, args) : Db.Read(sql, args);

    static ComboDef Load(Db? db, int itemId)
    {
        var read = Reader(db);
        var item = read("SELECT ItemName, Rate FROM tblItem WHERE ID=?", [itemId]).Rows.Cast<DataRow>().FirstOrDefault()
            ?? throw new InventoryException("The item does not exist.");
        var d = new ComboDef
        {
            ItemId = itemId,
            Name = Db.Str(item["ItemName"]),
            Price = Db.Dec(item["Rate"])
        };
        var h = read("SELECT * FROM tblCombo WHERE ItemID=?", [itemId]).Rows.Cast<DataRow>().FirstOrDefault();
        if (h is not null)
        {
            d.From = h["ValidFrom"] is DateTime from ? from : null;
            d.To = h["ValidTo"] is DateTime to ? to : null;
            var days = Db.Str(h["Days"]);
            // A stored day mask of the wrong length falls back to every day of the week.
            d.Days = days.Length == 7 ? days : "1111111";
            d.TimeFrom = Db.Str(h["TimeFrom"]);
            d.TimeTo = Db.Str(h["TimeTo"]);
        }
        d.Components = read(
                "SELECT C.*, I.ItemName, U.ItemName AS UpName, U.Rate AS UpRate " +
                "FROM (tblComboComponent C INNER JOIN tblItem I ON C.ComponentItemID=I.ID) " +
                "LEFT JOIN tblItem U ON C.UpgradeItemID=U.ID " +
                "WHERE C.ComboItemID=? ORDER BY C.[LineNo], C.ID", [itemId]).Rows.Cast<DataRow>()
            .Select(r => new ComboComponent(Db.Int(r["ComponentItemID"]), Db.Str(r["ItemName"]),
                Db.Dec(r["Qty"]), Db.Int(r["Optional"]) != 0, Db.Int(r["ChoiceGroup"]),
                Db.Int(r["UpgradeItemID"]), Db.Dec(r["StdPrice"]))
            {
                UpgradeName = Db.Str(r["UpName"]),
                UpgradePrice = Db.Dec(r["UpRate"])
            }).ToList();
        return d;
    }

    public static void Save(ComboDef d)
    {
        if (!Available) throw new InventoryException("The database has not been updated yet (update 12). Restart the RetailKey Dine service.");
        if (!Users.IsAdmin && !Sales.ApprovedThisAction) throw new InventoryException("Only the administrator can change a combo.");
        if (d.ItemId == 0) throw new InventoryException("Choose the menu item that is the combo (its name, price and tax are the combo's).");
        if (d.Components.Count < 2) throw new InventoryException("A combo has at least two components.");
        if (d.From is { } cf && d.To is { } ct && ct < cf) throw new InventoryException("The combo cannot end before it starts.");
        // Days is seven characters of '0' or '1', Monday first, with at least one day on.
        if (d.Days is null || d.Days.Length != 7 || d.Days.Any(ch => ch is not ('0' or '1')) || !d.Days.Contains('1'))
            throw new InventoryException("Choose at least one day of the week.");
        foreach (var t in new[] { d.TimeFrom, d.TimeTo })
            if (!string.IsNullOrWhiteSpace(t) && !TimeSpan.TryParseExact(t.Trim(), @"hh\:mm", Inv, out _))
                throw new InventoryException($"\"{t}\" is not a time (HH:mm).");
        // A time window needs both ends; a blank pair means no time limit.
        if (string.IsNullOrWhiteSpace(d.TimeFrom) != string.IsNullOrWhiteSpace(d.TimeTo))
            throw new InventoryException("Give both times of the time window, or neither.");
        // A choice group needs two or more members; group 0 means a fixed component that is not an
        // alternative.
        foreach (var g in d.Components.Where(c => c.ChoiceGroup > 0).GroupBy(c => c.ChoiceGroup))
            if (g.Count() < 2)
                throw new InventoryException($"Choice group {g.Key} has one component only: alternatives need at least two (or set the group to 0).");

        Db.Run(db =>
        {
            var item = db.Query("SELECT ItemName, ItemKind, RawMaterial FROM tblItem WHERE ID=?", d.ItemId)
                .Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("The combo item does not exist.");
            if (Db.Int(item["RawMaterial"]) == 1) throw new InventoryException("A raw material cannot be a combo.");
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblRecipe WHERE MenuItemID=?", d.ItemId)) > 0)
                throw new InventoryException(Db.Str(item["ItemName"]) +
                    " has a recipe: a combo takes its stock through its components. Remove the recipe first.");
            foreach (var c in d.Components)
            {
                // Self-reference and nested combos are refused so expansion never recurses.
                if (c.ComponentItemId == d.ItemId) throw new InventoryException("A combo cannot contain itself.");
                if (c.Qty <= 0) throw new InventoryException(c.Name + ": enter the quantity in one combo.");
                var comp = db.Query("SELECT ItemName, ItemKind FROM tblItem WHERE ID=?", c.ComponentItemId)
                    .Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("A component does not exist.");
                if (Db.Str(comp["ItemKind"]) == "COMBO")
                    throw new InventoryException(Db.Str(comp["ItemName"]) + " is a combo itself: a combo is made of items.");
                if (c.UpgradeItemId != 0 && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItem WHERE ID=?", c.UpgradeItemId)) == 0)
                    throw new InventoryException("The upgrade item does not exist.");
                if (c.StdPrice < 0) throw new InventoryException(c.Name + ": the standard price cannot be negative.");
            }
            // The description before and after the save goes into the audit entry; a new combo
            // shows as "(not a combo)" on the before side.
            var was = Describe(Load(db, d.ItemId));
            db.Exec("UPDATE tblItem SET ItemKind='COMBO' WHERE ID=?", d.ItemId);
            // The header and component rows are replaced wholesale rather than updated, inside the
            // same transaction.
            db.Exec("DELETE FROM tblCombo WHERE ItemID=?", d.ItemId);
            db.Exec("INSERT INTO tblCombo (ItemID, ValidFrom, ValidTo, Days, TimeFrom, TimeTo, UpdatedAt, UpdatedBy) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                d.ItemId, (object?)d.From?.Date ?? DBNull.Value, (object?)d.To?.Date ?? DBNull.Value, d.Days,
                (d.TimeFrom ?? "").Trim(), (d.TimeTo ?? "").Trim(), DateTime.Now, ClsUtility.UserName ?? "");
            db.Exec("DELETE FROM tblComboComponent WHERE ComboItemID=?", d.ItemId);
            var line = 0;
            foreach (var c in d.Components)
                db.Exec("INSERT INTO tblComboComponent (ComboItemID, [LineNo], ComponentItemID, Qty, [Optional], ChoiceGroup, UpgradeItemID, StdPrice) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                    d.ItemId, ++line, c.ComponentItemId, (double)c.Qty, c.Optional ? 1 : 0, c.ChoiceGroup, c.UpgradeItemId, c.StdPrice);
            var now = Describe(Load(db, d.ItemId));
            Stock.Audit(db, "COMBO SAVED", "ITEM", d.ItemId, $"{Db.Str(item["ItemName"])}: {was} -> {now}");
        });
    }

    static string Describe(ComboDef d) => d.Components.Count == 0 ? "(not a combo)"
        : string.Join(" + ", d.Components.Select(c => $"{c.Qty:0.###} {c.Name}{(c.Optional ? " (optional)" : "")}" +
            (c.ChoiceGroup > 0 ? $" [choice {c.ChoiceGroup}]" : "")));

    /// <summary>
    /// Why the combo is not on offer at the given time, or null when it is (or when the
    /// item is not a combo). Checks the components, the validity dates, the weekdays and
    /// the time window. The time is passed in so the checks can be tested away from Now.
    /// </summary>
    public static string? WhyNotOffered(int itemId, DateTime now)
    {
        if (!IsCombo(itemId)) return null;
        var d = Load(itemId);
        if (d.Components.Count == 0) return d.Name + " has no components yet (MASTER > COMBOS).";
        if (d.From is { } from && now.Date < from.Date) return $"{d.Name} is offered from {from:dd/MM/yyyy}.";
        if (d.To is { } to && now.Date > to.Date) return $"{d.Name} was offered until {to:dd/MM/yyyy}.";
        // DayOfWeek has Sunday as 0; shifting by 6 mod 7 makes Monday 0 and Sunday 6, matching the
        // Days mask.
        var day = ((int)now.DayOfWeek + 6) % 7;          // Monday = 0
        if (d.Days[day] != '1') return $"{d.Name} is not offered on {now:dddd}.";
        // An unparsable stored time skips the window check instead of blocking the combo.
        if (d.TimeFrom != "" && TimeSpan.TryParseExact(d.TimeFrom, @"hh\:mm", Inv, out var f) &&
            TimeSpan.TryParseExact(d.TimeTo, @"hh\:mm", Inv, out var t))
        {
            var at = now.TimeOfDay;
            // From 22:00 to 02:00 has f greater than t, so 23:30 and 01:00 are inside and 12:00 is
            // not. Both ends are inclusive.
            var inside = f <= t ? at >= f && at <= t  // an ordinary lunch window
                                : at >= f || at <= t;  // a window across midnight
            if (!inside) return $"{d.Name} is offered between {d.TimeFrom} and {d.TimeTo}.";
        }
        return null;
    }

    public static bool Offered(int itemId)
    {
        try
        {
            // A combo is offered only when it is not an add-on or size and the kitchen also offers
            // it at this time.
            return WhyNotOffered(itemId, DateTime.Now) is null &&
                   !Modifiers.IsAddon(itemId) && !Variants.IsSize(itemId) &&
                   Kitchen.OfferedAt(itemId, DateTime.Now);
        }
        catch { return true; }
    }

    /// <summary>The default picks: every component outside a choice group, and the first member of each choice group.</summary>
    public static List<ComboPick> Defaults(ComboDef d) => d.Components
        .Where(c => c.ChoiceGroup == 0 || c == d.Components.First(x => x.ChoiceGroup == c.ChoiceGroup))
        .Select(c => new ComboPick(c.ComponentItemId, c.Qty)).ToList();

    // -------- stock check at order time -------------------------------------

    /// <summary>
    /// The stock on hand of a component, in the item's unit, or null when the item
    /// is neither a finished-stock item nor a raw material.
    /// </summary>
    public static decimal? OnHand(int itemId)
    {
        var item = Db.Read("SELECT StockMode, RawMaterial, ItemUnit FROM tblItem WHERE ID=?", itemId)
            .Rows.Cast<DataRow>().FirstOrDefault();
        if (item is null || (Db.Str(item["StockMode"]) != "FINISHED" && Db.Int(item["RawMaterial"]) != 1)) return null;
        var unit = Units.Find(Db.Str(item["ItemUnit"]));
        var bins = Db.Dec(Db.ReadScalar("SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", itemId));
        // Ledger quantities are divided by the unit factor only for a known unit; otherwise the
        // raw ledger sum is returned.
        return unit is { Known: true } ? Math.Round(bins / unit.Factor, 3) : bins;
    }

    /// <summary>
    /// Components whose stock runs out. <paramref name="alreadyInOrder"/> adds the
    /// quantity already on the ticket in front of the guest (an editable bill) to
    /// what this order asks for.
    /// </summary>
    public static List<string> Shortages(IEnumerable<ComboPick> picks,
        IDictionary<int, decimal>? alreadyInOrder = null)
    {
        var short_ = new List<string>();
        foreach (var g in picks.GroupBy(p => p.ComponentItemId))
        {
            var onHand = OnHand(g.Key);
            // Items with no tracked stock never count as short.
            if (onHand is null) continue;
            // Picks for the same component across units are summed before the comparison, together
            // with what is already on the ticket.
            var needed = g.Sum(p => p.Qty) + (alreadyInOrder != null && alreadyInOrder.TryGetValue(g.Key, out var b) ? b : 0);
            if (needed > onHand)
                short_.Add($"{Db.Str(Db.ReadScalar("SELECT ItemName FROM tblItem WHERE ID=?", g.Key))}: {onHand:0.###} in stock");
        }
        return short_;
    }

    // -------- the choices ---------------------------------------------------

    /// <summary>
    /// Saves the combo choices of one order inside the caller's transaction. Units are
    /// numbered per item, continuing from the highest number already saved for it.
    /// The dictionary is cleared afterwards.
    /// </summary>
    public static void SavePicks(OleDbConnection con, OleDbTransaction tran, int tranId,
        IDictionary<int, List<List<ComboPick>>>? picks)
    {
        if (!Available || picks is null || picks.Count == 0) return;
        foreach (var byLine in picks)
        {
            var c = new OleDbCommand("SELECT MAX(UnitNo) FROM tblComboPick WHERE TranID=? AND ItemID=?", con, tran);
            c.Parameters.AddWithValue("p0", tranId);
            c.Parameters.AddWithValue("p1", byLine.Key);
            // Numbering continues after the highest unit already saved for this item in the
            // transaction, so later saves append units instead of clashing. MAX over no rows gives
            // zero, so numbering starts at 1.
            var unitNo = Db.Int(c.ExecuteScalar());
            foreach (var unit in byLine.Value)
            {
                unitNo++;
                foreach (var p in unit)
                {
                    var w = new OleDbCommand("INSERT INTO tblComboPick (TranID, ItemID, UnitNo, ComponentItemID, Qty, CreatedAt) " +
                                             "VALUES (?, ?, ?, ?, ?, ?)", con, tran);
                    w.Parameters.AddWithValue("p0", tranId);
                    w.Parameters.AddWithValue("p1", byLine.Key);
                    w.Parameters.AddWithValue("p2", unitNo);
                    w.Parameters.AddWithValue("p3", p.ComponentItemId);
                    w.Parameters.AddWithValue("p4", (double)p.Qty);
                    w.Parameters.AddWithValue("p5", DateTime.Now);
                    w.ExecuteNonQuery();
                }
            }
        }
        // The caller's dictionary is emptied so the same picks are not written twice.
        picks.Clear();
    }

    internal static List<List<ComboPick>> PicksOf(Db db, int orderTranId, int comboItemId)
        => db.Query("SELECT UnitNo, ComponentItemID, Qty FROM tblComboPick WHERE TranID=? AND ItemID=? ORDER BY UnitNo, ID",
                orderTranId, comboItemId).Rows.Cast<DataRow>()
            .GroupBy(r => Db.Int(r["UnitNo"])).OrderBy(g => g.Key)
            .Select(g => g.Select(r => new ComboPick(Db.Int(r["ComponentItemID"]), Db.Dec(r["Qty"]))).ToList())
            .ToList();

    // -------- expanding bill lines ------------------------------------------

    /// <summary>
    /// Expands a combo bill line into its components and records them in tblBillCombo.
    /// The line's revenue is split across the components by their standard price (or
    /// their item rate), the last component taking the rounding remainder. Returns the
    /// component quantities.
    /// </summary>
    /// <remarks>
    /// Each whole unit uses its saved picks in unit order, or the defaults when none were
    /// saved for it; a fractional remainder uses the defaults.
    /// </remarks>
    internal static Dictionary<int, decimal> Expand(Db db, string key, int tranId, DataRow line, Func<int, decimal> costOf)
    {
        var lineId = Db.Int(line["ID"]);
        var comboId = Db.Int(line["ItemID"]);
        var qty = Db.Dec(line["Qty"]);
        // Revenue is the line total after its discount, before rounding; it is rounded once for
        // the running remainder and per component for the shares.
        var revenue = Db.Dec(line["Qty"]) * Db.Dec(line["Rate"]) - Db.Dec(line["DiscountAmount"]);
        var def = Load(db, comboId);
        // A line that came from a kitchen order reads the picks saved with that order.
        var picksOf = tranId;
        // When the bill line came from a kitchen order, the picks were saved under that order's
        // transaction, so they are read from there instead of from the bill's own transaction.
        if (line.Table.Columns.Contains("KotID") && Db.Int(line["KotID"]) > 0 &&
            Db.Int(db.Scalar("SELECT TranID FROM tblTranDetail WHERE ID=?", Db.Int(line["KotID"]))) is var kot && kot > 0)
            picksOf = kot;
        var units = PicksOf(db, picksOf, comboId);
        var lines = new Dictionary<int, decimal>();
        var whole = (int)Math.Floor(qty);
        // Saved units are used in unit order; units beyond those saved take the defaults.
        for (var u = 0; u < whole; u++)
            foreach (var p in u < units.Count ? units[u] : Defaults(def))
                lines[p.ComponentItemId] = (lines.TryGetValue(p.ComponentItemId, out var v) ? v : 0) + p.Qty;
        if (qty - whole > 0)
            foreach (var p in Defaults(def))
                lines[p.ComponentItemId] = (lines.TryGetValue(p.ComponentItemId, out var v) ? v : 0) + p.Qty * (qty - whole);

        // A component's standard price is the basis only when it is above zero; otherwise its
        // current item rate is used. A component picked but not in the definition (no match) also
        // falls back to the item rate.
        decimal basisOf(int item) => def.Components.FirstOrDefault(x => x.ComponentItemId == item)?.StdPrice is { } s && s > 0
            ? s : Db.Dec(db.Scalar("SELECT Rate FROM tblItem WHERE ID=?", item));
        decimal basis(KeyValuePair<int, decimal> kv) => basisOf(kv.Key) * kv.Value;
        var sum = lines.Sum(basis);
        var left = Math.Round(revenue, 2, MidpointRounding.AwayFromZero);
        var i = 0;
        // Components are handled in item id order so the one that absorbs the remainder does not
        // depend on dictionary order.
        foreach (var kv in lines.OrderBy(kv => kv.Key))
        {
            var item = kv.Key;
            // The last component takes whatever is left of the rounded revenue, so the recorded
            // revenues always add up exactly to the line's revenue. Example: 10.00 split over
            // three equal bases gives 3.33, 3.33, then 3.34.
            var value = ++i == lines.Count ? left
                : (sum == 0 ? 0 : Math.Round(revenue * basisOf(item) * kv.Value / sum, 2, MidpointRounding.AwayFromZero));
            left -= value;
            var model = Db.Str(db.Scalar("SELECT IIF(RawMaterial=1, 'RAW', IIF(StockMode='FINISHED', 'FINISHED', 'RECIPE')) FROM tblItem WHERE ID=?", item));
            db.Exec("INSERT INTO tblBillCombo (BillKey, TranID, DetailID, ComboItemID, ComponentItemID, Qty, Revenue, Cost, Model, Token) " +
                    "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                key, tranId, lineId, comboId, item, (double)kv.Value, value,
                Math.Round(costOf(item) * kv.Value, 2, MidpointRounding.AwayFromZero), model, $"BC|{key}|{lineId}|{item}");
        }
        return lines;
    }

    /// <summary>
    /// What a combo line is made of: one tuple per distinct component, summed across
    /// units. Any failure returns an empty list, so a combo line is never the reason a
    /// screen fails to refresh.
    /// </summary>
    public static List<(string Name, decimal Qty)> Contents(
        int detailId, int orderTranId, int comboItemId, decimal qty, bool lastUnits = false)
    {
        var lines = new List<(string Name, decimal Qty)>();
        try
        {
            if (!Available || !IsCombo(comboItemId)) return lines;
            // A billed line: the components recorded at billing are used.
            if (detailId > 0)
            {
                // Once a line is billed, the components recorded at billing take precedence over
                // picks and defaults.
                var clogged = Db.Read("SELECT I.ItemName, B.Qty FROM tblBillCombo B, tblItem I " +
                    "WHERE B.ComponentItemID=I.ID AND B.DetailID=? ORDER BY B.ID", detailId);
                if (clogged.Rows.Count > 0) return clogged.Rows.Cast<DataRow>()
                    .Select(r => (Db.Str(r["ItemName"]), Db.Dec(r["Qty"]))).ToList();
            }

            var def = Load(comboItemId);
            // Saved picks first, the defaults for the rest. The number of units is the
            // line's quantity rounded up; lastUnits takes the last saved units instead
            // of the first.
            var units = Db.Read("SELECT UnitNo, ComponentItemID, Qty FROM tblComboPick WHERE TranID=? AND ItemID=? ORDER BY UnitNo, ID",
                    orderTranId, comboItemId).Rows.Cast<DataRow>()
                .GroupBy(r => Db.Int(r["UnitNo"])).OrderBy(g => g.Key)
                .Select(g => g.Select(r => new ComboPick(Db.Int(r["ComponentItemID"]), Db.Dec(r["Qty"]))).ToList())
                .ToList();
            // A part unit counts as a whole one here, e.g. qty 1.5 lists two units, unlike Expand,
            // which scales the part unit.
            var need = (int)Math.Ceiling(qty);
            // With lastUnits, the most recently saved units are taken, e.g. five saved and need 2
            // gives units four and five.
            var units2 = (lastUnits ? units.Skip(Math.Max(0, units.Count - need)) : units.Take(need)).ToList();
            while (units2.Count < need) units2.Add(Defaults(def));
            var names = def.Components.GroupBy(c => c.ComponentItemId)
                .ToDictionary(g => g.Key, g => g.First().Name);
            return units2.SelectMany(u => u)
                .GroupBy(p => p.ComponentItemId).Select(g => (
                    names.TryGetValue(g.Key, out var n) ? n : Db.Str(Db.ReadScalar("SELECT ItemName FROM tblItem WHERE ID=?", g.Key)),
                    g.Sum(p => p.Qty))).ToList();
        }
        catch { return lines; }
    }

    /// <summary>The components recorded for a billed line: component item → quantity, or null when none.</summary>
    internal static Dictionary<int, decimal>? SoldWith(Db db, int detailId)
    {
        if (!Available) return null;
        var lines = db.Query("SELECT ComponentItemID, Qty FROM tblBillCombo WHERE DetailID=?", detailId);
        // Null rather than an empty dictionary marks a line with no recorded components.
        return lines.Rows.Count == 0 ? null
            : lines.Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["ComponentItemID"]), r => Db.Dec(r["Qty"]));
    }
}
