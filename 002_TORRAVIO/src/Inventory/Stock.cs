/*
 * Keeps raw materials, recipes, suppliers, purchase invoices and stock adjustments in database
 * tables through the Db helper. Stock is held as tblStockLedger rows with QtyIn and QtyOut in base
 * units, so stock on hand is the sum in less the sum out. A supplier's balance is the opening
 * balance plus Credit less Debit in tblSupplierLedger. A purchase invoice moves from SaveDraft
 * (Status 0) to PostPurchase (Status 1), which writes stock and supplier rows, and then to
 * CancelPurchase (Status 2), which writes reversing rows; DeleteDraft removes only Status 0
 * invoices. Each write runs inside Db.Run, adds an Audit row on the same handle and, where a token
 * is given, is refused if that token was already saved.
 */
using System.Data;
using System.Globalization;

namespace TORRAVIO.Inventory;

/// <summary>
/// Raw materials, recipes, stock and suppliers.
/// A raw material is a tblItem row with RawMaterial=1 in the RAW MATERIAL group.  Its quantity unit
/// is ItemUnit, the UNITS master converts it, and every ledger row stores base units.
/// </summary>
public static class Stock
{
    /// <summary>Item group that holds the raw materials -- created by the schema upgrade.</summary>
    public const string RawMaterialGroup = "RAW MATERIAL";

    /// <summary>
    /// Id of the logged-in user, read again on each use; it is stamped on ledger and audit rows.
    /// </summary>
    static int User => ClsUtility.LoginAutoID;

    #region Raw materials

    /// <summary>
    /// Items flagged RawMaterial=1, sorted by name, each with its ItemUnit as the unit name.
    /// SaveRecipe, ValidatePurchase and Adjust use this list to check raw material ids.
    /// </summary>
    public static List<RawItem> RawItems() => Db
        .Read("SELECT ID, ItemName, ItemUnit FROM tblItem WHERE RawMaterial=1 ORDER BY ItemName")
        .Rows.Cast<DataRow>().Select(r => new RawItem(Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Str(r["ItemUnit"]))).ToList();

    /// <summary>
    /// Every item not flagged as a raw material (RawMaterial 0 or NULL). The inner join with
    /// tblGroup leaves out items whose GroupID matches no group.
    /// </summary>
    public static List<MenuDish> MenuItems() => Db
        .Read("SELECT I.ID, I.ItemName, G.GroupName, I.Rate FROM tblItem I, tblGroup G " +
              "WHERE I.GroupID=G.ID AND (I.RawMaterial=0 OR I.RawMaterial IS NULL) ORDER BY I.ItemName")
        .Rows.Cast<DataRow>().Select(r => new MenuDish(Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Str(r["GroupName"]), Db.Dec(r["Rate"]))).ToList();

    /// <summary>The item, or null.  Used while typing, so it tolerates case and spaces only.</summary>
    public static (int Id, bool IsRaw, string Group, decimal Rate, int SaleCount, int RecipeCount)? ItemByName(string name)
    {
        // Both sides are trimmed and upper-cased, so " tea " finds "TEA"; a null name is searched
        // as an empty string.
        DataTable t = Db.Read("SELECT I.ID, I.RawMaterial, I.Rate, G.GroupName FROM tblItem I " +
                              "LEFT JOIN tblGroup G ON I.GroupID=G.ID WHERE UCASE(TRIM(I.ItemName))=?", (name ?? "").Trim().ToUpperInvariant());
        // No match gives null rather than an exception.
        if (t.Rows.Count == 0) return null;
        // If several items match after trimming, only the first row returned is used.
        DataRow r = t.Rows[0];
        int id = Db.Int(r["ID"]);
        // The two counts come from separate queries: rows in tblTranDetail for this item, and
        // recipe lines where it is the menu item.
        return (id, Db.Int(r["RawMaterial"]) == 1, Db.Str(r["GroupName"]), Db.Dec(r["Rate"]),
                Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblTranDetail WHERE ItemID=?", id)),
                Db.Int(Db.ReadScalar("SELECT COUNT(*) FROM tblRecipe WHERE MenuItemID=?", id)));
    }

