using System.Data;

namespace TORRAVIO.Inventory;

/// <summary>One way a bill is paid. The CODE of each kind is permanent
/// (cash 0, card 1, credit 2, cheque 3, upi 4) - it is stored on every
/// bill payment, the drawer, banking and supplier cheques - so this file
/// owns it and nothing else may keep a numeric literal for a payment kind.
/// Until database update 10 is applied the table does not exist and every
/// kind keeps the code it always had.</summary>
public sealed record PaymentMethod(
    int Id, string Name, string Kind, int PayMode, bool NeedsReference,
    bool Active, int SortOrder)
{
    public override string ToString() => Name;
}

public static class PaymentMethods
{
    /// <summary>CASH, UPI, CARD, CREDIT, CHEQUE, OTHER.</summary>
    public static readonly string[] Kinds = ["CASH", "UPI", "CARD", "CREDIT", "CHEQUE", "OTHER"];

    /// <summary>The permanent code a kind is stored under. Only this file may
    /// map a kind to a number.</summary>
    public static int CodeOf(string kind) => kind switch
    {
        "CASH" => 0, "CARD" => 1, "CREDIT" => 2, "CHEQUE" => 3, "UPI" => 4,
        _ => 6
    };

    /// <summary>The configured methods, ordered as the till shows them.
    /// Before update 10 there is no table: the five standard methods
    /// are presented (read-only) in the old order.</summary>
    public static List<PaymentMethod> All(bool activeOnly = false)
    {
        // Without the table there is nothing to read, so the built-in list stands in and
        // activeOnly has nothing to filter: every default is active.
        if (!Sales.Available28)
            return Defaults();
        return [.. Db.Read("SELECT * FROM tblPaymentMethod ORDER BY SortOrder, ID").Rows.Cast<DataRow>()
            .Select(r => new PaymentMethod(
                Db.Int(r["ID"]), Db.Str(r["MethodName"]), Db.Str(r["Kind"]), Db.Int(r["PayMode"]),
                Bit(r["NeedsReference"]), Bit(r["Active"]), Db.Int(r["SortOrder"])))
            .Where(m => !activeOnly || m.Active)];
    }

    /// <summary>
    /// Id 0 marks these as not stored; Find treats 0 as no method, and Save with Id 0 inserts a new
    /// row instead of updating one.
    /// </summary>
    private static List<PaymentMethod> Defaults() =>
    [
        Row(0, "Cash",   "CASH", 1),
        Row(0, "UPI",    "UPI",  2),
        Row(0, "Card",   "CARD", 3),
        Row(0, "Credit", "CREDIT", 4),
        Row(0, "Cheque", "CHEQUE", 5),
    ];
    /// <summary>
    /// PayMode always comes from CodeOf, so a default can never disagree with the permanent code of
    /// its kind.
    /// </summary>
    private static PaymentMethod Row(int id, string name, string kind, int order) =>
        new(id, name, kind, CodeOf(kind), false, true, order);

    /// <summary>
    /// A NULL column reads as false rather than failing in Convert.
    /// </summary>
    private static bool Bit(object? v) => v != null && v != DBNull.Value && Convert.ToBoolean(v);

    /// <summary>The method drawn for a saved PayMode: the first active method
    /// of that mode, or, before update 10, the built-in one.</summary>
    public static PaymentMethod ForCode(int payMode, List<PaymentMethod>? all = null) =>
        (all ?? All(true)).Where(m => m.Active).OrderBy(m => m.SortOrder).FirstOrDefault(m => m.PayMode == payMode)
        ?? Defaults().FirstOrDefault(m => m.PayMode == payMode)
        ?? new PaymentMethod(0, "Other", "OTHER", 6, false, true, 9);

    /// <summary>
    /// Id 0 is what the defaults carry, so it must never match one of them.
    /// </summary>
    public static PaymentMethod? Find(int id) =>
        id == 0 ? null : All().FirstOrDefault(m => m.Id == id);
    public static int Save(PaymentMethod m)
    {
        // The admin check runs before the update check, so a non-administrator gets the permission
        // message even on an older database.
        if (!Users.IsAdmin)
            throw new InventoryException("Only the administrator can change the payment methods.");
        if (!Sales.Available28)
            throw new InventoryException("Payment methods need database update 10.");
        string name = (m.Name ?? "").Trim();
        // The length is checked after trimming, so padding spaces cannot make up the two
        // characters.
        if (name.Length < 2 || name.Length > 40)
            throw new InventoryException("Payment method name: 2 to 40 characters.");
        if (!Kinds.Contains(m.Kind))
            throw new InventoryException("Choose the kind: cash, UPI, card, credit, cheque or other.");
        return Db.Run(db =>
        {
            // The comparison is case-insensitive, and excluding the row's own ID lets a method be
            // saved again under its current name.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPaymentMethod WHERE UCASE(MethodName)=? AND ID<>?",
                name.ToUpperInvariant(), m.Id)) > 0)
                throw new InventoryException("There is already a payment method called '" + name + "'.");
            if (m.Id == 0)
            {
                // PayMode is derived from Kind here and never taken from the caller, so the stored
                // code always follows the kind.
                db.Exec("INSERT INTO tblPaymentMethod (MethodName, Kind, PayMode, NeedsReference, Active, SortOrder, CreatedAt) VALUES (?, ?, ?, ?, ?, ?, ?)",
                    name, m.Kind, CodeOf(m.Kind), m.NeedsReference, m.Active, m.SortOrder, DateTime.Now);
                int id = db.LastId();
                Stock.Audit(db, "PAYMENT METHOD", "PAYMENT", id, name + " (" + m.Kind + ") added");
                return id;
            }
            string oldKind = Db.Str((db.Query("SELECT Kind FROM tblPaymentMethod WHERE ID=?", m.Id).Rows.Cast<DataRow>().FirstOrDefault()
                ?? throw new InventoryException("The payment method does not exist."))["Kind"]);
            // A method already on bills cannot change its kind, and the last active
            // cash or credit method cannot be switched off
            if (oldKind != m.Kind && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblBillPayment WHERE MethodID=?", m.Id)) > 0)
                throw new InventoryException("'" + name + "' is already on bills: its kind cannot change (add a new method instead).");
            // Counting other active rows of the same code means switching off one of two cash
            // methods passes, but switching off the only one fails; other kinds may all be
            // switched off.
            if (!m.Active &&
                Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPaymentMethod WHERE Active=True AND PayMode=? AND ID<>?",
                    CodeOf(m.Kind), m.Id)) == 0 &&
                m.Kind is "CASH" or "CREDIT")
                throw new InventoryException($"Keep at least one {m.Kind.ToLowerInvariant()} method switched on.");
            // Only the fields checked above are written back; CreatedAt keeps its insert value.
            db.Exec("UPDATE tblPaymentMethod SET MethodName=?, Kind=?, PayMode=?, NeedsReference=?, Active=?, SortOrder=? WHERE ID=?",
                name, m.Kind, CodeOf(m.Kind), m.NeedsReference, m.Active, m.SortOrder, m.Id);
            Stock.Audit(db, "PAYMENT METHOD", "PAYMENT", m.Id,
                $"{name} ({m.Kind}){(m.NeedsReference ? ", reference required" : "")}{(m.Active ? "" : ", switched off")}");
            return m.Id;
        });
    }
}
