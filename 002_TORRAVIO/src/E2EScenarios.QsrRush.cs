using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Contracts = Restaurant.Contracts;

namespace TORRAVIO;

/// <summary>
/// Driven end-to-end scenarios. Reproduces the v2.1 user journey --
/// a rush of quick food sales -- through the REAL UI so a crash reproduces here,
/// not in the restaurant.
/// </summary>
internal static partial class E2EScenarios
{
    // ---- v2.1 rush -----------------------------------------------------
    public static async Task<(int Saved, string Msg)> QsrLaunchRushE2E(string[] items)
    {
        frmQsrSale sale = await E2E.Open<frmQsrSale>();
        await E2E.Idle(200);
        // The Food group is picked first so that panel5 holds the Food item tiles.
        await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(sale, "panel4"), "Food"), "QSR: group Food");
        foreach (string item in items)
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(sale, "panel5"), item), "QSR: " + item);
        // The silent-log count is taken before saving, so LastMsg can look at only what gets
        // logged from this point on; reading it after SaveCounter would skip messages raised
        // during the save.
        int logged = MessageBox.SilentLog.Count;
        return (await SaveCounter(sale), LastMsg(logged));
    }
}
