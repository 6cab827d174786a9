/*
 * Runs a started service on a fresh database as a shared test fixture and writes orders and bills
 * straight into its tables, the way the sale screens write them. The constructor seeds a table, a
 * waiter, a group and two dishes. Kot opens an order on the table. TableBill reads that order back
 * through SplitBills.Order and bills it, while CounterBill builds its lines from item rates. Both
 * hand their detail rows to Save, which writes the master, payments and loyalty in one OleDb
 * transaction and then checks that the stock sync reports no errors. GatewayClient is configured
 * statically, so each user of the fixture calls Use first.
 */
using Restaurant.Service.Tests;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

/// <summary>
/// The service on a new database, signed in as admin, with a table, a waiter and two dishes whose
/// own taxes are GST 5 % and GST 18 %. Bills are written with the rows the sale screens write and
/// the client's own number, payment, loyalty and posting code.
/// </summary>
public sealed class Shop : ServiceJobTests, IDisposable
{
    public ServiceHost Host { get; }
    public int Table { get; }
    public int Waiter { get; }
    public int Paneer { get; }
    public int Cola { get; }

    public Shop()
    {
        Host = Start();
        Use();
        // The sign-in must succeed because ClsUtility.LoginAutoID is written into every master row
        // by Kot and Save.
        Assert.True(new ClsUtility().Verifyuser("admin", "admin"));
        Db.Run(db =>
        {
            db.Exec("INSERT INTO tblTableName (TableName, Status, Visibility) VALUES (?, 0, 1)", "T1");
            db.Exec("INSERT INTO tblWaiter (WaiterName) VALUES (?)", "Ramesh");
            db.Exec("INSERT INTO tblGroup (GroupName, Visibility) VALUES (?, 1)", "Main");
        });
        // The inserts return no keys, so the IDs are read back by their unique seeded names.
        Table = Db.Int(Db.ReadScalar("SELECT ID FROM tblTableName WHERE TableName=?", "T1"));
        Waiter = Db.Int(Db.ReadScalar("SELECT ID FROM tblWaiter WHERE WaiterName=?", "Ramesh"));
        // Paneer at 200 with 2.5 % CGST and 2.5 % SGST is GST 5 %, and Cola at 50 with 9 % + 9 %
        // is GST 18 %.
        Paneer = Dish("Paneer Tikka", 200m, 2.5m);
        Cola = Dish("Cola", 50m, 9m);
    }

    /// <summary>Points the client at this service (each test class's constructor calls it).</summary>
    public void Use()
    {
        // The client signs its calls with the key found in the host's Keys folder.
        Environment.SetEnvironmentVariable("Gateway__KeyFolder", Path.Combine(Host.Folder, "Keys"));
        GatewayClient.Reconfigure(new ClientSettings { Server = "127.0.0.1", Port = Host.Port });
    }

    /// <summary>A dish of the Main group with CGST and SGST of the given rate each as its own tax list.</summary>
    public int Dish(string name, decimal rate, decimal halfGst)
    {
        // Needs the Main group that the constructor inserts before calling Dish.
        int group = Db.Int(Db.ReadScalar("SELECT ID FROM tblGroup WHERE GroupName=?", "Main"));
        Db.Run(db => db.Exec("INSERT INTO tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode, RawMaterial) VALUES (?, ?, 0, ?, 0, 0, 1, '', 0)",
            group, name, rate));
        int id = Db.Int(Db.ReadScalar("SELECT ID FROM tblItem WHERE ItemName=?", name));
        // Expects tblGSTTax to hold rows named CGST and SGST, and looks up their IDs by name.
        int Tax(string n) => Db.Int(Db.ReadScalar("SELECT ID FROM tblGSTTax WHERE TaxName=?", n));
        Taxes.SaveItemTaxes(id, [new TaxPart(Tax("CGST"), "CGST", halfGst, 0), new TaxPart(Tax("SGST"), "SGST", halfGst, 0)], 1);
        return id;
    }

