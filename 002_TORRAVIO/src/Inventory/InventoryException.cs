namespace TORRAVIO.Inventory;

/// <summary>A rule of the program was broken - the message is shown to the user as it is.</summary>
public class InventoryException : Exception
{
    /// <summary>
    /// The message reaches the user verbatim, so it must be readable.
    /// </summary>
    public InventoryException(string message) : base(message)
    {
    }
}
