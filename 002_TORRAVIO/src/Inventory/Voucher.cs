namespace TORRAVIO.Inventory;

/// <summary>One accounting voucher in the general journal: a set of debit and credit lines that must add up to nothing.</summary>
public sealed class Voucher
{
    public DateTime Date;
    public string Type = "";
    public string No = "";
    public string Party = "";
    public string Narration = "";
    public List<(string Ledger, decimal Dr, decimal Cr)> Lines = [];

    public decimal Dr => Lines.Sum(l => l.Dr);
    public decimal Cr => Lines.Sum(l => l.Cr);
    /// <summary>
    /// Compared at two decimals, so sums that differ only past the second place still balance.
    /// </summary>
    public bool Balanced => Sales.R2(Dr) == Sales.R2(Cr);

    /// <summary>Adds a line. Zero lines are dropped (no point keeping them in the journal). A negative debit is swapped to a credit of its absolute value, and a negative credit to a debit.</summary>
    public Voucher Add(string ledger, decimal dr, decimal cr)
    {
        // Rounding happens before the sign checks, so a value like -0.001 becomes 0 and the line
        // is dropped.
        dr = Sales.R2(dr); cr = Sales.R2(cr);
        // For example, Add("Cash", -50, 0) stores a credit of 50. A line with both values negative
        // ends as a net debit or credit.
        if (dr < 0) { cr -= dr; dr = 0; }
        if (cr < 0) { dr -= cr; cr = 0; }
        if (dr != 0 || cr != 0) Lines.Add((ledger, dr, cr));
        return this;
    }
}
