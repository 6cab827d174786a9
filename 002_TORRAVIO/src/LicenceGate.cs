/*
 * Before a billing screen opens, this asks the gateway for the licence status and returns whether
 * billing may go ahead. Whenever the answer is no, it shows the reason to the user over the owner
 * window.
 */
using System;
using System.Windows;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>Asks the service whether the licence allows billing before a billing screen opens.</summary>
    internal static class LicenceGate
    {
        public static bool AllowBilling(Window owner)
        {
            Restaurant.Contracts.LicenceStatus status;
            // Any failure of the call counts as a refusal, so billing stays shut instead of
            // opening with no known status.
            try
            {
                status = GatewayClient.Call(g => g.GetLicenceStatus());
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "The licence could not be checked, so billing is not available: " + ex.Message, "Licence");
                return false;
            }
            if (status.BillingAllowed) return true;
            // A null or blank message from the server falls back to a fixed text, so a refusal
            // never shows an empty box.
            MessageBox.Show(owner, (status.Message ?? "").Trim() == "" ? "The licence does not allow billing." : status.Message, "Licence");
            return false;
        }
    }
}
