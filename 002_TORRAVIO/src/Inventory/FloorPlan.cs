/*
 * Holds the floor plan model and reads and writes it in the database. Tables() joins the visible
 * tables with their open KOTs, the unbilled amounts, the upcoming bookings and the older
 * reservation list, and derives one state per table. The other methods save table layout and
 * manage areas. Columns from later schema versions are read only when tblSchemaVersion reports
 * that version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TORRAVIO.Inventory;

/// <summary>An area (hall, terrace) of the floor plan.</summary>
public sealed class FloorArea
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

/// <summary>A table on the floor plan: where it stands and what is happening on it now.</summary>
public sealed class FloorTable
{
    public int ID { get; set; }
    public string Name { get; set; } = "";
    public int AreaID { get; set; }
    public int Capacity { get; set; } = 4;
    /// <summary>-1: never placed, the plan packs it.</summary>
    public int PosX { get; set; } = -1;
    public int PosY { get; set; } = -1;
    /// <summary>
    /// A table counts as placed only when both coordinates are 0 or more, so -1 in either one
    /// leaves it to the plan's packing.
    /// </summary>
    public bool Placed => PosX >= 0 && PosY >= 0;
    public string Shape { get; set; } = "Square";
    public int OpenKots { get; set; }
    public decimal RunningAmount { get; set; }
    public DateTime? FirstKotAt { get; set; }
    public string ReservedFor { get; set; } = "";
    public TableState State { get; set; }
    public bool IsOpen => OpenKots > 0;
}

/// <summary>Reads and saves the floor plan (update S1: tblArea and the table positions).</summary>
public sealed class FloorPlanData
{
    public bool Available()
    {
        // Any failure, such as a missing version table, reads as not available, and so does a
        // version below 2.
        try { return Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 2; }
        catch { return false; }
    }

    public List<FloorArea> Areas() => Db.Read("SELECT ID, AreaName FROM tblArea ORDER BY SortOrder, ID").Rows.Cast<DataRow>()
        .Select(r => new FloorArea { ID = Db.Int(r["ID"]), Name = Db.Str(r["AreaName"]) }).ToList();

    /// <summary>The visible tables with their open KOTs, running amount, bill request and reservation.</summary>
    public List<FloorTable> Tables()
    {
        // Version 3 or higher adds the OpenedAt and BillRequestedAt columns. Below that, the query
        // leaves them out, FirstKotAt stays null and no table shows a bill request.
        bool s2 = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 3;
        // Open KOTs are TranType 1 rows with TableStatus 0. The grouping gives one row per table,
        // so the dictionary keys never repeat, and TableIDNo > 0 drops rows with no table.
        var kots = Db.Read("SELECT TableIDNo, COUNT(*) AS N" + (s2 ? ", MIN(OpenedAt) AS F, MAX(BillRequestedAt) AS B" : "")
            + " FROM tblTranMaster WHERE TranType=1 AND TableStatus=0 AND TableIDNo>0 GROUP BY TableIDNo")
            .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["TableIDNo"]));
        // Only detail lines not yet billed (isbilled=0) count toward the running amount.
        var amounts = Db.Read("SELECT T.TableIDNo, SUM(TD.Amount) AS A FROM tblTranMaster T, tblTranDetail TD WHERE TD.TranID=T.ID "
            + "AND T.TranType=1 AND T.TableStatus=0 AND TD.isbilled=0 GROUP BY T.TableIDNo")
            .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["TableIDNo"]), r => Db.Dec(r["A"]));
        // Older reservations are keyed by table name, ignoring case, and the first customer found
        // for each table is used.
        var legacy = Db.Read("SELECT tableID, Customer_Name FROM tblTableReservation").Rows.Cast<DataRow>()
            .GroupBy(r => Db.Str(r["tableID"]), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => Db.Str(g.First()["Customer_Name"]), StringComparer.OrdinalIgnoreCase);
        // Among upcoming BOOKED reservations, each table keeps only its earliest one.
        var booked = Reservations.Upcoming(DateTime.Now).Where(b => b.Status == "BOOKED")
            .GroupBy(b => b.TableId).ToDictionary(g => g.Key, g => g.OrderBy(b => b.Start).First());

        var list = new List<FloorTable>();
        foreach (DataRow r in Db.Read("SELECT ID, TableName, AreaID, Capacity, PosX, PosY, Shape FROM tblTableName WHERE Visibility=1 ORDER BY ID").Rows)
        {
            var t = new FloorTable
            {
                ID = Db.Int(r["ID"]), Name = Db.Str(r["TableName"]), AreaID = Db.Int(r["AreaID"]),
                Capacity = r["Capacity"] == DBNull.Value ? 4 : Db.Int(r["Capacity"]),
                PosX = r["PosX"] == DBNull.Value ? -1 : Db.Int(r["PosX"]), PosY = r["PosY"] == DBNull.Value ? -1 : Db.Int(r["PosY"]),
                Shape = Db.Str(r["Shape"]) == "" ? "Square" : Db.Str(r["Shape"]),
            };
            bool requested = false;
            if (kots.TryGetValue(t.ID, out var k))
            {
                t.OpenKots = Db.Int(k["N"]);
                if (s2) { t.FirstKotAt = k["F"] as DateTime?; requested = k["B"] != DBNull.Value; }
            }
            t.RunningAmount = amounts.TryGetValue(t.ID, out var a) ? a : 0;
            // A booking takes precedence over an older reservation for the same table.
            if (booked.TryGetValue(t.ID, out var b)) t.ReservedFor = $"{b.Name} {b.Start:HH:mm} ({b.Party})";
            else if (legacy.TryGetValue(t.Name, out var guest)) t.ReservedFor = guest;
            // Open KOTs outrank a reservation. A reserved table with 2 open KOTs shows Running, or
            // BillRequested once a bill request time is set.
            t.State = t.IsOpen ? (requested ? TableState.BillRequested : TableState.Running)
                    : t.ReservedFor != "" ? TableState.Reserved : TableState.Available;
            list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// All layout fields are written together, so a table saved with PosX -1 becomes unplaced
    /// again.
    /// </summary>
    public void SaveTable(FloorTable t) => Db.Run(db => db.Exec("UPDATE tblTableName SET AreaID=?, Capacity=?, PosX=?, PosY=?, Shape=? WHERE ID=?",
        t.AreaID, t.Capacity, t.PosX, t.PosY, t.Shape, t.ID));

    public void AddArea(string name) => Db.Run(db =>
    {
        // The new area gets the next SortOrder, so it is listed after the existing areas.
        db.Exec("INSERT INTO tblArea (AreaName, SortOrder) VALUES (?, ?)", name.Trim(), Db.Int(db.Scalar("SELECT MAX(SortOrder) FROM tblArea")) + 1);
    });

    public void RenameArea(int id, string name) => Db.Run(db => db.Exec("UPDATE tblArea SET AreaName=? WHERE ID=?", name.Trim(), id));

    /// <summary>Deletes an area; its tables move to another area and are packed again there.</summary>
    public void DeleteArea(int id, int moveTo) => Db.Run(db =>
    {
        // Tables are moved before the area row is deleted, and their positions are reset to -1 so
        // the plan packs them in the target area. Both steps run in one Db.Run call.
        db.Exec("UPDATE tblTableName SET AreaID=?, PosX=-1, PosY=-1 WHERE AreaID=?", moveTo, id);
        db.Exec("DELETE FROM tblArea WHERE ID=?", id);
    });
}
