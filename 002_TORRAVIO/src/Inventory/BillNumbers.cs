using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

/// <summary>
/// The bill and KOT number series of tblBillNo: the counter holds the last number used, and a number
/// that is already on a bill (or on a deleted bill's copy) is never issued again. The counter only
/// moves forward.
/// </summary>
public static class BillNumbers
{
    /// <summary>One series: its tblBillNo Type, its prefix and the TranTypes whose numbers it issues.</summary>
    public sealed record Series(int Type, string Name, string Prefix, string TranTypes)
    {
        public override string ToString() => Name;
    }

    public static readonly IReadOnlyList<Series> All = new[]
    {
        new Series(1, "Table bills paid in cash (CA)", "CA", "3"),
        new Series(3, "Table bills paid otherwise (CD)", "CD", "3"),
        new Series(2, "Counter bills, KOTs and complimentary", "", "1,2,4"),
        new Series(4, "VAT bills (VA)", "VA", "3"),
    };

    public static Series Of(int type) => All.FirstOrDefault(s => s.Type == type) ?? throw new InventoryException("There is no bill number series " + type + ".");

    /// <summary>Audit details are cut to the 255 characters the log keeps.</summary>
    public static string Trim(string details) => details == null ? "" : details.Length > 255 ? details.Substring(0, 252) + "..." : details;

    /// <summary>The last number used by the series.</summary>
    public static int Counter(int type) => Db.Int(Db.ReadScalar("SELECT MAX(BillNo) FROM tblBillNo WHERE Type=?", type));

    public static int HighestIssued(int type) => Highest(Of(type), (sql, args) => Db.ReadScalar(sql, args));

    private static int Highest(Series s, Func<string, object[], object> scalar)
    {
        string like = s.Prefix + "[0-9]%";
        string sql = $"SELECT MAX(VAL(MID(BillNo, {s.Prefix.Length + 1}))) FROM {{0}} WHERE TranType IN ({s.TranTypes}) AND BillNo LIKE ?";
        return Math.Max(Db.Int(scalar(string.Format(sql, "tblTranMaster"), new object[] { like })),
                        Db.Int(scalar(string.Format(sql, "Backup_tblTranMaster"), new object[] { like })));
    }

    /// <summary>The number the next bill of the series gets. A counter left behind the bills is moved up to them (audited).</summary>
    public static string Next(int type)
    {
        var s = Of(type);
        int last = Db.Run(db => Catch(db, s));
        return s.Prefix + (last + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Locks the series row, moves a counter that is behind the issued numbers up to them, and returns the last number used.</summary>
    private static int Catch(Db db, Series s)
    {
        if (db.Exec("UPDATE tblBillNo SET BillNo=BillNo WHERE Type=?", s.Type) == 0)
            db.Exec("INSERT INTO tblBillNo (Type, BillNo) VALUES (?, 0)", s.Type);
        int counter = Db.Int(db.Scalar("SELECT MAX(BillNo) FROM tblBillNo WHERE Type=?", s.Type));
        int highest = Highest(s, (sql, args) => db.Scalar(sql, args));
        if (counter >= highest) return counter;
        db.Exec("UPDATE tblBillNo SET BillNo=? WHERE Type=?", highest, s.Type);
        Stock.Audit(db, "BILL NUMBER SKIPPED", "SERIES", s.Type, Trim($"{s.Name}: the counter was at {s.Prefix}{counter} behind the bills; moved to {s.Prefix}{highest}"));
        return highest;
    }

    /// <summary>
    /// Inside a save transaction: the number the bill gets. The caller advances the counter after its
    /// rows are written, in the same transaction, so a rollback gives the number back.
    /// </summary>
    public static string Claim(OleDbConnection con, OleDbTransaction tran, int type)
    {
        var s = Of(type);
        object Scalar(string sql, params object[] args)
        {
            var cmd = new OleDbCommand(sql, con, tran);
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i]);
            return cmd.ExecuteScalar();
        }
        int Exec(string sql, params object[] args)
        {
            var cmd = new OleDbCommand(sql, con, tran);
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i]);
            return cmd.ExecuteNonQuery();
        }
        if (Exec("UPDATE tblBillNo SET BillNo=BillNo WHERE Type=?", type) == 0)
            Exec("INSERT INTO tblBillNo (Type, BillNo) VALUES (?, 0)", type);
        int counter = Db.Int(Scalar("SELECT MAX(BillNo) FROM tblBillNo WHERE Type=?", type));
        int highest = Highest(s, (sql, args) => Scalar(sql, args));
        if (highest > counter)
        {
            Exec("UPDATE tblBillNo SET BillNo=? WHERE Type=?", highest, type);
            counter = highest;
        }
        return s.Prefix + (counter + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Takes the next number of the series in its own transaction and moves the counter on.</summary>
    public static long Reserve(int type)
    {
        var s = Of(type);
        return Db.Run(db =>
        {
            int next = Catch(db, s) + 1;
            db.Exec("UPDATE tblBillNo SET BillNo=? WHERE Type=?", next, type);
            return (long)next;
        });
    }

    /// <summary>Whether the last used number may be set to the requested one, and which numbers it would skip.</summary>
    public static (bool Ok, string Reason, List<string> Skipped) Check(int type, int requested)
    {
        var s = Of(type);
        int counter = Counter(type), highest = HighestIssued(type);
        if (requested < 0) return (false, "The number cannot be below 0.", new List<string>());
        if (requested < highest)
            return (false, $"{s.Prefix}{highest} is already on a bill: the series can never go back below it.", new List<string>());
        if (requested < counter)
            return (false, $"The last used number is {s.Prefix}{counter}: the series can never go back.", new List<string>());
        int from = Math.Max(counter, highest) + 1;
        var skipped = Enumerable.Range(from, Math.Max(0, requested - from + 1)).Select(n => s.Prefix + n).ToList();
        if (skipped.Count == 0) return (true, "", skipped);
        string list = skipped.Count <= 20 ? string.Join(", ", skipped) : string.Join(", ", skipped.Take(10)) + " ... " + skipped[^1] + $" ({skipped.Count} numbers)";
        return (true, list + " will be skipped and never issued.", skipped);
    }

    /// <summary>Sets the last used number (administrator only); skipping numbers needs a reason. Audited.</summary>
    public static void Set(int type, int requested, string reason, bool approved)
    {
        if (!approved && !Users.IsAdmin) throw new InventoryException("Only the administrator can change bill numbers.");
        var s = Of(type);
        var (ok, why, skipped) = Check(type, requested);
        if (!ok) throw new InventoryException(why);
        reason = (reason ?? "").Trim();
        if (skipped.Count > 0 && reason == "") throw new InventoryException(why + " Give the reason for skipping them.");
        Db.Run(db =>
        {
            int counter = Catch(db, s);
            if (requested < counter) throw new InventoryException($"The last used number is {s.Prefix}{counter}: the series can never go back.");
            db.Exec("UPDATE tblBillNo SET BillNo=? WHERE Type=?", requested, type);
            Stock.Audit(db, "BILL NUMBER CHANGED", "SERIES", type, Trim($"{s.Name}: {s.Prefix}{counter} -> {s.Prefix}{requested}"
                + (skipped.Count > 0 ? "; skipped " + why.Replace(" will be skipped and never issued.", "") : "") + (reason != "" ? "; reason: " + reason : "")));
        });
    }
}
