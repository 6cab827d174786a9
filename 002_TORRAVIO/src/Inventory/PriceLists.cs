/*
 * Price lists give menu items a different rate on certain dates, weekdays and time windows. The
 * module reads the lists and their item rates from the database and picks the list that applies to
 * an item at a moment. It also saves lists with validation and an audit entry, marks sale lines
 * with the list they were sold at, and reports sales grouped by list. Most public entry points
 * first check the cached Available flag and then either return quietly or throw through Need.
 * Reading goes through All, and ListFor and RateFor apply AppliesAt to its result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

public static class PriceLists
{
    /// <summary>V16 is created when the application starts; until then there are no price lists.</summary>
    private static bool _available;
    public static bool Available
    {
        get
        {
            if (_available) return true;
            // Any failure, such as the version table not existing, counts as not available rather
            // than being thrown.
            try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 16; }
            catch { _available = false; }
            return _available;
        }
    }

    private static void Need()
    {
        // Used by Save and SalesByList, which must refuse to work rather than silently return
        // nothing as the reading methods do.
        if (!Available) throw new InventoryException("The database has not been updated yet (update 16). Restart the EvnoRix Dine service.");
    }

    /// <summary>
    /// With a Db instance the queries go through that instance, which lets Save read lists through
    /// the same db it is writing with; with null it falls back to the static Db.Read.
    /// </summary>
    private static Func<string, object[], DataTable> Reader(Db? db) =>
        (sql, args) => db == null ? Db.Read(sql, args) : db.Query(sql, args);

    // ---- reading ------------------------------------------------------------

    /// <summary>Every price list, with its prices; a database without the tables has none.</summary>
    public static List<PriceList> All()
    {
        return All(null);
    }

    private static List<PriceList> All(Db? db)
    {
        if (!Available) return new List<PriceList>();
        var read = Reader(db);
        // Lists come out highest priority first, then by name; the rule in ListFor sorts again, so
        // this order only matters to callers that display All().
        var lists = read("SELECT * FROM tblPriceList ORDER BY Priority DESC, ListName", new object[0]).Rows.Cast<DataRow>()
            .Select(r => new PriceList
            {
                Id = Db.Int(r["ID"]), Name = Db.Str(r["ListName"]),
                From = r["FromDate"] as DateTime?, To = r["ToDate"] as DateTime?,
                Days = Db.Str(r["Days"]), TimeFrom = Db.Str(r["TimeFrom"]), TimeTo = Db.Str(r["TimeTo"]),
                Priority = Db.Int(r["Priority"]), Active = Db.Int(r["Active"]) == 1
            }).ToList();
        // Each item row is attached to the list with the matching ID by a linear search; a row
        // whose list is not among the loaded lists is dropped by the null-conditional.
        foreach (DataRow r in read("SELECT ListID, ItemID, Rate FROM tblPriceListItem", new object[0]).Rows)
            lists.FirstOrDefault(l => l.Id == Db.Int(r["ListID"]))?.Prices.Add(Db.Int(r["ItemID"]), Db.Dec(r["Rate"]));
        return lists;
    }

    public static PriceList? Load(int id)
    {
        // Reads every list and its prices just to find one; returns null when no list has that id.
        return All().FirstOrDefault(l => l.Id == id);
    }

    // ---- the rule -----------------------------------------------------------

    private static TimeSpan? T(string? s) => TimeSpan.TryParseExact((s ?? "").Trim(), "hh\\:mm", Inv, out var t) ? t : null;

    /// <summary>Does the list cover this day and minute? Monday is position 0.</summary>
    public static bool AppliesAt(PriceList l, DateTime at)
    {
        if (!l.Active) return false;
        if (l.From.HasValue && at.Date < l.From.Value.Date) return false;
        if (l.To.HasValue && at.Date > l.To.Value.Date) return false;
        // DayOfWeek counts from Sunday = 0, so this shifts Monday to position 0: Sunday gives
        // (0+6)%7 = 6 and Monday gives (1+6)%7 = 0. With Days "1111100" a list covers Monday to
        // Friday.
        int day = ((int)at.DayOfWeek + 6) % 7;
        if (l.Days is null || l.Days.Length != 7 || l.Days[day] != '1') return false;
        TimeSpan? from = T(l.TimeFrom), to = T(l.TimeTo);
        // A list with no time window, or with a time that does not parse as hh:mm, applies all day
        // on its chosen days.
        if (from is null || to is null) return true;
        // The end time is exclusive: with 20:00 - 22:00, 21:59 applies and 22:00 does not. With
        // 20:00 - 00:30, both 23:00 and 00:15 apply and 12:00 does not.
        TimeSpan now = at.TimeOfDay;
        // A window that crosses midnight (20:00 - 00:30) is two halves.
        return from <= to ? now >= from && now < to : now >= from || now < to;
    }

    /// <summary>The active list for this item at this moment: the highest priority, then the shortest period.</summary>
    public static PriceList? ListFor(int itemId, DateTime at, List<PriceList>? lists = null)
    {
        // Ties on priority go to the list with the shorter dated span; a list open at either end
        // counts as infinitely long. Among equals the highest ID wins. Without a cached set it
        // reads every list from the database on each call.
        return (lists ?? All())
            .Where(l => l.Prices.ContainsKey(itemId) && AppliesAt(l, at))
            .OrderByDescending(l => l.Priority)
            .ThenBy(l => l.From.HasValue && l.To.HasValue ? (l.To.Value - l.From.Value).TotalDays : double.MaxValue)
            .ThenByDescending(l => l.Id)
            .FirstOrDefault();
    }

    /// <summary>The rate to sell at: the active list's rate, or the item master's.</summary>
    public static decimal RateFor(int itemId, decimal masterRate, DateTime? at = null)
    {
        // Any failure while reading or matching falls back to the master rate, so a price-list
        // problem never blocks a sale; a missing time means now.
        try { if (!Available) return masterRate; var l = ListFor(itemId, at ?? DateTime.Now); return l == null ? masterRate : l.Prices[itemId]; }
        catch { return masterRate; }
    }

    // ---- saving and deleting ------------------------------------------------

    public static int Save(PriceList l)
    {
        Need();
        // A non-administrator can still save when Sales.ApprovedThisAction reports an approval for
        // this action.
        if (!Users.IsAdmin && !Sales.ApprovedThisAction) throw new InventoryException("Only the administrator can change price lists.");
        l.Name = (l.Name ?? "").Trim();
        if (l.Name.Length == 0) throw new InventoryException("Give the price list a name (for example Diwali or Happy hour).");
        if (l.Name.Length > 60) throw new InventoryException("A price list name has at most 60 characters.");
        if (l.From.HasValue && l.To.HasValue && l.To.Value.Date < l.From.Value.Date) throw new InventoryException("The price list cannot end before it starts.");
        // Days must be exactly seven characters of 0 or 1 with at least one 1, the format
        // AppliesAt reads by position.
        if (l.Days is null || l.Days.Length != 7 || l.Days.Any(ch => ch != '0' && ch != '1') || !l.Days.Contains('1')) throw new InventoryException("Choose at least one day of the week.");
        foreach (string? nt in new[] { l.TimeFrom, l.TimeTo })
            if (!string.IsNullOrWhiteSpace(nt) && T(nt) is null) throw new InventoryException($"\"{nt}\" is not a time (HH:mm).");
        if (string.IsNullOrWhiteSpace(l.TimeFrom) != string.IsNullOrWhiteSpace(l.TimeTo)) throw new InventoryException("Give both times of the time window, or neither.");
        // Equal start and end times would make AppliesAt's test now >= from && now < to false at
        // every minute, so the list would never apply.
        if (!string.IsNullOrWhiteSpace(l.TimeFrom) && T(l.TimeFrom) == T(l.TimeTo)) throw new InventoryException("The time window starts and ends at the same time.");
        if (l.Prices is null || l.Prices.Count == 0) throw new InventoryException("Add at least one item with its price.");
        if (l.Prices.Any(p => p.Value <= 0)) throw new InventoryException("Every price must be more than 0.");
        // The name check, the item checks and all writes run on the one db that Db.Run passes in.
        return Db.Run(db =>
        {
            // The name comparison is case-insensitive and skips the list being saved, so renaming
            // a list to a different case of its own name is allowed.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPriceList WHERE UCASE(ListName)=? AND ID<>?",
                                 l.Name.ToUpperInvariant(), l.Id)) > 0)
                throw new InventoryException($"There is already a price list named {l.Name}.");
            foreach (int item in l.Prices.Keys)
            {
                // Each priced item must exist and must not be a raw material.
                var row = db.Query("SELECT ItemName, RawMaterial FROM tblItem WHERE ID=?", item).Rows.Cast<DataRow>().FirstOrDefault()
                          ?? throw new InventoryException("An item of the list does not exist.");
                if (Db.Int(row["RawMaterial"]) == 1) throw new InventoryException($"{Db.Str(row["ItemName"])} is a raw material: a price list prices menu items.");
            }

            // The old state is described before any write so the audit can show before -> after.
            string before = l.Id == 0 ? "(new)" : Describe(db, All(db).FirstOrDefault(x => x.Id == l.Id));
            int id = l.Id;
            if (id == 0)
            {
                db.Exec("INSERT INTO tblPriceList (ListName, FromDate, ToDate, Days, TimeFrom, TimeTo, Priority, Active, CreatedAt, UpdatedAt, UpdatedBy) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    l.Name, DbDate(l.From), DbDate(l.To), l.Days, (l.TimeFrom ?? "").Trim(), (l.TimeTo ?? "").Trim(),
                    l.Priority, l.Active != false ? 1 : 0, DateTime.Now, DateTime.Now, ClsUtility.UserName ?? "");
                // The new ID is read right after the insert and is needed for the item rows below.
                id = db.LastId();
            }
            else
            {
                int n = db.Exec("UPDATE tblPriceList SET ListName=?, FromDate=?, ToDate=?, Days=?, TimeFrom=?, TimeTo=?, Priority=?, Active=?, UpdatedAt=?, UpdatedBy=? WHERE ID=?",
                    l.Name, DbDate(l.From), DbDate(l.To), l.Days, (l.TimeFrom ?? "").Trim(), (l.TimeTo ?? "").Trim(),
                    l.Priority, l.Active != false ? 1 : 0, DateTime.Now, ClsUtility.UserName ?? "", id);
                // An update that touches no row means the list was deleted after it was loaded.
                if (n == 0) throw new InventoryException("That price list does not exist any more.");
            }
            // Item rates are replaced wholesale: every old row is deleted and the current Prices
            // re-inserted, so an item removed from the list disappears.
            db.Exec("DELETE FROM tblPriceListItem WHERE ListID=?", id);
            foreach (KeyValuePair<int, decimal> p in l.Prices)
                db.Exec("INSERT INTO tblPriceListItem (ListID, ItemID, Rate) VALUES (?, ?, ?)", id, p.Key, p.Value);
            Stock.Audit(db, "PRICE LIST SAVED", "PRICE LIST", id, $"{l.Name}: {before} -> {Describe(db, All(db).FirstOrDefault(x => x.Id == id))}");
            return id;
        });
    }

    private static string Describe(Db db, PriceList? l)
    {
        // Each priced item costs one name lookup; rates print with at most two decimals, so 120.50
        // shows as 120.5.
        return l == null ? "(none)" : $"{l.When}, priority {l.Priority}{(l.Active ? "" : ", off")}: " +
               string.Join(", ", l.Prices.Select(p => $"{Db.Str(db.Scalar("SELECT ItemName FROM tblItem WHERE ID=?", p.Key))} {p.Value:0.##}"));
    }

    // ---- stamping and copying ----------------------------------------------

    /// <summary>Records the list a line was sold at - but only when the price is the list's: a price typed by hand stays clean.</summary>
    public static void StampLines(OleDbConnection con, OleDbTransaction tran, int tranId)
    {
        if (!Available) return;                     // the schema is not there on an old install
        var lists = All();
        if (lists.Count == 0) return;               // no list configured: every price is clean
        // Only lines without a list yet are considered, so a line already stamped or copied from
        // its KOT keeps its list.
        var lines = new OleDbCommand("SELECT ID, ItemID, Rate FROM tblTranDetail WHERE TranID=? AND (PriceListID IS NULL OR PriceListID=0)", con, tran);
        lines.Parameters.AddWithValue("p0", tranId);
        var table = new DataTable();
        new OleDbDataAdapter(lines).Fill(table);
        foreach (DataRow r in table.Rows)
        {
            // The list is matched at the current time, not at the time the line was keyed.
            var l = ListFor(Db.Int(r["ItemID"]), DateTime.Now, lists);
            // A line is stamped only when its rate, rounded by Sales.R2, equals the list rate.
            // With a list rate of 150, a line at 150.00 is stamped, and one typed at 140 stays
            // without a list.
            if (l == null || Sales.R2(l.Prices[Db.Int(r["ItemID"])]) != Sales.R2(Db.Dec(r["Rate"]))) continue;
            var stamp = new OleDbCommand("UPDATE tblTranDetail SET PriceListID=? WHERE ID=?", con, tran);
            stamp.Parameters.AddWithValue("p0", l.Id);
            stamp.Parameters.AddWithValue("p1", Db.Int(r["ID"]));
            stamp.ExecuteNonQuery();
        }
    }

    /// <summary>A bill keeps the price list its KOT was printed at: a price change does not reprice food in the kitchen.</summary>
    public static void CopyFromKot(OleDbConnection con, OleDbTransaction tran, int billTranId)
    {
        if (!Available) return;                     // the schema is not there on an old install
        // Each bill line is joined to its KOT line through KotID; only KOT lines carrying a
        // positive list ID are copied, and the copy overwrites whatever list the bill line had.
        var lines = new OleDbCommand(
            "SELECT B.ID, K.PriceListID FROM tblTranDetail B INNER JOIN tblTranDetail K ON B.KotID=K.ID " +
            "WHERE B.TranID=? AND K.PriceListID>0", con, tran);
        lines.Parameters.AddWithValue("p0", billTranId);
        var table = new DataTable();
        new OleDbDataAdapter(lines).Fill(table);
        foreach (DataRow r in table.Rows)
        {
            var stamp = new OleDbCommand("UPDATE tblTranDetail SET PriceListID=? WHERE ID=?", con, tran);
            stamp.Parameters.AddWithValue("p0", Db.Int(r["PriceListID"]));
            stamp.Parameters.AddWithValue("p1", Db.Int(r["ID"]));
            stamp.ExecuteNonQuery();
        }
    }

    // ---- one report ---------------------------------------------------------

    /// <summary>Sales by item and by price list: what the period sold, and at which list the price had.</summary>
    public static Report SalesByList(DateTime from, DateTime to)
    {
        Need();
        var report = new Report { Title = "SALES BY PRICE LIST" };
        // The line carries its own list; a line keyed before the field existed takes its KOT's.
        var lines = Db.Read("SELECT B.PriceListID AS BL, K.PriceListID AS KL, I.ItemName, B.Qty, B.Rate, B.DiscountAmount FROM ((tblTranDetail B INNER JOIN tblTranMaster M ON B.TranID=M.ID) INNER JOIN tblItem I ON B.ItemID=I.ID) LEFT JOIN tblTranDetail K ON B.KotID=K.ID WHERE M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<?",
            from.Date, to.Date.AddDays(1)).Rows.Cast<DataRow>().ToList();
        // A line's own list wins when positive; otherwise its KOT's list is used, and key 0 is
        // reported as the item master price.
        int ListOf(DataRow r) => Db.Int(r["BL"]) > 0 ? Db.Int(r["BL"]) : Db.Int(r["KL"]);
        // A list deleted since the sale has no name here and is shown as "List" with its ID.
        var names = All().ToDictionary(l => l.Id, l => l.Name);
        var detail = new DataTable();
        detail.Columns.Add("Price list"); detail.Columns.Add("Item"); detail.Columns.Add("Quantity", typeof(decimal));
        detail.Columns.Add("Price", typeof(decimal)); detail.Columns.Add("Net sales", typeof(decimal));
        // Grouping includes the rate, so one item sold at two prices under the same list gives two
        // rows. Master-price rows sort last, and net is quantity times rate minus discount,
        // rounded after summing: 3 × 50 minus 10 gives 140.
        foreach (var g in lines.GroupBy(r => (ListOf(r), Db.Str(r["ItemName"]), Db.Dec(r["Rate"])))
                               .OrderBy(g => g.Key.Item1 == 0 ? 1 : 0).ThenBy(g => g.Key.Item1).ThenBy(g => g.Key.Item2))
            detail.Rows.Add(g.Key.Item1 == 0 ? "Item master price" : (names.TryGetValue(g.Key.Item1, out string? n) ? n : $"List {g.Key.Item1}"),
                            g.Key.Item2, g.Sum(r => Db.Dec(r["Qty"])), g.Key.Item3,
                            Sales.R2(g.Sum(r => Db.Dec(r["Qty"]) * Db.Dec(r["Rate"]) - Db.Dec(r["DiscountAmount"]))));
        // The same net sales, totalled per list, form the report's summary lines.
        foreach (var g in lines.GroupBy(ListOf).OrderBy(g => g.Key == 0 ? 1 : 0).ThenBy(g => g.Key))
            report.Add(g.Key == 0 ? "Item master price" : (names.TryGetValue(g.Key, out string? n) ? n : $"List {g.Key}"),
                       Sales.R2(g.Sum(r => Db.Dec(r["Qty"]) * Db.Dec(r["Rate"]) - Db.Dec(r["DiscountAmount"]))));
        report.Tables.Add(("Lines by price list", detail));
        return report;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A date as the database keeps it: the day alone, or null.</summary>
    internal static object DbDate(DateTime? d) => d.HasValue ? d.Value.Date : DBNull.Value;
}
