/*
 * Keeps the customer list and the loyalty rule, and posts saved bills to the customer's credit
 * ledger and loyalty book. Sync is the entry point: it finds table and counter bills (TranType 2
 * or 3) after the SalesStartTranID setting whose key has no tblBillPost row, and posts each
 * through Post. Post claims the bill by inserting that key, then writes a CREDIT SALE ledger row
 * and REDEEM or EARN loyalty rows, or hands bills with credit parts or shares to PostSeveral.
 * These rows carry tokens built from Key (CS|, RD|, EA| plus the bill key). TakeBack finds rows by
 * those tokens, writes reversing rows and stamps the originals. The posting, reversing and expiry
 * paths end with SyncLegacyPoints, so tblClient.RedemPoint follows the loyalty book.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Customers, their loyalty points, and posting saved bills to the customer's ledger and points.
    /// </summary>
    public static partial class Sales
    {
        /// <summary>
        /// A null or blank search lists every customer by name; otherwise the search text is
        /// wrapped in % on both sides and matched against name or mobile, so "98" finds any mobile
        /// containing 98.
        /// </summary>
        public static List<Customer> Customers(string search = "")
        {
            search = (search ?? "").Trim();

            var rows = search == ""
                ? Db.Read("SELECT ID, MainName, ContactMobile, MainAddress1, Notes FROM tblClient ORDER BY MainName")
                : Db.Read("SELECT ID, MainName, ContactMobile, MainAddress1, Notes FROM tblClient WHERE MainName LIKE ? OR ContactMobile LIKE ? ORDER BY MainName",
                    "%" + search + "%", "%" + search + "%");

            return rows.Rows.Cast<DataRow>().Select(ToCustomer).ToList();
        }

        /// <summary>
        /// Notes is read only when the result has that column, so a row without it still maps, with
        /// empty notes.
        /// </summary>
        private static Customer ToCustomer(DataRow r)
        {
            return new Customer(Db.Int(r["ID"]), Db.Str(r["MainName"]), Db.Str(r["ContactMobile"]), Db.Str(r["MainAddress1"]),
                r.Table.Columns.Contains("Notes") ? Db.Str(r["Notes"]) : "");
        }

        /// <summary>
        /// TOP 1 with ORDER BY ID picks the lowest id when a mobile is on several rows; Post and
        /// Modify match a mobile to a client the same way.
        /// </summary>
        public static Customer CustomerByMobile(string mobile)
        {
            mobile = (mobile ?? "").Trim();

            // A blank mobile returns null without querying the database.
            if (mobile == "") return null;

            var rows = Db.Read("SELECT TOP 1 ID, MainName, ContactMobile, MainAddress1, Notes FROM tblClient WHERE ContactMobile=? ORDER BY ID", mobile);

            return rows.Rows.Count != 0 ? ToCustomer(rows.Rows[0]) : null;
        }

        public static Customer CustomerById(int id)
        {
            var rows = Db.Read("SELECT ID, MainName, ContactMobile, MainAddress1, Notes FROM tblClient WHERE ID=?", id);

            return rows.Rows.Count != 0 ? ToCustomer(rows.Rows[0]) : null;
        }

        /// <summary>Why the mobile number is not valid - null when it is.</summary>
        public static string CheckMobile(string mobile)
        {
            mobile = (mobile ?? "").Trim();

            if (mobile == "") return "Enter the customer's mobile number.";

            // Exactly ten ASCII digits and nothing else, after the trim above: 9876543210 passes;
            // 98765 43210 or a 9-digit number fails.
            if (!Regex.IsMatch(mobile, "^[0-9]{10}$")) return "The mobile number must be 10 digits.";

            return null;
        }

        /// <summary>Adds a customer (Id 0) or changes one; returns its id.</summary>
        public static int SaveCustomer(Customer c)
        {
            // Name and mobile are trimmed before they are checked and stored, so the 60-character
            // limit counts the trimmed name.
            var name = (c.Name ?? "").Trim();
            var mobile = (c.Mobile ?? "").Trim();

            if (name.Length == 0) throw new InventoryException("Enter the customer's name.");

            if (name.Length > 60) throw new InventoryException("The name is too long (60 characters at most).");

            var whyNo = CheckMobile(mobile);

            if (whyNo != null) throw new InventoryException(whyNo);

            return Db.Run(db =>
            {
                // The duplicate check runs in the same Db.Run as the write. ID<>c.Id leaves out
                // the customer being edited; for a new customer (Id 0) every other client row
                // counts.
                if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblClient WHERE ContactMobile=? AND ID<>?", mobile, c.Id)) > 0)
                    throw new InventoryException("Another customer already has the mobile number " + mobile + ".");

                // Id 0 means a new customer; its points and the RedemPoint, Delivary and
                // TakeAwayStatus flags start at 0. LastId is read on the same db right after the
                // insert.
                if (c.Id == 0)
                {
                    db.Exec("INSERT INTO tblClient (MainName, ContactMobile, MainAddress1, Notes, RedemPoint, Delivary, TakeAwayStatus, CreatedAt) VALUES (?, ?, ?, ?, 0, 0, 0, ?)",
                        name, mobile, (c.Address ?? "").Trim(), (c.Notes ?? "").Trim(), DateTime.Now);

                    var id = db.LastId();

                    Stock.Audit(db, "CUSTOMER ADDED", "CUSTOMER", id, name + " " + mobile);

                    return id;
                }

                // Any other Id is an edit of that client; address and notes are trimmed, with null
                // stored as an empty string.
                db.Exec("UPDATE tblClient SET MainName=?, ContactMobile=?, MainAddress1=?, Notes=? WHERE ID=?",
                    name, mobile, (c.Address ?? "").Trim(), (c.Notes ?? "").Trim(), c.Id);

                Stock.Audit(db, "CUSTOMER CHANGED", "CUSTOMER", c.Id, name + " " + mobile);

                return c.Id;
            });
        }

        /// <summary>What the customer owes on the credit account.</summary>
        public static decimal Balance(int customerId)
        {
            // Passing a null Db makes the private overload read through Db.ReadScalar on its own
            // connection instead of an open transaction.
            return Balance((Db)null, customerId);
        }

        private static decimal Balance(Db db, int customerId)
        {
            // Debits are credit sales; credits are receipts, cancelled bills and refunds to the
            // account. A credit sale of 500 and a receipt of 200 give 300.00 after R2.
            const string sql = "SELECT SUM(Debit) - SUM(Credit) FROM tblCustomerLedger WHERE CustomerID=?";

            return R2(Db.Dec(db == null ? Db.ReadScalar(sql, customerId) : db.Scalar(sql, customerId)));
        }

        public static decimal Points(int customerId)
        {
            return Points((Db)null, customerId);
        }

        private static decimal Points(Db db, int customerId)
        {
            const string sql = "SELECT SUM(Points) FROM tblLoyalty WHERE CustomerID=?";

            // The sum includes the negative REDEEM, TAKEN BACK and EXPIRED rows and is not
            // rounded.
            return Db.Dec(db == null ? Db.ReadScalar(sql, customerId) : db.Scalar(sql, customerId));
        }

        /// <summary>The loyalty rule: on or off, the rupees spent for one point, and what one point is worth.</summary>
        public static (bool On, decimal SpendPerPoint, decimal PointValue) Loyalty()
        {
            // S reads one setting per call, so Loyalty makes three reads on its own connection.
            string S(string k) => Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", k));

            // A missing, unparsable or non-positive value falls back to the default. Parsing uses
            // the invariant culture, so "100.5" is read and "100,5" is not.
            decimal D(string k, decimal def) => decimal.TryParse(S(k), NumberStyles.Number, Inv, out var v) && v > decimal.Zero ? v : def;

            // Any stored LoyaltyOn value other than "0" counts as on. The defaults are 100 rupees
            // for one point and 1 rupee for a point.
            return (S("LoyaltyOn") != "0", D("LoyaltySpendPerPoint", 100), D("LoyaltyPointValue", 1));
        }

        public static void SaveLoyalty(bool on, decimal spendPerPoint, decimal pointValue)
        {
            if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the loyalty rule.");

            // The bounds keep the division by spendPerPoint, here and in PointsFor, away from
            // zero.
            if (spendPerPoint <= decimal.Zero || spendPerPoint > 100000)
                throw new InventoryException("Rupees spent for one point: a number above 0.");

            if (pointValue <= decimal.Zero || pointValue > 10000)
                throw new InventoryException("Value of one point in rupees: a number above 0.");

            Db.Run(db =>
            {
                // Set updates the setting first and inserts it only when the update touched no
                // row.
                void Set(string k, string v)
                {
                    if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", v, k) == 0)
                        db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", k, v);
                }

                Set("LoyaltyOn", on ? "1" : "0");
                // Both numbers are stored with the invariant culture, which is how Loyalty parses
                // them back.
                Set("LoyaltySpendPerPoint", spendPerPoint.ToString(Inv));
                Set("LoyaltyPointValue", pointValue.ToString(Inv));

                // The older screens read the rule from tblRoyalityPoint.
                if (db.Exec("UPDATE tblRoyalityPoint SET NUMBER_OF_POINT=?, NUMBER_OF_RUPEE=? WHERE ID=1", (double)pointValue, (double)(decimal.One / spendPerPoint)) == 0)
                    db.Exec("INSERT INTO tblRoyalityPoint (ID, NUMBER_OF_POINT, NUMBER_OF_RUPEE) VALUES (1, ?, ?)", (double)pointValue, (double)(decimal.One / spendPerPoint));

                // By here row 1 of tblRoyalityPoint holds the point value and 1/spendPerPoint, so
                // 100 rupees per point is stored as 0.01.
                Stock.Audit(db, "LOYALTY RULE", "SETTINGS", 0, $"{(on ? "on" : "off")}: Rs {spendPerPoint} = 1 point; 1 point = Rs {pointValue}");
            });
        }

        /// <summary>
        /// Whole points only: 250 spent at 100 per point gives 2. A zero or negative amount, or the
        /// rule switched off, gives 0. Receive uses this for money paid on a credit account.
        /// </summary>
        public static decimal PointsFor(decimal amount)
        {
            var rule = Loyalty();

            if (!rule.On || amount <= decimal.Zero) return decimal.Zero;

            return Math.Floor(amount / rule.SpendPerPoint);
        }

        /// <summary>Why these points cannot be used - null when they can.</summary>
        public static string CheckRedeem(string mobile, decimal points)
        {
            // Using no points needs no customer, so zero or less is always allowed.
            if (points <= decimal.Zero) return null;

            var customer = CustomerByMobile(mobile);

            if (customer == null) return "Points can only be used by a registered customer (mobile number).";

            var has = Points(customer.Id);

            // Using exactly the balance is allowed: 40 points against 40 held passes, 41 does not.
            if (points <= has) return null;

            return $"{customer.Name} has {has:0.##} points; {points:0.##} cannot be used.";
        }

        /// <summary>Posts saved bills not posted yet, takes back what deleted bills posted, and expires old points.</summary>
        public static void Sync()
        {
            // Before update 7 nothing is posted or taken back.
            if (!Available) return;

            // Gate keeps two Sync calls in this process apart. Between PCs, the tblBillPost insert
            // in Post decides which one posts a bill.
            lock (Gate)
            {
                // Bills with an ID up to SalesStartTranID are never posted.
                var start = Db.Int(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey='SalesStartTranID'"));

                // The SQL builds the same key as Key: the id, '|', and the trimmed bill number,
                // for example 57|A12. Bills are posted in ID order.
                foreach (DataRow r in Db.Read("SELECT ID, BillNo FROM tblTranMaster WHERE TranType IN (2,3) AND ID>?"
                                              + " AND (CSTR(ID) & '|' & TRIM(IIF(BillNo IS NULL,'',BillNo))) NOT IN (SELECT BillKey FROM tblBillPost) ORDER BY ID", start).Rows)
                    Post(Db.Int(r["ID"]), Db.Str(r["BillNo"]));

                // Active postings whose key no longer matches a table or counter bill are taken
                // back. This covers a deleted bill or a changed bill number. Each one runs in its
                // own Db.Run with markReversed true, so it is reversed once.
                foreach (DataRow r in Db.Read("SELECT BillKey, TranID, BillNo FROM tblBillPost WHERE ReversedAt IS NULL AND BillKey NOT IN"
                                              + " (SELECT CSTR(ID) & '|' & TRIM(IIF(BillNo IS NULL,'',BillNo)) FROM tblTranMaster WHERE TranType IN (2,3))").Rows)
                    Db.Run(db => TakeBack(db, Db.Str(r["BillKey"]), Db.Int(r["TranID"]), Db.Str(r["BillNo"]), "bill deleted", true));

                // Points expire only with update 8.
                if (Available26) Expire();
            }
        }

        /// <summary>
        /// Expires old earned points by writing negative EXPIRED rows, one earn row at a time, each
        /// in its own Db.Run.
        /// </summary>
        private static void Expire()
        {
            var months = TORRAVIO.Inventory.Loyalty.Rules().ExpiryMonths;

            // Zero or negative months means points never expire.
            if (months <= 0) return;

            // With 12 months, this reads earn rows dated before the same day one year back, oldest
            // first.
            foreach (DataRow e in Db.Read("SELECT ID, CustomerID, Points, RefNo FROM tblLoyalty WHERE Kind='EARN' AND Points>0 AND EntryDate<? ORDER BY EntryDate, ID",
                         DateTime.Today.AddMonths(-months)).Rows)
            {
                Db.Run(db =>
                {
                    var id = Db.Int(e["ID"]);
                    var customer = Db.Int(e["CustomerID"]);

                    // The EX| token marks an earn row already expired, so running Expire on every
                    // Sync writes it only once.
                    if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblLoyalty WHERE Token=?", "EX|" + id)) > 0) return;

                    // An earn row already taken back with its bill has nothing left to expire.
                    if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblLoyalty WHERE Token LIKE ?", "XEA|%|" + id)) > 0) return;

                    // What returns of the bill took back of the row is not expired again, and
                    // never more than the customer still has.
                    var points = Math.Min(Db.Dec(e["Points"]) + Db.Dec(db.Scalar("SELECT SUM(Points) FROM tblLoyalty WHERE Token LIKE ?", $"XL|{id}|%")),
                        Math.Max(decimal.Zero, Points(db, customer)));

                    // The sum adds the negative XL| rows that returns wrote for this earn row.
                    // With 10 earned, -4 already taken back and a balance of 5, min(6, 5) gives an
                    // EXPIRED row of -5. TranID and Amount are 0.
                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'EXPIRED', 0, ?, ?, 0, ?, ?, ?, ?)",
                        customer, DateTime.Today, Db.Str(e["RefNo"]), -(double)points,
                        $"Points of {Db.Str(e["RefNo"])} expired after {months} months", "system", DateTime.Now, "EX|" + id);

                    // RedemPoint is recomputed after each expiry row.
                    SyncLegacyPoints(db, customer);
                });
            }
        }

        /// <summary>Posts one saved bill: its credit to the customer's ledger and its loyalty points.</summary>
        private static void Post(int tranId, string billNo)
        {
            // The key is built before the transaction; it is the same key Sync matched on.
            var key = Key(tranId, billNo);

            Db.Run(db =>
            {
                var rows = db.Query("SELECT * FROM tblTranMaster WHERE ID=?", tranId);

                // A bill deleted since Sync read it is skipped and nothing is written.
                if (rows.Rows.Count == 0) return;

                var b = rows.Rows[0];

                try
                {
                    // This insert claims the bill and comes before any ledger or loyalty row. A
                    // second posting of the same key fails on the duplicate and returns without
                    // writing.
                    db.Exec("INSERT INTO tblBillPost (BillKey, TranID, BillNo, PostedAt) VALUES (?, ?, ?, ?)", key, tranId, billNo, DateTime.Now);
                }
                catch (Exception x) when (x.Message.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Another PC posted it first.
                    return;
                }

                // A TranType 3 bill also tells Reservations about its table, once for each
                // posting.
                if (Db.Int(b["TranType"]) == 3) Reservations.BillSaved(db, tranId, Db.Int(b["TableIDNo"]));

                var pay = Db.Str(b["PaymentMode"]);
                var total = Db.Dec(b["GrandTotal"]);
                var date = Convert.ToDateTime(b["BillDate"]).Date;
                // The customer is taken from CustomerID, then TakeAwayCustomerid, then the
                // customer_no mobile. Each column is read only when the bill row has it.
                var customer = b.Table.Columns.Contains("CustomerID") ? Db.Int(b["CustomerID"]) : 0;

                if (customer == 0 && b.Table.Columns.Contains("TakeAwayCustomerid")) customer = Db.Int(b["TakeAwayCustomerid"]);

                var mobile = b.Table.Columns.Contains("customer_no") ? Db.Str(b["customer_no"]) : "";

                if (customer == 0 && mobile != "")
                {
                    customer = Db.Int(db.Scalar("SELECT TOP 1 ID FROM tblClient WHERE ContactMobile=? ORDER BY ID", mobile));

                    // A credit bill for a new mobile number adds the customer.
                    if (customer == 0 && pay == "2" && CheckMobile(mobile) == null)
                    {
                        // A credit bill without a name gets "Customer " plus the mobile, for
                        // example "Customer 9876543210".
                        var name = Db.Str(b["customer_name"]);

                        if (name == "") name = "Customer " + mobile;

                        // This happens only for a credit bill (mode "2") whose valid 10-digit
                        // mobile has no client yet; the new client has no address or notes.
                        db.Exec("INSERT INTO tblClient (MainName, ContactMobile, RedemPoint, Delivary, TakeAwayStatus, CreatedAt) VALUES (?, ?, 0, 0, 0, ?)",
                            name, mobile, DateTime.Now);

                        customer = db.LastId();

                        Stock.Audit(db, "CUSTOMER ADDED", "CUSTOMER", customer, $"{name} {mobile} (credit bill {billNo})");
                    }
                }

                // The resolved customer is written back to the bill, so StateOf and later reads of
                // the bill see it.
                if (customer != 0) db.Exec("UPDATE tblTranMaster SET CustomerID=? WHERE ID=?", customer, tranId);

                // With update 8, PostSeveral handles bills with credit payment parts or loyalty
                // shares and returns true. It runs even when the bill's customer is 0, because
                // shares carry their own customers.
                if (Available26 && PostSeveral(db, b, key, customer, total, date)) return;

                // Without a customer there is nothing to post. The tblBillPost row stays, so the
                // bill is not tried again.
                if (customer == 0) return;

                // A whole credit bill is one debit of the grand total with the token CS|key, which
                // TakeBack matches exactly.
                if (pay == "2")
                    db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'CREDIT SALE', ?, ?, ?, 0, 'CREDIT', ?, ?, ?, ?)",
                        customer, date, tranId, billNo, total, "Bill " + billNo + " on credit", User, DateTime.Now, "CS|" + key);

                var rule = Loyalty();
                // PointsApplied is written as a negative REDEEM row, with pointamt as its rupee
                // value and the token RD|key.
                var used = b.Table.Columns.Contains("PointsApplied") ? Db.Dec(b["PointsApplied"]) : decimal.Zero;

                if (used > decimal.Zero)
                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'REDEEM', ?, ?, ?, ?, ?, ?, ?, ?)",
                        customer, date, tranId, billNo, -(double)used, Db.Dec(b["pointamt"]), $"{used:0.##} points used on bill {billNo}", User, DateTime.Now, "RD|" + key);

                // A credit bill earns when it is paid, by the receipt.
                if (rule.On && pay != "2" && total > decimal.Zero)
                {
                    // Whole points on the grand total: a bill of 1,250 at 100 per point earns 12
                    // points, with the token EA|key. A credit bill gets none here; Receive gives
                    // its points when the money comes in.
                    var earned = Math.Floor(total / rule.SpendPerPoint);

                    if (earned > decimal.Zero)
                        db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                                + " VALUES (?, ?, 'EARN', ?, ?, ?, ?, ?, ?, ?, ?)",
                            customer, date, tranId, billNo, (double)earned, total, $"Bill {billNo}: Rs {total:0.##} / {rule.SpendPerPoint:0.##}", User, DateTime.Now, "EA|" + key);
                }

                // The same db is used, so the rows just inserted are counted.
                SyncLegacyPoints(db, customer);
            });
        }

        /// <summary>Posts a bill with credit parts or shares paid by different guests; false when it has neither.</summary>
        private static bool PostSeveral(Db db, DataRow b, string key, int billCustomer, decimal total, DateTime date)
        {
            // Posts a bill whose payment rows have credit parts or whose tblBillLoyalty rows split
            // it into shares. It writes the credit debits per customer and share, cuts each
            // share's earn base by what was bought on credit, and then writes redeem and earn rows
            // per share. When there are no shares, it writes them for the bill's customer on the
            // amount paid now.
            var tranId = Db.Int(b["ID"]);
            var billNo = Db.Str(b["BillNo"]);
            // Both tables are read by BillKey, in the posting's transaction.
            var payments = db.Query("SELECT PayMode, Amount, CustomerID, ShareNo FROM tblBillPayment WHERE BillKey=?", key);
            var shares = db.Query("SELECT CustomerID, ShareNo, PointsUsed, PointsValue, EarnBase FROM tblBillLoyalty WHERE BillKey=?", key);

            // Each non-zero payment part with PayMode 2 becomes a credit; Part true ties it to its
            // own share number.
            var credits = payments.Rows.Cast<DataRow>()
                .Where(p => Db.Int(p["PayMode"]) == 2)
                .Select(p => (Customer: Db.Int(p["CustomerID"]), Share: Db.Int(p["ShareNo"]), Amount: Db.Dec(p["Amount"]), Part: true))
                .ToList();

            // A whole credit bill with shares: the credit is the bill's customer's (or the first share's).
            if (credits.Count == 0 && Db.Str(b["PaymentMode"]) == "2" && shares.Rows.Count > 0)
            {
                // A whole credit bill with shares and no credit rows becomes one credit of the
                // full total. It goes to the bill's customer, or else the first share's customer.
                // Part false means any share's earn base can absorb it.
                var customer = billCustomer != 0 ? billCustomer : shares.Rows.Cast<DataRow>().Select(l => Db.Int(l["CustomerID"])).FirstOrDefault();
                credits.Add((customer, 0, total, false));
            }

            // When there is neither, Post goes on with its single-customer path.
            if (credits.Count == 0 && shares.Rows.Count == 0) return false;

            var touched = new HashSet<int>();

            foreach (var c in credits)
            {
                var customer = c.Customer != 0 ? c.Customer : billCustomer;

                // When neither the part nor the bill has a customer, the exception leaves Post
                // through Db.Run and this bill's posting does not complete.
                if (customer == 0) throw new InventoryException("Bill " + billNo + ": the credit part has no customer.");

                // The token CS|key#c{customer}s{share}, for example CS|57|A12#c8s2, keeps each
                // debit apart. TakeBack finds it with LIKE 'CS|key#%'.
                db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                        + " VALUES (?, ?, 'CREDIT SALE', ?, ?, ?, 0, 'CREDIT', ?, ?, ?, ?)",
                    customer, date, tranId, billNo, c.Amount,
                    "Bill " + billNo + " on credit" + (c.Share > 0 ? $" (share {c.Share})" : c.Part ? " (part)" : ""),
                    User, DateTime.Now, $"CS|{key}#c{customer}s{c.Share}");

                // touched collects every customer whose RedemPoint is refreshed at the end.
                touched.Add(customer);
            }

            var rule = Loyalty();

            if (shares.Rows.Count > 0)
            {
                // What was bought on credit earns nothing now: it comes off the earn base
                // of its share, its own customer's row first.
                var earnBase = shares.Rows.Cast<DataRow>().ToDictionary(l => l, l => Db.Dec(l["EarnBase"]));

                // For a credit on share 2 of 300 against that share's earn base of 500, the share
                // earns on 200. A whole-bill credit of 800 over its own share of 500 and another
                // of 600 leaves 0 and 300.
                foreach (var c in credits)
                {
                    var customer = c.Customer != 0 ? c.Customer : billCustomer;
                    var left = c.Amount;

                    // Only the credit's own share qualifies for a part; any share qualifies for a
                    // whole-bill credit. The credit customer's own share is cut first.
                    foreach (var s in earnBase.Keys.Where(l => !c.Part || Db.Int(l["ShareNo"]) == c.Share).OrderBy(l => Db.Int(l["CustomerID"]) == customer ? 0 : 1).ToList())
                    {
                        var cut = Math.Min(left, earnBase[s]);
                        earnBase[s] -= cut;
                        left -= cut;

                        // Credit beyond all eligible earn bases is dropped, so no earn base goes
                        // below zero.
                        if (left <= decimal.Zero) break;
                    }
                }

                foreach (DataRow s in shares.Rows)
                {
                    var customer = Db.Int(s["CustomerID"]);
                    var share = Db.Int(s["ShareNo"]);
                    var used = Db.Dec(s["PointsUsed"]);
                    var earnOn = earnBase[s];

                    // Each share's redeem row gets a token per customer and share, so TakeBack and
                    // TakeBackPoints find it alongside the plain RD|key form.
                    if (used > decimal.Zero)
                        db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                                + " VALUES (?, ?, 'REDEEM', ?, ?, ?, ?, ?, ?, ?, ?)",
                            customer, date, tranId, billNo, -(double)used, Db.Dec(s["PointsValue"]),
                            $"{used:0.##} points used on bill {billNo}" + (share > 0 ? $" (share {share})" : ""),
                            User, DateTime.Now, $"RD|{key}#c{customer}s{share}");

                    // At 100 per point, an earn base of 450 left after the credit cut earns 4
                    // points.
                    var earned = rule.On && earnOn > decimal.Zero ? Math.Floor(earnOn / rule.SpendPerPoint) : decimal.Zero;

                    if (earned > decimal.Zero)
                        db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                                + " VALUES (?, ?, 'EARN', ?, ?, ?, ?, ?, ?, ?, ?)",
                            customer, date, tranId, billNo, (double)earned, earnOn,
                            $"Bill {billNo}: Rs {earnOn:0.##} / {rule.SpendPerPoint:0.##}" + (share > 0 ? $" (share {share})" : ""),
                            User, DateTime.Now, $"EA|{key}#c{customer}s{share}");

                    touched.Add(customer);
                }
            }
            else if (billCustomer != 0)
            {
                // With credit parts but no shares, the bill's customer gets the redeem row, as in
                // Post.
                var used = b.Table.Columns.Contains("PointsApplied") ? Db.Dec(b["PointsApplied"]) : decimal.Zero;

                if (used > decimal.Zero)
                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'REDEEM', ?, ?, ?, ?, ?, ?, ?, ?)",
                        billCustomer, date, tranId, billNo, -(double)used, Db.Dec(b["pointamt"]), $"{used:0.##} points used on bill {billNo}", User, DateTime.Now, "RD|" + key);

                // Only what was paid now earns.
                var paidNow = total - credits.Sum(c => c.Amount);
                // A bill of 1,000 with 400 on credit earns on 600 paid now: 6 points at 100 per
                // point.
                var earned = rule.On && paidNow > decimal.Zero ? Math.Floor(paidNow / rule.SpendPerPoint) : decimal.Zero;

                if (earned > decimal.Zero)
                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'EARN', ?, ?, ?, ?, ?, ?, ?, ?)",
                        billCustomer, date, tranId, billNo, (double)earned, paidNow,
                        $"Bill {billNo}: Rs {paidNow:0.##} paid now / {rule.SpendPerPoint:0.##}", User, DateTime.Now, "EA|" + key);

                touched.Add(billCustomer);
            }

            // Each customer written to here gets RedemPoint recomputed once.
            foreach (var c in touched) SyncLegacyPoints(db, c);

            return true;
        }

        /// <summary>Keeps the points column the older screens read in step with the loyalty book.</summary>
        private static void SyncLegacyPoints(Db db, int cust)
        {
            // Points is summed on the same db, so rows inserted earlier in this transaction are
            // included.
            db.Exec("UPDATE tblClient SET RedemPoint=? WHERE ID=?", (double)Points(db, cust), cust);
        }

        /// <summary>Reverses what a bill posted: its credit on the ledger and its loyalty points.</summary>
        /// <remarks>The rows reversed get a stamp on their token, so a later posting of the same bill is not reversed twice.</remarks>
        private static void TakeBack(Db db, string key, int tranId, string billNo, string why, bool markReversed)
        {
            // The tick count is appended to the reversed rows' tokens and used in the new rows'
            // tokens.
            var stamp = DateTime.Now.Ticks.ToString(Inv);

            // With markReversed, the reversal goes ahead only when this call set ReversedAt on the
            // one active posting, so a second call stops here. Modify passes false and then
            // deletes the tblBillPost row, so Sync posts the changed bill again.
            if (markReversed && db.Exec("UPDATE tblBillPost SET ReversedAt=? WHERE BillKey=? AND ReversedAt IS NULL", DateTime.Now, key) != 1) return;

            var customers = new HashSet<int>();

            // This matches the plain token CS|key or the split tokens CS|key#.... The NOT LIKE
            // '#%|%' leaves out split rows already stamped, and a stamped plain token no longer
            // equals CS|key.
            foreach (DataRow r in db.Query("SELECT * FROM tblCustomerLedger WHERE Token=? OR (Token LIKE ? AND Token NOT LIKE ?)",
                         "CS|" + key, "CS|" + key + "#%", "CS|" + key + "#%|%").Rows)
            {
                customers.Add(Db.Int(r["CustomerID"]));

                // Each debit is cancelled by a credit of the same amount, with the token
                // XS|key|stamp|originalId.
                db.Exec("INSERT INTO tblCustomerLedger (CustomerID, EntryDate, Kind, TranID, RefNo, Debit, Credit, PayMode, Narration, UserName, CreatedAt, Token)"
                        + " VALUES (?, ?, 'BILL CANCELLED', ?, ?, 0, ?, '', ?, ?, ?, ?)",
                    Db.Int(r["CustomerID"]), DateTime.Today, tranId, billNo, Db.Dec(r["Debit"]), "Bill " + billNo + " " + why, User, DateTime.Now,
                    "XS|" + key + "|" + stamp + "|" + Db.Int(r["ID"]));

                // Appending |stamp to the original token stops the queries above from matching it
                // again.
                db.Exec("UPDATE tblCustomerLedger SET Token=? WHERE ID=?", Db.Str(r["Token"]) + "|" + stamp, Db.Int(r["ID"]));
            }

            // A REDEEM row of -50 is answered by +50 TAKEN BACK, and an EARN of 12 by -12. The
            // tokens become XRD|... or XEA|..., which Expire looks for.
            foreach (var prefix in new[] { "RD|", "EA|" })
            {
                foreach (DataRow r in db.Query("SELECT * FROM tblLoyalty WHERE Token=? OR (Token LIKE ? AND Token NOT LIKE ?)",
                             prefix + key, prefix + key + "#%", prefix + key + "#%|%").Rows)
                {
                    customers.Add(Db.Int(r["CustomerID"]));

                    db.Exec("INSERT INTO tblLoyalty (CustomerID, EntryDate, Kind, TranID, RefNo, Points, Amount, Narration, UserName, CreatedAt, Token)"
                            + " VALUES (?, ?, 'TAKEN BACK', ?, ?, ?, 0, ?, ?, ?, ?)",
                        Db.Int(r["CustomerID"]), DateTime.Today, tranId, billNo, -Convert.ToDouble(r["Points"]), "Bill " + billNo + " " + why, User, DateTime.Now,
                        "X" + prefix + key + "|" + stamp + "|" + Db.Int(r["ID"]));

                    db.Exec("UPDATE tblLoyalty SET Token=? WHERE ID=?", Db.Str(r["Token"]) + "|" + stamp, Db.Int(r["ID"]));
                }
            }

            // Customers of both ledger and loyalty rows get RedemPoint recomputed.
            foreach (var c in customers) SyncLegacyPoints(db, c);
        }
    }
}
