/*
 * Manages add-on groups for menu items. It reads groups and their options, links groups to dishes,
 * and validates and saves edits with an audit entry. It also checks a cashier's picks against each
 * group's least and most counts, stores picks per unit of a dish on a bill, and brings add-on
 * lines along when a dish is returned. Every entry point first consults Available, which needs
 * schema version 14 or later: reads give empty results without it, and writes throw through Need.
 * Picks live in tblModPick, keyed by bill, item and unit number, and PicksOf rebuilds them into
 * one list per unit for Lines and FollowLines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory
{
    public static class Modifiers
    {
        /// <summary>
        /// Only a true result is kept; a false result or a failed query leaves this false, so the
        /// version query runs again on the next read until the database reaches version 14.
        /// </summary>
        private static bool _available;
        public static bool Available
        {
            get
            {
                if (_available) return true;
                // A missing tblSchemaVersion makes the query throw, which the catch turns into
                // false; version 13 gives false and 14 or more gives true.
                try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 14; }
                catch { _available = false; }
                return _available;
            }
        }

        /// <summary>
        /// Guard for the write paths, which must fail loudly instead of returning the empty results
        /// the read paths give.
        /// </summary>
        private static void Need()
        {
            if (!Available)
                throw new InventoryException("The database has not been updated yet (update 14). Restart the RetailKey Dine service.");
        }

        /// <summary>
        /// With no db this reads through the static Db.Read; with one it queries on the given
        /// connection, so Groups and PicksOf can also run inside Db.Run and see the rows written
        /// there.
        /// </summary>
        private static Func<string, object[], DataTable> Reader(Db db)
        {
            return delegate (string sql, object[] args) { return db == null ? Db.Read(sql, args) : db.Query(sql, args); };
        }

        public static List<ModGroup> Groups(bool activeOnly = false)
        {
            return Groups(null, activeOnly, 0);
        }

        /// <summary>
        /// Loads the groups first (all of them, or one when onlyId is above 0, sorted by SortNo
        /// then name), then all active options in a single query, and hangs each option on its
        /// group.
        /// </summary>
        private static List<ModGroup> Groups(Db db, bool activeOnly, int onlyId)
        {
            if (!Available) return new List<ModGroup>();
            var read = Reader(db);
            var list = read(
                "SELECT ID, GroupName, MinPick, MaxPick, Active FROM tblModGroup"
                + (onlyId > 0 ? " WHERE ID=?" : "")
                + " ORDER BY SortNo, GroupName",
                onlyId > 0 ? new object[] { onlyId } : new object[0])
                .Rows.Cast<DataRow>().Select(r => new ModGroup
                {
                    Id = Db.Int(r["ID"]),
                    Name = Db.Str(r["GroupName"]),
                    Min = Db.Int(r["MinPick"]),
                    Max = Db.Int(r["MaxPick"]),
                    Active = Db.Int(r["Active"]) == 1
                })
                .Where(g => !activeOnly || g.Active).ToList();
            // With no groups there is nothing to attach options to, so the option query is
            // skipped.
            if (list.Count == 0) return list;
            foreach (var r in read(
                "SELECT O.ID, O.GroupID, O.OptionName, O.AddonItemID, O.IsDefault, I.ItemName, I.Rate"
                + " FROM tblModOption O LEFT JOIN tblItem I ON O.AddonItemID=I.ID WHERE O.Active=1"
                + " ORDER BY O.GroupID, O.SortNo, O.ID", new object[0])
                .Rows.Cast<DataRow>())
            {
                var g = list.FirstOrDefault(x => x.Id == Db.Int(r["GroupID"]));
                // Options of groups not loaded, whether filtered out by onlyId or activeOnly, are
                // skipped here.
                if (g == null) continue;
                // The LEFT JOIN lets plain options with no add-on item through; those get price 0,
                // while linked options take the item's Rate as their price.
                g.Options.Add(new ModOption
                {
                    Id = Db.Int(r["ID"]),
                    Name = Db.Str(r["OptionName"]),
                    AddonItemId = Db.Int(r["AddonItemID"]),
                    AddonItemName = Db.Str(r["ItemName"]),
                    Price = Db.Int(r["AddonItemID"]) > 0 ? Db.Dec(r["Rate"]) : 0m,
                    IsDefault = Db.Int(r["IsDefault"]) == 1
                });
            }
            return list;
        }

        public static ModGroup Load(int groupId)
        {
            // Includes inactive groups; gives null when no group has this id.
            return Groups(null, false, groupId).FirstOrDefault();
        }

        /// <summary>
        /// Groups a cashier is asked for this dish, in the dish's own link order; a size with no
        /// links falls back to its product's links.
        /// </summary>
        public static List<ModGroup> ForItem(int itemId)
        {
            if (!Available) return new List<ModGroup>();
            var ids = Db.Read(
                "SELECT GroupID FROM tblItemModGroup WHERE ItemID=? ORDER BY SortNo, ID", itemId)
                .Rows.Cast<DataRow>().Select(r => Db.Int(r["GroupID"])).ToList();
            // a size with no groups of its own takes what its product takes
            if (ids.Count == 0)
            {
                int product = Variants.ProductOf(itemId);
                if (product > 0)
                    ids = Db.Read(
                        "SELECT GroupID FROM tblItemModGroup WHERE ItemID=? ORDER BY SortNo, ID", product)
                        .Rows.Cast<DataRow>().Select(r => Db.Int(r["GroupID"])).ToList();
            }
            if (ids.Count == 0) return new List<ModGroup>();
            // Only active groups are looked up, and groups with no active options are dropped. For
            // example, links to groups 3 and 5 with group 5 switched off give group 3 alone.
            var all = Groups(true);
            return ids.Select(id => all.FirstOrDefault(g => g.Id == id)).Where(g => g != null && g.Options.Count > 0).ToList();
        }

        /// <summary>
        /// Unlike ForItem, returns the stored links as they are, with no product fallback and no
        /// active or option filter.
        /// </summary>
        public static List<int> ForItemAll(int itemId)
        {
            return Available
                ? Db.Read("SELECT GroupID FROM tblItemModGroup WHERE ItemID=? ORDER BY SortNo, ID", itemId)
                    .Rows.Cast<DataRow>().Select(r => Db.Int(r["GroupID"])).ToList()
                : new List<int>();
        }

        /// <summary>
        /// Items linked to a group, sorted by item name.
        /// </summary>
        public static List<(int Id, string Name)> ItemsOf(int groupId)
        {
            return Available
                ? Db.Read("SELECT I.ID, I.ItemName FROM tblItemModGroup L, tblItem I WHERE L.ItemID=I.ID AND L.GroupID=? ORDER BY I.ItemName", groupId)
                    .Rows.Cast<DataRow>().Select(r => (Db.Int(r["ID"]), Db.Str(r["ItemName"]))).ToList()
                : new List<(int, string)>();
        }

        public static bool IsAddon(int itemId)
        {
            // Any read failure counts as not an add-on.
            try { return Available && Db.Str(Db.ReadScalar("SELECT ItemKind FROM tblItem WHERE ID=?", itemId)) == "ADDON"; }
            catch { return false; }
        }

        // ------------------------------------------------------------------ saving

        // saves a group (new when Id=0) with its options; option ids keep their picks on old bills
        public static int SaveGroup(ModGroup g)
        {
            Need();
            // Changes need the administrator or an approval given for this action.
            if (!Users.IsAdmin && !Sales.ApprovedThisAction)
                throw new InventoryException("Only the administrator can change add-ons.");
            g.Name = (g.Name ?? "").Trim();
            if (g.Name.Length == 0) throw new InventoryException("Give the group a name (for example Cheese).");
            if (g.Name.Length > 60) throw new InventoryException("A group name has at most 60 characters.");
            // Rows with blank names are dropped silently before counting, so an empty row left on
            // the form is not an error.
            var opts = (g.Options ?? new List<ModOption>()).Where(o => !string.IsNullOrWhiteSpace(o.Name)).ToList();
            if (opts.Count == 0) throw new InventoryException("Add at least one option.");
            foreach (var o in opts) o.Name = o.Name.Trim();
            // Duplicates are compared ignoring case after trimming, matching the upper-case keys
            // used below to find stored options.
            var dup = opts.GroupBy(o => o.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(x => x.Count() > 1);
            if (dup != null) throw new InventoryException("The option \"" + dup.Key + "\" is there twice.");
            if (opts.Any(o => o.Name.Length > 60)) throw new InventoryException("An option name has at most 60 characters.");
            // Together these keep 0 <= Min <= Max <= option count and defaults <= Max; for example
            // 3 options, Min 1, Max 2 and 3 defaults fails the default check.
            if (g.Min < 0 || g.Max < 1) throw new InventoryException("The most options to choose is at least 1, the least at least 0.");
            if (g.Min > g.Max) throw new InventoryException($"The least to choose ({g.Min}) cannot be more than the most ({g.Max}).");
            if (g.Max > opts.Count) throw new InventoryException($"The most to choose ({g.Max}) cannot be more than the {opts.Count} option(s).");
            if (opts.Count(o => o.IsDefault) > g.Max)
                throw new InventoryException($"At most {g.Max} option(s) can be chosen at first (default).");

            // The checks and writes below all run on the db connection handed over by Db.Run.
            return Db.Run(delegate (Db db)
            {
                foreach (var o in opts.Where(o => o.AddonItemId != 0))
                {
                    // An add-on item must exist, must not be a raw material or a combo, and must
                    // not ask add-ons itself, so add-ons never nest.
                    var ai = db.Query("SELECT ItemName, ItemKind, RawMaterial FROM tblItem WHERE ID=?", o.AddonItemId)
                        .Rows.Cast<DataRow>().FirstOrDefault()
                        ?? throw new InventoryException(o.Name + ": its add-on item does not exist.");
                    string kind = Db.Str(ai["ItemKind"]);
                    if (Db.Int(ai["RawMaterial"]) == 1)
                        throw new InventoryException(o.Name + ": " + Db.Str(ai["ItemName"]) + " is a raw material - choose a menu item (its recipe takes the raw material).");
                    if (kind == "COMBO")
                        throw new InventoryException(o.Name + ": " + Db.Str(ai["ItemName"]) + " is a combo - an add-on is an item.");
                    if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItemModGroup WHERE ItemID=?", o.AddonItemId)) > 0)
                        throw new InventoryException(o.Name + ": " + Db.Str(ai["ItemName"]) + " asks add-ons itself - an add-on cannot have add-ons.");
                }
                int id = g.Id;
                // Any other group with this name blocks the save; the group's own id is ignored,
                // so saving it unchanged passes.
                var same = db.Query("SELECT ID FROM tblModGroup WHERE GroupName=?", g.Name).Rows.Cast<DataRow>().Select(r => Db.Int(r["ID"])).FirstOrDefault(x => x != g.Id);
                if (same != 0) throw new InventoryException("There is already a group named " + g.Name + ".");
                // The old description is read before any write so the audit can show before and
                // after.
                string old = id == 0 ? "(new)" : Describe(Groups(db, false, id).FirstOrDefault());
                if (id == 0)
                {
                    // A new group goes after the others by SortNo and always starts active.
                    db.Exec("INSERT INTO tblModGroup (GroupName, MinPick, MaxPick, SortNo, Active, UpdatedAt, UpdatedBy) VALUES (?, ?, ?, ?, 1, ?, ?)",
                        g.Name, g.Min, g.Max, Db.Int(db.Scalar("SELECT MAX(SortNo) FROM tblModGroup")) + 1, DateTime.Now, ClsUtility.UserName ?? "");
                    // Read on the same connection straight after the insert to get the new group's
                    // id.
                    id = db.LastId();
                }
                else if (db.Exec("UPDATE tblModGroup SET GroupName=?, MinPick=?, MaxPick=?, Active=?, UpdatedAt=?, UpdatedBy=? WHERE ID=?",
                    g.Name, g.Min, g.Max, g.Active ? 1 : 0, DateTime.Now, ClsUtility.UserName ?? "", id) == 0)
                    throw new InventoryException("That group does not exist any more.");

                // Stored options, inactive ones included, keyed by upper-case name, so re-adding a
                // removed name brings back its old row and id.
                var existing = db.Query("SELECT ID, OptionName FROM tblModOption WHERE GroupID=?", id).Rows.Cast<DataRow>()
                    .ToDictionary(r => Db.Str(r["OptionName"]).ToUpperInvariant(), r => Db.Int(r["ID"]));
                int sort = 0;
                foreach (var o in opts)
                {
                    // SortNo follows the order of the list, starting at 1.
                    sort++;
                    // Options are matched by name: a kept name keeps its id for picks on old
                    // bills, while a renamed option becomes a new row and its old one is switched
                    // off below.
                    if (existing.TryGetValue(o.Name.ToUpperInvariant(), out int oid))
                        db.Exec("UPDATE tblModOption SET OptionName=?, AddonItemID=?, IsDefault=?, SortNo=?, Active=1 WHERE ID=?",
                            o.Name, o.AddonItemId, o.IsDefault ? 1 : 0, sort, oid);
                    else
                        db.Exec("INSERT INTO tblModOption (GroupID, OptionName, AddonItemID, IsDefault, SortNo, Active) VALUES (?, ?, ?, ?, ?, 1)",
                            id, o.Name, o.AddonItemId, o.IsDefault ? 1 : 0, sort);
                }
                // options no longer listed stop being shown (their old bills keep their picks)
                foreach (var kv in existing.Where(kv => !opts.Any(o => o.Name.ToUpperInvariant() == kv.Key)))
                    db.Exec("UPDATE tblModOption SET Active=0, IsDefault=0 WHERE ID=?", kv.Value);
                // Only items with no kind yet are marked ADDON; an item that already has a kind
                // keeps it.
                foreach (var o in opts.Where(o => o.AddonItemId != 0))
                    db.Exec("UPDATE tblItem SET ItemKind='ADDON' WHERE ID=? AND (ItemKind IS NULL OR ItemKind='')", o.AddonItemId);
                Stock.Audit(db, "ADD-ONS SAVED", "ADDON GROUP", id,
                    $"{g.Name}: {old} -> {Describe(Groups(db, false, id).FirstOrDefault())}");
                return id;
            });
        }

        /// <summary>
        /// For example "Cheese [Cheese Slice 1.5] *": the add-on item and its price appear only for
        /// linked options, the star marks a default, and 0.## shows 1.50 as 1.5.
        /// </summary>
        private static string Describe(ModGroup g)
        {
            return g == null ? "(none)" : g.Rule + (g.Active ? "" : " (off)") + ": "
                + string.Join(", ", g.Options.Select(o => o.Name + (o.AddonItemId != 0 ? $" [{o.AddonItemName} {o.Price:0.##}]" : "") + (o.IsDefault ? " *" : "")));
        }

        // which groups this dish asks; nothing extra on the order list if the list is empty
        public static void SetItemGroups(int itemId, IList<int> groupIds)
        {
            Need();
            if (!Users.IsAdmin && !Sales.ApprovedThisAction)
                throw new InventoryException("Only the administrator can change add-ons.");
            Db.Run(delegate (Db db)
            {
                var item = db.Query("SELECT ItemName, ItemKind, RawMaterial FROM tblItem WHERE ID=?", itemId)
                    .Rows.Cast<DataRow>().FirstOrDefault()
                    ?? throw new InventoryException("Choose the dish.");
                string name = Db.Str(item["ItemName"]), kind = Db.Str(item["ItemKind"]);
                // Null counts as an empty list, which removes every link; repeated ids are kept
                // once.
                var ids = (groupIds ?? new List<int>()).Distinct().ToList();
                // The kind checks apply only when groups are being given, so links can always be
                // cleared from any item.
                if (ids.Count > 0)
                {
                    if (Db.Int(item["RawMaterial"]) == 1)
                        throw new InventoryException(name + " is a raw material: only menu items ask add-ons.");
                    if (kind == "ADDON") throw new InventoryException(name + " is an add-on itself: an add-on cannot ask add-ons.");
                    if (kind == "COMBO") throw new InventoryException(name + " is a combo: its choices are set in MASTER > COMBOS.");
                }
                // The old names are read before the delete for the audit line.
                string oldNames = string.Join(", ", db.Query(
                    "SELECT G.GroupName FROM tblItemModGroup L, tblModGroup G WHERE L.GroupID=G.ID AND L.ItemID=? ORDER BY L.SortNo", itemId)
                    .Rows.Cast<DataRow>().Select(r => Db.Str(r[0])));
                // Links are replaced outright: all are deleted, then the given groups are inserted
                // in order with SortNo 1, 2, 3 and so on.
                db.Exec("DELETE FROM tblItemModGroup WHERE ItemID=?", itemId);
                int sort = 0;
                foreach (int g in ids)
                {
                    // Each group id is checked as it is inserted.
                    if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblModGroup WHERE ID=?", g)) == 0)
                        throw new InventoryException("An add-on group does not exist.");
                    db.Exec("INSERT INTO tblItemModGroup (ItemID, GroupID, SortNo) VALUES (?, ?, ?)", itemId, g, ++sort);
                }
                string newNames = string.Join(", ", db.Query(
                    "SELECT G.GroupName FROM tblItemModGroup L, tblModGroup G WHERE L.GroupID=G.ID AND L.ItemID=? ORDER BY L.SortNo", itemId)
                    .Rows.Cast<DataRow>().Select(r => Db.Str(r[0])));
                // An empty side of the change shows as "none".
                Stock.Audit(db, "ITEM ADD-ONS", "ITEM", itemId,
                    $"{name}: {(oldNames == "" ? "none" : oldNames)} -> {(newNames == "" ? "none" : newNames)}");
            });
        }

        // ------------------------------------------------------------------ order side

        // the options marked ready for a new dish
        public static List<ModPick> Defaults(IEnumerable<ModGroup> groups)
        {
            // Per group, the default options in option order, capped at Max; with Max 1 and two
            // defaults stored, only the first is picked.
            return groups
                .SelectMany(g => g.Options.Where(o => o.IsDefault).Take(g.Max).Select(o => Pick(g, o)))
                .ToList();
        }

        public static ModPick Pick(ModGroup g, ModOption o)
        {
            // The option's price is copied into the pick when it is made.
            return new ModPick(g.Id, o.Id, o.Name, o.AddonItemId, o.Price);
        }

        // null = the order can be saved; else the message for the cashier
        public static string Check(IEnumerable<ModGroup> groups, IEnumerable<ModPick> picks)
        {
            // Groups are checked in the order given and the first failing one decides the message;
            // picks for groups not given are ignored. Min 1 with no picks gives "Cheese: choose
            // one."
            var all = (picks ?? new List<ModPick>()).ToList();
            foreach (var g in groups)
            {
                int n = all.Count(p => p.GroupId == g.Id);
                if (n < g.Min)
                    return g.Min == 1 ? g.Name + ": choose one." : $"{g.Name}: choose at least {g.Min}.";
                if (n > g.Max)
                    return g.Max == 1 ? g.Name + ": choose only one." : $"{g.Name}: choose at most {g.Max}.";
            }
            return null;
        }

        // the picks of the dishes being saved, with the bill's own connection and transaction;
        // the list is cleared afterwards. All picks of one unit share its number -
        // "Chicken Burger + Cheese" is one burger, not two lines.
        public static void SavePicks(OleDbConnection con, OleDbTransaction tran, int tranId,
            IDictionary<int, List<List<ModPick>>> picks)
        {
            // picks maps an item id to one list per unit of the dish, each holding that unit's
            // picks.
            if (!Available || picks == null || picks.Count == 0) return;
            foreach (var kv in picks)
            {
                // Numbering goes on from the highest UnitNo already stored for this bill and item,
                // so a second save of two units after units 1 and 2 writes units 3 and 4.
                var cmdMax = new OleDbCommand("SELECT MAX(UnitNo) FROM tblModPick WHERE TranID=? AND ItemID=?", con, tran);
                cmdMax.Parameters.AddWithValue("p0", tranId); cmdMax.Parameters.AddWithValue("p1", kv.Key);
                int unit = Db.Int(cmdMax.ExecuteScalar());
                foreach (var units in kv.Value)
                {
                    // A unit with no picks still takes a number, which keeps unit positions
                    // aligned when PicksOf rebuilds them.
                    unit++;
                    foreach (var p in units)
                    {
                        var c = new OleDbCommand(
                            "INSERT INTO tblModPick (TranID, ItemID, UnitNo, GroupID, OptionID, OptionName, AddonItemID, Price, CreatedAt)"
                            + " VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", con, tran);
                        c.Parameters.AddWithValue("p0", tranId); c.Parameters.AddWithValue("p1", kv.Key);
                        c.Parameters.AddWithValue("p2", unit); c.Parameters.AddWithValue("p3", p.GroupId);
                        c.Parameters.AddWithValue("p4", p.OptionId); c.Parameters.AddWithValue("p5", p.Name);
                        c.Parameters.AddWithValue("p6", p.AddonItemId); c.Parameters.AddWithValue("p7", p.Price);
                        c.Parameters.AddWithValue("p8", DateTime.Now);
                        c.ExecuteNonQuery();
                    }
                }
            }
            // The dictionary is emptied after writing, so passing it again does not write the same
            // picks twice.
            picks.Clear();
        }

        // one list of picks per unit of the dish (a group may be asked twice, so not a dictionary)
        public static List<List<ModPick>> PicksOf(int orderTranId, int itemId)
        {
            return PicksOf(null, orderTranId, itemId);
        }

        /// <summary>
        /// Builds a list for every unit from 1 to the highest UnitNo, and numbers with no rows
        /// become empty lists. Rows for units 1 and 3 give [unit 1 picks, [], unit 3 picks], so
        /// index i is unit i+1.
        /// </summary>
        private static List<List<ModPick>> PicksOf(Db db, int orderTranId, int itemId)
        {
            if (!Available) return new List<List<ModPick>>();
            var rows = Reader(db)("SELECT UnitNo, GroupID, OptionID, OptionName, AddonItemID, Price FROM tblModPick WHERE TranID=? AND ItemID=? ORDER BY UnitNo, ID",
                    new object[] { orderTranId, itemId })
                .Rows.Cast<DataRow>().ToList();
            if (rows.Count == 0) return new List<List<ModPick>>();
            int n = rows.Max(r => Db.Int(r["UnitNo"]));
            return Enumerable.Range(1, n)
                .Select(u => rows.Where(r => Db.Int(r["UnitNo"]) == u)
                    .Select(r => new ModPick(Db.Int(r["GroupID"]), Db.Int(r["OptionID"]), Db.Str(r["OptionName"]), Db.Int(r["AddonItemID"]), Db.Dec(r["Price"])))
                    .ToList())
                .ToList();
        }

        // the add-ons a bill already holds, as a line name each
        public static List<(string Name, decimal Qty)> Lines(int orderTranId, int itemId, decimal qty,
            bool lastUnits = false)
        {
            // the ticket line that never heard of add-ons just has no add-on lines
            try
            {
                var units = PicksOf(orderTranId, itemId);
                if (units.Count == 0) return new List<(string, decimal)>();
                // A part quantity counts as a whole unit: 2.5 takes 3 units.
                int n = (int)Math.Ceiling(qty);
                // lastUnits takes units from the end. Units without picks are dropped, and units
                // with identical pick names are merged with a count: [Cheese], [Cheese], [Onion]
                // give ("Cheese", 2) and ("Onion", 1).
                return (lastUnits ? units.Skip(Math.Max(0, units.Count - n)) : units.Take(n))
                    .Where(u => u.Count > 0)
                    .GroupBy(u => string.Join(", ", u.Select(p => p.Name)))
                    .Select(g => (g.Key, (decimal)g.Count()))
                    .ToList();
            }
            catch { return new List<(string, decimal)>(); }
        }

        // ------------------------------------------------------------------ returns

        // a dish that comes back takes the add-ons of its returned units with it; each add-on line
        // gives back at most what is left of it.
        internal static List<ReturnQty> FollowLines(Db db, int tranId, IList<ReturnQty> qty,
            IList<ReturnableLine> lines)
        {
            var mine = (qty ?? new List<ReturnQty>()).ToList();
            if (!Available || mine.Count == 0) return mine;
            // Asks for the same line are summed, and the back-to-stock choice of the first ask is
            // kept.
            var asked = mine.GroupBy(x => x.DetailId)
                .ToDictionary(g => g.Key, g => (qty: g.Sum(x => x.Qty), back: g.First().BackToStock));
            var extra = new Dictionary<int, (decimal qty, bool back)>();
            foreach (var kv in asked.ToList())
            {
                var l = lines.FirstOrDefault(x => x.DetailId == kv.Key);
                if (l == null || l.Sold <= 0 || kv.Value.qty <= 0) continue;
                // the bill the line came off, and the units of it
                int kot = Db.Int(db.Scalar("SELECT KotID FROM tblTranDetail WHERE ID=?", l.DetailId));
                int from = kot > 0 ? Db.Int(db.Scalar("SELECT TranID FROM tblTranDetail WHERE ID=?", kot)) : 0;
                // Only as many units as were sold are considered.
                var units = PicksOf(db, from > 0 ? from : tranId, l.ItemId).Take((int)Math.Ceiling(l.Sold)).ToList();
                if (units.Count == 0) continue;
                // Returns come off the end. With 4 units, 1 already returned and 2 now asked, old
                // is 3 and take is 2, so units 2 and 3 are taken.
                int old = Math.Max(0, units.Count - (int)Math.Ceiling(l.Returned));
                int take = (int)Math.Ceiling(kv.Value.qty);
                // Only picks tied to an add-on item follow the dish; they are counted per add-on
                // item.
                var added = units.Skip(Math.Max(0, old - take)).Take(Math.Min(take, old))
                    .SelectMany(u => u).Where(p => p.AddonItemId != 0)
                    .GroupBy(p => p.AddonItemId);
                foreach (var g in added)
                {
                    // and the line of it that is still ours to take back
                    var addon = lines.Where(l2 => l2.ItemId == g.Key && l2.Left > 0)
                        .OrderByDescending(l2 => l2.Left).FirstOrDefault();
                    if (addon == null) continue;
                    // Counts add up when several returned dishes point at the same add-on line.
                    extra[addon.DetailId] = ((extra.TryGetValue(addon.DetailId, out var c) ? c.qty : 0m)
                        + (decimal)g.Count(), kv.Value.back);
                }
            }
            foreach (var kv in extra)
            {
                var l = lines.First(x => x.DetailId == kv.Key);
                // The add-on line returns the larger of what was asked for it and what followed,
                // capped at what is left. For example asked 1, followed 2, left 3 gives 2. Its
                // back-to-stock choice is its own ask when there is one, else the dish's.
                var (q, back) = asked.TryGetValue(kv.Key, out var c) ? c : (0m, kv.Value.back);
                asked[kv.Key] = (Math.Min(l.Left, Math.Max(q, kv.Value.qty)), back);
            }
            // Lines that end with nothing to return are left out.
            return asked.Where(kv => kv.Value.qty > 0)
                .Select(kv => new ReturnQty(kv.Key, kv.Value.qty, kv.Value.back)).ToList();
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
