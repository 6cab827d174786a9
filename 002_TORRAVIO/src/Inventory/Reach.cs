/*
 * Keeps discount coupons, customer birthdays and anniversaries, and an outbox of SMS or WhatsApp
 * messages in the database, and builds a coupon report. Billing code checks a coupon with WhyNot
 * and then counts it off with Use inside its own transaction; AfterBills then queues a bill
 * message and may start SendQueued in the background. MakeOccasionCoupons runs Upcoming, makes one
 * personal coupon per occasion through SaveCoupon, and queues a greeting through Queue. Message
 * settings live as key/value rows in tblSettings and are read again on every access.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TORRAVIO.Data;

namespace TORRAVIO.Inventory;

/// <summary>
/// Coupons, customer memory (birthday / anniversary), WhatsApp-SMS messages, coupon reports.
/// </summary>
public static class Reach
{
    /// <summary>
    /// Only a true result is cached: while the schema is below version 21 or the query fails, every
    /// call queries tblSchemaVersion again, so the feature turns on without a restart once the
    /// update lands.
    /// </summary>
    public static bool Available { get { if (_available) return true;
        try
        {
            _available = Db.Int(Db.ReadScalar("SELECT MAX(Version) FROM tblSchemaVersion"))>= 21;
        }
        catch { _available = false; }
        return _available; } }
    private static bool _available;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Guard for the public members that must fail loudly; the read-only members check Available
    /// themselves and return empty results instead.
    /// </summary>
    private static void Need() { if (!Available) throw new InventoryException(
        "The database has not been updated yet (update 21). Restart the RetailKey Dine service."); }

    /// <summary>
    /// An empty stored value counts as missing, and any database error gives the default, so a
    /// missing tblSettings row and a blank one behave the same.
    /// </summary>
    private static string Setting(string key, string dflt="")
    {
        try
        {
            var v = Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key));
            return v == "" ? dflt : v;
        }
        catch { return dflt; }
    }

    /// <summary>
    /// Upsert: the UPDATE's affected-row count tells whether the key exists, and only when no row
    /// matched is a new row inserted. A null value is stored as an empty string, which Setting then
    /// reads back as the default.
    /// </summary>
    private static void SaveSetting(Db db, string key, string value)
    {
        if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", value ?? "", key) == 0)
            db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", key, value ?? "");
    }

    /// <summary>The date part for the database, or DBNull when there is none.</summary>
    internal static object DbDate(DateTime? d) =>
        d == null ? DBNull.Value : d.Value.Date;

    // ===================================== coupons =====================================

    private static Coupon From(DataRow r) => new()
    {
        Id = Db.Int(r["ID"]),
        Code = Db.Str(r["Code"]),
        Percent = Db.Int(r["PercentOff"]),
        MinBill = Db.Dec(r["MinBill"]),
        From = r["ValidFrom"] as DateTime?,
        To = r["ValidTo"] as DateTime?,
        UsesLeft = Db.Int(r["UsesLeft"]),
        OncePerCustomer = Db.Int(r["OncePerCustomer"])==1,
        CustomerId = Db.Int(r["CustomerID"]),
        Active = Db.Int(r["Active"])==1,
        Note = Db.Str(r["Note"])
    };

    /// <summary>
    /// Newest coupons first; an empty list before the schema update.
    /// </summary>
    public static List<Coupon> Coupons() => Available
        ? Db.Read("SELECT * FROM tblCoupon ORDER BY ID DESC").Rows.Cast<DataRow>().Select(From).ToList()
        : new();

    /// <summary>
    /// Matching is case-insensitive on both sides: the argument is trimmed and upper-cased and the
    /// column goes through UCASE, so "diwali10 " finds DIWALI10.
    /// </summary>
    public static Coupon? Find(string code) => Available
        ? Db.Read("SELECT * FROM tblCoupon WHERE UCASE(Code)=?", (code ?? "").Trim().ToUpperInvariant())
            .Rows.Cast<DataRow>().Select(From).FirstOrDefault()
        : null;

    /// <summary>
    /// Id 0 inserts a new coupon and any other Id updates that row; the Id is returned either way.
    /// UsesLeft 0 means no limit, and a positive number is the uses left.
    /// </summary>
    public static int SaveCoupon(Coupon c)
    {
        // A non-administrator may save only when Sales.ApprovedThisAction is true.
        Need(); if (!Users.IsAdmin && !Sales.ApprovedThisAction)
            throw new InventoryException("Only the administrator can make coupons.");
        // The code is normalised before the checks, so the stored code is always trimmed upper
        // case.
        c.Code = (c.Code ?? "").Trim().ToUpperInvariant();
        if (!Regex.IsMatch(c.Code, "^[A-Z0-9]{4,20}$"))
            throw new InventoryException("A coupon code is 4 to 20 letters or digits (for example DIWALI10).");
        if (c.Percent<1 || c.Percent>90)
            throw new InventoryException("The discount is a whole % from 1 to 90.");
        if (c.MinBill<0 || c.UsesLeft<0)
            throw new InventoryException("The minimum bill and the number of uses cannot be negative.");
        if (c.From!=null && c.To!=null && c.To.Value.Date<c.From.Value.Date)
            throw new InventoryException("The coupon cannot end before it starts.");
        return Db.Run(db =>
        {
            // The duplicate check skips the coupon's own row (ID<>c.Id). For a new coupon Id is 0,
            // so every existing row with that code counts.
            if (Db.Int(db.Scalar("SELECT COUNT(*) FROM tblCoupon WHERE UCASE(Code)=? AND ID<>?", c.Code, c.Id))>0)
                throw new InventoryException("The code " + c.Code + " is already used.");
            if (c.Id==0)
            {
                db.Exec("INSERT INTO tblCoupon (Code, PercentOff, MinBill, ValidFrom, ValidTo, UsesLeft, OncePerCustomer, CustomerID, Active, [Note], CreatedAt, CreatedBy) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    c.Code, c.Percent, c.MinBill, DbDate(c.From), DbDate(c.To), c.UsesLeft, c.OncePerCustomer ? 1 : 0,
                    c.CustomerId, c.Active ? 1 : 0, (c.Note ?? "").Trim(), DateTime.Now, ClsUtility.UserName ?? "");
                // The new ID is written back into the passed object as well as returned.
                c.Id = db.LastId();
            }
            else
            {
                db.Exec("UPDATE tblCoupon SET Code=?, PercentOff=?, MinBill=?, ValidFrom=?, ValidTo=?, UsesLeft=?, OncePerCustomer=?, CustomerID=?, Active=?, [Note]=? WHERE ID=?",
                    c.Code, c.Percent, c.MinBill, DbDate(c.From), DbDate(c.To), c.UsesLeft, c.OncePerCustomer ? 1 : 0,
                    c.CustomerId, c.Active ? 1 : 0, (c.Note ?? "").Trim(), c.Id);
            }
            // The audit text shows a UsesLeft of 0 as "no limit".
            Stock.Audit(db, "COUPON SAVED", "COUPON", c.Id,
                $"{c.Code}: {c.Percent}% off, min {c.MinBill:0.##}, uses {(c.UsesLeft==0 ? "no limit" : c.UsesLeft.ToString(Inv))}");
            return c.Id;
        });
    }

    /// <summary>Is a coupon usable for this bill today? null when yes; otherwise why not.</summary>
    public static string? WhyNot(Coupon? c, decimal billAmount, int customerId, DateTime at)
    {
        // The checks run in this order and the first that fails gives the message, so a
        // switched-off expired coupon reports "switched off". Dates compare by day only; a MinBill
        // of 0 means no minimum; a CustomerId of 0 means any customer.
        if (c==null) return "No such coupon code.";
        if (!c.Active) return "The coupon " + c.Code + " is switched off.";
        if (c.From!=null && at.Date<c.From.Value.Date) return $"The coupon {c.Code} starts on {c.From:dd/MM/yyyy}.";
        if (c.To!=null && at.Date>c.To.Value.Date) return $"The coupon {c.Code} ended on {c.To:dd/MM/yyyy}.";
        // Example: MinBill 500 with a bill of 450 fails here, and a bill of exactly 500 passes.
        if (c.MinBill>0 && billAmount<c.MinBill) return $"The coupon {c.Code} needs a bill of at least Rs {c.MinBill:0.##}.";
        if (c.CustomerId!=0 && c.CustomerId!=customerId)
            return "The coupon " + c.Code + " is for one customer only: enter that customer's mobile on the bill.";
        if (c.OncePerCustomer && customerId==0)
            return "The coupon " + c.Code + " is once per customer: enter the customer's mobile on the bill.";
        // This check needs a known customer, so the check above must come first; the count is read
        // outside any transaction, so Use guards the limited uses again.
        if (c.OncePerCustomer && Db.Int(Db.ReadScalar(
            "SELECT COUNT(*) FROM tblCouponUse WHERE CouponID=? AND CustomerID=?", c.Id, customerId))>0)
            return "This customer has already used " + c.Code + ".";
        // A negative UsesLeft is the used-up mark that Use sets; 0 is unlimited and passes.
        if (c.UsesLeft<0) return "The coupon " + c.Code + " has been used up.";
        return null;
    }

    /// <summary>Counts a coupon off. Called inside the billing transaction.</summary>
    public static void Use(OleDbConnection con, OleDbTransaction tran, int tranId, string code, int customerId, decimal discount)
    {
        // Uses the caller's connection and transaction so the coupon count and the use row commit
        // or roll back together with the bill; an exception here reaches the billing code.
        if (!Available || string.IsNullOrWhiteSpace(code)) return;
        var ad = new OleDbCommand("SELECT ID, UsesLeft FROM tblCoupon WHERE UCASE(Code)=?", con, tran);
        ad.Parameters.AddWithValue("p0", code.Trim().ToUpperInvariant());
        var dt = new DataTable(); new OleDbDataAdapter(ad).Fill(dt);
        if (dt.Rows.Count==0) throw new InventoryException("No such coupon code.");
        int id = Db.Int(dt.Rows[0]["ID"]), left = Db.Int(dt.Rows[0]["UsesLeft"]);
        // Unlimited coupons (UsesLeft 0) skip the count and only get a use row.
        if (left>0)
        {
            // Guarded update so two bills right after cannot both take the last use
            var seen = new OleDbCommand("UPDATE tblCoupon SET UsesLeft=UsesLeft-1 WHERE ID=? AND UsesLeft>0", con, tran);
            seen.Parameters.AddWithValue("p0", id);
            // No row changed means another bill took the last use after the SELECT above.
            if (seen.ExecuteNonQuery()==0) throw new InventoryException("The coupon " + code + " has just been used up.");
            // After the decrement a last use leaves 0, which would read as "no limit", so it
            // becomes -1 (used up). Example: 1 → 0 → -1, while 3 → 2 stays as it is.
            if (left==1)
            {
                var off = new OleDbCommand("UPDATE tblCoupon SET UsesLeft=-1 WHERE ID=? AND UsesLeft=0", con, tran);
                off.Parameters.AddWithValue("p0", id); off.ExecuteNonQuery();
            }
        }
        // One tblCouponUse row per bill; WhyNot's once-per-customer check and CouponReport both
        // read these rows.
        var use = new OleDbCommand("INSERT INTO tblCouponUse (CouponID, TranID, CustomerID, Discount, UsedAt, UserName) VALUES (?, ?, ?, ?, ?, ?)", con, tran);
        use.Parameters.AddWithValue("p0", id); use.Parameters.AddWithValue("p1", tranId);
        use.Parameters.AddWithValue("p2", customerId); use.Parameters.AddWithValue("p3", (double)discount);
        use.Parameters.AddWithValue("p4", DateTime.Now); use.Parameters.AddWithValue("p5", ClsUtility.UserName ?? "");
        use.ExecuteNonQuery();
    }

    /// <summary>
    /// The range covers whole days: from.Date inclusive up to midnight after to.Date, exclusive.
    /// The INNER JOIN lists only coupons used in that range.
    /// </summary>
    public static Report CouponReport(DateTime from, DateTime to)
    {
        Need();
        var r = new Report { Title = "COUPONS AND OFFERS" };
        var t = Db.Read(@"SELECT C.Code AS [Coupon], C.PercentOff AS [% off], C.[Note], COUNT(U.ID) AS [Bills],
SUM(U.Discount) AS [Discount given] FROM tblCoupon C INNER JOIN tblCouponUse U ON U.CouponID=C.ID
WHERE U.UsedAt>=? AND U.UsedAt<? GROUP BY C.Code, C.PercentOff, C.[Note] ORDER BY C.Code",
            from.Date, to.Date.AddDays(1));
        // The totals are summed over the grouped rows, so they equal the sums of the table's
        // columns.
        r.Add("Bills with a coupon", t.Rows.Cast<DataRow>().Sum(x => Db.Int(x["Bills"])).ToString(Inv));
        r.Add("Discount given", t.Rows.Cast<DataRow>().Sum(x => Db.Dec(x["Discount given"])));
        r.Tables.Add(("Coupons used", t));
        return r;
    }

    // ===================================== customer dates =====================================

    public static void SetOccasions(int customerId, DateTime? birthday, DateTime? anniversary)
    {
        Need();
        Db.Run(db =>
        {
            // Exec returns the affected-row count; 0 means no tblClient row has that ID. A null
            // date clears the stored date.
            if (db.Exec("UPDATE tblClient SET Birthday=?, Anniversary=? WHERE ID=?",
                    birthday==null ? DBNull.Value : birthday.Value.Date,
                    anniversary==null ? DBNull.Value : anniversary.Value.Date, customerId)==0)
                throw new InventoryException("That customer does not exist.");
            Stock.Audit(db, "CUSTOMER DATES", "CUSTOMER", customerId, $"birthday {birthday:dd/MM}, anniversary {anniversary:dd/MM}");
        });
    }

    /// <summary>
    /// Returns each birthday or anniversary whose next yearly date falls within days of today,
    /// nearest first and then by name; one customer can appear twice. A days of 0 gives only
    /// today's occasions.
    /// </summary>
    public static List<Occasion> Upcoming(int days, DateTime? today=null)
    {
        if (!Available) return new();
        var start = (today ?? DateTime.Today).Date;
        var list = new List<Occasion>();
        foreach (DataRow r in Db.Read("SELECT ID, MainName, ContactMobile, Birthday, Anniversary FROM tblClient WHERE Birthday IS NOT NULL OR Anniversary IS NOT NULL").Rows)
        {
            foreach (var (kind, val) in new[] { ("Birthday", r["Birthday"]), ("Anniversary", r["Anniversary"]) })
            {
                if (val is not DateTime d) continue;
                // The stored year is ignored; a date already past this year rolls to next year.
                // Example: a birthday three days before today gets inDays of about 362, while one
                // two days ahead gets 2.
                var next = SafeDate(start.Year, d.Month, d.Day);
                if (next < start) next = SafeDate(start.Year + 1, d.Month, d.Day);
                int inDays = (int)(next - start).TotalDays;
                if (inDays <= days)
                    list.Add(new Occasion(Db.Int(r["ID"]), Db.Str(r["MainName"]), Db.Str(r["ContactMobile"]), kind, next, inDays));
            }
        }
        return list.OrderBy(o => o.InDays).ThenBy(o => o.Name).ToList();
    }

    /// <summary>
    /// Clamps the day to the month's length, so a 29 February date becomes 28 February in a year
    /// that is not a leap year.
    /// </summary>
    private static DateTime SafeDate(int y, int m, int d) =>
        new(y, m, Math.Min(d, DateTime.DaysInMonth(y, m)));

    /// <summary>
    /// Make a personal one-time coupon for the customer's birthday / anniversary and
    /// queue the greeting. Returns the codes made. A customer who already has the
    /// coupon for that occasion is skipped, so nothing is made twice.
    /// </summary>
    public static List<string> MakeOccasionCoupons(int days, int percent, DateTime? today=null)
    {
        // SaveCoupon checks the administrator again, but this check also stops
        // Sales.ApprovedThisAction from letting a non-administrator run it.
        Need();
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can make offers.");
        var made = new List<string>();
        foreach (var o in Upcoming(days, today))
        {
            // Code is BDAY or ANNI, then the customer ID, then the two-digit year of the occasion,
            // so each customer gets at most one such coupon per occasion per year, and the Find
            // below skips ones already made.
            string code = (o.Kind == "Birthday" ? "BDAY" : "ANNI") + o.CustomerId.ToString(Inv) + o.Date.ToString("yy", Inv);
            if (Find(code) != null) continue;          // already made this one
            // One use, only for this customer, valid from seven days before to seven days after
            // the occasion date.
            SaveCoupon(new Coupon
            {
                Code = code, Percent = percent, UsesLeft = 1,
                CustomerId = o.CustomerId, From = o.Date.AddDays(-7), To = o.Date.AddDays(7),
                Note = $"ONE-TIME {o.Kind} {o.Date:dd/MM}"
            });
            string who = o.Name, mob = o.Mobile, kind = o.Kind == "Birthday" ? "BIRTHDAY" : "ANNIVERSARY";
            // Admins may store their own template under MsgBirthday or MsgAnniversary; the
            // placeholders in braces are replaced by Fill.
            string text = Fill(Setting(o.Kind == "Birthday" ? "MsgBirthday" : "MsgAnniversary",
                o.Kind == "Birthday"
                    ? "Happy birthday {Name}! Enjoy {Percent}% off at {Restaurant} with code {Code} (valid till {Till})."
                    : "Happy anniversary {Name}! Celebrate with {Percent}% off at {Restaurant} with code {Code} (valid till {Till})."),
                new Dictionary<string, string> { ["Name"] = who, ["Percent"] = percent.ToString(Inv), ["Code"] = code,
                    ["Till"] = o.Date.AddDays(7).ToString("dd/MM/yyyy"), ["Restaurant"] = RestaurantName() });
            // Queue does nothing for a mobile that Msisdn rejects, but the coupon above is still
            // kept and its code still returned.
            Queue(mob, kind, text, 0);
            made.Add(code);
        }
        return made;
    }

    // ===================================== messages =====================================

    public static string Provider => Setting("MsgProvider", "NONE");
    /// <summary>
    /// For SMS the stored URL must hold both placeholders; for WhatsApp the phone ID and the token
    /// must be set. Any other provider value, NONE included, is not configured.
    /// </summary>
    public static bool Configured => Provider == "SMS"
        ? Setting("MsgSmsUrl", "").Contains("{mobile}") && Setting("MsgSmsUrl", "").Contains("{text}")
        : Provider == "WHATSAPP" && Setting("MsgWaPhoneId", "") != "" && Setting("MsgWaToken", "") != "";
    public static string BillTemplate => Setting("MsgBill", "Thank you for dining at {Restaurant}! Bill {BillNo}: Rs {Amount}. Tell us how it was: {Feedback}");
    public static bool BillMessages => Setting("MsgBillOn", "0") == "1";

    public static void SaveProvider(string provider, string smsUrl, string waPhoneId, string waToken,
        bool billOn, string billTemplate, string feedbackLink)
    {
        // Checks everything before writing, so a rejected call changes no setting.
        Need(); if (!Users.IsAdmin) throw new InventoryException("Only the administrator can set up messages.");
        if (provider != "NONE" && provider != "SMS" && provider != "WHATSAPP")
            throw new InventoryException("Choose the provider.");
        if (provider == "SMS" && (!(smsUrl ?? "").Contains("{mobile}") || !(smsUrl ?? "").Contains("{text}")
                || !(smsUrl ?? "").StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            throw new InventoryException("The SMS gateway address must start with https:// and contain {mobile} and {text} (from your SMS provider).");
        if (provider == "WHATSAPP" && string.IsNullOrWhiteSpace(waPhoneId))
            throw new InventoryException("Give the WhatsApp phone number ID (from Meta's WhatsApp Cloud API).");
        // A blank token is allowed when one is already stored, and the SaveSetting below then
        // keeps the old token.
        if (provider == "WHATSAPP" && string.IsNullOrWhiteSpace(waToken) && Setting("MsgWaToken", "")=="")
            throw new InventoryException("Give the WhatsApp access token.");
        Db.Run(db =>
        {
            SaveSetting(db, "MsgProvider", provider);
            // The SMS URL and WhatsApp ID are saved even when another provider is chosen, so
            // switching back keeps them.
            SaveSetting(db, "MsgSmsUrl", (smsUrl ?? "").Trim());
            SaveSetting(db, "MsgWaPhoneId", (waPhoneId ?? "").Trim());
            if (!string.IsNullOrWhiteSpace(waToken)) SaveSetting(db, "MsgWaToken", waToken.Trim());
            SaveSetting(db, "MsgBillOn", billOn ? "1" : "0");
            SaveSetting(db, "MsgBill", (billTemplate ?? "").Trim());
            SaveSetting(db, "MsgFeedback", (feedbackLink ?? "").Trim());
            Stock.Audit(db, "MESSAGES SET UP", "SETTING", 0, "provider " + provider + ", bill message " + (billOn ? "on" : "off"));
        });
    }

    private static string RestaurantName()
    {
        // Takes the first company row; no row or an error gives an empty name.
        try { return Db.Str(Db.ReadScalar("SELECT TOP 1 CompanyName FROM tblCompanyInfo")); }
        catch { return ""; }
    }

    /// <summary>
    /// Plain text replacement of {Key} for each given key; placeholders with no matching key stay
    /// in the text, and a null value becomes empty.
    /// </summary>
    private static string Fill(string template, IDictionary<string, string> values)
    {
        string s = template ?? "";
        foreach (var kv in values) s = s.Replace("{" + kv.Key + "}", kv.Value ?? "");
        return s;
    }

    /// <summary>The 12-digit number for India; '' when it is not a usable mobile.</summary>
    public static string Msisdn(string mobile)
    {
        // Keeps digits only; a 12-digit number starting 91 is cut to its last 10 digits, and 10
        // digits starting 6 to 9 get 91 in front. A leading 0 or any other length gives "".
        string d = new string((mobile ?? "").Where(char.IsDigit).ToArray());
        if (d.Length == 12 && d.StartsWith("91")) d = d.Substring(2);
        return d.Length == 10 && "6789".Contains(d[0]) ? "91" + d : "";
    }

    /// <summary>
    /// Returns the new outbox ID, or 0 when nothing was queued. The stored mobile is the normalised
    /// 12-digit form, and the status is fixed by whether a provider is set up at queue time;
    /// Requeue can revive NOT CONFIGURED rows later.
    /// </summary>
    public static int Queue(string mobile, string kind, string text, int tranId)
    {
        if (!Available || Msisdn(mobile) == "") return 0;
        return Db.Run(db =>
        {
            db.Exec("INSERT INTO tblMessageOutbox (Kind, Mobile, [Text], Status, TranID, CreatedAt) VALUES (?, ?, ?, ?, ?, ?)",
                kind, Msisdn(mobile), text, Configured ? "QUEUED" : "NOT CONFIGURED", tranId, DateTime.Now);
            return db.LastId();
        });
    }

    /// <summary>Called after a bill is taken: queues the bill message when switched on.</summary>
    public static void AfterBills(IEnumerable<int> tranIds)
    {
        try
        {
            // Bill messages are off unless MsgBillOn is "1".
            if (!Available || !BillMessages) return;
            foreach (int id in tranIds)
            {
                var bill = Db.Read("SELECT BillNo, GrandTotal, customer_no FROM tblTranMaster WHERE ID=?", id)
                    .Rows.Cast<DataRow>().FirstOrDefault();
                // Bills that are missing or have no usable mobile are skipped without a message.
                if (bill == null || Msisdn(Db.Str(bill["customer_no"])) == "") continue;
                var text = Fill(BillTemplate, new Dictionary<string, string>
                {
                    ["Restaurant"] = RestaurantName(),
                    ["BillNo"] = Db.Str(bill["BillNo"]),
                    ["Amount"] = Db.Dec(bill["GrandTotal"]).ToString("0.00", Inv),
                    ["Feedback"] = Setting("MsgFeedback", "")
                });
                // The bill ID goes in as TranID, which links the message to its bill.
                Queue(Db.Str(bill["customer_no"]), "BILL", text, id);
            }
            // Try to send straight away, in the background, only when a provider is wired up
            if (Configured) System.Threading.Tasks.Task.Run(() => { try { SendQueued(); } catch { } });
        }
        catch { /* queueing a message must never stop the bill */ }
    }

    /// <summary>Handler for the HTTP client; null means a real HttpClient.</summary>
    internal static HttpMessageHandler? HandlerOverride { get; set; }

    /// <summary>Lets only one send run read and send the queued rows at a time.</summary>
    private static readonly object SendGate = new();

    /// <summary>Sends the queued messages.</summary>
    public static int SendQueued(int max=50)
    {
        // The lock keeps two runs, such as a background send from AfterBills and a manual one,
        // from reading the same QUEUED rows and sending them twice. Need and Configured are
        // checked inside it.
        lock (SendGate)
        {
            Need();
            if (!Configured) return 0;
            // max is clamped to at least 1; rows go oldest first.
            var rows = Db.Read($"SELECT TOP {Math.Max(1, max)} ID, Mobile, [Text] FROM tblMessageOutbox WHERE Status='QUEUED' ORDER BY ID").Rows.Cast<DataRow>().ToList();
            int sent = 0;
            // With an override handler, false keeps the client from disposing it, so the same
            // handler can serve later runs. Each request has a 15-second timeout.
            using var http = HandlerOverride != null
                ? new HttpClient(HandlerOverride, false) { Timeout = TimeSpan.FromSeconds(15) }
                : new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            foreach (var r in rows)
            {
                string status, error = "";
                try
                {
                    HttpResponseMessage resp;
                    if (Provider == "SMS")
                    {
                        // The mobile and text are URL-escaped before going into the stored gateway
                        // URL template, then sent as a GET.
                        var url = Setting("MsgSmsUrl", "")
                            .Replace("{mobile}", Uri.EscapeDataString(Db.Str(r["Mobile"])))
                            .Replace("{text}", Uri.EscapeDataString(Db.Str(r["Text"])));
                        // Blocking wait; the whole run is synchronous and runs under the lock.
                        resp = http.GetAsync(url).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // WhatsApp sends a JSON text message by POST to the stored phone number
                        // ID, with the stored token as a Bearer header.
                        var body = JsonSerializer.Serialize(
                            new { messaging_product = "whatsapp", to = Db.Str(r["Mobile"]), type = "text", text = new { body = Db.Str(r["Text"]) } });
                        var msg = new HttpRequestMessage(HttpMethod.Post,
                            "https://graph.facebook.com/v19.0/" + Uri.EscapeDataString(Setting("MsgWaPhoneId", "")) + "/messages")
                        { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                        msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Setting("MsgWaToken", ""));
                        resp = http.SendAsync(msg).GetAwaiter().GetResult();
                    }
                    // Any non-2xx status is FAILED with its code and reason; a thrown error, such
                    // as a timeout, is FAILED with its message cut to 200 characters.
                    if (resp.IsSuccessStatusCode) { status = "SENT"; sent++; }
                    else { status = "FAILED"; error = $"{(int)resp.StatusCode} {resp.ReasonPhrase}"; }
                }
                catch (Exception ex)
                {
                    status = "FAILED";
                    error = ex.Message.Length > 200 ? ex.Message.Substring(0, 200) : ex.Message;
                }
                // Each row is updated on its own straight after its attempt, so a crash mid-run
                // leaves the rows already sent marked SENT. SentAt is set on failure as well, and
                // Attempts counts every try.
                Db.Run(db => db.Exec("UPDATE tblMessageOutbox SET Status=?, SentAt=?, [Error]=?, Attempts=Attempts+1 WHERE ID=?",
                    status, DateTime.Now, error, Db.Int(r["ID"])));
            }
            // Counts only the SENT rows, not the attempts.
            return sent;
        }
    }

    /// <summary>Puts the failed and the not-yet-set-up ones back to QUEUED, for a button.</summary>
    public static int Requeue()
    {
        Need();
        if (!Configured) throw new InventoryException("Set up a message provider first.");
        // Returns how many rows went back to QUEUED; a later SendQueued run sends them.
        return Db.Run(db => db.Exec("UPDATE tblMessageOutbox SET Status='QUEUED' WHERE Status IN ('NOT CONFIGURED','FAILED')"));
    }

    /// <summary>
    /// Newest messages first, with friendlier column names for display; an empty table before the
    /// schema update.
    /// </summary>
    public static DataTable Outbox(int max=200) => Available
        ? Db.Read($"SELECT TOP {max} ID, CreatedAt AS [Made], Kind, Mobile, Status, SentAt AS [Sent], [Error], [Text] FROM tblMessageOutbox ORDER BY ID DESC")
        : new DataTable();
}

