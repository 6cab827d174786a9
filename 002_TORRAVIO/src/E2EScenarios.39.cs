using System.Data;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Inventory;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>The ID of the item of that name; 0 when there is none.</summary>
    internal static int ItemIdOf(string name) => Db.Int(Db.ReadScalar("select ID from tblItem where ItemName=?", name));

    /// <summary>Saves the sale on the counter screen and closes it; the ID of the counter bill saved, 0 when none was.</summary>
    internal static async Task<int> SaveCounter(frmQsrSale q)
    {
        int last = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        var save = E2E.C<Button>(q, "btnSave");
        await E2E.Do("QSR: Save", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)));
        await E2E.Idle(400);
        await E2E.CloseAll();
        return Db.Int(Db.ReadScalar("select max(ID) from tblTranMaster where TranType=2 and ID>?", last));
    }

    /// <summary>The combo components a bill took, by name with their quantities, e.g. "Coke Can 1, MacPuff 1".</summary>
    internal static string Composition(int tranId) => string.Join(", ", Db.Read(
        "select I.ItemName, sum(B.Qty) from tblBillCombo B, tblItem I where B.ComponentItemID=I.ID and B.TranID=? group by I.ItemName order by I.ItemName",
        tranId).Rows.Cast<DataRow>().Select(r => r[0] + " " + S(E2E.Num(r[1]))));

    /// <summary>Taps a combo tile and, when the combo asks its choices, makes them (or takes it as it comes) and presses OK.</summary>
    internal static async Task TapCombo(Panel tiles, string item, Action<ComboPickWindow> choose, string step, string snap)
    {
        var tile = Tile(tiles, item);
        // The picker opens inside the tile's click, so the tap is awaited only once it is answered.
        var tap = E2E.Do(step, () => tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, tile)));
        await E2E.Idle(500);
        var w = E2E.Win<ComboPickWindow>();
        if (w != null)
            await E2E.Do("COMBO: choices + OK", () => { choose?.Invoke(w); if (snap != null) E2E.Snap(w, snap); w.OkNow(); });
        await tap;
        await E2E.Idle(300);
    }

    /// <summary>
    /// The payment panel's mixed settlements that the 3.0 collections and refunds start from:
    /// invoice A (520: cash 100, UPI 300, card 20 and 100 on R's account) and invoice C (2,500:
    /// card 1,000, UPI 1,000 and 500 on R's account).
    /// </summary>
    private static async Task Qa30Payments()
    {
        var a = await PanelTable("P4", new[] { ("Burger", 1), ("Chowmein", 1), ("Chhole Bhature", 1) }, p =>
        {
            p.Fill("100", "300", "20", "");
            p.SetReference(4, "UPI-A-300", false);
            p.FillCredit("100");
            p.Customer(MobR, "");
        });
        _payA = a.tranId;
        var c = await PanelTable("P5", new[] { ("Thali", 10) }, p =>
        {
            p.Fill("", "1000", "1000", "");
            p.SetReference(4, "UPI-C-1000", false);
            p.FillCredit("500");
            p.Customer(MobR, "");
        });
        _payC = c.tranId;
        Sales.Sync();
        T("PAY30-A", "invoice A: 520 settled with cash 100, UPI 300, card 20 and 100 on account; 100 due",
            "520|100", S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_payA}"))) + "|" + S(Due(_payA)), a.message);
        T("PAY30-C", "invoice C: 2,500 settled with card 1,000, UPI 1,000 and 500 on account; 500 due",
            "2500|500", S(E2E.Num(E2E.Scalar($"select GrandTotal from tblTranMaster where ID={_payC}"))) + "|" + S(Due(_payC)), c.message);
    }
}
