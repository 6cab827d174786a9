/*
 * Keeps table reservations as tblReservation rows and reads them into immutable Booking records,
 * with each table's name joined in. OfDay, Upcoming and Report first sweep overdue BOOKED rows to
 * NO_SHOW, so their results show current statuses. Book checks the input, then inside one Db.Run
 * callback checks capacity, touches the table's ResLock and looks for overlapping bookings before
 * it inserts or updates. Later changes go through Move, a conditional UPDATE that succeeds only
 * from the allowed statuses: BOOKED or NO_SHOW to SEATED, and BOOKED to CANCELLED or NO_SHOW.
 * BillSaved moves SEATED rows to COMPLETED, and every change writes a Stock.Audit entry in the
 * same Db.Run call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace TORRAVIO.Inventory;

/// <summary>A table booking; <see cref="End"/> is the start plus the booked minutes.</summary>
public sealed record Booking(int Id, DateTime Start, int Minutes, int Party, int TableId, string Table,
    string Name, string Mobile, string Status, string Source, string Notes)
{
    /// <summary>
    /// For example, a Start of 19:00 with 90 Minutes gives 20:30.
    /// </summary>
    public DateTime End => Start.AddMinutes(Minutes);
}

/// <summary>
/// Table reservations: booking, walk-ins, seating, cancelling and no-shows. A seated booking
/// is completed when the table's bill is saved.
/// </summary>
public static class Reservations
{
    /// <summary>
    /// Only a true result is cached. A false result is checked again on the next read, so the
    /// feature turns on once update 13 is applied.
    /// </summary>
    private static bool _available;

    private const string Select = "SELECT R.*, T.TableName FROM tblReservation R LEFT JOIN tblTableName T ON R.TableID=T.ID ";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly string[] Sources = { "PHONE", "WALK-IN", "ONLINE", "OTHER" };

    /// <summary>True once the database holds update 13 (the reservation table).</summary>
    public static bool Available
    {
        get
        {
            if (_available)
                return true;
            try
            {
                // If tblSchemaVersion is missing or the read fails, the exception is caught and
                // the result is false.
                _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 13;
            }
            catch
            {
                _available = false;
            }
            return _available;
        }
    }

    private static int Setting(string key, int fallback)
    {
        // A missing, non-numeric, zero or negative setting falls back to the default. For example,
        // "0" or "abc" gives 90 for ReservationMinutes.
        if (!int.TryParse(Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key)),
                NumberStyles.Integer, Inv, out int value) || value <= 0)
            return fallback;
        return value;
    }

    /// <summary>How long a booking holds its table, in minutes.</summary>
    public static int SlotMinutes => !Available ? 90 : Setting("ReservationMinutes", 90);

    /// <summary>How late a guest may come before the booking is a no-show, in minutes.</summary>
    public static int GraceMinutes => !Available ? 15 : Setting("ReservationGraceMinutes", 15);

    /// <summary>
    /// Called by the operations that must reach tblReservation. Upcoming and MarkNoShows return an
    /// empty result instead of throwing.
    /// </summary>
    private static void Need()
    {
        if (!Available)
            throw new InventoryException("The database has not been updated yet (update 13). Restart the RetailKey Dine service.");
    }

    private static string User => ClsUtility.UserName ?? "";

    private static Booking Row(DataRow r) =>
        new(Db.Int(r["ID"]), Convert.ToDateTime(r["StartAt"]), Db.Int(r["Minutes"]), Db.Int(r["Party"]),
            Db.Int(r["TableID"]), Db.Str(r["TableName"]), Db.Str(r["GuestName"]), Db.Str(r["Mobile"]),
            Db.Str(r["Status"]), Db.Str(r["Source"]), Db.Str(r["Notes"]));

    /// <summary>
    /// Covers the half-open range from midnight of the day to midnight of the next, ordered by
    /// start time and then table name.
    /// </summary>
    public static List<Booking> OfDay(DateTime day)
    {
        Need();
        MarkNoShows();
        return Db.Read(Select + "WHERE R.StartAt>=? AND R.StartAt<? ORDER BY R.StartAt, T.TableName",
                day.Date, day.Date.AddDays(1))
            .Rows.Cast<DataRow>().Select(Row).ToList();
    }

    /// <summary>
    /// Returns null when no row has the id. Unlike most methods here, it does not check Available
    /// first.
    /// </summary>
    public static Booking ById(int id) =>
        Db.Read(Select + "WHERE R.ID=?", id).Rows.Cast<DataRow>().Select(Row).FirstOrDefault();

    /// <summary>Bookings and seated guests around the given time: those not yet over, and every seated table.</summary>
    public static List<Booking> Upcoming(DateTime at)
    {
        if (!Available)
            return new List<Booking>();
        MarkNoShows();
        // The window uses the configured slot length, not each booking's own minutes. At 20:00
        // with a 90-minute slot, starts from 17:00 up to just before 21:30 are read. The filter
        // then drops a BOOKED 18:00 booking of 90 minutes because it ended at 19:30, but it keeps
        // a guest seated at 17:30.
        return Db.Read(Select + "WHERE R.Status IN ('BOOKED','SEATED') AND R.StartAt<? AND R.StartAt>=? ORDER BY R.StartAt",
                at.AddMinutes(SlotMinutes), at.AddMinutes(-SlotMinutes * 2))
            .Rows.Cast<DataRow>().Select(Row)
            .Where(b => b.End > at || b.Status == "SEATED")
            .ToList();
    }

    /// <summary>Marks every booking not seated within the grace time as a no-show; returns how many.</summary>
    public static int MarkNoShows()
    {
        if (!Available)
            return 0;
        // At 20:00 with 15 grace minutes, any booking still BOOKED that started before 19:45 is
        // marked.
        DateTime cutoff = DateTime.Now.AddMinutes(-GraceMinutes);
        List<int> ids = Db.Read("SELECT ID FROM tblReservation WHERE Status='BOOKED' AND StartAt<?", cutoff)
            .Rows.Cast<DataRow>().Select(r => Db.Int(r["ID"])).ToList();
        int n = 0;
        foreach (int id in ids)
        {
            // Each id gets its own Db.Run call. The UPDATE checks Status='BOOKED' again, so a
            // booking seated after the list was read is left alone. The count and the audit happen
            // only when exactly one row changed.
            Db.Run(db =>
            {
                if (db.Exec("UPDATE tblReservation SET Status='NO_SHOW', UpdatedAt=?, UpdatedBy='system' WHERE ID=? AND Status='BOOKED'",
                        DateTime.Now, id) == 1)
                {
                    n++;
                    Stock.Audit(db, "RESERVATION NO-SHOW", "RESERVATION", id, $"not come {GraceMinutes} minutes after the booked time");
                }
            });
        }
        return n;
    }

    /// <summary>
    /// Saves a new booking (id 0) or changes one not yet seated. The table must seat the party
    /// and be free for the whole slot; a walk-in is seated at once.
    /// </summary>
    public static int Book(int id, int tableId, DateTime start, int minutes, int party, string name, string mobile,
        string source, string notes, string token)
    {
        Need();
        name = (name ?? "").Trim();
        mobile = (mobile ?? "").Trim();
        notes = (notes ?? "").Trim();
        if (tableId == 0)
            throw new InventoryException("Choose the table.");
        if (party <= 0)
            throw new InventoryException("Enter how many guests.");
        if (name.Length < 2)
            throw new InventoryException("Enter the guest's name.");
        // An empty mobile is allowed. Otherwise it must be exactly 10 characters, all digits.
        if (mobile != "" && (mobile.Length != 10 || !mobile.All(char.IsDigit)))
            throw new InventoryException("The mobile number has 10 digits.");
        // An unknown or null source is silently stored as PHONE.
        if (!Sources.Contains(source))
            source = "PHONE";
        if (minutes <= 0)
            minutes = SlotMinutes;
        // Only a new, non-walk-in booking is checked against the past. A change to an existing
        // booking may keep a past start time.
        if (id == 0 && source != "WALK-IN" && start < DateTime.Now.AddMinutes(-GraceMinutes))
            throw new InventoryException("The booking time has passed. Seat a guest who is here as a walk-in.");

        return Db.Run(db =>
        {
            DataRow table = db.Query("SELECT TableName, Capacity FROM tblTableName WHERE ID=?", tableId)
                .Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("The table does not exist.");
            int capacity = Db.Int(table["Capacity"]);
            // A capacity of zero or less is not checked, so any party size is accepted.
            if (capacity > 0 && party > capacity)
                throw new InventoryException($"Table {Db.Str(table["TableName"])} seats {capacity}; {party} guests need a larger table (or join tables).");
            // Writes to the table's own row before the clash check, treating a null ResLock as 0.
            // The counter is not read anywhere here.
            db.Exec("UPDATE tblTableName SET ResLock=IIF(ResLock IS NULL, 0, ResLock)+1 WHERE ID=?", tableId);

            DateTime end = start.AddMinutes(minutes);
            // Two bookings clash when their half-open intervals overlap. An existing booking at
            // 19:00 for 90 minutes blocks a new one at 20:00 but not one at 20:30. ID<>? leaves
            // out the booking being changed, and only BOOKED and SEATED rows count.
            DataRow clash = db.Query("SELECT [GuestName], [StartAt], [Minutes] FROM tblReservation WHERE TableID=? AND ID<>? AND Status IN ('BOOKED','SEATED')",
                    tableId, id)
                .Rows.Cast<DataRow>()
                .FirstOrDefault(r => Convert.ToDateTime(r["StartAt"]) < end
                    && start < Convert.ToDateTime(r["StartAt"]).AddMinutes(Db.Int(r["Minutes"])));
            if (clash != null)
            {
                DateTime from = Convert.ToDateTime(clash["StartAt"]);
                throw new InventoryException($"Table {Db.Str(table["TableName"])} is booked {from:HH:mm}-{from.AddMinutes(Db.Int(clash["Minutes"])):HH:mm} ({Db.Str(clash["GuestName"])}). Choose another time or table.");
            }

            if (id == 0)
            {
                try
                {
                    // A walk-in is inserted already SEATED. Any other source is inserted as
                    // BOOKED.
                    db.Exec("INSERT INTO tblReservation ([StartAt], [Minutes], [Party], [TableID], [GuestName], [Mobile], [Status], [Source], [Notes], [CreatedAt], [CreatedBy], [Token]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        start, minutes, party, tableId, name, mobile, source == "WALK-IN" ? "SEATED" : "BOOKED",
                        source, notes, DateTime.Now, User, token);
                }
                catch (Exception e) when (e.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InventoryException("This booking has already been saved.");
                }
                // The new id is needed for SeatedAt, the audit entry and the return value.
                id = db.LastId();
                if (source == "WALK-IN")
                    db.Exec("UPDATE tblReservation SET SeatedAt=? WHERE ID=?", DateTime.Now, id);
                Stock.Audit(db, source == "WALK-IN" ? "WALK-IN SEATED" : "RESERVATION BOOKED", "RESERVATION", id,
                    $"{Db.Str(table["TableName"])} {start:dd/MM HH:mm} for {party}: {name} {mobile}");
            }
            else
            {
                DataRow current = db.Query("SELECT Status FROM tblReservation WHERE ID=?", id)
                    .Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("The booking does not exist.");
                // Only BOOKED rows can be changed. The UPDATE below never changes Status, even
                // when the source is changed to WALK-IN.
                if (Db.Str(current["Status"]) != "BOOKED")
                    throw new InventoryException("This booking is " + Db.Str(current["Status"]) + ": only a booking not yet seated can be changed.");
                db.Exec("UPDATE tblReservation SET [StartAt]=?, [Minutes]=?, [Party]=?, [TableID]=?, [GuestName]=?, [Mobile]=?, [Source]=?, [Notes]=?, UpdatedAt=?, UpdatedBy=? WHERE ID=?",
                    start, minutes, party, tableId, name, mobile, source, notes, DateTime.Now, User, id);
                Stock.Audit(db, "RESERVATION CHANGED", "RESERVATION", id,
                    $"{Db.Str(table["TableName"])} {start:dd/MM HH:mm} for {party}: {name}");
            }
            return id;
        });
    }

    /// <summary>
    /// A blank name becomes "Walk-in", which passes the name-length check. Because the source is
    /// WALK-IN, the past-time check is skipped and the row is saved SEATED at the current time.
    /// </summary>
    public static int WalkIn(int tableId, int party, string name, string mobile, string token) =>
        Book(0, tableId, DateTime.Now, SlotMinutes, party, string.IsNullOrWhiteSpace(name) ? "Walk-in" : name,
            mobile, "WALK-IN", "", token);

    /// <summary>
    /// from is spliced into the SQL as a quoted list, and extraSet is appended after UpdatedBy. The
    /// parameters are built in placeholder order: the time, the user, the extra values, then the
    /// id.
    /// </summary>
    private static void Move(int id, string from, string to, string action, string detail, string extraSet = "", params object[] extra)
    {
        Need();
        Db.Run(db =>
        {
            var args = new List<object> { DateTime.Now, User };
            args.AddRange(extra);
            args.Add(id);
            // A count other than 1 means the row is missing or not in an allowed status. The
            // status is read again to report which.
            if (db.Exec($"UPDATE tblReservation SET Status='{to}', UpdatedAt=?, UpdatedBy=?{extraSet} WHERE ID=? AND Status IN ({from})",
                    args.ToArray()) != 1)
            {
                string status = Db.Str(db.Scalar("SELECT Status FROM tblReservation WHERE ID=?", id));
                // An empty status read back means there is no row with that id.
                throw new InventoryException(status == "" ? "The booking does not exist." : "This booking is " + status + ".");
            }
            Stock.Audit(db, action, "RESERVATION", id, detail);
        });
    }

    /// <summary>
    /// NO_SHOW is accepted as a starting status, so a late guest already swept by MarkNoShows can
    /// still be seated.
    /// </summary>
    public static void Seat(int id) =>
        Move(id, "'BOOKED','NO_SHOW'", "SEATED", "RESERVATION SEATED", "guest seated", ", SeatedAt=?", DateTime.Now);

    public static void Cancel(int id, string reason)
    {
        // The reason needs at least 3 characters after trimming. The stored CancelReason is cut to
        // 200 characters, but the audit detail keeps the full text.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new InventoryException("Give the reason.");
        string text = reason.Trim();
        Move(id, "'BOOKED'", "CANCELLED", "RESERVATION CANCELLED", text, ", CancelReason=?",
            text.Length > 200 ? text.Substring(0, 200) : text);
    }

    /// <summary>
    /// A manual no-show is allowed only from BOOKED, and the audit records who marked it.
    /// </summary>
    public static void NoShow(int id) =>
        Move(id, "'BOOKED'", "NO_SHOW", "RESERVATION NO-SHOW", "marked by " + User);

    /// <summary>A bill saved on a table completes the bookings seated at it.</summary>
    internal static void BillSaved(Db db, int tranId, int tableId)
    {
        // Runs on the caller's Db, so its updates and audits go through that same object. It does
        // nothing for table id 0 or before update 13.
        if (!Available || tableId == 0)
            return;
        // Every SEATED booking on the table is completed and linked to the bill's transaction id.
        foreach (DataRow r in db.Query("SELECT ID FROM tblReservation WHERE TableID=? AND Status='SEATED'", tableId).Rows)
        {
            if (db.Exec("UPDATE tblReservation SET Status='COMPLETED', CompletedAt=?, BillTranID=? WHERE ID=? AND Status='SEATED'",
                    DateTime.Now, tranId, Db.Int(r["ID"])) == 1)
                Stock.Audit(db, "RESERVATION COMPLETED", "RESERVATION", Db.Int(r["ID"]), $"bill {tranId} saved: the table is free");
        }
    }

    /// <summary>Bookings of a period: counts by status, walk-ins, covers, the no-show rate and the use by hour.</summary>
    public static Report Report(DateTime from, DateTime to)
    {
        Need();
        MarkNoShows();
        // Both dates are whole days: the end bound is the day after to, so the range includes
        // every booking on the last day.
        DataTable bookings = Db.Read("SELECT R.StartAt AS [Time], T.TableName AS [Table], R.Party AS [Guests], R.GuestName AS [Guest], R.Mobile, R.Status, R.Source, R.Notes, R.CancelReason AS [Cancelled because] FROM tblReservation R LEFT JOIN tblTableName T ON R.TableID=T.ID WHERE R.StartAt>=? AND R.StartAt<? ORDER BY R.StartAt",
            from.Date, to.Date.AddDays(1));
        List<DataRow> rows = bookings.Rows.Cast<DataRow>().ToList();
        int Count(string status) => rows.Count(r => Db.Str(r["Status"]) == status);

        var report = new Report
        {
            Title = "Reservations " + (from.Date == to.Date ? from.ToString("dd/MM/yyyy") : $"{from:dd/MM/yyyy} - {to:dd/MM/yyyy}")
        };
        // Report row labels are display text. Status names such as NO_SHOW are shown with a
        // hyphen.
        report.Add("Bookings (walk-ins included)", rows.Count.ToString(Inv));
        foreach (string status in new[] { "BOOKED", "SEATED", "COMPLETED", "CANCELLED", "NO_SHOW" })
            report.Add(status.Replace('_', '-'), Count(status).ToString(Inv));
        report.Add("Walk-ins", rows.Count(r => Db.Str(r["Source"]) == "WALK-IN").ToString(Inv));
        report.Add("Covers (guests seated or completed)", rows
            .Where(r => Db.Str(r["Status"]) is "SEATED" or "COMPLETED")
            .Sum(r => Db.Int(r["Guests"])).ToString(Inv));
        // The no-show base leaves out walk-ins and cancelled bookings. With 20 rows, 4 walk-ins, 2
        // cancelled and 3 no-shows, the base is 14 and the rate is 3/14, about 21%.
        int booked = rows.Count(r => Db.Str(r["Source"]) != "WALK-IN" && Db.Str(r["Status"]) != "CANCELLED");
        report.Add("No-show rate (of bookings not cancelled)",
            booked == 0 ? "-" : ((decimal)Count("NO_SHOW") / booked).ToString("P0", Inv));

        // Tables with Visibility=1 are counted only to label the occupancy column.
        int tables = Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblTableName WHERE Visibility=1"));
        var byHour = new DataTable();
        byHour.Columns.Add("Hour");
        byHour.Columns.Add("Bookings", typeof(int));
        byHour.Columns.Add("Guests", typeof(int));
        byHour.Columns.Add("Tables taken (of " + tables + ")", typeof(int));
        // Non-cancelled bookings are grouped by the hour they start. A 19:30 booking of 90 minutes
        // counts only under 19:00, not 20:00. Tables taken counts distinct table names in that
        // hour.
        foreach (var hour in rows
                     .Where(r => Db.Str(r["Status"]) != "CANCELLED")
                     .GroupBy(r => Convert.ToDateTime(r["Time"]).Hour)
                     .OrderBy(g => g.Key))
            byHour.Rows.Add($"{hour.Key:00}:00", hour.Count(), hour.Sum(r => Db.Int(r["Guests"])),
                hour.Select(r => Db.Str(r["Table"])).Distinct().Count());

        // The report carries the full booking list and the hourly summary, alongside the rows
        // added above.
        report.Tables.Add(("Bookings", bookings));
        report.Tables.Add(("By hour (occupancy)", byHour));
        return report;
    }
}