    /// <summary>Add (id = 0) or change a raw material.  Changing its unit is blocked once it has stock
    /// history, otherwise the old quantities would silently start meaning something else.</summary>
    public static int SaveRawItem(int id, string name, string unitName)
    {
        // Name and unit are checked before any database work, so a bad entry opens no Db.Run call.
        name = (name ?? "").Trim();
        if (name == "") throw new InventoryException("Enter the name of the raw material.");
        Unit unit = Units.Find(unitName) ?? throw new InventoryException("Choose the stock unit (for example pcs, g or ml).");
        if (!unit.Known) throw new InventoryException("The unit \"" + unit.Name + "\" has no kind or size yet. Set it in MASTER > UNITS.");

        return Db.Run(db =>
        {
            // The name check ignores case, and ID<>? keeps the item being edited from clashing
            // with itself.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItem WHERE UCASE(ItemName)=? AND ID<>?", name.ToUpperInvariant(), id)) > 0)
                throw new InventoryException("An item named \"" + name + "\" already exists.");
            // The raw materials group is found by name on every save; the code treats an id of 0
            // as a missing group.
            int groupId = Db.Int(db.Scalar("SELECT ID FROM tblGroup WHERE UCASE(GroupName)=?", RawMaterialGroup));
            if (groupId == 0) throw new InventoryException("The item group RAW MATERIAL is missing. Restart the RetailKey Dine service to update the database.");

            if (id == 0)
            {
                // A new raw material is stored with zero rate, tax and discount, Visibility 0 and
                // RawMaterial 1, and keeps only the unit name.
                db.Exec("INSERT INTO tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, " +
                        "ItemImage, Visibility, HSNCode, RawMaterial, ItemUnit) VALUES (?, ?, 0, 0, 0, 0, '', 0, '', 1, ?)",
                        groupId, name, unit.Name);
                // LastId is read on the same handle straight after the insert, so the audit row
                // gets the new id.
                id = db.LastId();
                Audit(db, "RAW MATERIAL ADDED", "ITEM", id, name + " (" + unit.Name + ")");
            }
            else
            {
                Unit current = Units.Find(Db.Str(db.Scalar("SELECT ItemUnit FROM tblItem WHERE ID=?", id)));
                // The unit change is refused only when the old unit is Known, its Base differs
                // from the new one, and the item has ledger rows or purchase lines. A change
                // between two units that share a Base is allowed, because stored base quantities
                // keep their meaning.
                if (current != null && current.Known && current.Base != unit.Base && HasMovements(db, id))
                    throw new InventoryException($"{name} already has stock entries in {current.Kind}; its unit cannot change to {unit.Name} ({unit.Kind}).");
                // The update also sets the raw material group, RawMaterial=1 and Visibility=0, so
                // saving through here always leaves the item a hidden raw material.
                db.Exec("UPDATE tblItem SET ItemName=?, ItemUnit=?, GroupID=?, RawMaterial=1, Visibility=0 WHERE ID=?",
                        name, unit.Name, groupId, id);
                Audit(db, "RAW MATERIAL CHANGED", "ITEM", id, name + " (" + unit.Name + ")");
            }
            return id;
        });
    }

    /// <summary>
    /// Any ledger row or any purchase line counts as history. Purchase lines are written when a
    /// draft is saved, so an unposted draft also locks the unit.
    /// </summary>
    static bool HasMovements(Db db, int itemId) =>
        Db.Int(db.Scalar("SELECT COUNT(*) FROM tblStockLedger WHERE ItemID=?", itemId)) > 0
        || Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPurchaseLine WHERE ItemID=?", itemId)) > 0;

    /// <summary>The stock unit of a raw material; it must be one the UNITS master can convert.</summary>
    static Unit StockUnit(List<Unit> units, string itemName, string unitName)
    {
        // Searches the unit list the caller already loaded. The error names the item, because the
        // fault is in the raw material's own setup and not in the line being entered.
        Unit u = Units.Find(units, unitName);
        if (u == null || !u.Known)
            throw new InventoryException(itemName + " has no valid stock unit (\"" + unitName + "\"). Set it in MASTER > RAW MATERIALS.");
        return u;
    }
    #endregion

    #region Recipes

    /// <summary>
    /// The inner join with tblItem drops recipe lines whose raw item no longer exists. Lines come
    /// back in SortOrder, and ties are broken by ID.
    /// </summary>
    public static List<RecipeLine> Recipe(int menuItemId) => Db
        .Read("SELECT R.RawItemID, I.ItemName, R.Qty, R.Unit FROM tblRecipe R, tblItem I " +
              "WHERE R.RawItemID=I.ID AND R.MenuItemID=? ORDER BY R.SortOrder, R.ID", menuItemId)
        .Rows.Cast<DataRow>().Select(r => new RecipeLine(Db.Int(r["RawItemID"]), Db.Str(r["ItemName"]), Db.Dec(r["Qty"]), Db.Str(r["Unit"]))).ToList();

    /// <summary>Replace the whole recipe of a menu item (delete and re-insert, one transaction).
    /// A raw material may appear once per recipe, its quantities take the order the lines have now.</summary>
    public static void SaveRecipe(int menuItemId, IList<RecipeLine> lines)
    {
        // Units and raw materials are loaded once, before the loop, and are reused for both the
        // checks and the inserts.
        List<Unit> units = Units.All();
        Dictionary<int, RawItem> raws = RawItems().ToDictionary(r => r.Id);
        // The dish must be in MenuItems, so a raw material cannot be given a recipe.
        MenuDish menu = MenuItems().FirstOrDefault(m => m.Id == menuItemId) ?? throw new InventoryException("Choose the menu item.");
        var seen = new HashSet<int>();
        foreach (RecipeLine l in lines)
        {
            // Every line is checked before the old recipe is deleted, so one bad line leaves the
            // stored recipe as it was. An empty list passes the checks and clears the recipe.
            if (!raws.TryGetValue(l.RawItemId, out RawItem raw)) throw new InventoryException("Choose a raw material on every line.");
            // seen.Add returns false for a repeated id, which is how a second line for the same
            // raw material is caught.
            if (!seen.Add(l.RawItemId)) throw new InventoryException(raw.Name + " is on the recipe twice. Put the total quantity on one line.");
            if (l.Qty <= 0) throw new InventoryException("Enter a quantity above 0 for " + raw.Name + ".");
            Unit u = Units.Find(units, l.Unit) ?? throw new InventoryException("Choose the unit for " + raw.Name + ".");
            // The converted value is not kept. The line converts each entered quantity to the raw
            // material's stock unit, and StockUnit throws if that stock unit is missing or not
            // Known.
            Units.Convert(l.Qty, u, StockUnit(units, raw.Name, raw.UnitName));
        }

        Db.Run(db =>
        {
            // The recipe is replaced by deleting every line and inserting the new ones, not by
            // updating rows one at a time.
            db.Exec("DELETE FROM tblRecipe WHERE MenuItemID=?", menuItemId);
            int line = 0;
            // SortOrder is the 1-based position in the list. The unit is stored as the master's
            // Name, not as the text typed on the line.
            foreach (RecipeLine l in lines)
                db.Exec("INSERT INTO tblRecipe (MenuItemID, RawItemID, Qty, Unit, SortOrder) VALUES (?, ?, ?, ?, ?)",
                        menuItemId, l.RawItemId, l.Qty, Units.Find(units, l.Unit).Name, ++line);
            // The audit text lists every line; Audit cuts anything over 255 characters.
            Audit(db, "RECIPE SAVED", "ITEM", menuItemId, menu.Name
                + ": " + string.Join(", ", lines.Select(l => $"{raws[l.RawItemId].Name} {l.Qty:0.######} {l.Unit}")));
        });
    }
    #endregion

