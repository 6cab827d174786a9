using System.Data;
using System.Globalization;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

/// <summary>
/// PREPARATION: a KOT's dishes arrive as lines on the Kitchen Display, routed to a station, and are
/// bumped from NEW through COOKING and READY to SERVED. Later courses may be held until they are fired.
///
/// Everything here is additive and asks the database first: an older database has no PREPARATION
/// tables, in which case this object answers "no display" and the caller behaves as it always did.
/// </summary>
public static class Kitchen
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static bool _available;

    public static bool Available
    {
        get
        {
            // Only a positive answer is cached; a failed or old check is asked again on the next
            // call, so an update to the database takes effect without a restart.
            if (_available) return true;
            // Older databases answer with an exception -> no.
            try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 20; }
            catch { _available = false; }
            return _available;
        }
    }

    private static void Need() { if (!Available) throw new InventoryException(
        "The database has not been updated yet (update 20). Restart the RetailKey Dine service."); }

    // ---------------------------------------------------------------------
    // Switches
    // ---------------------------------------------------------------------

    private static string Setting(string key, string dflt)
    {
        // A missing or empty setting returns the default, so hold-and-fire is on until someone
        // switches it off.
        try { var v = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key)); return v == "" ? dflt : v; }
        catch { return dflt; }
    }

    public static bool HoldAndFire => Setting("KdsHoldAndFire", "1") == "1";

    public static void SetHoldAndFire(bool on)
    {
        Need(); if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change this.");
        Db.Run(db =>
        {
            // The row is inserted only when the update touched nothing, because older databases
            // may lack the key.
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='KdsHoldAndFire'", on ? "1" : "0") == 0)
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES ('KdsHoldAndFire', ?)", on ? "1" : "0");
        });
    }

    // ---------------------------------------------------------------------
    // From a KOT to the display
    // ---------------------------------------------------------------------

    /// <summary>
    /// The express name of the station a dish goes to: its printer's name, because a printer named
    /// "Bar" is where the bar – and the bar's display – look. No routing means the main kitchen.
    /// </summary>
    public static string StationOfGroup(int groupId, Dictionary<int, string>? routes = null, Dictionary<string, string>? names = null)
    {
        try
        {
            routes ??= PrinterStore.Available ? PrinterStore.Routes() : new Dictionary<int, string>();
            names ??= PrinterStore.Available ? PrinterStore.All().ToDictionary(p => p.Id, p => p.Name) : new Dictionary<string, string>();
            // A group with no route, a route to a deleted printer, or a printer with an empty name
            // all fall back to "Kitchen".
            return routes.TryGetValue(groupId, out var id) && names.TryGetValue(id, out var n) && n != "" ? n : "Kitchen";
        }
        catch { return "Kitchen"; }
    }

    public static List<string> Stations()
    {
        var list = new List<string> { "Kitchen" };
        try
        {
            if (PrinterStore.Available)
            {
                var names = PrinterStore.All().ToDictionary(p => p.Id, p => p.Name);
                // Routes whose printer no longer exists are dropped. Several groups sharing one
                // printer are collapsed by Distinct below.
                list.AddRange(PrinterStore.Routes().Values.Where(names.ContainsKey).Select(id => names[id])); // only printers still there
            }
        }
        catch { /* the display degrades to one station */ }
        // "Kitchen" stays first even when a printer is also named "Kitchen", because Distinct
        // keeps the first occurrence.
        return list.Distinct().ToList();
    }

    /// <summary>
    /// Called by the KOT save with the transaction it is writing into: one line per KOT detail row
    /// not yet on the display. Courses and notes ride along; the lowest course fires, the rest hold.
    /// </summary>
    public static void OnKotSaved(OleDbConnection con, OleDbTransaction tran, int kotTranId, IDictionary<int, LineInfo> info)
    {
        if (!Available) return;
        // Rows already on the display for this KOT are skipped, so saving the same KOT again adds
        // only its new detail rows.
        var q = new OleDbCommand("SELECT D.ID, D.ItemID, D.Qty FROM tblTranDetail D WHERE D.TranID=? AND D.ID NOT IN (SELECT DetailID FROM tblKdsLine WHERE KotTranID=?)", con, tran);
        q.Parameters.AddWithValue("p0", kotTranId); q.Parameters.AddWithValue("p1", kotTranId);
        var rows = new DataTable(); new OleDbDataAdapter(q).Fill(rows);
        if (rows.Rows.Count == 0) return;

        var lines = rows.Rows.Cast<DataRow>()
            .Select(r => (Detail: Db.Int(r["ID"]), Item: Db.Int(r["ItemID"]), Qty: Db.Dec(r["Qty"]),
                          Info: info != null && info.TryGetValue(Db.Int(r["ItemID"]), out var li) ? li : new LineInfo(1, "")))
            .ToList();

        // The highest course already fired on this KOT fires, and so does anything below it; later
        // courses hold until the floor asks.
        var q2 = new OleDbCommand("SELECT MAX(Course) FROM tblKdsLine WHERE KotTranID=? AND Status<>'HELD'", con, tran);
        q2.Parameters.AddWithValue("p0", kotTranId);
        var activeCourse = Db.Int(q2.ExecuteScalar());
        // A zero from MAX means no line on this KOT has fired yet, so the earliest new course fires.
        // Example: an active course of 2 and new courses 1 and 3 fire course 1, so course 3 holds.
        var fire = activeCourse == 0 ? lines.Min(l => Math.Max(1, l.Info.Course)) : activeCourse;
        var hold = HoldAndFire;
        var now = DateTime.Now;

        Dictionary<int, string> routes;
        Dictionary<string, string> names;
        try
        {
            routes = PrinterStore.Available ? PrinterStore.Routes() : new Dictionary<int, string>();
            names = PrinterStore.Available ? PrinterStore.All().ToDictionary(p => p.Id, p => p.Name) : new Dictionary<string, string>();
        }
        catch { routes = new Dictionary<int, string>(); names = new Dictionary<string, string>(); }

        foreach (var l in lines)
        {
            var gq = new OleDbCommand("SELECT GroupID FROM tblItem WHERE ID=?", con, tran);
            gq.Parameters.AddWithValue("p0", l.Item);
            var station = StationOfGroup(Db.Int(gq.ExecuteScalar()), routes, names);
            // The course is clamped to 1..9 before storing, while the fire course above only lifts
            // its floor to 1, so a course above 9 is stored as 9 but still compared after
            // clamping.
            var course = Math.Max(1, Math.Min(9, l.Info.Course));
            // With hold-and-fire off, every line enters as NEW and fires at once, whatever its
            // course.
            var held = hold && course > fire;
            var ins = new OleDbCommand(
                "INSERT INTO tblKdsLine (KotTranID, DetailID, ItemID, Qty, Course, [Note], Station, Status, CreatedAt, FiredAt) " +
                "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", con, tran);
            ins.Parameters.AddWithValue("p0", kotTranId); ins.Parameters.AddWithValue("p1", l.Detail);
            ins.Parameters.AddWithValue("p2", l.Item); ins.Parameters.AddWithValue("p3", (double)l.Qty);
            ins.Parameters.AddWithValue("p4", course); ins.Parameters.AddWithValue("p5", (l.Info.Note ?? "").Trim());
            ins.Parameters.AddWithValue("p6", station); ins.Parameters.AddWithValue("p7", held ? "HELD" : "NEW");
            // A held line gets no FiredAt; Fire stamps it later, and KitchenTimes measures from
            // that stamp.
            ins.Parameters.AddWithValue("p8", now); ins.Parameters.AddWithValue("p9", held ? DBNull.Value : (object)now);
            ins.ExecuteNonQuery();
        }
    }

    /// <summary>The notes one kitchen line carries, for the printed ticket (same notes the screen shows).</summary>
    public static string NoteOf(int kotTranId, int itemId)
    {
        try
        {
            if (!Available) return "";
            // The same note on several lines of one dish is printed once.
            return string.Join("; ", Db.Read("SELECT [Note] FROM tblKdsLine WHERE KotTranID=? AND ItemID=? AND [Note]<>'' ORDER BY ID", kotTranId, itemId).Rows.Cast<DataRow>().Select(r => Db.Str(r[0])).Distinct());
        }
        catch { return ""; }
    }

    /// <summary>The lowest course recorded for the dish on that KOT (1 when none is recorded).</summary>
    public static int CourseOf(int kotTranId, int itemId)
    {
        // MIN over no rows reads as 0, which Math.Max lifts to 1.
        try { return !Available ? 1 : Math.Max(1, Db.Int(Db.ReadScalar("SELECT MIN(Course) FROM tblKdsLine WHERE KotTranID=? AND ItemID=?", kotTranId, itemId))); }
        catch { return 1; }
    }

    // ---------------------------------------------------------------------
    // The board
    // ---------------------------------------------------------------------

    /// <summary>
    /// Lines to display: everything open, plus recently-served lines within the display window
    /// (served and gone from sight, but allowed to be checked). "" station = all stations.
    /// </summary>
    public static List<KdsLine> Board(string station, int servedMinutes = 0)
    {
        Need();
        // With the default of 0 minutes, a served line shows only if ServedAt is not before this
        // moment, so in practice served lines drop off at once.
        var since = DateTime.Now.AddMinutes(-servedMinutes);
        return Db.Read(
            "SELECT K.ID, K.KotTranID, M.BillNo, T.TableName, W.WaiterName, I.ItemName, K.Qty, K.Course, K.[Note], K.Station, K.Status, K.CreatedAt, K.FiredAt, K.ReadyAt " +
            "FROM (((tblKdsLine K INNER JOIN tblTranMaster M ON K.KotTranID=M.ID) INNER JOIN tblItem I ON K.ItemID=I.ID) " +
            "LEFT JOIN tblTableName T ON M.TableIDNo=T.ID) LEFT JOIN tblWaiter W ON M.WaiterID=W.ID " +
            "WHERE (?='' OR K.Station=?) AND (K.Status<>'SERVED' OR K.ServedAt>=?) ORDER BY K.KotTranID, K.Course, K.ID",
            station ?? "", station ?? "", since).Rows.Cast<DataRow>()
            .Select(r => new KdsLine(Db.Int(r["ID"]), Db.Int(r["KotTranID"]), Db.Str(r["BillNo"]), Db.Str(r["TableName"]), Db.Str(r["WaiterName"]),
                Db.Str(r["ItemName"]), Db.Dec(r["Qty"]), Db.Int(r["Course"]), Db.Str(r["Note"]), Db.Str(r["Station"]), Db.Str(r["Status"]),
                Convert.ToDateTime(r["CreatedAt"]), r["FiredAt"] as DateTime?, r["ReadyAt"] as DateTime?))
            .ToList();
    }

    private static readonly string[] Flow = { "NEW", "COOKING", "READY", "SERVED" };

    /// <summary>
    /// Bump: one step forward, stamped with the time and the user. A held line can't be
    /// bumped (fire its course first), and nothing goes backwards.
    /// </summary>
    public static string Bump(int lineId)
    {
        Need();
        return Db.Run(db =>
        {
            var status = Db.Str(db.Scalar("SELECT Status FROM tblKdsLine WHERE ID=?", lineId));
            if (status == "") throw new InventoryException("That line is no longer on the display.");
            if (status == "HELD") throw new InventoryException("This course is held: fire it first.");
            if (status == "SERVED") throw new InventoryException("Already served.");
            // Flow is only reached for NEW, COOKING or READY, since HELD, SERVED and missing lines
            // are rejected above. A status outside Flow gives index -1 + 1 = 0, which moves it to
            // NEW.
            var next = Flow[Array.IndexOf(Flow, status) + 1];
            // Each step stamps its own column: COOKING sets StartedAt, READY sets ReadyAt, and
            // SERVED sets ServedAt.
            var stamp = next == "COOKING" ? "StartedAt" : next == "READY" ? "ReadyAt" : "ServedAt";
            // Status is part of the WHERE clause, so if another screen bumped the line in between,
            // this update changes nothing instead of skipping a step.
            db.Exec("UPDATE tblKdsLine SET Status=?, [" + stamp + "]=?, UpdatedBy=? WHERE ID=? AND Status=?",
                next, DateTime.Now, ClsUtility.UserName ?? "", lineId, status);
            return next;
        });
    }

    /// <summary>FIRE starter/main/dessert ahead of the queue: a held course goes out now.</summary>
    public static int Fire(int kotTranId, int course)
    {
        Need();
        return Db.Run(db =>
        {
            // Only HELD lines of this course are touched, so firing the same course twice fails
            // the second time instead of stamping FiredAt again.
            var n = db.Exec("UPDATE tblKdsLine SET Status='NEW', FiredAt=? WHERE KotTranID=? AND Course=? AND Status='HELD'",
                DateTime.Now, kotTranId, course);
            if (n == 0) throw new InventoryException($"Nothing of course {course} is held on this KOT.");
            Stock.Audit(db, "COURSE FIRED", "KOT", kotTranId, $"course {course}: {n} line(s)");
            return n;
        });
    }

    // ---------------------------------------------------------------------
    // How the kitchen is doing
    // ---------------------------------------------------------------------

    /// <summary>Average and worst time from FIRE to READY per station, over a date range.</summary>
    public static Report KitchenTimes(DateTime from, DateTime to)
    {
        Need();
        // The upper bound is the day after to, so the whole last day is included. Only lines that
        // reached READY are counted, grouped by the day they were fired.
        var rows = Db.Read("SELECT K.Station, I.ItemName, K.FiredAt, K.ReadyAt FROM tblKdsLine K INNER JOIN tblItem I ON K.ItemID=I.ID WHERE K.ReadyAt IS NOT NULL AND K.FiredAt>=? AND K.FiredAt<?",
            from.Date, to.Date.AddDays(1)).Rows.Cast<DataRow>()
            .Select(r => (Station: Db.Str(r["Station"]), Item: Db.Str(r["ItemName"]),
                Minutes: (decimal)(Convert.ToDateTime(r["ReadyAt"]) - Convert.ToDateTime(r["FiredAt"])).TotalMinutes))
            .ToList();
        var rep = new Report { Title = "KITCHEN TIMES" };
        var by = new DataTable(); by.Columns.Add("Station"); by.Columns.Add("Dishes made", typeof(int)); by.Columns.Add("Average minutes", typeof(decimal)); by.Columns.Add("Slowest minutes", typeof(decimal));
        foreach (var g in rows.GroupBy(r => r.Station).OrderBy(g => g.Key))
            by.Rows.Add(g.Key, g.Count(), Math.Round(g.Average(x => x.Minutes), 1), Math.Round(g.Max(x => x.Minutes), 1));
        rep.Add("Dishes made", rows.Count.ToString(Inv));
        // The overall average is taken over all dishes, not over the station averages, so busy
        // stations weigh more.
        rep.Add("Average minutes fired to ready", rows.Count == 0 ? "-" : Math.Round(rows.Average(x => x.Minutes), 1).ToString(Inv));
        rep.Tables.Add(("By station", by));
        return rep;
    }

    // ---------------------------------------------------------------------
    // What is on the menu and when (RetailKey Dine: no breakfast at 2am)
    // ---------------------------------------------------------------------

    /// <summary>Days stored as seven '0'/'1' characters, Monday first;
    /// times "07:00" (24h). A whole category (GroupID) or just one dish (ItemID, ONE of the two).</summary>
    public sealed record MenuHour(int Id, int GroupId, int ItemId, string What, string Days, string From, string To);

    public static List<MenuHour> Hours()
    {
        if (!Available) return new();
        return Db.Read("SELECT H.ID, H.GroupID, H.ItemID, H.Days, H.TimeFrom, H.TimeTo, G.GroupName, I.ItemName FROM (tblMenuHours H LEFT JOIN tblGroup G ON H.GroupID=G.ID) LEFT JOIN tblItem I ON H.ItemID=I.ID ORDER BY H.ID")
            .Rows.Cast<DataRow>()
            .Select(r => new MenuHour(Db.Int(r["ID"]), Db.Int(r["GroupID"]), Db.Int(r["ItemID"]),
                Db.Int(r["ItemID"]) > 0 ? "Dish: " + Db.Str(r["ItemName"]) : "Category: " + Db.Str(r["GroupName"]),
                Db.Str(r["Days"]), Db.Str(r["TimeFrom"]), Db.Str(r["TimeTo"]))).ToList();
    }

    /// <summary>
    /// The format accepts only two-digit hours and minutes, such as "07:00". "7:00" is rejected as
    /// input, and the same value stored in a row never matches.
    /// </summary>
    private static TimeSpan? T(string s) => TimeSpan.TryParseExact((s ?? "").Trim(), "hh\\:mm", Inv, out var t) ? t : null;

    /// <summary>A window for ONE category or ONE dish ("Breakfast Menu": nothing offered after 11:00).
    /// From and to may wrap midnight (22:00 -> 03:00 is the whole night shift).</summary>
    public static int AddHours(int groupId, int itemId, string days, string from, string to)
    {
        Need(); if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set menu hours.");
        // Exactly one of the two must be set: both zero and both set are both rejected.
        if ((groupId == 0) == (itemId == 0)) throw new InventoryException("Choose a category or a dish.");
        if (days == null || days.Length != 7 || days.Any(ch => ch is not ('0' or '1')) || !days.Contains('1'))
            throw new InventoryException("Choose at least one day of the week.");
        if (T(from) is not { } f || T(to) is not { } tt) throw new InventoryException("Give the times as HH:mm (for example 07:00 and 11:00).");
        // Equal times are refused because the wrap rule would read them as an empty window.
        if (f == tt) throw new InventoryException("The window starts and ends at the same time.");
        return Db.Run(db =>
        {
            db.Exec("INSERT INTO tblMenuHours (GroupID, ItemID, Days, TimeFrom, TimeTo, UpdatedAt, UpdatedBy) VALUES (?, ?, ?, ?, ?, ?, ?)",
                groupId, itemId, days, from.Trim(), to.Trim(), DateTime.Now, ClsUtility.UserName ?? "");
            var id = db.LastId();
            Stock.Audit(db, "MENU HOURS", groupId > 0 ? "GROUP" : "ITEM", groupId > 0 ? groupId : itemId, $"{days} {from}-{to}");
            return id;
        });
    }

    public static void RemoveHours(int id)
    {
        Need(); if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set menu hours.");
        Db.Run(db => db.Exec("DELETE FROM tblMenuHours WHERE ID=?", id));
    }

    /// <summary>Is this dish on the menu at that moment? No windows for it = always available
    /// (nothing is hidden unless a window says so). A dish is covered by a window on its OWN
    /// category or by one aimed at the dish; both may carry windows.</summary>
    public static bool OfferedAt(int itemId, DateTime at)
    {
        try
        {
            if (!Available) return true;
            // The window may sit on the dish or on the dish's current category; both kinds are
            // read together.
            var win = Db.Read("SELECT H.Days, H.TimeFrom, H.TimeTo FROM tblMenuHours H WHERE H.ItemID=? OR H.GroupID=(SELECT GroupID FROM tblItem WHERE ID=?)", itemId, itemId)
                .Rows.Cast<DataRow>().ToList();
            if (win.Count == 0) return true;
            // Example: Sunday is 0 in .NET and becomes (0 + 6) % 7 = 6, the last character of
            // Days.
            var dow = ((int)at.DayOfWeek + 6) % 7;             // .NET: Sun=0 -> Mon=0
            // Any one matching window is enough, whether it is on the dish or on its category.
            return win.Any(r =>
            {
                var days = Db.Str(r["Days"]); var from = T(Db.Str(r["TimeFrom"])); var to = T(Db.Str(r["TimeTo"]));
                // A row with bad days or times never matches; if it is the only row, the dish is
                // hidden.
                if (days.Length != 7 || days[dow] != '1' || from is null || to is null) return false;
                var now = at.TimeOfDay;
                // The end time is exclusive. Example: 07:00–11:00 offers a dish at 10:59 but not
                // at 11:00.
                return from <= to ? now >= from && now < to        // 11:00–22:00
                                  : now >= from || now < to;       // 22:00–03:00: the whole night shift
            });
        }
        catch { return true; }                                     // never hide a dish over a bad window
    }
}

public sealed class KotLine
{
    public string Item { get; set; } = "";
    public int DetailId { get; set; }
    public int Qty { get; set; }
    public int Cancel { get; set; }
}
