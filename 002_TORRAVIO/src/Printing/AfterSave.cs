using System.Windows;
using TORRAVIO.Inventory;

namespace TORRAVIO.Printing;

/// <summary>
/// Prints receipts after bills are saved. Whatever happens here can never undo the save --
/// the bill is already in SQL. A failure is surfaced loudly and the operator may retry;
/// the bill stays saved either way.
/// </summary>
public static class AfterSave
{
    public static bool Enabled => PrinterStore.Available;

    /// <summary>Outcome of the most recent automatic print.</summary>
    public static PrintOutcome? Last { get; private set; }

    /// <summary>Prints the receipt of a just-saved bill.</summary>
    public static void Receipt(DependencyObject owner, int tranId)
        => Receipts(owner, new[] { tranId });

    /// <summary>Prints the receipts of bills saved together.</summary>
    public static void Receipts(DependencyObject owner, IEnumerable<int> tranIds)
    {
        // The full list goes to Reach before any printing, including ids that the loop below
        // skips.
        Reach.AfterBills(tranIds.ToList());
        // Ids of zero or less are never printed. tranIds is enumerated twice, so it should be a
        // stable sequence.
        foreach (var id in tranIds.Where(i => i > 0))
        {
            try
            {
                var result = PrintCenter.Receipt(id, false);
                // An order that did not print is the kind of failure that loses money, so the
                // operator is asked to print again, up to five times.
                for (var attempt = 0; !result.Ok && attempt < 5; attempt++)
                {
                    // The bill number is read again on each failed attempt, only for the message
                    // text.
                    var no = Db.Str(Db.ReadScalar("SELECT BillNo FROM tblTranMaster WHERE ID=?", id));
                    var ask = MessageBox.Show(owner,
                        "Bill " + no + " is SAVED.\n\nPrinting failed: " + result.Message +
                        "\n\nPrint it again now?", "Printing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (ask != DialogResult.Yes)
                    {
                        MessageBox.Show(owner, "Bill " + no + " stays saved. Print it later: " +
                            "SAVED BILLS (duplicate copy) or SETTINGS > PRINTERS > Print log > Print again.",
                            "Printing");
                        break;
                    }
                    result = PrintCenter.RetryReceipt(id);
                }
                // Only the final result is kept. With several bills, Last describes the last bill
                // that was handled.
                Last = result;
            }
            catch (Exception ex)
            {
                // The bill is saved; printing is a separate, recoverable step.
                Last = PrintOutcome.Failed(ex.Message);
                // Showing the message can itself fail, and that must not escape, because the save
                // has already happened.
                try { MessageBox.Show(owner, "The bill is saved, but it could not be printed: " + ex.Message, "Printing"); }
                catch { /* no UI -- the bill is saved */ }
            }
        }
    }
}
