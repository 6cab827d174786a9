using System.Data;
using System.Windows;

namespace TORRAVIO.Inventory;

/// <summary>A login (tblUserLogin) from the list - id, name, role and whether it may sign in. `Db.Str` papers over a
/// NULL name.</summary>
public sealed record AppUser(int UserId, string Name, string Type, bool Active);

/// <summary>Logins and signing in, in the program's database - tblUserLogin with UserType Admin|Cashier. The administrator is
/// login 4; everyone else may work the till only. Passwords, manager PINs and signing in are checked through the data
/// gateway.</summary>
public static class Users
{
    /// <summary>The administrator's login id.</summary>
    public const int AdminId = 4;

    /// <summary>True when the signed-in person is the administrator.</summary>
    public static bool IsAdmin => ClsUtility.LoginAutoID == AdminId;

    /// <summary>The schema has `Active` on tblUserLogin from version 7 on.</summary>
    private static bool HasActive => Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 7;

    /// <summary>Every login, by id.</summary>
    public static List<AppUser> All() =>
        Db.Read("SELECT UserAutoID, UserName, UserType" + (HasActive ? ", Active" : ", 1 AS Active") + " FROM tblUserLogin ORDER BY UserAutoID")
          .Rows.Cast<DataRow>().Select(r => new AppUser(Db.Int(r["UserAutoID"]), Db.Str(r["UserName"]), Db.Str(r["UserType"]), r["Active"] == DBNull.Value || Db.Int(r["Active"]) != 0)).ToList();

    /// <summary>A password Users accepts: at least six characters, not "admin" in any case, no spaces at either end,
    /// no apostrophes.</summary>
    private static void CheckPassword(string password)
    {
        // This check runs before the length check, so "admin" gets its own message rather than the
        // length one.
        if (string.Equals(password, "admin", StringComparison.OrdinalIgnoreCase)) throw new InventoryException("Choose a password other than \"admin\".");
        // A null password fails here with the length message.
        if (string.IsNullOrEmpty(password) || password.Length < 6) throw new InventoryException("The password needs at least 6 characters.");
        if (password != password.Trim()) throw new InventoryException("The password cannot start or end with a space.");
        if (password.Contains("'")) throw new InventoryException("The password cannot contain an apostrophe (').");
    }

    /// <summary>New cashier login with its password. Only the administrator does this.</summary>
    public static int AddCashier(string name, string password)
    {
        if (!IsAdmin) throw new InventoryException("Only the administrator can add users.");
        name = (name ?? "").Trim();
        if (name.Length < 2 || name.Length > 30) throw new InventoryException("Enter the user name (2 to 30 characters).");
        if (name.Contains("'")) throw new InventoryException("The user name cannot contain an apostrophe (').");
        CheckPassword(password);
        // The login row is committed before the gateway stores the password, so the two steps do
        // not share a transaction.
        bool hasActive = HasActive;
        int newId = Db.Run(db =>
        {
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblUserLogin WHERE UCASE(UserName)=?", name.ToUpperInvariant())) > 0)
                throw new InventoryException("A user named \"" + name + "\" already exists.");
            // IDs are assigned by hand, always above both the current maximum and AdminId. An
            // empty table gives 5, and a maximum of 9 gives 10.
            int id = Math.Max(AdminId, Db.Int(db.Scalar("SELECT MAX(UserAutoID) FROM tblUserLogin"))) + 1;
            db.Exec("INSERT INTO tblUserLogin (UserAutoID, UserName, UserType" + (hasActive ? ", Active" : "") + ") VALUES (?, ?, 'Cashier'" + (hasActive ? ", 1" : "") + ")", id, name);
            Stock.Audit(db, "USER ADDED", "USER", id, "Cashier login " + name);
            return id;
        });
        // a login without a password has no use at all - if the password cannot be saved, the login goes again
        try { Data.GatewayClient.Call(g => { g.SetUserPassword(newId, password); return 0; }); }
        catch (Exception e)
        {
            // Any failure from the gateway removes the row again, and the user sees the gateway's
            // message.
            Db.Run(db => db.Exec("DELETE FROM tblUserLogin WHERE UserAutoID=?", newId));   // do not leave a login that cannot sign in
            throw new InventoryException("The user was not added: " + e.Message);
        }
        return newId;
    }

