/*
 * Stores printer definitions, the routing of menu categories to kitchen printers, a log of print
 * attempts and print settings in database tables, and only works once schema version 9 is present.
 * Reads go through All and Find, which map rows with From. Save first cleans a copy of the input
 * with Validate. Then, inside one Db.Run, it checks for duplicate names and existing routes,
 * clears competing defaults on the same terminal, inserts or updates the row and writes an audit
 * line. Usable, DefaultFor, KitchenFor and Unrouted narrow the list to enabled printers for this
 * PC and pick a category's KOT printer, falling back to a default. Log records each attempt and
 * stamps the printer's last success or error, and every change is admin-only.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORRAVIO.Inventory;

public static class PrinterStore
{
    /// <summary>
    /// Only a positive result is cached, so a false or failed check is run again on the next read
    /// of Available.
    /// </summary>
    private static bool _available;

    public static bool Available
    {
        get
        {
            if (_available)
                return true;
            try
            {
                // Any exception, such as the version table not existing yet, counts as unavailable
                // instead of propagating.
                _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 9;
            }
            catch
            {
                _available = false;
            }
            return _available;
        }
    }

    /// <summary>
    /// An internally set TerminalOverride wins over the machine name; this value tags log rows and
    /// legacy offers.
    /// </summary>
    public static string Terminal => TerminalOverride ??
                                     Environment.MachineName;

    internal static string? TerminalOverride { get; set; }

    private static string User => ClsUtility.UserName ?? "";

    /// <summary>
    /// Validate rejects any Purpose or ConnType outside these exact, case-sensitive strings.
    /// </summary>
    public static readonly string[] Purposes = ["KOT", "RECEIPT", "BOTH"];
    public static readonly string[] ConnTypes = ["NETWORK", "WINDOWS"];

    /// <summary>
    /// Copies is clamped to at least 1, so a stored 0 reads as 1; the date columns use "as
    /// DateTime?", so DBNull becomes null.
    /// </summary>
    private static PrinterInfo From(DataRow r) => new()
    {
        Id = Db.Str(r["PrinterID"]), Name = Db.Str(r["PrinterName"]), Purpose = Db.Str(r["Purpose"]),
        ConnType = Db.Str(r["ConnType"]), Host = Db.Str(r["Host"]), Port = Db.Int(r["Port"]),
        QueueName = Db.Str(r["QueueName"]), RenderMode = Db.Str(r["RenderMode"]),
        PaperMM = Db.Int(r["PaperMM"]), Copies = Math.Max(1, Db.Int(r["Copies"])),
        CutPaper = Bit(r["CutPaper"]), OpenDrawer = Bit(r["OpenDrawer"]), PrintLogo = Bit(r["PrintLogo"]),
        Terminal = Db.Str(r["Terminal"]), Enabled = Bit(r["Enabled"]),
        IsDefaultKot = Bit(r["IsDefaultKot"]), IsDefaultReceipt = Bit(r["IsDefaultReceipt"]),
        Deleted = Bit(r["Deleted"]),
        LastOkAt = r["LastOkAt"] as DateTime?, LastError = Db.Str(r["LastError"]), LastErrorAt = r["LastErrorAt"] as DateTime?,
    };

    /// <summary>
    /// Null and DBNull read as false; anything else goes through Convert.ToBoolean.
    /// </summary>
    private static bool Bit(object? v) => v != null && v != DBNull.Value && Convert.ToBoolean(v);

    /// <summary>Every printer on every till (deleted ones excluded) — the Printers screen list.</summary>
    public static List<PrinterInfo> All()
    {
        // Before the schema exists this returns an empty list rather than querying a missing
        // table.
        if (!Available)
            return [];
        return Db.Read("SELECT * FROM tblPrintDevice WHERE Deleted=False ORDER BY PrinterName").Rows.Cast<DataRow>().Select(From).ToList();
    }

    /// <summary>
    /// Unlike All, this does not filter on Deleted, so a soft-deleted printer can be returned;
    /// SetRoute checks Deleted itself.
    /// </summary>
    public static PrinterInfo? Find(string? id) =>
        Available && !string.IsNullOrEmpty(id)
            ? Db.Read("SELECT * FROM tblPrintDevice WHERE PrinterID=?", id).Rows.Cast<DataRow>().Select(From).FirstOrDefault()
            : null;

    // ------------------------------------------------------------------ save / delete -------

    /// <summary>Check the whole definition before it is saved: a network printer needs a real host, a
    /// Windows one a real queue; paper width, copies and the ranges must make sense for all renderers.</summary>
    public static PrinterInfo Validate(PrinterInfo p)
    {
        // Works on a clone, so the caller's object is left unchanged both when values are
        // normalised and when validation throws.
        p = p.Clone();
        p.Name = (p.Name ?? "").Trim();
        p.Host = (p.Host ?? "").Trim();
        p.QueueName = (p.QueueName ?? "").Trim();
        p.Terminal = (p.Terminal ?? "").Trim();

        if (p.Name == "")
            throw new InventoryException("Give the printer a name (e.g. Kitchen, Bar, Cash Counter Receipt).");
        if (p.Name.Length > 60)
            throw new InventoryException("The printer name can have at most 60 characters.");
        if (!Purposes.Contains(p.Purpose))
            throw new InventoryException("Choose what the printer is for: KOT, receipt or both.");
        if (!ConnTypes.Contains(p.ConnType))
            throw new InventoryException("Choose how the printer is connected: network or Windows printer.");

        // Network printers are forced to ESC/POS rendering, and their queue name and Terminal are
        // blanked.
        if (p.ConnType == "NETWORK")
        {
            if (p.Host == "")
                throw new InventoryException("Type the printer's IP address or host name (e.g. 192.168.1.50).");
            // CheckHostName returns Unknown for text that is neither a DNS name nor an IP address,
            // e.g. "kitchen printer" with a space fails.
            if (p.Host.Length > 100 || Uri.CheckHostName(p.Host) == UriHostNameType.Unknown)
                throw new InventoryException($"'{p.Host}' is not an IP address or host name.");
            if (p.Port is < 1 or > 65535)
                throw new InventoryException("The port must be between 1 and 65535 (thermal printers usually use 9100).");
            p.RenderMode = "ESCPOS";
            p.QueueName = "";
            p.Terminal = "";
        }
        else
        {
            if (p.QueueName == "")
                throw new InventoryException("Choose the Windows printer, or type a shared printer as \\\\COMPUTER\\PrinterShare.");
            // Only queue names starting with \\ are pattern-checked: \\TILL2\Receipt passes, while
            // \\TILL2\a\b (extra backslash) and \\TIL:L\R (colon in the computer part) fail.
            if (p.QueueName.StartsWith(@"\\") && !Regex.IsMatch(p.QueueName, @"^\\\\[^\\/:*?""<>|]+\\[^\\]+$"))
                throw new InventoryException(@"A shared printer is written \\COMPUTER\PrinterShare.");
            // Any render mode other than ESCPOS, including blank, becomes GRAPHIC.
            if (p.RenderMode != "ESCPOS")
                p.RenderMode = "GRAPHIC";
            p.Host = "";
            // Windows printers keep no host, and their port is stored as 9100 regardless of input.
            p.Port = 9100;
        }

        // Only the two widths pass, so e.g. 76 throws.
        if (p.PaperMM is not (58 or 80))
            throw new InventoryException("Paper width: 58 mm or 80 mm.");
        if (p.Copies is < 1 or > 5)
            throw new InventoryException("Copies: 1 to 5.");
        // Default flags are dropped rather than rejected when the purpose does not cover them.
        if (!p.ForKot)
        {
            p.IsDefaultKot = false;
        }
        if (!p.ForReceipt)
        {
            p.IsDefaultReceipt = false;
            p.OpenDrawer = false; // drawer rides the receipt printer only
        }
        // A disabled printer can never remain a default of either kind.
        if (!p.Enabled)
        {
            p.IsDefaultKot = false;
            p.IsDefaultReceipt = false;
        }
        return p;
    }

    /// <returns>Printer ID.</returns>
    public static string Save(PrinterInfo input)
    {
        // Checks run in this order (schema, admin, validation) before any database transaction
        // starts.
        if (!Available)
            throw new InventoryException("Printers need database update 9 (restart the RetailKey service once).");
        if (!Users.IsAdmin)
            throw new InventoryException("Only the administrator can change the printers.");
        var p = Validate(input);

        return Db.Run(db =>
        {
            // A caller-supplied Id that is not in the table also counts as new, so that Id is kept
            // and inserted.
            bool isNew = string.IsNullOrEmpty(p.Id) || Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPrintDevice WHERE PrinterID=?", p.Id)) == 0;
            if (string.IsNullOrEmpty(p.Id))
                p.Id = Guid.NewGuid().ToString("D");

            // Names are unique case-insensitively among non-deleted printers only, excluding this
            // printer itself, so a deleted printer's name can be reused.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPrintDevice WHERE Deleted=False AND UCASE(PrinterName)=? AND PrinterID<>?",
                                 p.Name.ToUpperInvariant(), p.Id)) > 0)
                throw new InventoryException($"There is already a printer called '{p.Name}'.");

            // A printer that routes food cannot stop being a kitchen printer: the routed KOTs would
            // go nowhere.
            if (!isNew && !p.ForKot && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPrinterRoute WHERE PrinterID=?", p.Id)) > 0)
                throw new InventoryException($"'{p.Name}' prints KOTs for some menu categories (Kitchen routing): give them another printer first.");

            // One default per purpose per till: saving this one as default clears the others.
            if (p.IsDefaultKot)
                db.Exec("UPDATE tblPrintDevice SET IsDefaultKot=False WHERE Terminal=? AND PrinterID<>?", p.Terminal, p.Id);
            // Defaults are cleared only for rows with the same Terminal value; since network
            // printers are saved with an empty Terminal, a network default clears the other
            // empty-Terminal defaults.
            if (p.IsDefaultReceipt)
                db.Exec("UPDATE tblPrintDevice SET IsDefaultReceipt=False WHERE Terminal=? AND PrinterID<>?", p.Terminal, p.Id);

            // One second-precision timestamp serves as UpdatedAt and, for new rows, CreatedAt.
            var now = Now();
            // These 18 values fill the leading placeholders of both statements in the same column
            // order; the insert then appends PrinterID and CreatedAt, and the update appends
            // PrinterID for its WHERE.
            object?[] args =
            [
                p.Name, p.Purpose, p.ConnType, p.Host, p.Port, p.QueueName, p.RenderMode, p.PaperMM, p.Copies,
                p.CutPaper, p.OpenDrawer, p.PrintLogo, p.Terminal, p.Enabled, p.IsDefaultKot, p.IsDefaultReceipt, now, User,
            ];
            if (isNew)
                db.Exec("""
                        INSERT INTO tblPrintDevice (PrinterName, Purpose, ConnType, Host, Port, QueueName, RenderMode,
                            PaperMM, Copies, CutPaper, OpenDrawer, PrintLogo, Terminal, Enabled, IsDefaultKot, IsDefaultReceipt,
                            UpdatedAt, UpdatedBy, PrinterID, Deleted, CreatedAt, LastError)
                        VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, False, ?, '')
                        """, [.. args, p.Id, now]);
            else
                db.Exec("""
                        UPDATE tblPrintDevice SET PrinterName=?, Purpose=?, ConnType=?, Host=?, Port=?, QueueName=?, RenderMode=?,
                            PaperMM=?, Copies=?, CutPaper=?, OpenDrawer=?, PrintLogo=?, Terminal=?, Enabled=?, IsDefaultKot=?, IsDefaultReceipt=?,
                            UpdatedAt=?, UpdatedBy=?
                        WHERE PrinterID=?
                        """, [.. args, p.Id]);

            // E.g. a new default kitchen printer logs "Kitchen: KOT, NETWORK <Where>, 80 mm,
            // default KOT"; ", disabled" is added only when Enabled is false.
            Stock.Audit(db, isNew ? "PRINTER ADDED" : "PRINTER CHANGED", "PRINTER", 0,
                        $"{p.Name}: {p.Purpose}, {p.ConnType} {p.Where}, {p.PaperMM} mm" + (p.IsDefaultKot ? ", default KOT" : "") + (p.IsDefaultReceipt ? ", default receipt" : "") + (p.Enabled ? "" : ", disabled"));
            return p.Id;
        });
    }

    /// <summary>A default printer cannot be deleted, and kitchen routes pointing at it must
    /// be reset first.</summary>
    public static void Delete(string id)
    {
        if (!Users.IsAdmin)
            throw new InventoryException("Only the administrator can change the printers.");
        // The default-flag check uses the row read outside the transaction, and the route count is
        // taken inside it.
        var p = Find(id) ?? throw new InventoryException("The printer does not exist.");
        if (p.IsDefaultKot || p.IsDefaultReceipt)
            throw new InventoryException($"'{p.Name}' is a default printer: make another printer the default first.");
        Db.Run(db =>
        {
            int routed = Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPrinterRoute WHERE PrinterID=?", id));
            // The message pluralises by count: 1 gives "menu category", 3 gives "menu categories".
            if (routed > 0)
                throw new InventoryException($"'{p.Name}' prints KOTs for {routed} menu categor{(routed == 1 ? "y" : "ies")}: give them another printer first (Kitchen routing).");
            // Soft delete: the row stays, but as Deleted and disabled, so All and Usable no longer
            // return it.
            db.Exec("UPDATE tblPrintDevice SET Deleted=True, Enabled=False, UpdatedAt=?, UpdatedBy=? WHERE PrinterID=?", Now(), User, id);
            Stock.Audit(db, "PRINTER DELETED", "PRINTER", 0, p.Name);
        });
    }

    // ------------------------------------------------------------------ selection -----------

    /// <summary>Printers this PC can print to.</summary>
    public static List<PrinterInfo> Usable() => All().Where(p => p.Enabled && p.OnThisPc).ToList();

    /// <summary>The default printer for a purpose on this PC: a default with a Terminal first, then
    /// any other default; null when there is none.</summary>
    public static PrinterInfo? DefaultFor(bool kot)
    {
        var usable = Usable();
        var d = usable.Where(p => kot ? p.IsDefaultKot : p.IsDefaultReceipt).ToList();
        // Among usable defaults, one with a Terminal value is preferred over one with an empty
        // Terminal; ties keep All's name order.
        return d.FirstOrDefault(p => p.Terminal != "") ?? d.FirstOrDefault();
    }

    /// <summary>Menu category (GroupID) -> the kitchen printer assigned to it.</summary>
    public static Dictionary<int, string> Routes()
    {
        if (!Available)
            return [];
        // ToDictionary throws on a repeated GroupID; SetRoute keeps one row per group by deleting
        // before inserting.
        return Db.Read("SELECT GroupID, PrinterID FROM tblPrinterRoute").Rows.Cast<DataRow>()
                 .ToDictionary(r => Db.Int(r["GroupID"]), r => Db.Str(r["PrinterID"]));
    }

    /// <summary>Assign a kitchen printer to a menu category, or (printerId = "") clear the assignment so
    /// the category follows the PC's KOT default.</summary>
    public static void SetRoute(int groupId, string printerId)
    {
        if (!Users.IsAdmin)
            throw new InventoryException("Only the administrator can change the printers.");
        // A blank name is treated the same as a missing category.
        string group = Db.Str(Db.ReadScalar("SELECT GroupName FROM tblGroup WHERE ID=?", groupId));
        if (group == "")
            throw new InventoryException("The menu category does not exist.");
        PrinterInfo? p = null;
        if (!string.IsNullOrEmpty(printerId))
        {
            p = Find(printerId);
            if (p == null || p.Deleted)
                throw new InventoryException("The printer does not exist.");
            if (!p.ForKot)
                throw new InventoryException($"'{p.Name}' is a receipt printer: set its purpose to KOT or Both first.");
        }
        Db.Run(db =>
        {
            // Clearing a route is just this delete; assigning adds a fresh row in the same Db.Run.
            db.Exec("DELETE FROM tblPrinterRoute WHERE GroupID=?", groupId);
            if (p != null)
                db.Exec("INSERT INTO tblPrinterRoute (GroupID, PrinterID, UpdatedAt, UpdatedBy) VALUES (?, ?, ?, ?)", groupId, p.Id, Now(), User);
            Stock.Audit(db, "KITCHEN ROUTE", "PRINTER", groupId, group + " -> " + (p == null ? "default KOT printer" : p.Name));
        });
    }

    /// <summary>The kitchen printer for one menu category on this PC: its own printer when it has one that
    /// is this PC's to use, otherwise this PC's KOT default (null = Windows default).</summary>
    /// <param name="routes">Pass Routes() once when fetching many.</param>
    /// <param name="usable">Pass Usable() once when fetching many.</param>
    public static (PrinterInfo? Printer, bool Routed) KitchenFor(int groupId,
        Dictionary<int, string>? routes = null, List<PrinterInfo>? usable = null)
    {
        // Each list is fetched only when the caller did not pass it; Unrouted passes both so they
        // are not re-queried per category.
        routes ??= Routes();
        usable ??= Usable();
        // A route counts only when its printer is usable on this PC and still covers KOT; a routed
        // printer that is disabled, deleted or on another PC falls through to the default with
        // Routed false.
        if (routes.TryGetValue(groupId, out string? id) && usable.FirstOrDefault(p => p.Id == id && p.ForKot) is { } mine)
            return (mine, true);
        // The OrderBy key puts terminal-specific defaults (0) before empty-Terminal ones (1), and
        // OrderBy is stable so name order breaks ties; with no default the printer is null.
        return (usable.Where(p => p.IsDefaultKot).OrderBy(p => p.Terminal == "" ? 1 : 0).FirstOrDefault(), false);
    }

    /// <summary>Menu categories without a kitchen printer route of their own that this PC can use —
    /// the Printers screen lists them.</summary>
    public static List<string> Unrouted()
    {
        if (!Available)
            return [];
        var routes = Routes();
        var usable = Usable();
        // Categories with NULL or nonzero Visibility are checked, and any whose route is missing
        // or unusable on this PC is listed.
        return Db.Read("SELECT ID, GroupName FROM tblGroup WHERE Visibility<>0 OR Visibility IS NULL ORDER BY GroupName").Rows.Cast<DataRow>()
                 .Where(g => !KitchenFor(Db.Int(g["ID"]), routes, usable).Routed)
                 .Select(g => Db.Str(g["GroupName"]))
                 .ToList();
    }

    // ------------------------------------------------------------------ the print log -------

    /// <summary>One line per print attempt; retries (manual print, failure reprint) are attempts 2, 3...</summary>
    public static int Log(PrinterInfo? p, string kind, int tranId, string refNo, int copy, int attempt, bool ok, string? error, bool spooled = false)
    {
        if (!Available)
            return 0;
        // Error text is cut to 255 characters, and the same value goes to both the job row and the
        // printer's LastError.
        string err = Short(error);
        return Db.Run(db =>
        {
            // A null printer logs an empty PrinterID under "Windows default printer"; status is
            // SPOOLED when ok and spooled, OK when ok alone, otherwise FAILED.
            db.Exec("INSERT INTO tblPrintJob ([At], Terminal, UserName, PrinterID, PrinterName, Kind, TranID, RefNo, CopyNo, Attempt, Status, [Error]) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    Now(), Short(Terminal, 64), Short(User, 50), p?.Id ?? "", Short(p?.Name ?? "Windows default printer", 60), kind, tranId, Short(refNo, 50), copy, attempt,
                    ok ? (spooled ? "SPOOLED" : "OK") : "FAILED", err);
            // The new job ID is read on the same connection straight after the insert.
            int id = db.LastId();
            // A success only stamps LastOkAt and leaves any LastError in place; ClearError is what
            // blanks it.
            if (p != null && !string.IsNullOrEmpty(p.Id))
            {
                if (ok)
                    db.Exec("UPDATE tblPrintDevice SET LastOkAt=? WHERE PrinterID=?", Now(), p.Id);
                else
                    db.Exec("UPDATE tblPrintDevice SET LastError=?, LastErrorAt=? WHERE PrinterID=?", err, Now(), p.Id);
            }
            return id;
        });
    }

    public static void ClearError(string id) =>
        Db.Run(db => db.Exec("UPDATE tblPrintDevice SET LastError='', LastErrorAt=NULL WHERE PrinterID=?", id));

    /// <summary>Whether the sale's bill has been printed at least once (receipt button vs reprint button).</summary>
    public static bool ReceiptPrinted(int tranId) =>
        Available &&
        Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblPrintJob WHERE TranID=? AND Kind IN ('RECEIPT','DUPLICATE') AND Status<>'FAILED'", tranId)) > 0;

    public static DataTable Jobs(int max = 200, bool failedOnly = false)
    {
        if (!Available)
            return new DataTable();
        // max is an int clamped to at least 1, so the TOP clause is always a positive number; rows
        // come newest first by ID.
        return Db.Read($"SELECT TOP {Math.Max(1, max)} ID, [At], Terminal, UserName, PrinterName, Kind, TranID, RefNo, CopyNo, Attempt, Status, [Error] FROM tblPrintJob " +
                       (failedOnly ? "WHERE Status='FAILED' " : "") + "ORDER BY ID DESC");
    }

    // ------------------------------------------------------------------ settings ------------

    public static string Setting(string key, string fallback = "")
    {
        // A missing key or any read failure returns the fallback.
        try
        {
            var v = Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key);
            return v == null ? fallback : Db.Str(v);
        }
        catch
        {
            return fallback;
        }
    }

    public static void SaveSetting(string key, string value)
    {
        if (!Users.IsAdmin)
            throw new InventoryException("Only the administrator can change the printers.");
        Db.Run(db =>
        {
            // Upsert: when the update touches no row, the key is inserted; a null value is stored
            // as an empty string.
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", value ?? "", key) == 0)
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", key, value ?? "");
            Stock.Audit(db, "PRINT SETTING", "PRINTER", 0, key + " = " + value);
        });
    }

    // ------------------------------------------------------------------ first-use offer -----

    /// <summary>Receipt/KOT printers of the pre-3.1 installation (Windows queues 'KITCHEN' and 'RETAIL POS-100'),
    /// not yet in our table — offered once on the first use.</summary>
    public static List<PrinterInfo> LegacyOffer()
    {
        // Known queue names are uppercased, matching the uppercase legacy queue constants below.
        var known = All().Select(p => p.QueueName.ToUpperInvariant()).ToHashSet();
        var installed = Printers_Installed();
        var offers = new List<PrinterInfo>();
        foreach (var (queue, purpose, name) in new[] { ("KITCHEN", "KOT", "Kitchen"), ("RETAIL POS-100", "RECEIPT", "Cash Counter Receipt") })
        {
            // A legacy queue is offered only when Windows lists it (ignoring case) and no stored
            // printer already uses it; each offer is a default for its own purpose on this
            // terminal.
            if (installed.Any(q => q.Equals(queue, StringComparison.OrdinalIgnoreCase)) && !known.Contains(queue))
                offers.Add(new PrinterInfo
                {
                    Name = name, Purpose = purpose, ConnType = "WINDOWS", QueueName = queue,
                    Terminal = Terminal, PaperMM = 80,
                    IsDefaultKot = purpose == "KOT", IsDefaultReceipt = purpose == "RECEIPT",
                });
        }
        return offers;
    }

    private static List<string> Printers_Installed()
    {
        // If listing installed printers fails, there are simply no offers.
        try { return Printers.Installed; } catch { return []; }
    }

    private static DateTime Now()
    {
        // Sub-second parts are dropped, e.g. 12:30:45.678 is stored as 12:30:45.
        var n = DateTime.Now;
        return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second);
    }

    /// <summary>
    /// Null becomes empty and longer text is cut, e.g. a 300-character error keeps its first 255
    /// characters.
    /// </summary>
    private static string Short(string? s, int max = 255) => (s ?? "").Length > max ? s![..max] : s ?? "";
}