    #region Suppliers

    /// <summary>
    /// Only the fixed text " WHERE Active=1" is added to the query; no caller value goes into the
    /// SQL.
    /// </summary>
    public static List<Supplier> Suppliers(bool activeOnly = false) => Db
        .Read("SELECT * FROM tblSupplier" + (activeOnly ? " WHERE Active=1" : "") + " ORDER BY SupplierName")
        .Rows.Cast<DataRow>()
        .Select(r => new Supplier(Db.Int(r["ID"]), Db.Str(r["SupplierName"]), Db.Str(r["Phone"]), Db.Str(r["Address"]), Db.Str(r["GSTIN"]), Db.Dec(r["OpeningBalance"]), Db.Int(r["Active"]) == 1))
        .ToList();

    public static int SaveSupplier(Supplier s)
    {
        // A null name counts as empty and is rejected.
        string name = (s.Name ?? "").Trim();
        if (name == "") throw new InventoryException("Enter the supplier name.");
        // A negative opening balance is refused here for both new and existing suppliers.
        if (s.Opening < 0) throw new InventoryException("The opening balance cannot be below 0.");
        return Db.Run(db =>
        {
            // The name check ignores case, and ID<>? skips the supplier being edited.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblSupplier WHERE UCASE(SupplierName)=? AND ID<>?", name.ToUpperInvariant(), s.Id)) > 0)
                throw new InventoryException("A supplier named \"" + name + "\" already exists.");
            int id = s.Id;
            if (id == 0)
            {
                // Phone and address are trimmed and a null becomes an empty string. The GSTIN is
                // also upper-cased.
                db.Exec("INSERT INTO tblSupplier (SupplierName, Phone, Address, GSTIN, OpeningBalance, Active, CreatedAt) VALUES (?, ?, ?, ?, ?, ?, ?)",
                        name, s.Phone?.Trim() ?? "", s.Address?.Trim() ?? "", (s.Gstin ?? "").Trim().ToUpperInvariant(), s.Opening, s.Active, DateTime.Now);
                id = db.LastId();
                Audit(db, "SUPPLIER ADDED", "SUPPLIER", id, name);
            }
            else
            {
                // The opening balance may change only while the supplier has no ledger rows. For
                // example, changing 500 to 600 after a purchase throws, while saving with 500
                // again passes.
                if (Db.Dec(db.Scalar("SELECT OpeningBalance FROM tblSupplier WHERE ID=?", id)) != s.Opening
                    && Db.Int(db.Scalar("SELECT COUNT(*) FROM tblSupplierLedger WHERE SupplierID=?", id)) > 0)
                    throw new InventoryException("The opening balance cannot change once the supplier has purchases or payments.");
                db.Exec("UPDATE tblSupplier SET SupplierName=?, Phone=?, Address=?, GSTIN=?, OpeningBalance=?, Active=? WHERE ID=?",
                        name, s.Phone?.Trim() ?? "", s.Address?.Trim() ?? "", (s.Gstin ?? "").Trim().ToUpperInvariant(), s.Opening, s.Active, id);
                Audit(db, "SUPPLIER CHANGED", "SUPPLIER", id, name);
            }
            return id;
        });
    }

    /// <summary>What the company owes the supplier: opening balance plus purchases less payments.</summary>
    public static decimal SupplierBalance(int supplierId) => SupplierBalance(null, supplierId);
    /// <summary>
    /// Balance = OpeningBalance + SUM(Credit) − SUM(Debit). For example, opening 1,000, a credit
    /// purchase of 5,000 and a payment of 2,000 give 4,000.
    /// </summary>
    static decimal SupplierBalance(Db db, int supplierId)
    {
        // With a handle the reads run on the caller's Db.Run connection, so PaySupplier sees the
        // rows of its own call; without one they run as standalone reads.
        object Q(string sql) => db != null ? db.Scalar(sql, supplierId) : Db.ReadScalar(sql, supplierId);
        return Db.Dec(Q("SELECT OpeningBalance FROM tblSupplier WHERE ID=?")) + Db.Dec(Q("SELECT SUM(Credit) - SUM(Debit) FROM tblSupplierLedger WHERE SupplierID=?"));
    }