/// <summary>A report on screen, in the printer and on disk.</summary>
public sealed class Report
{
    public string Title { get; set; } = "";
    public List<(string Label, string Value)> Summary { get; } = new();
    public List<(string Title, DataTable Table)> Tables { get; } = new();
    /// <summary>Bar chart data: (label, value).</summary>
    public List<(string Label, decimal Value)> Chart { get; } = new();

    /// <summary>
    /// Decimal values are formatted through Stock.Money; text values are stored as they are.
    /// </summary>
    public void Add(string label, decimal value) => Summary.Add((label, Stock.Money(value)));
    public void Add(string label, string value) => Summary.Add((label, value));

    /// <summary>
    /// CSV layout: the title line, then one label,value line per summary item, then for each table
    /// a blank line, its title, a header row and its data rows. Chart data is not written.
    /// </summary>
    public string ToCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine(CsvField(Title));
        foreach (var (l, v) in Summary) sb.AppendLine(CsvField(l) + "," + CsvField(v));
        foreach (var (title, t) in Tables)
        {
            sb.AppendLine().AppendLine(CsvField(title));
            sb.AppendLine(string.Join(",", t.Columns.Cast<DataColumn>().Select(col => CsvField(col.ColumnName))));
            foreach (DataRow r in t.Rows)
                sb.AppendLine(string.Join(",", r.ItemArray.Select(v =>
                    v is DateTime d ? d.ToString("dd/MM/yyyy") : CsvField(v))));
        }
        return sb.ToString();
    }

    internal static string CsvField(object? v)
    {
        // Formats with the invariant culture, so a decimal stays 12.5 whatever the machine's
        // locale; null becomes "".
        string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        // Fields holding a comma, quote or newline are wrapped in quotes with inner quotes
        // doubled: a"b becomes "a""b".
        return s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
