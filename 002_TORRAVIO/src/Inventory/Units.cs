using System.Data;

namespace TORRAVIO.Inventory;

/// <summary>Units of measure (MASTER > UNITS): "kg" is 1000 g, "litre" 1000 ml, "pcs" pieces; a new entry is "1 box = 30 pcs".
/// The kind of a unit is its size in one fixed base unit (the `Bases` list, g for weight) - the kind is never typed, only
/// the size and the unit it is made of; two units are the same kind exactly when they share the base unit. `Convert` is how
/// a quantity is seen in another unit of the same kind; quantities of different kinds (kg and litre) cannot be converted.</summary>
public static class Units
{
    public static readonly string[] Bases = ["pcs", "g", "ml"];

    public static List<Unit> All() => Db.Read("SELECT ID, UnitName, BaseUnit, Factor FROM tblUnit ORDER BY UnitName")
        .Rows.Cast<DataRow>().Select(r => new Unit(Db.Int(r["ID"]), Db.Str(r["UnitName"]), Db.Str(r["BaseUnit"]), Db.Dec(r["Factor"]))).ToList();

    public static Unit? Find(string name) => Find(All(), name);

    /// <summary>The unit a name refers to (case-insensitively), from <paramref name="units"/> - or null for "".</summary>
    public static Unit? Find(IEnumerable<Unit> units, string name)
    {
        // A null name is treated like "", and both give null rather than throwing.
        string n = (name ?? "").Trim();
        return n == "" ? null : units.FirstOrDefault(u => string.Equals(u.Name, n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>`qty` of `from` expressed in `to`. Throws if either unit has no kind/size yet, or the units are of
    /// different kinds - kilogram and litre cannot be traded into each other.</summary>
    public static decimal Convert(decimal qty, Unit from, Unit to)
    {
        if (from is null || to is null) throw new InventoryException("Choose a unit.");
        if (!from.Known) throw new InventoryException("The unit \"" + from.Name + "\" has no kind or size yet. Set it in MASTER > UNITS.");
        if (!to.Known) throw new InventoryException("The unit \"" + to.Name + "\" has no kind or size yet. Set it in MASTER > UNITS.");
        // The kind is never stored. Two units are the same kind exactly when they share a base
        // unit, so this comparison is the kind check.
        if (from.Base != to.Base) throw new InventoryException($"{from.Name} ({from.Kind}) cannot be converted to {to.Name} ({to.Kind}).");
        // Multiplying before dividing keeps precision, and the result is rounded to 6 places. For
        // example, 2 kg (Factor 1000) to g (Factor 1) is 2 * 1000 / 1 = 2000, and 3 pcs to box
        // (Factor 30) is 0.1.
        return Math.Round(qty * from.Factor / to.Factor, 6);
    }

    /// <summary>`qty` of `unit` in its base unit ("pcs", "g" or "ml").</summary>
    public static decimal ToBase(decimal qty, Unit unit)
    {
        if (unit is null || !unit.Known) throw new InventoryException("The unit \"" + unit?.Name + "\" has no kind or size yet. Set it in MASTER > UNITS.");
        // For example, 0.5 kg (Factor 1000) gives 500 g. A null unit reaches the same message,
        // with an empty name.
        return Math.Round(qty * unit.Factor, 6);
    }

    /// <summary>A quantity the way the restaurant reads it: "6 box", "0.5 kg".</summary>
    public static string Format(decimal qty, string unit) => $"{qty:0.######} {unit}";

    /// <summary>What still uses the unit, for the messages - empty when nothing uses it.</summary>
    internal static string UsedBy(Db db, string name)
    {
        List<string> uses = [];
        // Items, recipes and purchase lines refer to a unit by its name text, not its ID. They are
        // matched upper-cased, which is the same case-insensitive rule Find uses.
        int items = Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItem WHERE UCASE(TRIM(ItemUnit))=?", name.ToUpperInvariant()));
        int recipes = Db.Int(db.Scalar("SELECT COUNT(*) FROM tblRecipe WHERE UCASE(Unit)=?", name.ToUpperInvariant()));
        int purchases = Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPurchaseLine WHERE UCASE(Unit)=?", name.ToUpperInvariant()));
        if (items > 0) uses.Add($"{items} item(s)");
        if (recipes > 0) uses.Add($"{recipes} recipe line(s)");
        if (purchases > 0) uses.Add($"{purchases} purchase line(s)");
        return string.Join(", ", uses);
    }

    /// <summary>Create a unit (`id` 0) or change one. Its kind and size cannot change once anything uses it - adding
    /// another unit of that size is the way out.</summary>
    public static int Save(int id, string name, string baseUnit, decimal factor)
    {
        name = (name ?? "").Trim();
        if (name == "") throw new InventoryException("Enter the unit name, for example kg.");
        if (name.Length > 30) throw new InventoryException("The unit name can have at most 30 characters.");
        if (!Bases.Contains(baseUnit)) throw new InventoryException("Choose what the unit measures: count (pcs), weight (g) or volume (ml).");
        if (factor <= 0) throw new InventoryException($"Enter how many {baseUnit} one {name} is (more than 0).");
        return Db.Run(db =>
        {
            // Names are unique regardless of case. The row's own ID is excluded, so renaming "KG"
            // to "kg" is not reported as a duplicate.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblUnit WHERE UCASE(UnitName)=? AND ID<>?", name.ToUpperInvariant(), id)) > 0)
                throw new InventoryException("The unit \"" + name + "\" already exists.");
            if (id == 0)
            {
                db.Exec("INSERT INTO tblUnit (UnitName, BaseUnit, Factor) VALUES (?, ?, ?)", name, baseUnit, factor);
                id = db.LastId();
                Stock.Audit(db, "UNIT ADDED", "UNIT", id, $"1 {name} = {factor:0.######} {baseUnit}");
                return id;
            }
            DataRow row = db.Query("SELECT UnitName, BaseUnit, Factor FROM tblUnit WHERE ID=?", id).Rows.Cast<DataRow>().FirstOrDefault()
                ?? throw new InventoryException("The unit was not found.");
            string oldName = Db.Str(row["UnitName"]);
            // Any change of base or factor counts as a redefinition, even one that would give the
            // same conversions.
            bool redefined = Db.Str(row["BaseUnit"]) != baseUnit || Db.Dec(row["Factor"]) != factor;
            // References hold the old name, so usage has to be counted under it before the rename.
            string used = UsedBy(db, oldName);
            // A unit with an empty BaseUnit has no kind yet, so it can be given one even while it
            // is in use.
            if (redefined && Db.Str(row["BaseUnit"]) != "" && used != "")
                throw new InventoryException(oldName + " is used by " + used + "; its kind and size cannot change. Add a new unit instead.");
            db.Exec("UPDATE tblUnit SET UnitName=?, BaseUnit=?, Factor=? WHERE ID=?", name, baseUnit, factor, id);
            // The comparison is ordinal, so a change of case alone also rewrites every reference.
            if (!string.Equals(oldName, name, StringComparison.Ordinal))
            {
                // These updates run inside the same Db.Run as the unit update, so the references
                // follow the new name.
                db.Exec("UPDATE tblItem SET ItemUnit=? WHERE UCASE(TRIM(ItemUnit))=?", name, oldName.ToUpperInvariant());
                db.Exec("UPDATE tblRecipe SET Unit=? WHERE UCASE(Unit)=?", name, oldName.ToUpperInvariant());
                db.Exec("UPDATE tblPurchaseLine SET Unit=? WHERE UCASE(Unit)=?", name, oldName.ToUpperInvariant());
            }
            Stock.Audit(db, "UNIT CHANGED", "UNIT", id, $"{oldName} -> 1 {name} = {factor:0.######} {baseUnit}");
            return id;
        });
    }

    public static void Delete(int id)
    {
        Db.Run(db =>
        {
            // References are checked by name, so the name is read before deleting the row.
            string name = Db.Str(db.Scalar("SELECT UnitName FROM tblUnit WHERE ID=?", id));
            string used = UsedBy(db, name);
            if (used != "") throw new InventoryException(name + " is used by " + used + " and cannot be deleted.");
            db.Exec("DELETE FROM tblUnit WHERE ID=?", id);
            Stock.Audit(db, "UNIT DELETED", "UNIT", id, name);
        });
    }
}
