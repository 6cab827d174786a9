/*
 * Runs settings jobs through the client's own static classes against a running service host,
 * signing in as admin before each test. The tests cover saving a payment method with a
 * duplicate-name check, and saving UPI details that then build a payment link.
 */
using Restaurant.Service.Tests;
using TORRAVIO.Data;
using TORRAVIO.Inventory;
using Xunit;

// GatewayClient is one per program: the client's tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORRAVIO.Tests;

/// <summary>The settings screens' jobs, through the client's own code and the running service.</summary>
public class SettingsTests : ServiceJobTests
{
    /// <summary>
    /// The variable maps to the Gateway:KeyFolder setting in .NET configuration, and the client is
    /// pointed at the host's port before signing in. The host is returned for the caller to
    /// dispose.
    /// </summary>
    ServiceHost SignedIn()
    {
        var host = Start();
        Environment.SetEnvironmentVariable("Gateway__KeyFolder", Path.Combine(host.Folder, "Keys"));
        GatewayClient.Reconfigure(new ClientSettings { Server = "127.0.0.1", Port = host.Port });
        Assert.True(new ClsUtility().Verifyuser("admin", "admin"));
        return host;
    }

    [Fact]
    public void The_administrator_adds_a_payment_method_and_a_second_of_the_same_name_is_refused()
    {
        using var host = SignedIn();

        // The mode text UPI is stored as pay mode 4, as the next checks show.
        int id = PaymentMethods.Save(new PaymentMethod(0, "PhonePe", "UPI", 0, true, true, 6));

        // The new method comes after the five existing ones, in line with its order value of 6.
        Assert.Equal("Cash,UPI,Card,Credit,Cheque,PhonePe", string.Join(",", PaymentMethods.All().Select(m => m.Name)));
        Assert.Equal((4, true), (PaymentMethods.Find(id)!.PayMode, PaymentMethods.Find(id)!.NeedsReference));
        // Names are compared without regard to case: the lower-case name is refused, even with
        // every other detail different.
        var twice = Assert.Throws<InventoryException>(() => PaymentMethods.Save(new PaymentMethod(0, "phonepe", "CARD", 1, false, true, 7)));
        Assert.Contains("already a payment method", twice.Message);
    }

    [Fact]
    public void UPI_details_are_saved_only_with_a_UPI_ID_and_a_payee_and_give_the_bill_link()
    {
        using var host = SignedIn();

        // The UPI ID is checked first and the payee name after it. Nothing is saved unless both
        // pass.
        Assert.Contains("is not a UPI ID", Assert.Throws<InventoryException>(() => UpiQr.Save("qa restaurant", "QA Restaurant", "PENDING")).Message);
        Assert.Contains("payee name", Assert.Throws<InventoryException>(() => UpiQr.Save("qa.restaurant@okicici", "", "PENDING")).Message);
        UpiQr.Save("qa.restaurant@okicici", "QA Restaurant", "ALL");

        Assert.Equal("ALL", UpiQr.OnBill);
        // The link puts the amount with two decimals, encodes spaces as %20, and adds a note made
        // of Bill and the given text.
        Assert.Equal("upi://pay?pa=qa.restaurant@okicici&pn=QA%20Restaurant&am=1.00&cu=INR&tn=Bill%20TEST", UpiQr.Link(1m, "TEST"));
    }
}
