/*
 * Manages product sizes. Each size is a tblItem row whose VariantOf holds its product's ID and
 * whose VariantName and VariantSort hold its label and display order. Every member depends on
 * Available, which checks that the schema version is at least 15. Before that, reads return empty
 * lists or 0, while SaveSize, RemoveSize and the report throw through Need. SaveSize and
 * RemoveSize need the administrator or Sales.ApprovedThisAction. Each validates its input, then
 * does its database work inside Db.Run and writes an audit entry. Removal only hides the item.
 * Offered filters Sizes to the switched-on sizes, and SalesBySize totals bill lines per product
 * and size.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TORRAVIO.Inventory;

/// <summary>One size of a product, kept as a menu item of its own.</summary>
public sealed record SizeItem(int ItemId, string Size, string ItemName, decimal Price, int Sort, bool InUse = true);

public static class Variants
{
    // A size of a product is a menu item that points back at it.

    /// <summary>True once the database has update 15, where the size links are kept.</summary>
    static bool _available;
    public static bool Available
    {
        get
        {
            // Only a true result is cached, so a database updated while the program runs is
            // detected on a later call.
            if (_available) return true;
            // Any failure, such as a missing version table, counts as not updated.
            try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 15; }
            catch { _available = false; }
            return _available;
        }
    }
    static void Need()
    {
        if (!Available) throw new InventoryException("The database has not been updated yet (update 15). Restart the RetailKey Dine service.");
    }

    /// <summary>The sizes of a product, in the order they are shown, switched off ones too.</summary>
    public static List<SizeItem> Sizes(int productId) => !Available ? new List<SizeItem>()
        : Db.Read("SELECT ID, VariantName, ItemName, Rate, VariantSort, Visibility FROM tblItem WHERE VariantOf=? ORDER BY VariantSort, ID", productId)
          .Rows.Cast<DataRow>().Select(r => new SizeItem(Db.Int(r["ID"]), Db.Str(r["VariantName"]), Db.Str(r["ItemName"]), Db.Dec(r["Rate"]), Db.Int(r["VariantSort"]), Db.Int(r["Visibility"]) == 1)).ToList();

    /// <summary>The product a size belongs to, 0 when the item is not a size.</summary>
    public static int ProductOf(int itemId)
    {
        // A failed read gives 0, so IsSize reports false rather than throwing.
        try { return Available ? Db.Int(Db.ReadScalar("SELECT VariantOf FROM tblItem WHERE ID=?", itemId)) : 0; }
        catch { return 0; }
    }

    public static bool IsSize(int itemId) => ProductOf(itemId) > 0;

    /// <summary>Every product that has sizes, and how many it has.</summary>
    public static List<(int Id, string Name, int Sizes)> Products() => !Available ? new List<(int, string, int)>()
        : Db.Read("SELECT P.ID, P.ItemName, COUNT(S.ID) AS N FROM tblItem P INNER JOIN tblItem S ON S.VariantOf=P.ID GROUP BY P.ID, P.ItemName ORDER BY P.ItemName")
          .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]), Db.Int(r["N"]))).ToList();

    /// <summary>
    /// Gives a size to a product: a new size is added as a menu item linked to it, an existing
    /// size is renamed or repriced and switched back on.
    /// </summary>
    public static int SaveSize(int productId, string size, decimal price, int sort, int sizeItemId = 0)
    {
        Need();
        // Checked after Need, so an out-of-date database reports the update message first.
        if (!Users.IsAdmin && !Sales.ApprovedThisAction) throw new InventoryException("Only the administrator can change sizes.");
        // A null size becomes empty, and surrounding spaces are dropped before the length checks;
        // for example "  Half " becomes "Half".
        size = (size ?? "").Trim();
        if (size.Length == 0) throw new InventoryException("Type the size (for example Small, 500 g, Half).");
        if (size.Length > 30) throw new InventoryException("A size has at most 30 characters.");
        if (price <= 0) throw new InventoryException(size + ": enter its price.");
        return Db.Run(db =>
        {
            DataRow product = db.Query("SELECT * FROM tblItem WHERE ID=?", productId).Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("Choose the product.");
            string name = Db.Str(product["ItemName"]);
            string kind = Db.Str(product["ItemKind"]);
            // Only plain menu items that are not sizes themselves can have sizes, which keeps the
            // links one level deep.
            if (Db.Int(product["RawMaterial"]) == 1) throw new InventoryException(name + " is a raw material: only menu items have sizes.");
            if (kind == "COMBO" || kind == "ADDON") throw new InventoryException(name + " is " + (kind == "COMBO" ? "a combo" : "an add-on") + ": it cannot have sizes.");
            if (Db.Int(product["VariantOf"]) > 0) throw new InventoryException(name + " is a size itself: give the sizes to its product.");
            // The duplicate check ignores case. When editing, a match on the size's own row is
            // allowed: if "Small" is item 40, saving "small" with sizeItemId 40 passes, while
            // saving it with 0 throws.
            int clash = db.Query("SELECT ID FROM tblItem WHERE VariantOf=? AND UCASE(VariantName)=?", productId, size.ToUpperInvariant()).Rows.Cast<DataRow>().Select(r => Db.Int(r["ID"])).FirstOrDefault();
            if (clash != 0 && clash != sizeItemId) throw new InventoryException(name + " already has the size " + size + ".");
            // The size is itself a menu item, named as a bill line is shown: product (size).
            string itemName = name + " (" + size + ")";
            // The full name must be unique across all items. For a new size, sizeItemId is 0, so
            // ID<>0 compares against every row; for example "Tea" with size "Large" checks for
            // "Tea (Large)".
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItem WHERE UCASE(ItemName)=? AND ID<>?", itemName.ToUpperInvariant(), sizeItemId)) > 0)
                throw new InventoryException("An item named \"" + itemName + "\" already exists.");
            if (sizeItemId == 0)
            {
                // The new row copies the product's group, tax, service charge, discount, image,
                // HSN code and unit, and it is always visible and never a raw material.
                db.Exec("INSERT INTO tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, ItemImage, Visibility, HSNCode, RawMaterial, ItemUnit, VariantOf, VariantName, VariantSort) " +
                        "VALUES (?, ?, ?, ?, ?, ?, ?, 1, ?, 0, ?, ?, ?, ?)",
                    Db.Int(product["GroupID"]), itemName, Db.Int(product["TaxID"]), (double)price, Db.Int(product["ServiceChargeApplicable"]), Db.Dec(product["Discount"]),
                    Db.Str(product["ItemImage"]), Db.Str(product["HSNCode"]), Db.Str(product["ItemUnit"]), productId, size, sort);
                // The new ID is read right after the insert, because the tax copy and the audit
                // below both need it.
                sizeItemId = db.LastId();
                // TaxInclusive is copied only when the product row has that column, since the
                // product was read with SELECT *.
                if (product.Table.Columns.Contains("TaxInclusive")) db.Exec("UPDATE tblItem SET TaxInclusive=? WHERE ID=?", Db.Int(product["TaxInclusive"]), sizeItemId);
                // Copies the product's per-item tax lines, so the size is taxed the same way.
                foreach (DataRow t in db.Query("SELECT TaxID, TaxPercent, PerUnit, SortOrder FROM tblItemTax WHERE ItemID=?", productId).Rows)
                    db.Exec("INSERT INTO tblItemTax (ItemID, TaxID, TaxPercent, PerUnit, SortOrder) VALUES (?, ?, ?, ?, ?)", sizeItemId, Db.Int(t["TaxID"]), Convert.ToDouble(t["TaxPercent"]), Convert.ToDouble(t["PerUnit"]), Db.Int(t["SortOrder"]));
                Stock.Audit(db, "SIZE ADDED", "ITEM", sizeItemId, $"{itemName}: Rs {price:0.##}");
            }
            else
            {
                // The size being edited must still exist and must belong to this same product.
                DataRow item = db.Query("SELECT ItemName, Rate, VariantOf FROM tblItem WHERE ID=?", sizeItemId).Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("That size does not exist any more.");
                if (Db.Int(item["VariantOf"]) != productId) throw new InventoryException(Db.Str(item["ItemName"]) + " is not a size of " + name + ".");
                // Setting Visibility=1 means saving a removed size brings it back; group and taxes
                // are not copied again on an edit.
                db.Exec("UPDATE tblItem SET ItemName=?, Rate=?, VariantName=?, VariantSort=?, Visibility=1 WHERE ID=?", itemName, (double)price, size, sort, sizeItemId);
                Stock.Audit(db, "SIZE CHANGED", "ITEM", sizeItemId, $"{Db.Str(item["ItemName"])} Rs {Db.Dec(item["Rate"]):0.##} -> {itemName} Rs {price:0.##}");
            }
            return sizeItemId;
        });
    }

    /// <summary>Takes a size off, switched off rather than deleted, so a bill printed before can still be opened.</summary>
    public static void RemoveSize(int sizeItemId)
    {
        Need();
        if (!Users.IsAdmin && !Sales.ApprovedThisAction) throw new InventoryException("Only the administrator can change sizes.");
        Db.Run(db =>
        {
            DataRow item = db.Query("SELECT ItemName, VariantOf FROM tblItem WHERE ID=?", sizeItemId).Rows.Cast<DataRow>().FirstOrDefault() ?? throw new InventoryException("That size does not exist.");
            // Only rows linked to a product are hidden here, so this cannot switch off an ordinary
            // item.
            if (Db.Int(item["VariantOf"]) == 0) throw new InventoryException(Db.Str(item["ItemName"]) + " is not a size.");
            db.Exec("UPDATE tblItem SET Visibility=0 WHERE ID=?", sizeItemId);
            Stock.Audit(db, "SIZE REMOVED", "ITEM", sizeItemId, Db.Str(item["ItemName"]));
        });
    }

    /// <summary>
    /// Keeps the order from Sizes and returns an empty list when sizes are not available.
    /// </summary>
    public static List<SizeItem> Offered(int productId) => Sizes(productId).Where(s => s.InUse).ToList();

    /// <summary>Sales by size: how many of each size were sold in those days.</summary>
    public static Report SalesBySize(DateTime from, DateTime to)
    {
        Need();
        var report = new Report { Title = "SALES BY PRODUCT AND SIZE" };
        var table = new DataTable();
        table.Columns.Add("Product"); table.Columns.Add("Size"); table.Columns.Add("Quantity", typeof(decimal)); table.Columns.Add("Net sales", typeof(decimal)); table.Columns.Add("Share of product %", typeof(decimal));
        // Counts only transaction types 2 and 3. The range runs from the start of from's day up
        // to, but not including, the day after to; with both on the 5th, it covers BillDate from
        // 00:00 on the 5th to before 00:00 on the 6th. Net is quantity times rate minus the line
        // discount.
        var rows = Db.Read("SELECT P.ItemName AS Product, S.VariantName AS [Size], S.VariantSort AS Sort, SUM(D.Qty) AS Q, SUM(D.Qty*D.Rate-D.DiscountAmount) AS N " +
            "FROM ((tblTranDetail D INNER JOIN tblTranMaster M ON D.TranID=M.ID) INNER JOIN tblItem S ON D.ItemID=S.ID) INNER JOIN tblItem P ON S.VariantOf=P.ID " +
            "WHERE M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<? GROUP BY P.ItemName, S.VariantName, S.VariantSort", from.Date, to.Date.AddDays(1)).Rows.Cast<DataRow>().ToList();
        foreach (var group in rows.GroupBy(r => Db.Str(r["Product"])).OrderBy(g => g.Key))
        {
            // The product's total is the base for each size's share.
            decimal total = group.Sum(r => Db.Dec(r["N"]));
            foreach (var r in group.OrderBy(r => Db.Int(r["Sort"])))
                table.Rows.Add(group.Key, Db.Str(r["Size"]), Db.Dec(r["Q"]), Sales.R2(Db.Dec(r["N"])), total == 0 ? 0 : Math.Round(Db.Dec(r["N"]) * 100 / total, 1));
            // Each product ends with an "All sizes" subtotal row fixed at 100.
            table.Rows.Add(group.Key, "All sizes", group.Sum(r => Db.Dec(r["Q"])), Sales.R2(total), 100m);
        }
        // Counts distinct product names among the sold rows.
        report.Add("Products with sizes sold", rows.Select(r => Db.Str(r["Product"])).Distinct().Count().ToString());
        report.Add("Net sales of sized products", Sales.R2(rows.Sum(r => Db.Dec(r["N"]))));
        report.Tables.Add(("Sales by size", table));
        return report;
    }
}