    public static void PaySupplier(int supplierId, decimal amount, string mode, DateTime date, string note, string token)
    {
        // The amount checks run before the database is opened.
        if (amount <= 0) throw new InventoryException("Enter the amount paid.");
        // Rounding to 2 places must not change the value: 100.50 passes, while 100.555 rounds to
        // 100.56 and is refused.
        if (decimal.Round(amount, 2) != amount) throw new InventoryException("The amount can have at most 2 decimals.");
        if (string.IsNullOrWhiteSpace(mode)) throw new InventoryException("Choose how the supplier was paid.");
        Db.Run(db =>
        {
            // The token is stored with the prefix "PAY|", so the same token cannot save a second
            // payment.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblSupplierLedger WHERE Token=?", "PAY|" + token)) > 0)
                throw new InventoryException("This payment has already been saved.");
            // The balance is read inside the same Db.Run call as the insert that follows.
            decimal balance = SupplierBalance(db, supplierId);
            // A payment may bring the balance to exactly zero but not below it. With 4,000 owed,
            // 4,000 passes and 4,500 is refused.
            if (amount > balance)
                throw new InventoryException($"The supplier is owed {Money(balance)}. A payment of {Money(amount)} would be more than that.");
            // A payment is a Debit with RefID 0 and an empty RefNo, so it is tied to no invoice.
            db.Exec("INSERT INTO tblSupplierLedger (SupplierID, EntryDate, Kind, RefID, RefNo, Debit, Credit, PayMode, " +
                    "Narration, UserID, CreatedAt, Token) VALUES (?, ?, 'PAYMENT', 0, '', ?, 0, ?, ?, ?, ?, ?)",
                    supplierId, date.Date, amount, mode, note ?? "", User, DateTime.Now, "PAY|" + token);
            Audit(db, "SUPPLIER PAYMENT", "SUPPLIER", supplierId, Money(amount) + " by " + mode + (string.IsNullOrWhiteSpace(note) ? "" : " - " + note));
        });
    }
    #endregion

    #region Purchases

    /// <summary>
    /// The inner join with tblSupplier means an invoice whose supplier row is gone is reported as
    /// not found.
    /// </summary>
    public static PurchaseDoc LoadPurchase(int id)
    {
        DataTable t = Db.Read("SELECT P.*, S.SupplierName FROM tblPurchaseInv P, tblSupplier S WHERE P.SupplierID=S.ID AND P.ID=?", id);
        if (t.Rows.Count == 0) throw new InventoryException("The purchase invoice was not found.");
        DataRow r = t.Rows[0];
        var doc = new PurchaseDoc
        {
            Id = id,
            SupplierId = Db.Int(r["SupplierID"]),
            SupplierName = Db.Str(r["SupplierName"]),
            InvoiceNo = Db.Str(r["InvoiceNo"]),
            InvoiceDate = Convert.ToDateTime(r["InvoiceDate"]),
            Credit = Db.Int(r["Credit"]) == 1,
            OtherCharges = Db.Dec(r["OtherCharges"]),
            Notes = Db.Str(r["Notes"]),
            Status = Db.Int(r["Status"])
        };
        // Lines are read in LineNo order and joined to tblItem for the name. BaseQty is not read,
        // because posting reads it again from the table.
        foreach (DataRow line in Db.Read("SELECT L.*, I.ItemName FROM tblPurchaseLine L, tblItem I WHERE L.ItemID=I.ID AND L.PurchaseID=? ORDER BY L.LineNo", id).Rows)
            doc.Lines.Add(new PurchaseLine
            {
                ItemId = Db.Int(line["ItemID"]),
                ItemName = Db.Str(line["ItemName"]),
                Qty = Db.Dec(line["Qty"]),
                Unit = Db.Str(line["Unit"]),
                Rate = Db.Dec(line["Rate"]),
                TaxPercent = Db.Dec(line["TaxPercent"])
            });
        return doc;
    }

    /// <summary>Purchase invoices for the period, one row each.</summary>
    public static DataTable PurchaseList(DateTime from, DateTime to) => Db.Read(
        "SELECT P.ID, P.InvoiceDate AS [Date], P.InvoiceNo AS [Invoice], S.SupplierName AS [Supplier], " +
        "IIF(P.Status=0,'Draft',IIF(P.Status=1,'Posted','Cancelled')) AS [Status], " +
        "IIF(P.Credit=1,'Credit','Cash') AS [Payment], P.SubTotal AS [Before tax], P.TaxAmount AS [Tax], " +
        "P.OtherCharges AS [Other], P.Total FROM tblPurchaseInv P, tblSupplier S WHERE P.SupplierID=S.ID " +
        "AND P.InvoiceDate>=? AND P.InvoiceDate<? ORDER BY P.InvoiceDate, P.ID", from.Date, to.Date.AddDays(1));

    /// <summary>The checks both Save and Post run: supplier and invoice no, lines, totals.</summary>
    static void ValidatePurchase(PurchaseDoc doc, List<Unit> units, Dictionary<int, RawItem> raws)
    {
        // All header checks run before any line checks.
        if (doc.SupplierId == 0) throw new InventoryException("Choose the supplier.");
        if (string.IsNullOrWhiteSpace(doc.InvoiceNo)) throw new InventoryException("Enter the supplier's invoice number.");
        if (doc.Lines.Count == 0) throw new InventoryException("Add at least one item.");
        if (doc.OtherCharges < 0) throw new InventoryException("Other charges cannot be below 0.");
        foreach (PurchaseLine l in doc.Lines)
        {
            if (!raws.TryGetValue(l.ItemId, out RawItem raw)) throw new InventoryException("Choose a raw material on every line.");
            if (l.Qty <= 0) throw new InventoryException("Enter a quantity above 0 for " + raw.Name + ".");
            if (l.Rate < 0) throw new InventoryException("The rate of " + raw.Name + " cannot be below 0.");
            // Tax must be from 0 to 100; both ends are allowed.
            if (l.TaxPercent < 0 || l.TaxPercent > 100) throw new InventoryException("The tax % of " + raw.Name + " must be between 0 and 100.");
            Unit u = Units.Find(units, l.Unit) ?? throw new InventoryException("Choose the unit for " + raw.Name + ".");
            // As in SaveRecipe, each line is converted to the item's stock unit before anything is
            // written.
            Units.Convert(l.Qty, u, StockUnit(units, raw.Name, raw.UnitName));
        }
    }

