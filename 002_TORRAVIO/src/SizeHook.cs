using System.Windows;

using TORRAVIO.Inventory;

namespace TORRAVIO;

/// <summary>
/// Called when a product tile is tapped. Returns the item to bill: the product itself when
/// it has no sizes, its only size when it has one, or the size the cashier picks.
/// </summary>
public static class SizeHook
{
    public static int OnTap(Window owner, int itemId)
    {
        List<SizeItem> sizes;
        try
        {
            if (!Variants.Available)
            {
                return itemId;
            }
            // Any failure here, even a lost connection, leaves the tile billing the product itself
            // rather than blocking the sale.
            sizes = Variants.Offered(itemId);
        }
        catch
        {
            return itemId;          // Sizes unavailable: the tile keeps its old behavior.
        }
        if (sizes.Count == 0)
        {
            return itemId;
        }
        // A single size is billed without asking.
        if (sizes.Count == 1)
        {
            return sizes[0].ItemId;
        }
        string name = Db.Str(Db.ReadScalar("SELECT ItemName FROM tblItem WHERE ID=?", itemId));
        var picker = new SizePickWindow(name, sizes) { Owner = owner };
        // 0 means the cashier cancelled and nothing is billed.
        return picker.ShowDialog() == DialogResult.OK ? picker.Chosen : 0;
    }
}
