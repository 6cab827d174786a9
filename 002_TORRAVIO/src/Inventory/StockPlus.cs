/*
 * Adds purchase orders, batch expiry tracking, par-level warnings and two sales reports on top of
 * the existing stock, unit and database helpers. All of it is gated on the schema reaching version
 * 19. Par levels are read against today's closing stock to find low items, and those feed both the
 * alert text and a suggested order per supplier. An order starts as DRAFT and can be sent. Receive
 * posts an ordinary purchase through the stock module, records batches and marks the order PARTIAL
 * or RECEIVED. Batch quantities are stored in base units and reconciled with closing stock each
 * time Batches runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace TORRAVIO.Inventory
{
    // Inventory round three, everything that costs money or needs a warning:
    // purchase orders (a request to a supplier, a receipt against it), expiry
    // dates (FEFO batches), and par levels (a warning before the shelf is
    // empty, with a suggested order per supplier). Reports round three: menu
    // engineering and sales by hour.
    public static class StockPlus
    {
        /// <summary>
        /// Invariant culture keeps generated order numbers and report counts free of the machine's
        /// digit and separator settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Caches only a positive schema check; once true it stays true for the life of the
        /// process.
        /// </summary>
        private static bool _available;

        // False until the update has run once (schema 19).
        public static bool Available
        {
            get
            {
                // A false result is never cached as final, so the query runs again on the next
                // call and an update applied while the program runs is picked up.
                if (_available) return true;
                // Any exception, such as the version table being absent, is treated as the update
                // not having run.
                try { _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion")) >= 19; }
                catch { _available = false; }
                return _available;
            }
        }

        private static void Need()
        {
            // Write operations call this and refuse to work, while the read methods return empty
            // results instead so screens can still open before the update.
            if (!Available) throw new InventoryException("The database has not been updated yet (update 19). Restart the RetailKey Dine service.");
        }

        // -- Par levels ------------------------------------------------------

        public static List<ParLevel> ParLevels()
        {
            // An empty list rather than an exception lets the par screen and Alert work on a
            // database that has not been updated.
            if (!Available) return new List<ParLevel>();
            // Maps each item id to its minimum, reorder quantity, supplier id and supplier name;
            // ToDictionary relies on SetPar keeping one row per item.
            Dictionary<int, (decimal min, decimal re, int sup, string name)> pars =
                Db.Read("SELECT P.ItemID, P.MinQty, P.ReorderQty, P.SupplierID, S.SupplierName FROM tblParLevel P LEFT JOIN tblSupplier S ON P.SupplierID=S.ID")
                .Rows.Cast<DataRow>().ToDictionary(r => Db.Int(r["ItemID"]),
                    r => (Db.Dec(r["MinQty"]), Db.Dec(r["ReorderQty"]), Db.Int(r["SupplierID"]), Db.Str(r["SupplierName"])));
            // Every item in today's closing stock appears, whether or not it has a par row; items
            // without one get zero minimum, zero reorder and no supplier. The list is sorted by
            // item name.
            return Stock.Closing(DateTime.Today).Select(s =>
            {
                (decimal min, decimal re, int sup, string name) p;
                return pars.TryGetValue(s.ItemId, out p)
                    ? new ParLevel(s.ItemId, s.Name, s.Unit, s.Qty, p.min, p.re, p.sup, p.name)
                    : new ParLevel(s.ItemId, s.Name, s.Unit, s.Qty, 0, 0, 0, "");
            }).OrderBy(p => p.Item).ToList();
        }

        /// <summary>
        /// Rebuilds the whole par list on each call; Alert and FromLowStock both go through here.
        /// </summary>
        public static List<ParLevel> Low() { return ParLevels().Where(p => p.Below).ToList(); }

        public static void SetPar(int itemId, decimal min, decimal reorder, int supplierId)
        {
            // Setting a par is a write, so it needs the schema update.
            Need();
            // Either an administrator or a one-off approval of this action is enough.
            if (!Users.IsAdmin && !Sales.ApprovedThisAction) throw new InventoryException("Only the administrator can set par levels.");
            if (min < 0 || reorder < 0) throw new InventoryException("The minimum and the reorder quantity cannot be negative.");
            Db.Run(db =>
            {
                // The name lookup doubles as the existence check: a blank name is treated as no
                // such item.
                string name = Db.Str(db.Scalar("SELECT ItemName FROM tblItem WHERE ID=?", itemId));
                if (name == "") throw new InventoryException("Choose the item.");
                // Deleting first keeps at most one par row per item, which ParLevels needs for its
                // dictionary.
                db.Exec("DELETE FROM tblParLevel WHERE ItemID=?", itemId);
                // When minimum, reorder and supplier are all zero no row is written, so SetPar(5,
                // 0, 0, 0) clears item 5's par level.
                if (min > 0 || reorder > 0 || supplierId > 0)
                    db.Exec("INSERT INTO tblParLevel (ItemID, MinQty, ReorderQty, SupplierID, UpdatedAt) VALUES (?, ?, ?, ?, ?)", itemId, (double)min, (double)reorder, supplierId, DateTime.Now);
                // The audit line is written inside the same Db.Run as the change, and also when
                // the par is cleared.
                Stock.Audit(db, "PAR LEVEL", "ITEM", itemId, $"{name}: minimum {min:0.###}, reorder {reorder:0.###}");
            });
        }

        // A short stock warning: "3 items are below the minimum stock", or "".
        public static string Alert()
        {
            // Any failure yields an empty string, so a broken query never stops the screen that
            // shows the alert.
            try
            {
                if (!Available) return "";
                int low = Low().Count;
                // Counts batches that still have stock and a DaysLeft of 3 or less, which the
                // message reports as expired or expiring.
                int expiring = Batches().Count(b => b.Left > 0 && b.DaysLeft <= 3);
                if (low == 0 && expiring == 0) return "";
                List<string> bits = new List<string>();
                // With 1 low item and 2 such batches the result is "1 item is below the minimum
                // stock; 2 batches expired or expiring within 3 days - open STOCK ALERTS."
                if (low > 0) bits.Add($"{low} item{(low == 1 ? " is" : "s are")} below the minimum stock");
                if (expiring > 0) bits.Add($"{expiring} batch{(expiring == 1 ? "" : "es")} expired or expiring within 3 days");
                return string.Join("; ", bits) + " - open STOCK ALERTS.";
            }
            catch { return ""; }
        }

        // -- Purchase orders -------------------------------------------------

        private static PurchaseOrder ReadPo(Db db, int id)
        {
            // Reads the header with the supplier name joined in, using the caller's connection.
            DataRow h = db.Query("SELECT P.*, S.SupplierName FROM tblPurchaseOrder P LEFT JOIN tblSupplier S ON P.SupplierID=S.ID WHERE P.ID=?", id).Rows.Cast<DataRow>().FirstOrDefault();
            // A missing order gives null; LoadPo passes that on and Receive turns it into an
            // error.
            if (h == null) return null;
            // The as-cast makes Expected null when the stored expected date is empty.
            PurchaseOrder po = new PurchaseOrder { Id = id, PoNo = Db.Str(h["PONo"]), SupplierId = Db.Int(h["SupplierID"]), Supplier = Db.Str(h["SupplierName"]), OrderDate = Convert.ToDateTime(h["OrderDate"]), Expected = h["ExpectedDate"] as DateTime?, Status = Db.Str(h["Status"]), Notes = Db.Str(h["Notes"]) };
            // Lines come back in ID order, which is the order SavePo inserted them.
            foreach (DataRow r in db.Query("SELECT L.*, I.ItemName FROM tblPurchaseOrderLine L LEFT JOIN tblItem I ON L.ItemID=I.ID WHERE L.POID=? ORDER BY L.ID", id).Rows)
                po.Lines.Add(new PoLine { Id = Db.Int(r["ID"]), ItemId = Db.Int(r["ItemID"]), Item = Db.Str(r["ItemName"]), Qty = Db.Dec(r["Qty"]), Unit = Db.Str(r["Unit"]), Rate = Db.Dec(r["Rate"]), TaxPercent = Db.Dec(r["TaxPercent"]), Received = Db.Dec(r["ReceivedQty"]) });
            return po;
        }

        /// <summary>
        /// Opens its own Db.Run for a single read.
        /// </summary>
        public static PurchaseOrder LoadPo(int id) { return Db.Run(db => ReadPo(db, id)); }

        public static DataTable PoList()
        {
            // Newest orders first; the value column sums quantity times rate for each order's
            // lines, without tax.
            return Available
                ? Db.Read("SELECT P.ID, P.PONo AS [PO], S.SupplierName AS Supplier, P.OrderDate AS [Ordered], P.ExpectedDate AS [Expected], P.Status, (SELECT SUM(L.Qty*L.Rate) FROM tblPurchaseOrderLine L WHERE L.POID=P.ID) AS [Value before tax] FROM tblPurchaseOrder P LEFT JOIN tblSupplier S ON P.SupplierID=S.ID ORDER BY P.ID DESC")
                : new DataTable();
        }

        public static int SavePo(PurchaseOrder po)
        {
            Need();
            if (po.SupplierId == 0) throw new InventoryException("Choose the supplier.");
            // Lines with no item, such as blank grid rows, are dropped before any check, so they
            // never reach the database.
            List<PoLine> lines = po.Lines.Where(l => l.ItemId != 0).ToList();
            if (lines.Count == 0) throw new InventoryException("Add at least one item.");
            if (lines.Any(l => l.Qty <= 0)) throw new InventoryException("Every line needs a quantity.");
            if (lines.Any(l => l.Rate < 0 || l.TaxPercent < 0)) throw new InventoryException("A rate or tax cannot be negative.");
            // One line per item; a repeat of the same item is refused rather than merged.
            if (lines.GroupBy(l => l.ItemId).Any(g => g.Count() > 1)) throw new InventoryException("An item is on the order twice: put it on one line.");
            foreach (PoLine l in lines)
            {
                // Each unit must resolve to a known unit, so later receipts and batch conversions
                // can convert it.
                Unit un = Units.Find(l.Unit);
                if (un == null || !un.Known) throw new InventoryException(l.Item + ": choose a known unit.");
            }
            return Db.Run(db =>
            {
                // An Id of 0 means a new order; anything else is an edit of an existing one.
                int id = po.Id;
                if (id == 0)
                {
                    // The number starts at the order count plus one and steps up until no order
                    // uses it: with 4 orders and PO5 already taken, the new order gets PO6.
                    int n = Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPurchaseOrder")) + 1;
                    string no;
                    do { no = "PO" + n.ToString(Inv); n++; } while (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblPurchaseOrder WHERE PONo=?", no)) > 0);
                    // A new order always starts as DRAFT, with the order and expected dates stored
                    // without their time.
                    db.Exec("INSERT INTO tblPurchaseOrder (PONo, SupplierID, OrderDate, ExpectedDate, Status, Notes, CreatedAt, CreatedBy, UpdatedAt) VALUES (?, ?, ?, ?, 'DRAFT', ?, ?, ?, ?)",
                        no, po.SupplierId, po.OrderDate.Date, po.Expected == null ? (object)DBNull.Value : po.Expected.Value.Date, (po.Notes ?? "").Trim(), DateTime.Now, ClsUtility.UserName ?? "", DateTime.Now);
                    id = db.LastId();
                    // The generated number is written back onto the caller's object; the new id is
                    // returned rather than set on it.
                    po.PoNo = no;
                }
                else
                {
                    string status = Db.Str(db.Scalar("SELECT Status FROM tblPurchaseOrder WHERE ID=?", id));
                    // Only a draft can be edited; sent, partial, received or cancelled orders are
                    // refused.
                    if (status != "DRAFT") throw new InventoryException("Only a draft order can be changed (this one is " + status.ToLowerInvariant() + ").");
                    db.Exec("UPDATE tblPurchaseOrder SET SupplierID=?, OrderDate=?, ExpectedDate=?, Notes=?, UpdatedAt=? WHERE ID=?",
                        po.SupplierId, po.OrderDate.Date, po.Expected == null ? (object)DBNull.Value : po.Expected.Value.Date, (po.Notes ?? "").Trim(), DateTime.Now, id);
                    // Receive accepts only sent or partly received orders, so a draft's lines
                    // carry no received quantity when they are all replaced.
                    db.Exec("DELETE FROM tblPurchaseOrderLine WHERE POID=?", id);
                }
                // Lines are reinserted with ReceivedQty 0 and new IDs on every save, so line ids
                // from an earlier load no longer match.
                foreach (PoLine l in lines)
                    db.Exec("INSERT INTO tblPurchaseOrderLine (POID, ItemID, Qty, Unit, Rate, TaxPercent, ReceivedQty) VALUES (?, ?, ?, ?, ?, ?, 0)",
                        id, l.ItemId, (double)l.Qty, l.Unit, l.Rate, (double)l.TaxPercent);
                // The audit records the line count and the total before tax.
                Stock.Audit(db, "PO SAVED", "PURCHASE ORDER", id, $"{lines.Count} line(s), {Stock.Money(lines.Sum(l => l.Qty * l.Rate))} before tax");
                return id;
            });
        }

        // Sent to the supplier or cancelled. A partly received order is not
        // cancelled: its remainder stays on the supplier's side and the goods
        // already taken in stay taken in.
        public static void SetPoStatus(int id, string status)
        {
            Need();
            // Only sending and cancelling go through here; PARTIAL and RECEIVED are set by
            // Receive.
            if (status != "SENT" && status != "CANCELLED") throw new InventoryException("Send or cancel.");
            Db.Run(db =>
            {
                string cur = Db.Str(db.Scalar("SELECT Status FROM tblPurchaseOrder WHERE ID=?", id));
                // Sending is allowed only from DRAFT.
                if (status == "SENT" && cur != "DRAFT") throw new InventoryException("Only a draft can be sent (this one is " + cur.ToLowerInvariant() + ").");
                // Cancelling is refused once an order is received, partly received or already
                // cancelled.
                if (status == "CANCELLED" && (cur == "RECEIVED" || cur == "CANCELLED" || cur == "PARTIAL")) throw new InventoryException("An order that is " + cur.ToLowerInvariant() + " cannot be cancelled.");
                db.Exec("UPDATE tblPurchaseOrder SET Status=?, UpdatedAt=? WHERE ID=?", status, DateTime.Now, id);
                Stock.Audit(db, "PO " + status, "PURCHASE ORDER", id, "");
            });
        }

        // A suggested order for a supplier from the items running low: each
        // item goes in the unit, rate and tax of its last posted purchase
        // invoice when that unit converts, in its stock unit otherwise.
        public static PurchaseOrder FromLowStock(int supplierId)
        {
            // Takes only the low items whose par names this supplier; an empty selection returns
            // null rather than an empty order.
            List<ParLevel> take = Low().Where(p => p.SupplierId == supplierId).ToList();
            if (take.Count == 0) return null;
            // The order is built in memory only, expected tomorrow; it is stored only if it is
            // passed to SavePo.
            PurchaseOrder po = new PurchaseOrder { SupplierId = supplierId, Expected = DateTime.Today.AddDays(1), Notes = "From the low-stock list" };
            List<Unit> units = Units.All();
            foreach (ParLevel p in take)
            {
                // Finds the item's most recent line on a posted purchase (Status 1), by latest
                // invoice date and then latest line.
                DataRow last = Db.Read("SELECT TOP 1 L.Unit, L.Rate, L.TaxPercent FROM tblPurchaseLine L INNER JOIN tblPurchaseInv P ON L.PurchaseID=P.ID WHERE L.ItemID=? AND P.Status=1 ORDER BY P.InvoiceDate DESC, L.ID DESC", p.ItemId).Rows.Cast<DataRow>().FirstOrDefault();
                Unit stockU = Units.Find(units, p.Unit);
                Unit lastU = last == null ? null : Units.Find(units, Db.Str(last["Unit"]));
                decimal qty = p.ToOrder;
                string unit = p.Unit;
                // The quantity is converted only when both the stock unit and the last purchase
                // unit are known. If Units.Convert turns 2,500 g into 2.5 kg, the line becomes 3
                // kg after rounding.
                if (stockU != null && lastU != null && stockU.Known && lastU.Known)
                {
                    qty = Units.Convert(p.ToOrder, stockU, lastU);
                    unit = lastU.Name;
                }
                // Math.Ceiling rounds every suggestion up to a whole unit. An item never bought
                // before gets rate and tax 0 in its stock unit.
                po.Lines.Add(new PoLine { ItemId = p.ItemId, Item = p.Item, Qty = Math.Ceiling(qty), Unit = unit, Rate = last == null ? 0 : Db.Dec(last["Rate"]), TaxPercent = last == null ? 0 : Db.Dec(last["TaxPercent"]) });
            }
            return po;
        }

        // Goods have come in against a sent order: a normal PURCHASE (the supplier's
        // invoice number, the stock, the creditors' ledger) posted once, then this
        // order updated. got: how much of each live line is now here.
        public static int Receive(int poId, IList<PoReceipt> got, string invoiceNo, DateTime date, bool credit = true)
        {
            Need();
            if (string.IsNullOrWhiteSpace(invoiceNo)) throw new InventoryException("Type the supplier's invoice number.");
            // The order is read before any writing, in its own connection.
            PurchaseOrder po = LoadPo(poId) ?? throw new InventoryException("That order does not exist.");
            if (po.Status != "SENT" && po.Status != "PARTIAL") throw new InventoryException("Goods are received against a sent order (this one is " + po.Status.ToLowerInvariant() + ").");
            // A null list counts as empty, and lines with zero or negative quantity are ignored
            // rather than refused.
            List<PoReceipt> lines = (got ?? new List<PoReceipt>()).Where(g => g.Qty > 0).ToList();
            if (lines.Count == 0) throw new InventoryException("Enter the quantity received of at least one item.");
            PurchaseDoc doc = new PurchaseDoc { SupplierId = po.SupplierId, InvoiceNo = invoiceNo.Trim(), InvoiceDate = date.Date, Credit = credit, Notes = "Against " + po.PoNo };
            foreach (PoReceipt g in lines)
            {
                // Each receipt must name a line of this order by its line id.
                PoLine line = po.Lines.FirstOrDefault(x => x.Id == g.LineId) ?? throw new InventoryException("A line is not on this order.");
                // More than the quantity still due on a line is refused, with the line's unit in
                // the message.
                if (g.Qty > line.Left) throw new InventoryException($"{line.Item}: {g.Qty:0.###} received but only {line.Left:0.###} {line.Unit} is still due on the order.");
                // An expiry earlier than the receipt date is refused.
                if (g.Expiry != null && g.Expiry.Value.Date < date.Date) throw new InventoryException(line.Item + ": the expiry date is before the date received.");
                // The purchase takes the unit, rate and tax from the order line, not from the
                // supplier's invoice.
                doc.Lines.Add(new PurchaseLine { ItemId = line.ItemId, ItemName = line.Item, Qty = g.Qty, Unit = line.Unit, Rate = line.Rate, TaxPercent = line.TaxPercent });
            }
            // The purchase is saved as a draft and then posted by the stock module. Only after
            // that is the order itself updated, in a separate Db.Run.
            int purchase = Stock.SaveDraft(doc);
            Stock.PostPurchase(purchase);
            Db.Run(db =>
            {
                foreach (PoReceipt g in lines)
                {
                    PoLine line = po.Lines.First(x => x.Id == g.LineId);
                    // The received quantity is added to what is there, so several receipts against
                    // one order accumulate.
                    db.Exec("UPDATE tblPurchaseOrderLine SET ReceivedQty=ReceivedQty+? WHERE ID=?", (double)g.Qty, line.Id);
                    // A batch row is written only when a batch number or an expiry date was given.
                    if (!string.IsNullOrWhiteSpace(g.Batch) || g.Expiry != null)
                        AddBatch(db, line.ItemId, g.Batch, g.Expiry, g.Qty, line.Unit, purchase, date);
                }
                // Re-reads every line after the updates. For example, lines at 10 of 10 and 4 of 6
                // leave the order PARTIAL; it becomes RECEIVED only when every line has at least
                // its ordered quantity.
                bool all = db.Query("SELECT Qty, ReceivedQty FROM tblPurchaseOrderLine WHERE POID=?", poId).Rows.Cast<DataRow>().All(r => Db.Dec(r["ReceivedQty"]) >= Db.Dec(r["Qty"]));
                db.Exec("UPDATE tblPurchaseOrder SET Status=?, UpdatedAt=? WHERE ID=?", all ? "RECEIVED" : "PARTIAL", DateTime.Now, poId);
                // The link row ties this receipt's purchase to the order, one row per receipt.
                db.Exec("INSERT INTO tblPurchaseOrderReceipt (POID, PurchaseID, CreatedAt) VALUES (?, ?, ?)", poId, purchase, DateTime.Now);
                Stock.Audit(db, "PO RECEIVED", "PURCHASE ORDER", poId, $"invoice {invoiceNo.Trim()}: {lines.Count} line(s), order {(all ? "complete" : "partly received")}");
            });
            // Returns the purchase id, not the order id.
            return purchase;
        }

        // -- Batches and expiry ---------------------------------------------

        private static void AddBatch(Db db, int itemId, string batch, DateTime? expiry, decimal qty, string unitName, int purchaseId, DateTime receivedAt)
        {
            Unit u = Units.Find(unitName);
            // A known unit is converted to the base unit; an unknown one is stored as given,
            // without conversion.
            decimal baseQty = u != null && u.Known ? Units.ToBase(qty, u) : qty;
            // A null batch number is stored as an empty string, and a missing expiry as a database
            // null.
            db.Exec("INSERT INTO tblStockBatch (ItemID, BatchNo, ExpiryDate, Qty, PurchaseID, ReceivedAt, CreatedAt, UserName) VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                itemId, (batch ?? "").Trim(), expiry == null ? (object)DBNull.Value : expiry.Value.Date, (double)baseQty, purchaseId, receivedAt.Date, DateTime.Now, ClsUtility.UserName ?? "");
        }

        // A batch recorded about what is already in stock (a delivery that was
        // entered without one): the quantity given becomes the batch.
        public static void RecordBatch(int itemId, string batch, DateTime expiry, decimal qty, string unitName, DateTime received)
        {
            Need();
            // The batch needs a positive quantity and an expiry no earlier than the receipt date.
            if (qty <= 0) throw new InventoryException("Enter the quantity of the batch.");
            if (expiry.Date < received.Date) throw new InventoryException("The expiry date is before the date received.");
            Db.Run(db =>
            {
                // A missing item is refused before anything is written.
                if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblItem WHERE ID=?", itemId)) == 0) throw new InventoryException("Choose the item.");
                // Purchase id 0 marks a batch that came from no purchase.
                AddBatch(db, itemId, batch, expiry, qty, unitName, 0, received);
                Stock.Audit(db, "BATCH RECORDED", "ITEM", itemId, $"{batch} expires {expiry:dd/MM/yyyy}: {qty:0.###} {unitName}");
            });
        }

        // Every batch with what of it is left: batches are allocated against
        // the item's closing stock newest received first, so the batch list
        // ties to the item list.
        public static List<BatchRow> Batches()
        {
            if (!Available) return new List<BatchRow>();
            // Closing stock is keyed by item, for matching against the batch rows.
            Dictionary<int, StockRow> items = Stock.Closing(DateTime.Today).ToDictionary(s => s.ItemId);
            List<Unit> units = Units.All();
            // Within each item, batches come newest received first; the allocation below depends
            // on that order.
            List<DataRow> rows = Db.Read("SELECT B.ID, B.ItemID, I.ItemName, I.ItemUnit, B.BatchNo, B.ExpiryDate, B.Qty, B.WrittenOff, B.ReceivedAt FROM tblStockBatch B INNER JOIN tblItem I ON B.ItemID=I.ID ORDER BY B.ItemID, B.ReceivedAt DESC, B.ID DESC").Rows.Cast<DataRow>().ToList();
            List<BatchRow> result = new List<BatchRow>();
            foreach (IGrouping<int, DataRow> g in rows.GroupBy(r => Db.Int(r["ItemID"])))
            {
                Unit u = Units.Find(units, Db.Str(g.First()["ItemUnit"]));
                // The factor turns a quantity in the stock unit into base units; an unknown unit
                // falls back to 1.
                decimal factor = u != null && u.Known ? u.Factor : 1;
                StockRow s;
                items.TryGetValue(g.Key, out s);
                // An item with no closing-stock row has nothing on hand, so all its batches show
                // nothing left.
                decimal onHand = (s == null ? 0 : s.Qty) * factor;
                foreach (DataRow r in g)
                {
                    decimal qty = Db.Dec(r["Qty"]);
                    // Each batch takes the smaller of its remaining quantity (received minus
                    // written off) and what is still unallocated, never below zero. With 12 on
                    // hand and batches of 10 and 5, newest first, the first shows 10 left and the
                    // older one 2, so older stock counts as used first.
                    decimal left = Math.Max(0, Math.Min(qty - Db.Dec(r["WrittenOff"]), onHand));
                    onHand -= left;
                    // Received and left quantities are divided back into the stock unit and
                    // rounded to 6 places.
                    result.Add(new BatchRow(Db.Int(r["ID"]), g.Key, Db.Str(r["ItemName"]), u == null ? Db.Str(r["ItemUnit"]) : u.Name, Db.Str(r["BatchNo"]),
                        r["ExpiryDate"] as DateTime?, Math.Round(qty / factor, 6), Math.Round(left / factor, 6), Math.Round(left * (s == null ? 0 : s.AvgRate), 2), Convert.ToDateTime(r["ReceivedAt"])));
                }
            }
            // The soonest expiry comes first and batches with no expiry come last, each group
            // sorted by item name.
            return result.OrderBy(b => b.Expiry ?? DateTime.MaxValue).ThenBy(b => b.Item).ToList();
        }

        // Writes a batch off: the stock is taken out as an adjustment. Returns
        // the quantity taken out, in the item's stock unit.
        public static decimal WriteOffBatch(int batchId, string token)
        {
            // Left comes from a fresh Batches call, so it reflects current stock and earlier
            // write-offs.
            BatchRow b = Batches().FirstOrDefault(x => x.Id == batchId) ?? throw new InventoryException("That batch does not exist.");
            if (b.Left <= 0) throw new InventoryException($"Nothing is left of batch {b.Batch} of {b.Item}.");
            // The stock comes out as an adjustment with reason EXPIRED, in the batch's unit and
            // dated today; the token is passed on to Stock.Adjust.
            decimal took = Stock.Adjust(b.ItemId, "EXPIRED", b.Left, b.Unit, $"Batch {b.Batch} expired {b.Expiry:dd/MM/yyyy}", DateTime.Today, token);
            Unit u = Units.Find(b.Unit);
            // WrittenOff grows by the same amount in base units, so the next Batches call shows
            // the batch as empty. This runs in its own Db.Run after the adjustment.
            Db.Run(db => db.Exec("UPDATE tblStockBatch SET WrittenOff=WrittenOff+? WHERE ID=?", (double)(u != null && u.Known ? Units.ToBase(b.Left, u) : b.Left), batchId));
            return took;
        }

        // -- Reports round three --------------------------------------------

        // Engineering: each dish's sold count crossed with its contribution,
        // giving the four familiar boxes and what to do with each.
        public static Report MenuEngineering(DateTime from, DateTime to)
        {
            // Uses the first table of the item margin report, keeping only dishes that sold and
            // are neither combos nor add-ons.
            var dishes = Reports30.ItemMargin(from, to).Tables[0].Item2.Rows.Cast<DataRow>()
                .Select(r => (item: Db.Str(r["Item"]), sold: Db.Dec(r["Sold"]), net: Db.Dec(r["Net sales"]), cost: Db.Dec(r["Cost"])))
                .Where(d => d.sold > 0 && !IsComboOrAddon(d.item)).ToList();
            Report report = new Report { Title = "MENU ENGINEERING" };
            DataTable t = new DataTable();
            t.Columns.Add("Dish"); t.Columns.Add("Sold", typeof(decimal)); t.Columns.Add("Share %", typeof(decimal)); t.Columns.Add("Price (net)", typeof(decimal)); t.Columns.Add("Cost", typeof(decimal)); t.Columns.Add("Margin each", typeof(decimal)); t.Columns.Add("Margin total", typeof(decimal)); t.Columns.Add("Class"); t.Columns.Add("What to do");
            // With nothing sold, the report has a zero count and an empty table.
            if (dishes.Count == 0) { report.Add("Dishes sold", "0"); report.Tables.Add(("Dishes", t)); return report; }
            decimal totalSold = dishes.Sum(d => d.sold);
            // The mean margin is weighted by sales: total contribution divided by total portions
            // sold.
            decimal meanMargin = dishes.Sum(d => d.net - d.cost) / totalSold;
            // A dish is popular at 70% of an equal share: with 10 dishes the bar is 7% of portions
            // sold.
            decimal popular = 0.7m / dishes.Count;
            // Rows are listed by total contribution, highest first.
            foreach (var d in dishes.OrderByDescending(d => d.net - d.cost))
            {
                decimal margin = (d.net - d.cost) / d.sold;
                decimal share = d.sold / totalSold;
                bool hi = share >= popular, big = margin >= meanMargin;
                // A dish with a 12% share against a 7% bar, but a margin of 4 against a mean of 5,
                // is a Plowhorse.
                string klass = hi && big ? "Star" : hi ? "Plowhorse" : big ? "Puzzle" : "Dog";
                string act = klass == "Star" ? "Keep: quality and place on the menu" : klass == "Plowhorse" ? "Popular but low margin: raise the price a little or cut its cost" : klass == "Puzzle" ? "Good margin, few sold: promote it, better place or name" : "Rework or take off the menu";
                t.Rows.Add(d.item, d.sold, Math.Round(share * 100, 1), Sales.R2(d.net / d.sold), Sales.R2(d.cost / d.sold), Sales.R2(margin), Sales.R2(d.net - d.cost), klass, act);
            }
            report.Add("Dishes sold", dishes.Count.ToString(Inv)); report.Add("Average margin each", Sales.R2(meanMargin)); report.Add("Popular from (share)", $"{popular * 100:0.0} %");
            // Counts the rows already classified, once per class.
            foreach (string k in new[] { "Star", "Plowhorse", "Puzzle", "Dog" }) report.Add(k + "s", t.Rows.Cast<DataRow>().Count(r => (string)r["Class"] == k).ToString(Inv));
            report.Tables.Add(("Dishes", t));
            return report;
        }
        private static bool IsComboOrAddon(string item)
        {
            // Looks the kind up by item name, one query per dish; any error keeps the dish in the
            // report.
            try { string k = Db.Str(Db.ReadScalar("SELECT ItemKind FROM tblItem WHERE ItemName=?", item)); return k == "COMBO" || k == "ADDON"; }
            catch { return false; }
        }

        /// <summary>
        /// Takes bills of transaction types 2 and 3 from the start of from until the end of to.
        /// Bills are grouped by id because the payment join can repeat a bill, so each total is
        /// counted once, with the first payment time found.
        /// </summary>
        public static Report SalesByHour(DateTime from, DateTime to)
        {
            // The sale's time is the paid time when there is one (a counter
            // sale), the order time otherwise.
            List<(decimal total, DateTime at)> bills = Db.Read("SELECT M.ID, M.GrandTotal, M.BillDate, P.CreatedAt FROM tblTranMaster M LEFT JOIN tblBillPayment P ON P.TranID=M.ID WHERE M.TranType IN (2,3) AND M.BillDate>=? AND M.BillDate<?", from.Date, to.Date.AddDays(1))
                .Rows.Cast<DataRow>().GroupBy(r => Db.Int(r["ID"]))
                .Select(g => { decimal total = Db.Dec(g.First()["GrandTotal"]); DateTime? paid = g.Select(r => r["CreatedAt"] as DateTime?).FirstOrDefault(x => x.HasValue); return (total, paid.HasValue ? paid.Value : Convert.ToDateTime(g.First()["BillDate"])); }).ToList();
            Report report = new Report { Title = "SALES BY HOUR" };
            DataTable t = new DataTable();
            t.Columns.Add("Hour"); t.Columns.Add("Bills", typeof(int)); t.Columns.Add("Sales", typeof(decimal)); t.Columns.Add("Average bill", typeof(decimal));
            // Holds one row per hour and one column per weekday, Monday first, holding sales
            // totals.
            DataTable heat = new DataTable(); heat.Columns.Add("Hour");
            string[] days = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            foreach (string day in days) heat.Columns.Add(day, typeof(decimal));
            // Only hours that have at least one bill get a row, so here.Count below is never zero.
            foreach (int h in bills.Select(b => b.at.Hour).Distinct().OrderBy(h => h))
            {
                List<(decimal total, DateTime at)> here = bills.Where(b => b.at.Hour == h).ToList();
                // The label wraps at midnight: hour 23 gives "23:00-00:00".
                string label = $"{h:00}:00-{(h + 1) % 24:00}:00";
                t.Rows.Add(label, here.Count, Sales.R2(here.Sum(b => b.total)), Sales.R2(here.Sum(b => b.total) / here.Count));
                DataRow hr = heat.NewRow(); hr["Hour"] = label;
                // Each weekday cell sums that hour's bills whose date falls on that weekday, using
                // DayIndex.
                for (int d = 0; d < 7; d++) hr[days[d]] = Sales.R2(here.Where(b => DayIndex(b.at) == d).Sum(b => b.total));
                heat.Rows.Add(hr);
                report.Chart.Add((label, Sales.R2(here.Sum(b => b.total))));
            }
            report.Add("Bills", bills.Count.ToString(Inv)); report.Add("Sales", Sales.R2(bills.Sum(b => b.total)));
            // OrderByDescending keeps hour order among ties, so of two hours with equal sales the
            // earlier one is named busiest.
            if (bills.Count > 0) { DataRow busiest = t.Rows.Cast<DataRow>().OrderByDescending(r => (decimal)r["Sales"]).First(); report.Add("Busiest hour", $"{busiest["Hour"]} ({Stock.Money((decimal)busiest["Sales"])})"); }
            report.Tables.Add(("By hour", t)); report.Tables.Add(("Hours by day of the week (sales)", heat));
            return report;
        }
        /// <summary>
        /// Shifts .NET's Sunday-first numbering: Sunday (0) becomes 6 and Monday (1) becomes 0.
        /// </summary>
        internal static int DayIndex(DateTime t) { return (((int)t.DayOfWeek) + 6) % 7; } // Monday is 0
    }
}
