/*
 * Immutable positional record; with nullable annotations disabled, its string members may be null
 * without warnings.
 */
#nullable disable
namespace TORRAVIO.Inventory
{
    /// <summary>
    /// Equality compares all eleven values, so rows match only when every field matches.
    /// </summary>
    public sealed record RefundPartRow(int Id, int ReturnId, int TranId, string BillNo, string Mode,
        decimal Amount, string Reference, string Status, string Error, int Attempts, System.DateTime CreatedAt);
}