    /// <summary>Save a draft (new when doc.Id = 0).  Nothing reaches stock until PostPurchase.</summary>
    public static int SaveDraft(PurchaseDoc doc)
    {
        // Units and raw materials are loaded before the validation and reused when the lines are
        // inserted.
        List<Unit> units = Units.All();
        Dictionary<int, RawItem> raws = RawItems().ToDictionary(r => r.Id);
        // The trimmed invoice number is written back to the caller's doc, so the checks, the save
        // and the audit all use the same value.
        doc.InvoiceNo = (doc.InvoiceNo ?? "").Trim();
        ValidatePurchase(doc, units, raws);
        return Db.Run(db =>
        {
            // Duplicate invoice numbers are counted per supplier, ignoring case, against invoices
            // of any status, cancelled ones included.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPurchaseInv WHERE SupplierID=? AND UCASE(InvoiceNo)=? AND ID<>?",
                                 doc.SupplierId, doc.InvoiceNo.ToUpperInvariant(), doc.Id)) > 0)
                throw new InventoryException("Invoice " + doc.InvoiceNo + " of this supplier is already entered.");

            if (doc.Id == 0)
            {
                // A new invoice is stored with Status 0, and its header totals come from the doc's
                // SubTotal, Tax and Total.
                db.Exec("INSERT INTO tblPurchaseInv (SupplierID, InvoiceNo, InvoiceDate, Status, Credit, SubTotal, TaxAmount, " +
                        "OtherCharges, Total, Notes, CreatedUser, CreatedAt) VALUES (?, ?, ?, 0, ?, ?, ?, ?, ?, ?, ?, ?)",
                        doc.SupplierId, doc.InvoiceNo, doc.InvoiceDate.Date, doc.Credit, doc.SubTotal, doc.Tax, doc.OtherCharges,
                        doc.Total, doc.Notes ?? "", User, DateTime.Now);
                // The new id is written back to the caller's doc.
                doc.Id = db.LastId();
            }
            else if (db.Exec("UPDATE tblPurchaseInv SET SupplierID=?, InvoiceNo=?, InvoiceDate=?, Credit=?, SubTotal=?, " +
                             "TaxAmount=?, OtherCharges=?, Total=?, Notes=? WHERE ID=? AND Status=0",
                             doc.SupplierId, doc.InvoiceNo, doc.InvoiceDate.Date, doc.Credit, doc.SubTotal, doc.Tax,
                             doc.OtherCharges, doc.Total, doc.Notes ?? "", doc.Id) != 1)
                throw new InventoryException("This invoice is already posted and cannot be changed. Cancel it and enter it again.");