    /// <summary>A KOT for the table as the KOT screen writes it: the item's own rates, the number from series 2.</summary>
    public int Kot(params (int Item, int Qty)[] lines)
    {
        // The number is reserved from series 2 outside the transaction below, so it is not claimed
        // the way Save claims it.
        string no = BillNumbers.Reserve(2).ToString();
        return Db.Run(db =>
        {
            // The new ID is one above the current maximum, because the insert supplies the ID
            // explicitly.
            int id = Db.Int(db.Scalar("SELECT MAX(ID) FROM tblTranMaster")) + 1;
            db.Exec("INSERT INTO tblTranMaster (ID, BillNo, BillDate, TableIDNo, TableStatus, WaiterID, SubTotal, GrandTotal, TranType, LoginAutoID, PaymentMode) VALUES (?, ?, ?, ?, 0, ?, 0, 0, 1, ?, '0')",
                id, no, DateTime.Today, Table, Waiter, ClsUtility.LoginAutoID);
            foreach (var (item, qty) in lines)
            {
                var tax = Taxes.For(item);
                // The amount is qty × rate, and each tax is amount × percent / 100. For example,
                // two colas give 100, with CGST 9 and SGST 9.
                decimal rate = Db.Dec(db.Scalar("SELECT Rate FROM tblItem WHERE ID=?", item)), amount = qty * rate;
                db.Exec("INSERT INTO tblTranDetail (TranId, ItemID, Qty, Rate, DiscountPer, DiscountAmount, Amount, KotNo, CGSTPer, CGSTAmt, SGSTPer, SGSTAmt, IGSTPer, IGSTAmt, isbilled) VALUES (?, ?, ?, ?, 0, 0, ?, ?, ?, ?, ?, ?, 0, 0, 0)",
                    id, item, qty, rate, amount, no, tax.Cgst, amount * tax.Cgst / 100, tax.Sgst, amount * tax.Sgst / 100);
            }
            // Marks the table occupied, and TableBill frees it again.
            db.Exec("UPDATE tblTableName SET Status=1 WHERE ID=?", Table);
            return id;
        });
    }

    /// <summary>
    /// The table's open order billed whole, as the table screen saves it: the number claimed in
    /// the save, the lines' GST, the payment parts and the loyalty plan, then the bill posted.
    /// </summary>
    public int TableBill(IList<PayPart> pays, LoyaltyPlan? plan = null)
    {
        var order = SplitBills.Order(Table);
        var bill = new SplitBill { Loyalty = plan };
        foreach (var i in order) bill.Lines.Add(new SplitLine(i, i.Qty));
        // Uses series 1 when the only payment part has mode 0, and series 3 otherwise. Table bills
        // are tranType 3.
        return Save(3, pays.Count == 1 && pays[0].Mode == 0 ? 1 : 3, bill, pays, (con, tran, id, no) =>
        {
            foreach (var l in bill.Lines)
                Exec(con, tran, "INSERT INTO tblTranDetail (TranId, ItemID, Qty, Rate, DiscountPer, DiscountAmount, Amount, KotNo, KotID, CGSTPer, CGSTAmt, SGSTPer, SGSTAmt, IGSTPer, IGSTAmt, isbilled) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 1)",
                    id, l.Item.ItemId, l.Qty, l.Item.Rate, l.Item.DiscPer, l.Discount, l.Gross, l.Item.KotNo, l.Item.DetailId, l.Item.Cgst, l.CgstAmt, l.Item.Sgst, l.SgstAmt, l.Item.Vat, l.VatAmt);
            // The KOT lines are marked billed once the bill's own lines are written.
            foreach (var i in order) Exec(con, tran, "UPDATE tblTranDetail SET isbilled=1 WHERE ID=?", i.DetailId);
            // Each KOT master is closed once, even when it carries several lines.
            foreach (int kot in order.Select(i => i.KotTranId).Distinct()) Exec(con, tran, "UPDATE tblTranMaster SET TableStatus=1 WHERE ID=?", kot);
            Exec(con, tran, "UPDATE tblTableName SET Status=0 WHERE ID=?", Table);
        });
    }

