using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using QRCoder;
using static QRCoder.QRCodeGenerator;

namespace TORRAVIO.Inventory;

/// <summary>Guest payments over UPI: the QR code a bill carries. The restaurant's UPI id, the payee name and when the bill
/// shows the QR are entered in SETTINGS > UPI (UpiVpa/UpiPayee/UpiQrOnBill in tblSettings).
///
/// The QR is the UPI standard link the banking apps understand - upi://pay?pa=&pn=&am=&cu=INR&tn=... - encoded as its own
/// image (QRCoder, error correction M, quiet zone). `Png` hands back the picture bytes, `Image` the same as an image source.</summary>
public static class UpiQr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One key out of tblSettings, or "" when it cannot be read.</summary>
    private static string Setting(string key)
    {
        // Any read failure gives "". Callers then see UPI as unconfigured, or fall back to their
        // default.
        try { return Db.Str(Db.ReadScalar("SELECT SettingValue FROM tblSettings WHERE SettingKey=?", key)); }
        catch { return ""; }
    }

    /// <summary>The restaurant's UPI id - "" until SETTINGS > UPI is filled.</summary>
    public static string Vpa => Setting("UpiVpa");

    /// <summary>The name the guest sees for the payment - "" when nothing is configured.</summary>
    public static string Payee => Setting("UpiPayee");

    /// <summary>When a bill carries the QR code: "PENDING" (only while it is still to be paid), "ALL" (every
    /// bill) or "OFF" (never).</summary>
    public static string OnBill
    {
        // An empty or missing setting means "PENDING".
        get { string v = Setting("UpiQrOnBill"); return v == "" ? "PENDING" : v; }
    }

    /// <summary>True when a usable UPI id is configured - "" and anything without an @ off.</summary>
    public static bool Configured => IsVpa(Vpa);

    /// <summary>True for `name@provider`, the shape of a UPI id - letters, digits, dot, dash and underscore each side
    /// of the @ (no slashes, no spaces).</summary>
    public static bool IsVpa(string v) => !string.IsNullOrWhiteSpace(v)
        && Regex.IsMatch(v.Trim(), @"^[A-Za-z0-9._\-]{2,256}@[A-Za-z][A-Za-z0-9.\-]{1,63}$");

    /// <summary>SETTINGS > UPI: the restaurant's UPI id, the name the guest sees, and when the bill shows the QR - admin only, audited.</summary>
    public static void Save(string vpa, string payee, string onBill)
    {
        if (!Users.IsAdmin) throw new InventoryException("Only the administrator can change the UPI details.");
        vpa = (vpa ?? "").Trim(); payee = (payee ?? "").Trim();
        // An empty UPI id is accepted and switches UPI off. A payee name is required only when an
        // id is given.
        if (vpa != "" && !IsVpa(vpa)) throw new InventoryException("\"" + vpa + "\" is not a UPI ID (for example restaurant@okhdfcbank).");
        if (vpa != "" && payee.Length == 0) throw new InventoryException("Type the payee name the guest sees (the restaurant's name).");
        if (payee.Length > 50) throw new InventoryException("The payee name has at most 50 characters.");
        if (onBill != "OFF" && onBill != "PENDING" && onBill != "ALL") throw new InventoryException("Choose when the bill carries the QR.");
        Db.Run(db =>
        {
            // This is an upsert: update the row, and insert it only when no row matched.
            foreach ((string key, string val) in new[] { ("UpiVpa", vpa), ("UpiPayee", payee), ("UpiQrOnBill", onBill) })
                if (db.Exec("UPDATE tblSettings SET SettingValue=? WHERE SettingKey=?", val, key) == 0)
                    db.Exec("INSERT INTO tblSettings (SettingKey, SettingValue) VALUES (?, ?)", key, val);
            Stock.Audit(db, "UPI SETTINGS", "SETTING", 0, $"UPI ID {(vpa == "" ? "(none)" : vpa)}, payee {payee}, QR on the bill: {onBill}");
        });
    }

    /// <summary>The UPI link for an amount - what the QR image encodes and what every app understands. pa = the id, am = the
    /// amount, tn = the bill number (the guest sees it as the payment note).</summary>
    public static string Link(decimal amount, string? billNo = null)
    {
        if (!Configured) throw new InventoryException("Set the restaurant's UPI ID first (SETTINGS > UPI).");
        if (amount <= 0) throw new InventoryException("A UPI QR needs an amount above 0.");
        string E(string s) => Uri.EscapeDataString(s ?? "");
        // EscapeDataString turns "@" into "%40", so it is put back to keep pa as name@provider.
        // The amount is fixed to two decimals with a dot, so 1234.5 becomes "1234.50" and 10.005
        // becomes "10.01".
        var link = new System.Text.StringBuilder("upi://pay?pa=").Append(E(Vpa.Trim()).Replace("%40", "@")).Append("&pn=").Append(E(Payee.Trim()))
            .Append("&am=").Append(Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv)).Append("&cu=INR");
        // tn is left out when there is no bill number. The "Bill " prefix is escaped together with
        // the number.
        if (!string.IsNullOrWhiteSpace(billNo)) link.Append("&tn=").Append(E("Bill " + billNo!.Trim()));
        return link.ToString();
    }

    /// <summary>The QR rendered as a PNG - error correction M with quiet zone, module size scaled by the caller (a screen
    /// preview smaller than a printed one).</summary>
    public static byte[] Png(string link, int pixelsPerModule = 6)
    {
        using var gen = new QRCodeGenerator();
        using QRCodeData data = gen.CreateQrCode(link, ECCLevel.M, true, false, EciMode.Default, -1);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }

    /// <summary>The QR as an image source (bill screens, the print layout).</summary>
    public static BitmapImage Image(string link, int pixelsPerModule = 6)
    {
        var img = new BitmapImage();
        // OnLoad reads the whole stream at EndInit, so the MemoryStream is not needed afterwards.
        // Freezing lets other threads use the image.
        img.BeginInit(); img.CacheOption = BitmapCacheOption.OnLoad; img.StreamSource = new MemoryStream(Png(link, pixelsPerModule)); img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>The amount a bill's QR asks for - the pending UPI payment on the bill, or the whole bill when
    /// UpiQrOnBill = ALL. 0 when UPI is off or not configured, no UPI payment is still due, or the values cannot be read.</summary>
    public static decimal AmountOnBill(int tranId)
    {
        try
        {
            if (!Configured || OnBill == "OFF") return 0;
            decimal upi = Db.Dec(Db.ReadScalar("SELECT SUM(Amount) FROM tblBillPayment WHERE TranID=? AND PayMode=4 AND Status='PENDING'", tranId));
            if (upi > 0) return upi;                                          // a pending UPI settlement - pay that amount
            // In PENDING mode, a bill with nothing pending on this payment mode gets no QR (0).
            return OnBill == "ALL" ? Db.Dec(Db.ReadScalar("SELECT GrandTotal FROM tblTranMaster WHERE ID=?", tranId)) : 0;
        }
        catch { return 0; }                                                    // a read failure must not break the bill screen
    }
}