            // This is reached after an insert, or after the Status=0 update changed exactly one
            // row. If a posted or cancelled invoice changes no row, the exception is thrown before
            // its lines are touched. The lines are then replaced as a whole.
            db.Exec("DELETE FROM tblPurchaseLine WHERE PurchaseID=?", doc.Id);
            int line = 0;
            foreach (PurchaseLine l in doc.Lines)
            {
                // BaseQty is worked out here with Units.ToBase and stored with the line. Posting
                // and cancelling use this stored figure and do not convert again.
                Unit u = Units.Find(units, l.Unit);
                db.Exec("INSERT INTO tblPurchaseLine (PurchaseID, [LineNo], ItemID, Qty, Unit, Rate, Amount, TaxPercent, TaxAmount, BaseQty) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                        doc.Id, ++line, l.ItemId, l.Qty, u.Name, l.Rate, l.Amount, l.TaxPercent, l.TaxAmount, Units.ToBase(l.Qty, u));
            }
            // A saved invoice is always a draft, whatever Status the caller's doc held.
            doc.Status = 0;
            Audit(db, "PURCHASE DRAFT SAVED", "PURCHASE", doc.Id, $"Invoice {doc.InvoiceNo}, {doc.Lines.Count} lines, {Money(doc.Total)}");
            return doc.Id;
        });
    }

    /// <summary>Post a saved draft: stock in and the supplier's account (credit purchase or cash payment).</summary>
    public static void PostPurchase(int id)
    {
        // The invoice is reloaded and checked again, so posting uses what is stored, not the
        // screen's copy, and it fails if a raw material or unit has become invalid since the draft
        // was saved.
        PurchaseDoc doc = LoadPurchase(id);
        ValidatePurchase(doc, Units.All(), RawItems().ToDictionary(r => r.Id));

        Db.Run(db =>
        {
            // Only a draft can move to Status 1. If the update changes no row, whether the invoice
            // was already posted, cancelled or deleted, the call throws before any ledger row is
            // written.
            if (db.Exec("UPDATE tblPurchaseInv SET Status=1, PostedUser=?, PostedAt=? WHERE ID=? AND Status=0",
                        User, DateTime.Now, id) != 1)
                throw new InventoryException("Invoice " + doc.InvoiceNo + " is already posted.");

            // Stock comes in from the stored BaseQty and Amount of each line.
            foreach (DataRow line in db.Query("SELECT ID, ItemID, BaseQty, Amount FROM tblPurchaseLine WHERE PurchaseID=? ORDER BY [LineNo]", id).Rows)
            {
                // The stock value is the line's Amount. The line's TaxAmount and the invoice's
                // OtherCharges are not added to it.
                decimal baseQty = Db.Dec(line["BaseQty"]), cost = Db.Dec(line["Amount"]);
                // Rate = Amount ÷ BaseQty, passed as a double. For example, 500 for 2,000 base
                // units gives 0.25. The token PUR|invoice|line marks each stock row.
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token) " +
                        "VALUES (?, ?, 'PURCHASE', 'PURCHASE', ?, ?, ?, 0, ?, ?, ?, ?, ?, ?)",
                        Db.Int(line["ItemID"]), doc.InvoiceDate.Date, id, doc.InvoiceNo, baseQty,
                        baseQty == 0 ? 0 : (double)(cost / baseQty), cost, User, DateTime.Now, doc.SupplierName,
                        $"PUR|{id}|{Db.Int(line["ID"])}");
            }
            // The supplier is credited with the invoice Total, so a credit purchase raises the
            // amount owed.
            db.Exec("INSERT INTO tblSupplierLedger (SupplierID, EntryDate, Kind, RefID, RefNo, Debit, Credit, PayMode, " +
                    "Narration, UserID, CreatedAt, Token) VALUES (?, ?, 'PURCHASE', ?, ?, 0, ?, ?, ?, ?, ?, ?)",
                    doc.SupplierId, doc.InvoiceDate.Date, id, doc.InvoiceNo, doc.Total,
                    doc.Credit ? "CREDIT" : "CASH", "Purchase invoice " + doc.InvoiceNo, User, DateTime.Now, $"PUR|{id}");
            // A cash invoice also gets a matching PAYMENT debit of the same Total. A cash invoice
            // of 1,180 therefore adds a credit of 1,180 and a debit of 1,180, and the balance does
            // not change.
            if (!doc.Credit)
                db.Exec("INSERT INTO tblSupplierLedger (SupplierID, EntryDate, Kind, RefID, RefNo, Debit, Credit, PayMode, " +
                        "Narration, UserID, CreatedAt, Token) VALUES (?, ?, 'PAYMENT', ?, ?, ?, 0, 'CASH', ?, ?, ?, ?)",
                        doc.SupplierId, doc.InvoiceDate.Date, id, doc.InvoiceNo, doc.Total,
                        "Paid in cash with invoice " + doc.InvoiceNo, User, DateTime.Now, $"PURPAY|{id}");
            Audit(db, "PURCHASE POSTED", "PURCHASE", id, $"Invoice {doc.InvoiceNo}, {doc.SupplierName}, {Money(doc.Total)} {(doc.Credit ? "credit" : "cash")}");
        });
    }

    /// <summary>Cancel a posted invoice: the ledger gets reversing lines (audit trail kept), the stock goes
    /// back out, and a cash invoice is paid back out of the supplier's account.</summary>
    public static void CancelPurchase(int id, string reason)
    {
        // The reason is required, and its trimmed form is stored on the invoice, in the ledger
        // notes and in the audit row.
        if (string.IsNullOrWhiteSpace(reason)) throw new InventoryException("Enter the reason for cancelling.");
        PurchaseDoc doc = LoadPurchase(id);
        Db.Run(db =>
        {
            // Only a posted invoice can move to Status 2. The message is chosen from the Status
            // loaded before the update, to tell a draft apart from an invoice that is already
            // cancelled.
            if (db.Exec("UPDATE tblPurchaseInv SET Status=2, CancelledUser=?, CancelledAt=?, CancelReason=? WHERE ID=? AND Status=1",
                        User, DateTime.Now, reason.Trim(), id) != 1)
                throw new InventoryException(doc.Status == 0
                    ? "A draft has no stock to reverse: change it or delete it instead."
                    : "Invoice " + doc.InvoiceNo + " is already cancelled.");

            // Units are loaded only so that an error can show quantities in each item's own unit.
            List<Unit> units = Units.All();
            foreach (DataRow line in db.Query("SELECT L.ID, L.ItemID, L.BaseQty, L.Amount, I.ItemName, I.ItemUnit " +
                                              "FROM tblPurchaseLine L, tblItem I WHERE L.ItemID=I.ID AND L.PurchaseID=?", id).Rows)
            {
                int itemId = Db.Int(line["ItemID"]);
                decimal baseQty = Db.Dec(line["BaseQty"]), cost = Db.Dec(line["Amount"]);
                // On-hand stock is summed over every ledger row of the item, whatever the date.
                decimal existing = OnHand(db, itemId);
                // If some of the stock has already been used, the cancel is refused. For example,
                // an invoice that added 2,000 g with 1,500 g left on hand throws.
                if (existing < baseQty)
                {
                    Unit u = Units.Find(units, Db.Str(line["ItemUnit"]));
                    throw new InventoryException($"{Db.Str(line["ItemName"])}: only {ShowQty(existing, u)} is in stock but this invoice added {ShowQty(baseQty, u)}; "
                        + "part of it has been used, so the invoice cannot be cancelled.");
                }
                // The reversal is dated today, not on the invoice date. It takes BaseQty out at
                // the posting rate with a negative Amount, so the item's total value falls by the
                // same cost it gained.
                db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, Amount, UserID, CreatedAt, [Note], Token) " +
                        "VALUES (?, ?, 'PURCHASE CANCEL', 'PURCHASE', ?, ?, 0, ?, ?, ?, ?, ?, ?, ?)",
                        itemId, DateTime.Today, id, doc.InvoiceNo, baseQty,
                        baseQty == 0 ? 0 : (double)(cost / baseQty), -cost, User, DateTime.Now, reason.Trim(),
                        $"PURCAN|{id}|{Db.Int(line["ID"])}");
            }

            // A debit of the invoice Total cancels the purchase credit. For a credit invoice the
            // supplier's balance goes back to what it was before posting.
            db.Exec("INSERT INTO tblSupplierLedger (SupplierID, EntryDate, Kind, RefID, RefNo, Debit, Credit, PayMode, " +
                    "Narration, UserID, CreatedAt, Token) VALUES (?, ?, 'CANCEL', ?, ?, ?, 0, '', ?, ?, ?, ?)",
                    doc.SupplierId, DateTime.Today, id, doc.InvoiceNo, doc.Total,
                    "Cancelled invoice " + doc.InvoiceNo + ": " + reason.Trim(), User, DateTime.Now, $"PURCAN|{id}");
            // For a cash invoice the REFUND credit cancels the PAYMENT debit written at posting,
            // so purchase, payment, cancel and refund add up to zero.
            if (!doc.Credit)
                db.Exec("INSERT INTO tblSupplierLedger (SupplierID, EntryDate, Kind, RefID, RefNo, Debit, Credit, PayMode, " +
                        "Narration, UserID, CreatedAt, Token) VALUES (?, ?, 'REFUND', ?, ?, 0, ?, 'CASH', ?, ?, ?, ?)",
                        doc.SupplierId, DateTime.Today, id, doc.InvoiceNo, doc.Total,
                        "Cash returned for cancelled invoice " + doc.InvoiceNo, User, DateTime.Now, $"PURREF|{id}");
            // The audit row carries the reason as well as the invoice number.
            Audit(db, "PURCHASE CANCELLED", "PURCHASE", id, "Invoice " + doc.InvoiceNo + ": " + reason.Trim());
        });
    }

    /// <summary>Delete a saved draft and everything on it.</summary>
    public static void DeleteDraft(int id) => Db.Run(db =>
    {
        // The invoice number is read before the delete so that the audit row can still name it.
        string no = Db.Str(db.Scalar("SELECT InvoiceNo FROM tblPurchaseInv WHERE ID=?", id));
        // The delete matches only Status 0. If no row is removed, it throws before the lines are
        // touched.
        if (db.Exec("DELETE FROM tblPurchaseInv WHERE ID=? AND Status=0", id) != 1)
            throw new InventoryException("Only a draft can be deleted. A posted invoice is cancelled instead.");
        db.Exec("DELETE FROM tblPurchaseLine WHERE PurchaseID=?", id);
        Audit(db, "PURCHASE DRAFT DELETED", "PURCHASE", id, "Invoice " + no);
    });
    #endregion

    #region Stock report and adjustments

    /// <summary>
    /// The only kinds Adjust accepts. STOCK COUNT sets the stock to a figure, and every other kind
    /// takes stock out.
    /// </summary>
    public static readonly string[] AdjustKinds = { "WASTAGE", "DAMAGED", "EXPIRED", "STOCK COUNT", "OTHER" };

    /// <summary>
    /// Sums every ledger row of the item with no date limit, in base units.
    /// </summary>
    static decimal OnHand(Db db, int itemId) =>
        Db.Dec(db.Scalar("SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", itemId));

    /// <summary>Closing stock of every raw material and every finished item on a date, in the unit
    /// each one is kept in, with its average cost.</summary>
    public static List<StockRow> Closing(DateTime asOf)
    {
        // Units are loaded once and used for every item in the report.
        List<Unit> units = Units.All();
        // EntryDate < the day after asOf takes in every row dated on asOf. Qty is in base units
        // and Value is the sum of Amount.
        Dictionary<int, (decimal Qty, decimal Value)> sums = Db
            .Read("SELECT ItemID, SUM(QtyIn) - SUM(QtyOut) AS Q, SUM(Amount) AS V FROM tblStockLedger "
                  + "WHERE EntryDate<? GROUP BY ItemID", asOf.Date.AddDays(1))
            .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["ItemID"]), r => (Db.Dec(r["Q"]), Db.Dec(r["V"])));
        // An unknown unit keeps its quantity in the base unit rather than pretending to be pieces.
        return RawItems().Concat(Finished.Items()).Select(i =>
        {
            // An item with no ledger rows gets the default (0, 0).
            sums.TryGetValue(i.Id, out (decimal Qty, decimal Value) s);
            Unit unit = Units.Find(units, i.UnitName);
            // For example, 2,500 base units with a unit Factor of 1,000 show as 2.5.
            decimal qty = unit != null && unit.Known ? Math.Round(s.Qty / unit.Factor, 6) : s.Qty;
            // The value is rounded to 2 places. The average cost is per base unit and is 0 unless
            // the quantity is above zero.
            return new StockRow(i.Id, i.Name, unit?.Name ?? i.UnitName, qty, Math.Round(s.Value, 2), s.Qty > 0 ? s.Value / s.Qty : 0);
        }).ToList();
    }

    /// <summary>Wastage / damaged / expired / stock count entry.
    /// qty is the positive number as it is entered together with unitName; a reduction takes it out,
    /// a stock count sets the stock to qty.  Returns the change in base units.</summary>
    public static decimal Adjust(int itemId, string kind, decimal qty, string unitName, string reason, DateTime date, string token)
    {
        // The kind must match an entry of AdjustKinds exactly.
        if (!AdjustKinds.Contains(kind)) throw new InventoryException("Choose the kind of entry.");
        // The reason must have at least 3 characters after trimming.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3) throw new InventoryException("Give the reason (it is kept with the entry).");
        if (qty < 0) throw new InventoryException("Enter the quantity as a positive number.");
        // A stock count of 0 is allowed because it sets the stock to zero; other kinds need a
        // quantity above 0.
        if (kind != "STOCK COUNT" && qty == 0) throw new InventoryException("Enter the quantity.");
        if (date.Date > DateTime.Today) throw new InventoryException("The date cannot be in the future.");

        // Both raw materials and finished items adjust in the unit they are kept in.
        RawItem item = RawItems().FirstOrDefault(r => r.Id == itemId) ?? Finished.Items().FirstOrDefault(r => r.Id == itemId)
            ?? throw new InventoryException("Choose a raw material or a finished item.");
        // Both the entered unit and the item's unit must be Known and share a Base, so the entered
        // quantity can become base units.
        List<Unit> units = Units.All();
        Unit stockUnit = Units.Find(units, item.UnitName), eu = Units.Find(units, unitName)
            ?? throw new InventoryException("The unit \"" + unitName + "\" does not exist.");
        if (stockUnit == null || !stockUnit.Known || !eu.Known || eu.Base != stockUnit.Base)
            throw new InventoryException($"{item.Name} is kept in {item.UnitName}; {unitName} cannot be converted to it.");
        // The entered quantity is turned into base units before the database call opens.
        decimal baseQty = Units.ToBase(qty, eu);

        return Db.Run(db =>
        {
            // The token is stored with the prefix "ADJ|", so the same entry cannot be saved twice.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblStockLedger WHERE Token=?", "ADJ|" + token)) > 0)
                throw new InventoryException("This entry has already been saved.");

            // The stock before the entry is summed over all rows, not only those up to the entry
            // date.
            decimal before = Db.Dec(db.Scalar("SELECT SUM(QtyIn) - SUM(QtyOut) FROM tblStockLedger WHERE ItemID=?", itemId));
            // For example, a count of 1,200 against 1,500 on hand gives −300, and a wastage of 200
            // gives −200.
            decimal delta = kind == "STOCK COUNT" ? baseQty - before : -baseQty;
            // An entry that would change nothing is refused, which also catches a count equal to
            // the current stock.
            if (delta == 0) throw new InventoryException($"The stock of {item.Name} is already {ShowQty(before, stockUnit)}.");

            decimal rate = AverageRate(db, itemId);
            // Cost is the signed change times the average rate, rounded away from zero. For
            // example, −300 × 0.25 gives −75.00, so reductions lower the stock value.
            decimal cost = Math.Round(delta * rate, 2, MidpointRounding.AwayFromZero);
            // The approval check gets the signed cost and a text naming the kind and the item.
            if (Combos.Available) Finished.CheckApproval(cost, kind + " of " + item.Name);
            // A positive change goes in QtyIn and a negative one in QtyOut, while Amount keeps its
            // sign.
            db.Exec("INSERT INTO tblStockLedger (ItemID, EntryDate, Kind, RefType, RefID, RefNo, QtyIn, QtyOut, Rate, " +
                    "Amount, UserID, CreatedAt, [Note], Token) VALUES (?, ?, ?, 'ADJUST', 0, '', ?, ?, ?, ?, ?, ?, ?, ?)",
                    itemId, date.Date, kind, delta > 0 ? delta : 0, delta < 0 ? -delta : 0, (double)rate, cost,
                    User, DateTime.Now, reason.Trim(), "ADJ|" + token);
            Audit(db, "STOCK " + kind, "ITEM", itemId, $"{item.Name}: {(delta > 0 ? "+" : "")}{ShowQty(delta, stockUnit)} ({Money(cost)}); reason: {reason.Trim()}");
            // The change is returned in base units; negative means stock went out.
            return delta;
        });
    }

    /// <summary>Weighted average cost of the stock on hand; when there is no stock left, the last
    /// purchase rate, so cancelling everything still values as it was bought.</summary>
    internal static decimal AverageRate(Db db, int itemId)
    {
        // Both sums run over all of the item's ledger rows.
        DataTable t = db.Query("SELECT SUM(QtyIn) - SUM(QtyOut) AS Q, SUM(Amount) AS V FROM tblStockLedger WHERE ItemID=?", itemId);
        decimal qty = Db.Dec(t.Rows[0]["Q"]), value = Db.Dec(t.Rows[0]["V"]);
        // The average is value ÷ quantity when both are positive. For example, 375 over 1,500
        // units gives 0.25. Otherwise the rate of the latest PURCHASE row is used, latest by
        // EntryDate and then by ID.
        return qty > 0 && value > 0 ? value / qty
             : Db.Dec(db.Scalar("SELECT TOP 1 Rate FROM tblStockLedger WHERE ItemID=? AND Kind='PURCHASE' ORDER BY EntryDate DESC, ID DESC", itemId));
    }
    #endregion

    /// <summary>
    /// Audit writes on the caller's handle, so the audit row is part of the same Db.Run call as the
    /// change. Details over 255 characters are cut to 252 and given "...", which makes exactly 255.
    /// </summary>
    internal static void Audit(Db db, string action, string refType, int refId, string details) =>
        db.Exec("INSERT INTO tblAuditLog ([At], UserID, UserName, [Action], RefType, RefID, Details) VALUES (?, ?, ?, ?, ?, ?, ?)",
                DateTime.Now, User, ClsUtility.UserName ?? "", action, refType, refId, details.Length > 255 ? details.Substring(0, 252) + "..." : details);

    /// <summary>
    /// Uses the invariant culture, so 1234.5 always shows as "Rs 1,234.50" whatever the machine's
    /// culture.
    /// </summary>
    public static string Money(decimal v) => "Rs " + v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>A stock quantity (kept in base units) in its own unit: "5 kg", "0.3 l", "12 pcs".</summary>
    internal static string ShowQty(decimal baseQty, Unit unit) => unit is null || !unit.Known ? baseQty.ToString("0.######")
        : Units.Format(Math.Round(baseQty / unit.Factor, 6), unit.Name);
}