    /// <summary>Sets the password a login signs in with, through the data gateway, and audits it. A cashier changes their
    /// own; another person's only the administrator.</summary>
    public static void SetPassword(int userId, string password)
    {
        // Cashiers may change their own password. Changing anyone else's needs the admin.
        if (!IsAdmin && ClsUtility.LoginAutoID != userId) throw new InventoryException("Only the administrator can change another user's password.");
        CheckPassword(password);
        try { Data.GatewayClient.Call(g => { g.SetUserPassword(userId, password); return 0; }); }
        catch (Data.GatewayException e) { throw new InventoryException(e.Message); }
        // The audit is written only after the gateway accepted the password.
        Db.Run(db => { Stock.Audit(db, "PASSWORD CHANGED", "USER", userId, "Password of user " + userId + " changed"); });
    }

    /// <summary>Switch a login on or off - the administrator cannot be switched off.</summary>
    public static void SetActive(int userId, bool active)
    {
        if (!IsAdmin) throw new InventoryException("Only the administrator can switch users on or off.");
        // Switching login 4 on is allowed, but switching it off is refused.
        if (userId == AdminId && !active) throw new InventoryException("The administrator cannot be switched off.");
        Db.Run(db =>
        {
            db.Exec("UPDATE tblUserLogin SET Active=? WHERE UserAutoID=?", active ? 1 : 0, userId);
            Stock.Audit(db, active ? "USER ON" : "USER OFF", "USER", userId, "User " + userId + (active ? " can sign in again" : " can no longer sign in"));
        });
    }

    /// <summary>Checks the name and password through the data gateway (VerifyLogin).</summary>
    /// <returns>A row with UserAutoID, UserName and UserType, or null when name and password do not match - with the
    /// gateway's session token stored for every later call (GatewayClient.SessionToken)</returns>
    public static DataRow? Verify(string name, string password)
    {
        // Null name or password is sent as "".
        Restaurant.Contracts.LoginResult r = Data.GatewayClient.Call(g => g.VerifyLogin(name ?? "", password ?? ""));
        if (!r.Ok) return null;
        // The token is kept only on success. A failed login leaves the earlier token in place.
        Data.GatewayClient.SessionToken = r.SessionToken;
        // The row belongs to a new one-off table with the same three columns a login row has.
        var t = new DataTable { Columns = { { "UserAutoID", typeof(int) }, "UserName", "UserType" } };
        return t.Rows.Add(r.UserAutoID, r.UserName, r.UserType);
    }

    /// <summary>Admin-only actions - the administrator may perform them at once; anyone else is asked for the
    /// administrator's approval first (AdminApprovalWindow). `kind` names the action; when a shared PIN applies to that kind
    /// the window takes a manager PIN too. The answer is audited.</summary>
    public static bool Approve(Window owner, string action, string kind = "OTHER")
    {
        // The admin skips both the dialog and the audit.
        if (IsAdmin) return true;
        var dlg = new AdminApprovalWindow(action, PinAllowed(kind)) { Owner = owner };
        // Approval needs the dialog to close with OK and to report Approved.
        bool ok = dlg.ShowDialog() == DialogResult.OK && dlg.Approved;
        // An empty Manager means the administrator approved, not a PIN holder.
        string by = dlg.Manager == "" ? "" : ", manager " + dlg.Manager + " by PIN";
        try { Db.Run(db => Stock.Audit(db, ok ? (dlg.Manager == "" ? "ADMIN APPROVED" : "MANAGER APPROVED") : "ADMIN REFUSED", "USER", ClsUtility.LoginAutoID, BillNumbers.Trim(action + " (signed in: " + ClsUtility.UserName + by + ")"))); }
        catch { }    // the audit is a record, not a veto
        return ok;
    }

    // --- The action kinds a shared PIN can cover, and which the administrator has given a PIN to -----------
    public static readonly (string kind, string label)[] PinKinds =
    {
        ("REFUND", "Refunds and refund status"),
        ("BILLCHANGE", "Changing a saved bill"),
        ("DELETE", "Deleting bills"),
        ("STOCK", "Wastage / production above the limit"),
        ("CREDIT", "Credit above a customer's limit"),
        ("DISCOUNT", "A bill discount above the limit"),
        ("PRICE", "Changing an item's price"),
    };

