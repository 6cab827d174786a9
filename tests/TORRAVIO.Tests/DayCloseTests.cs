using Restaurant.Service.Tests;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Xunit;

namespace TORRAVIO.Tests;

/// <summary>The day close as its window runs it, through the running service.</summary>
public class DayCloseTests : ServiceJobTests
{
    static ClsUtility SignedIn(ServiceHost host)
    {
        Environment.SetEnvironmentVariable("Gateway__KeyFolder", Path.Combine(host.Folder, "Keys"));
        GatewayClient.Reconfigure(new ClientSettings { Server = "127.0.0.1", Port = host.Port });
        var util = new ClsUtility();
        Assert.True(util.Verifyuser("admin", "admin"));
        return util;
    }

    static void Exec(ClsUtility util, string sql, params object[] values)
    {
        util.Init();
        var cmd = new OleDbCommand(sql, util.CON);
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
        cmd.ExecuteNonQuery();
        util.CON.Close();
    }

    [Fact]
    public void A_day_closes_once_with_the_counted_cash_against_the_cash_taken()
    {
        using var host = Start();
        var util = SignedIn(host);
        Exec(util, "INSERT INTO tblTranMaster (ID, BillNo, BillDate, TableIDNo, TableStatus, WaiterID, SubTotal, GrandTotal, TranType, LoginAutoID, PaymentMode) VALUES (1, ?, ?, 0, 0, 0, 200, 200, 2, 4, ?)", "1", DateTime.Today, "0");

        Reports.CloseDay(DateTime.Today, 50, 240, "counted at close");

        var closed = Reports.DayClose(DateTime.Today)!;
        Assert.Equal("1|200|200|-10", $"{closed["Bills"]}|{Convert.ToDecimal(closed["Total"]):0}|{Convert.ToDecimal(closed["Cash"]):0}|{Convert.ToDecimal(closed["Difference"]):0}");
        Assert.Contains("already closed", Assert.Throws<InventoryException>(() => Reports.CloseDay(DateTime.Today, 0, 240, "again")).Message);
    }
}
