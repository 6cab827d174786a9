using System.Collections.Generic;

namespace TORRAVIO.Inventory
{
    /// <summary>The till settings the payment screens read.</summary>
    public static class Setup
    {
        /// <summary>The active payment methods, in the order the till shows them.</summary>
        public static List<PaymentMethod> PaymentMethods() => Inventory.PaymentMethods.All(true);

        /// <summary>Whether the restaurant's UPI ID is set, so a bill can show its QR.</summary>
        public static bool UpiAppConnected() => UpiQr.Configured;
    }
}