    /// <summary>
    /// This is a comma-separated list of kinds. Blanks are skipped, and a read failure gives no PIN
    /// kinds.
    /// </summary>
    public static string[] PinActions
    {
        get
        {
            try
            {
                return (Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='PinActions'")))
                    .Split(',').Select(x => x.Trim()).Where(x => x != "").ToArray();
            }
            catch { return new string[0]; }
        }
    }

    /// <summary>
    /// "OTHER" never takes a PIN, even if it were listed.
    /// </summary>
    public static bool PinAllowed(string kind) => kind != "OTHER" && PinActions.Contains(kind);

    private static string Setting(string key, string dflt)
    {
        // An empty value or a read failure gives the default.
        try { string v = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key)); return v == "" ? dflt : v; }
        catch { return dflt; }
    }

    /// <summary>Above this % of bill discount, a cashier must get the administrator's approval. 0 = never asked.</summary>
    public static decimal DiscountApprovalAbove
    {
        // The value is parsed with the invariant culture. An unparsable value gives 0, which means
        // never ask.
        get { return decimal.TryParse(Setting("DiscountApprovalAbove", "0"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal v) ? v : 0; }
    }

    /// <summary>True when changing an item's price from the bill needs the administrator's approval (on by default).</summary>
    public static bool PriceChangeApproval => Setting("PriceChangeApproval", "1") == "1";

    public static void SetApprovalRules(decimal discountAbove, bool priceChange)
    {
        if (!IsAdmin) throw new InventoryException("Only the administrator can change this.");
        if (discountAbove < 0 || discountAbove > 100) throw new InventoryException("The discount limit is a % from 0 to 100 (0 = never asked).");
        Db.Run(db =>
        {
            // The value is stored invariant, so 12.5 is saved as "12.5" whatever the machine's
            // culture.
            foreach ((string key, string val) in new[] { ("DiscountApprovalAbove", discountAbove.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("PriceChangeApproval", priceChange ? "1" : "0") })
                if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", val, key) == 0)
                    db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", key, val);
            Stock.Audit(db, "APPROVAL RULES", "SETTING", 0, $"bill discount above {discountAbove}% {(discountAbove == 0 ? "(never)" : "")}, price change {(priceChange ? "needs approval" : "free")}");
        });
    }

    public static bool ApproveDiscount(Window owner, decimal percent, string what)
    {
        decimal limit = DiscountApprovalAbove;
        // The limit itself passes. With a limit of 10, 10% goes through and 10.5% asks for
        // approval.
        if (IsAdmin || limit <= 0 || percent <= limit) return true;
        return Approve(owner, $"Discount {percent:0.##}% on {what} (above {limit:0.##}%)", "DISCOUNT");
    }

    public static bool ApprovePrice(Window owner, string item, decimal before, decimal after)
    {
        // An unchanged price never asks, even when approval is switched on.
        if (IsAdmin || before == after || !PriceChangeApproval) return true;
        return Approve(owner, $"Change the price of {item} from Rs {before:0.##} to Rs {after:0.##}", "PRICE");
    }

    public static void SetPinActions(IEnumerable<string> kinds)
    {
        if (!IsAdmin) throw new InventoryException("Only the administrator can change this.");
        // Kinds not in PinKinds are dropped silently. The given order is kept, and an empty result
        // turns the PIN off for every kind.
        string v = string.Join(",", kinds.Where(k => PinKinds.Any(p => p.kind == k)));
        Db.Run(db =>
        {
            if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey='PinActions'", v) == 0)
                db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES ('PinActions', ?)", v);
            Stock.Audit(db, "PIN ACTIONS", "SETTING", 0, v == "" ? "(none)" : v);
        });
    }

    /// <summary>Issue (or change) a manager's PIN; "" or null takes it away. Only the administrator does this.</summary>
    public static void SetPin(int userId, string pin)
    {
        if (!IsAdmin) throw new InventoryException("Only the administrator can set a manager PIN.");
        // Null is sent as "", which removes the PIN.
        try { Data.GatewayClient.Call(g => { g.SetUserPin(userId, pin ?? ""); return 0; }); }
        catch (Exception e) { throw new InventoryException(e.Message); }
        try { Db.Run(db => Stock.Audit(db, string.IsNullOrEmpty(pin) ? "PIN REMOVED" : "PIN SET", "USER", userId, "manager PIN")); }
        catch { }    // the audit is a record, not a veto
    }

    /// <summary>The gateway's answer for a manager PIN - "" when it matches no one.</summary>
    public static string CheckPin(string pin)
    {
        // A null answer from the gateway is turned into "", meaning no match. Gateway errors reach
        // the user as an InventoryException.
        try { return Data.GatewayClient.Call(g => g.CheckManagerPin(pin ?? "")) ?? ""; }
        catch (Exception e) { throw new InventoryException(e.Message); }
    }

    /// <summary>The logins that hold a manager PIN - empty when the gateway cannot be reached.</summary>
    public static string[] PinHolders()
    {
        // Any failure gives an empty list, so the caller cannot tell it apart from having no
        // holders.
        try { return Data.GatewayClient.Call(g => g.ManagerPinHolders()); }
        catch { return new string[0]; }
    }

    /// <summary>True when the password is the administrator's.</summary>
    internal static bool IsAdminPassword(string password) => Data.GatewayClient.Call(g => g.CheckAdminPassword(password ?? ""));
}