    /// <summary>A counter bill of the given dishes (tax on top of the rate), as the counter screen saves it.</summary>
    public int CounterBill(IList<PayPart> pays, LoyaltyPlan? plan, params (int Item, int Qty)[] lines)
    {
        var bill = new SplitBill { Loyalty = plan };
        foreach (var (item, qty) in lines)
        {
            var tax = Taxes.For(item);
            bill.Lines.Add(new SplitLine(new SplitItem { ItemId = item, Qty = qty, Rate = (double)Db.Dec(Db.ReadScalar("SELECT Rate FROM tblItem WHERE ID=?", item)),
                Cgst = (double)tax.Cgst, Sgst = (double)tax.Sgst }, qty));
        }
        // Counter bills are tranType 2 and take their number from series 2, the same series Kot
        // reserves from.
        return Save(2, 2, bill, pays, (con, tran, id, no) =>
        {
            // Counter lines carry one GST column with the combined rate, for example 2.5 + 2.5 = 5
            // for Paneer, and Amount holds the line total.
            foreach (var l in bill.Lines)
                Exec(con, tran, "INSERT INTO tblTranDetail (TranId, ItemID, Qty, Rate, DiscountPer, DiscountAmount, TaxName, TaxPer, TaxAmount, ServiceCharges, Amount) VALUES (?, ?, ?, ?, 0, 0, 'GST', ?, ?, 0, ?)",
                    id, l.Item.ItemId, l.Qty, l.Item.Rate, l.Item.Cgst + l.Item.Sgst, l.CgstAmt + l.SgstAmt, l.Total);
        });
    }

    int Save(int tranType, int series, SplitBill bill, IList<PayPart> pays, Action<OleDbConnection, OleDbTransaction, int, string> lines)
    {
        decimal grand = bill.Payable;
        // PaymentMode is the mode of the single non-zero part, or "5" when several parts are
        // non-zero. For example, [PayPart(0, 420)] stores "0".
        string pay = pays.Count(p => p.Amount != 0) == 1 ? pays.First(p => p.Amount != 0).Mode.ToString() : "5";
        var con = new OleDbConnection(); con.Open();
        var tran = con.BeginTransaction();
        int id;
        try
        {
            // The maximum is read inside the transaction, so the ID matches the rows this
            // transaction can see.
            id = Db.Int(new OleDbCommand("SELECT MAX(ID) FROM tblTranMaster", con, tran).ExecuteScalar() is object m and not DBNull ? m : null) + 1;
            // The bill number is claimed on the same connection and transaction, so a rollback
            // also gives it back.
            string no = BillNumbers.Claim(con, tran, series);
            var customer = bill.Loyalty?.Primary;
            // Only table bills (tranType 3) store the table and waiter, while counter bills store
            // 0 for both.
            Exec(con, tran, "INSERT INTO tblTranMaster (ID, BillNo, BillDate, TableIDNo, TableStatus, WaiterID, SubTotal, GrandTotal, TranType, LoginAutoID, PaymentMode, PointsApplied, disper, disamt, pointamt, customer_name, customer_no, serv, CustomerID) VALUES (?, ?, ?, ?, 1, ?, ?, ?, ?, ?, ?, ?, 0, 0, ?, ?, ?, 0, ?)",
                id, no, DateTime.Today, tranType == 3 ? Table : 0, tranType == 3 ? Waiter : 0, (double)bill.BeforeTax, (double)grand, tranType, ClsUtility.LoginAutoID, pay,
                (int)(bill.Loyalty?.PointsUsed ?? 0), (double)bill.PointsValue, customer?.Name ?? "", customer?.Mobile ?? "", customer?.CustomerId ?? 0);
            // The caller's detail rows are written here because they need the new master ID and
            // bill number.
            lines(con, tran, id, no);
            // The series counter is advanced inside the transaction, so a failed save leaves the
            // counter unchanged.
            Exec(con, tran, "UPDATE tblBillNo SET BillNo=BillNo+1 WHERE Type=?", series);
            Sales.SavePayments(con, tran, id, no, pays, 0, 0);
            Loyalty.SavePlan(con, tran, id, no, 0, bill.Loyalty);
            tran.Commit();
        }
        catch { tran.Rollback(); throw; }
        finally { con.Close(); }
        // The stock sync runs after the commit, so it sees the finished bill, and any error it
        // reports fails the test.
        Assert.Empty(BillStock.Sync().Errors);
        return id;
    }

    static void Exec(OleDbConnection con, OleDbTransaction tran, string sql, params object[] args)
    {
        var cmd = new OleDbCommand(sql, con, tran);
        // OleDb binds parameters by position to the ? marks, so the names only need to differ.
        // Decimals are passed as doubles.
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("p" + i, args[i] is decimal d ? (double)d : args[i]);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Hides the base Dispose, stopping the host before the base cleanup runs.
    /// </summary>
    public new void Dispose()
    {
        Host.Dispose();
        base.Dispose();
    }
}
