using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using Restaurant.Contracts;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>A complete backup cycle: Backup Now, Verify and Restore; the live data must end up
    /// exactly as it was when the backup was made, with the second copy, the numbering continuing
    /// from the backup, the restored bills open in the register, the users and the history kept,
    /// the newest backup not deletable and a wrong admin password refused.</summary>
    private static async Task BackupCycle()
    {
        // The second-copy folder is saved with the admin password; a wrong one is refused.
        string password = E2E.KnownAdminPassword;
        frmBackupRestore window = await E2E.Open<frmBackupRestore>();
        await window.LastOperation;
        string second = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "second-copy");
        // The out value is not needed; only the settings object is changed and saved again.
        BackupSettings settings = window.ReadSettings(out _);
        settings.SecondFolder = second;
        await window.SaveSettings(settings, password);
        await window.LoadList();
        E2E.CheckEq("settings: second copy folder saved", second, window.Overview.Settings.SecondFolder);
        bool wrongPassword = false;
        // The same settings are saved again with a wrong password; the refusal is recognised by
        // the word "administrator" in the message.
        try {await window.SaveSettings(settings, "not-the-password");}
        catch (Exception ex) {wrongPassword = ex.Message.Contains("administrator");}
        E2E.Check("settings: wrong admin password refused", wrongPassword);
        // Before the backup: the data to restore, the bills counter, the Daily Sale values.
        Dictionary<string, string> atBackup = Fingerprint();
        // The bill count, dashboard total and counter are read before Backup Now, so that
        // afterwards the backup's recorded bill count and the restored state can be compared with
        // them.
        int bills = (int)E2E.Num(E2E.Scalar(CountBills));
        double dashboard = DashboardSales();
        int counter = (int)E2E.Num(E2E.Scalar("select BillNo from tblBillNo where Type=2"));
        frmDirectSale sale = await E2E.Open<frmDirectSale>(0, 0);
        string nextAtBackup = E2E.C<TextBox>(sale, "txtKOT").Text;
        await E2E.Close(sale);
        E2E.CheckEq("numbering: next direct-sale number shown = counter + 1",
            (counter + 1).ToString(CultureInfo.InvariantCulture), nextAtBackup);
        BackupResult made = await window.BackupNow();
        E2E.Check("backup now: succeeds", made.Success, made.Message);
        E2E.Check("backup now: second copy made", made.Backup != null && made.Backup.SecondCopy
            && File.Exists(Path.Combine(second, made.Backup.FileName)));
        E2E.Check("backup now: records the number of bills", made.Backup != null && made.Backup.Bills == bills, made.Backup?.LastBill);
        await window.LoadList();
        E2E.Snap(window, "backup_screen");
        CheckSameData("backup did not change any data", atBackup, Fingerprint());
        // Business after the backup: a new bill (the counter moves on) and a rate change, so the
        // restore has something to bring back and the restored numbering has a gap.
        OleDbConnection cnn = new("e2e");
        cnn.Open();
        new OleDbCommand("insert into tblTranMaster (BillNo, BillDate, GrandTotal, TranType, PaymentMode) values ('" +
            (counter + 1) + "', #" + DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#, 500, 2, 'CASH')", cnn).ExecuteNonQuery();
        new OleDbCommand("update tblBillNo set BillNo=BillNo+1 where Type=2", cnn).ExecuteNonQuery();
        new OleDbCommand("update tblItem set Rate=Rate+10", cnn).ExecuteNonQuery();
        cnn.Close();
        Dictionary<string, string> afterBusiness = Fingerprint();
        sale = await E2E.Open<frmDirectSale>(0, 0);
        E2E.CheckEq("numbering: next number moved on after the new bill",
            (counter + 2).ToString(CultureInfo.InvariantCulture), E2E.C<TextBox>(sale, "txtKOT").Text);
        await E2E.Close(sale);
        // Verify: a test restore that leaves the live data alone, shows what the restore does.
        BackupCheck check = await window.Verify(made.Backup!.FullPath);
        E2E.Check("verify: test restore passes", check.Valid, check.Message);
        // The live data now holds one bill more than the backup, so the test restore must report
        // bills + 1 as the current count; that shows it read the live data and not the backup.
        E2E.CheckEq("verify: shows the current bills for comparison", bills + 1, check.CurrentBills);
        AdminConfirmWindow confirm = frmBackupRestore.RestoreConfirmation(check);
        confirm.Show();
        await E2E.Idle(200);
        // The confirmation is only shown and checked here, never confirmed. Closing it must leave
        // the data exactly as it was after the post-backup business.
        E2E.Check("confirmation: RESTORE disabled at first", !confirm.CanConfirm);
        E2E.Field<PasswordBox>(confirm, "_password").Password = password;
        E2E.Check("confirmation: still disabled without the 'I understand' tick", !confirm.CanConfirm);
        E2E.Field<CheckBox>(confirm, "_understand").IsChecked = true;
        E2E.Check("confirmation: enabled with password and tick", confirm.CanConfirm);
        E2E.Snap(confirm, "backup_confirm");
        confirm.Close();
        CheckSameData("closing the confirmation changed nothing", afterBusiness, Fingerprint());
        // A wrong admin password refuses the restore and leaves the live data untouched.
        BackupResult refused = await window.Restore(made.Backup.FullPath, "not-the-password");
        E2E.Check("restore: wrong admin password refused", !refused.Success && refused.Message.Contains("administrator"), refused.Message);
        CheckSameData("refused restore changed nothing", afterBusiness, Fingerprint());
        // A damaged backup: verify reports it, the restore is refused, the live data untouched.
        string damaged = Path.Combine(second, "RetailKey_Backup_damaged.zip");
        byte[] bytes = File.ReadAllBytes(made.Backup.FullPath);
        // Flips 40 bytes in the middle of a copy of the good backup, so the file keeps its name
        // and size but its contents no longer match; verify and restore must both notice this
        // without touching the live data.
        for (int i = bytes.Length / 2; i < bytes.Length / 2 + 40; i++) {bytes[i] ^= 0x33;}
        File.WriteAllBytes(damaged, bytes);
        BackupCheck badCheck = await window.Verify(damaged);
        E2E.Check("damaged backup: verify reports it", !badCheck.Valid, badCheck.Message);
        BackupResult badRestore = await window.Restore(damaged, password);
        E2E.Check("damaged backup: restore refused", !badRestore.Success, badRestore.Message);
        CheckSameData("damaged backup: live data untouched", afterBusiness, Fingerprint());
        File.Delete(damaged);
        // The good restore.
        BackupResult restored = await window.Restore(made.Backup.FullPath, password);
        E2E.Check("restore: succeeds", restored.Success, restored.Message);
        E2E.Check("restore: safety backup named", restored.SafetyCopy.Contains("BeforeRestore"), restored.SafetyCopy);
        // The fingerprint taken before the backup is the reference for every table; any difference
        // here means the restore brought back something other than the backup, or left post-backup
        // changes behind.
        CheckSameData("restore: every table exactly as at backup time", atBackup, Fingerprint());
        E2E.CheckEq("restore: bills as at backup time", bills, (int)E2E.Num(E2E.Scalar(CountBills)));
        E2E.CheckEq("restore: dashboard sales as at backup time", dashboard.ToString("0.00"), DashboardSales().ToString("0.00"));
        sale = await E2E.Open<frmDirectSale>(0, 0);
        E2E.CheckEq("numbering: next number continues from the backup", nextAtBackup, E2E.C<TextBox>(sale, "txtKOT").Text);
        await E2E.Close(sale);
        frmDailySaleRegister register = await E2E.Open<frmDailySaleRegister>();
        await E2E.Idle(300);
        E2E.Check("restored bills open in the daily sale register", register.IsLoaded);
        await E2E.Close(register);
        E2E.Check("users and the administrator kept",
            E2E.Num(E2E.Scalar("select count(*) from tblUserLogin where UserAutoID=4")) == 1);
        await window.LoadList();
        E2E.Check("history: restore recorded with the user",
            window.Overview.History.Any(h => h.Operation == "Restore" && h.Success && h.User == ClsUtility.UserName));
        E2E.Check("history: refused restores recorded as failed",
            window.Overview.History.Count(h => h.Operation == "Restore" && !h.Success) >= 2);
        // Two backups in a row so that one is the newest and the other is older. Only the newest
        // must refuse deletion, and the older one must still be deletable.
        BackupResult older = await window.BackupNow();
        BackupResult newest = await window.BackupNow();
        bool refusedNewest = false;
        try {await window.Delete(newest.Backup!.FullPath, password);}
        catch (Exception ex) {refusedNewest = ex.Message.Contains("newest");}
        // The refusal counts only if the message mentions "newest" and the file is still on disk,
        // so a delete that fails for another reason does not pass.
        E2E.Check("delete: the newest backup cannot be deleted", refusedNewest && File.Exists(newest.Backup.FullPath));
        await window.Delete(older.Backup!.FullPath, password);
        E2E.Check("delete: an older backup is deleted", !File.Exists(older.Backup!.FullPath));
        await E2E.Close(window);
    }

    private static string Setting(string name, string fallback = "") => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>Runs against the live USB drive the harness told the app to use. Phases:
    /// <c>setup</c> sets the second copy to the drive, checks it with Test folder, backs up and
    /// tests the copy on the drive; <c>full</c> checks the "second copy refused, disk full"
    /// warning; <c>unplugged</c> (after the drive is removed) checks the warning on the Backup
    /// and Restore Data screen, and a backup where the second copy is not made; <c>replugged</c>
    /// (after it is back) backs up to it again and restores from the copy on the drive.</summary>
    private static async Task Usb()
    {
        string phase = Setting("RK_USB_PHASE"), folder = Setting("RK_USB_FOLDER");
        string password = AdminPassword();
        frmBackupRestore window = await E2E.Open<frmBackupRestore>();
        await window.LastOperation;
        // The harness runs this scenario once per phase and changes the drive between runs, so
        // each phase assumes the previous one ran. Any other value opens and closes the screen
        // without checking anything.
        switch (phase)
        {
            case "setup":
            {
                // The folder is typed into the text box first; ReadSettings then picks it up from
                // the screen.
                window.txtSecond.Text = folder;
                BackupSettings settings = window.ReadSettings(out _);
                await window.SaveSettings(settings, password);
                await window.TestFolder();
                E2E.Check("usb: Test folder reports OK with free space", window.lblDestination.Text.StartsWith("OK"), window.lblDestination.Text);
                BackupResult made = await window.BackupNow();
                E2E.Check("usb: backup succeeds with the second copy on the USB drive",
                    made.Success && made.Backup!.SecondCopy, made.Message + " " + string.Join(" | ", made.Warnings));
                string copy = Path.Combine(folder, made.Backup!.FileName);
                BackupCheck check = await window.Verify(copy);
                E2E.Check("usb: the copy on the USB drive passes a test restore", check.Valid, check.Message);
                break;
            }
            case "full":
            {
                // The drive's free space was filled to a few bytes: the main backup is made, the
                // second copy is refused with the reason, and no half-written file is left there.
                BackupResult made = await window.BackupNow();
                E2E.Check("usb full: the main backup is still made", made.Success, made.Message);
                E2E.Check("usb full: second copy refused for lack of space",
                    made.Warnings.Any(w => w.Contains("not made") && w.Contains("free space")), string.Join(" | ", made.Warnings));
                // A second copy that fails for lack of space must not leave a .partial file behind
                // on the drive.
                E2E.Check("usb full: no half-written file left on the USB drive",
                    Directory.GetFiles(folder, "*.partial").Length == 0);
                await window.LoadList();
                E2E.Check("usb full: history shows the failed second copy with the reason",
                    window.Overview.History.Any(h => h.Kind == "Second copy" && !h.Success && h.Error.Contains("free space")));
                break;
            }
            case "unplugged":
            {
                E2E.Check("usb unplugged: screen warns about the second copy folder",
                    window.Overview.Warnings.Any(w => w.Contains("Second copy folder")), string.Join(" | ", window.Overview.Warnings));
                await window.TestFolder();
                E2E.Check("usb unplugged: Test folder says the drive is not connected",
                    window.lblDestination.Text.Contains("not connected") || window.lblDestination.Text.Contains("does not exist"),
                    window.lblDestination.Text);
                BackupResult made = await window.BackupNow();
                E2E.Check("usb unplugged: the main backup is still made", made.Success, made.Message);
                E2E.Check("usb unplugged: warning that the second copy was not made",
                    made.Warnings.Any(w => w.Contains("not made")), string.Join(" | ", made.Warnings));
                break;
            }
            case "replugged":
            {
                BackupResult made = await window.BackupNow();
                E2E.Check("usb replugged: second copy made again",
                    made.Success && made.Backup!.SecondCopy, string.Join(" | ", made.Warnings));
                // A bill made after the backup must be gone once the copy on the drive is restored.
                int bills = (int)E2E.Num(E2E.Scalar(CountBills));
                OleDbConnection cnn = new("e2e");
                cnn.Open();
                new OleDbCommand("insert into tblTranMaster (BillNo, BillDate, GrandTotal, TranType, PaymentMode) values ('AFTER-USB', #" +
                    DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#, 1, 2, 'CASH')", cnn).ExecuteNonQuery();
                cnn.Close();
                BackupResult restored = await window.Restore(Path.Combine(folder, made.Backup!.FileName), password);
                E2E.Check("usb: restore from the copy on the USB drive", restored.Success, restored.Message);
                E2E.CheckEq("usb: data is as at the backup (bill made after it is gone)",
                    bills, (int)E2E.Num(E2E.Scalar(CountBills)));
                break;
            }
        }
        await E2E.Close(window);
    }

    private static string AdminPassword() => E2E.KnownAdminPassword;

    /// <summary>Backups and a restore while bills are made: in <c>backups</c> mode three backups
    /// are taken while the terminals bill and each is checked with a test restore; otherwise a
    /// backup is taken, its bill count written where the harness looks for it, and then restored
    /// while the terminals still bill.</summary>
    private static async Task AdminDuringBilling()
    {
        string mode = Setting("RK_ADMIN_MODE", "backups");
        frmBackupRestore window = await E2E.Open<frmBackupRestore>();
        await window.LastOperation;
        if (mode == "backups")
        {
            // Three backups, twenty seconds apart, while the terminals bill.
            for (int i = 1; i <= 3; i++)
            {
                // The delay lets the terminals bill between backups, so each backup is taken while
                // sales are being written.
                await Task.Delay(20000); // billing continues while this one is taken
                DateTime started = DateTime.Now;
                BackupResult result = await window.BackupNow();
                E2E.Check("admin: backup " + i + " while terminals bill",
                    result.Success, $"{(DateTime.Now - started).TotalSeconds:0.0} s; {result.Message}");
                BackupCheck check = await window.Verify(result.Backup!.FullPath);
                E2E.Check("admin: backup " + i + " is consistent (test restore)", check.Valid, check.Message);
            }
        }
        else
        {
            // Data the restore must bring back while the stations bill: a backup now with a
            // known bill count, recorded where the harness looks for it.
            await Task.Delay(15000);
            BackupResult made = await window.BackupNow();
            E2E.Check("admin: backup before the restore", made.Success, made.Message);
            string counter = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "restore_bills.txt");
            int bills = made.Backup!.Bills;
            // The harness reads this file to learn how many bills the restored database must hold,
            // even though the stations keep billing before and after the restore.
            File.WriteAllText(counter, bills.ToString(CultureInfo.InvariantCulture));
            await Task.Delay(10000); // the stations carry on while the restore runs
            BackupResult restored = await window.Restore(made.Backup.FullPath, AdminPassword());
            E2E.Check("admin: restore while terminals bill", restored.Success, restored.Message);
        }
        await E2E.Close(window);
    }

    /// <summary>Sets up golden HSN codes, tax rates and items in a Golden group, bills every
    /// golden case through the quick sale screen, and writes the items, the rates and every
    /// saved document with its lines to golden_counter.json, where the harness recomputes each
    /// document from the golden table and rates.</summary>
    private static async Task GoldenCounter()
    {
        // VAT is added only if it is missing, so running the scenario on a database that already
        // has it does not create a second row.
        if (E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='VAT'")) == 0)
            Exec("insert into tblGSTTax (TaxName, TaxCode, Status) values ('VAT', 'VAT', 1)");
        int cgst = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='CGST'"));
        int sgst = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='SGST'"));
        int vat = (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='VAT'"));
        (string Code, (int Tax, double Rate)[] Rates)[] hsns =
        {
            ("G0505", new[] { (cgst, 2.5), (sgst, 2.5) }),
            ("G1212", new[] { (cgst, 6.0), (sgst, 6.0) }),
            ("G1818", new[] { (cgst, 9.0), (sgst, 9.0) }),
            ("G0000", new[] { (cgst, 0.0), (sgst, 0.0) }),
            ("V2020", new[] { (vat, 20.0) }),
        };
        foreach (var (code, rates) in hsns)
        {
            Exec($"insert into tblTax_HSN (HSNName, HSNCode, Status) values ('Golden {code}', '{code}', 1)");
            int hsnId = (int)E2E.Num(E2E.Scalar("select ID from tblTax_HSN where HSNCode='" + code + "'"));
            foreach (var (tax, rate) in rates)
                Exec($"insert into tblTax_Rate (HSNCode, TaxCode, TaxPercentage) values ({hsnId}, {tax}, {rate.ToString(CultureInfo.InvariantCulture)})");
        }
        Exec("insert into tblGroup (GroupName, Visibility) values ('Golden', 1)");
        // max(ID) picks the group just inserted if an earlier run left another group named Golden
        // behind.
        int groupId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblGroup where GroupName='Golden'"));
        // Every golden item takes the tax ID of the first item in the table; the actual rates come
        // from each item's HSN code.
        int taxId = (int)E2E.Num(E2E.Scalar("select top 1 TaxID from tblItem"));
        (string Name, double Rate, double Discount, string Hsn)[] items =
        {
            ("GA Tea", 105.0, 0.0, "G0505"),
            ("GB Wrap", 33.33, 10.0, "G1818"),
            ("GC Juice", 47.5, 0.0, "G1212"),
            ("GD Water", 10.5, 0.0, "G0000"),
            ("GE Cake", 99.99, 12.5, "G0505"),
            ("GF Beer", 300.0, 0.0, "V2020"),
            ("GG Wine", 249.9, 5.0, "V2020"),
        };
        foreach (var (itemName, rate, discount, hsn) in items)
            Exec($"insert into tblItem (GroupID, ItemName, TaxID, Rate, ServiceChargeApplicable, Discount, Visibility, HSNCode) values ({groupId}, '{itemName}', {taxId}, {rate.ToString(CultureInfo.InvariantCulture)}, 0, {discount.ToString(CultureInfo.InvariantCulture)}, 1, '{hsn}')");
        (string Name, (string Item, int Qty)[] Lines)[] cases =
        {
            ("single GST 5", new[] { ("GA Tea", 1) }),
            ("discount and two GST rates", new[] { ("GB Wrap", 3), ("GC Juice", 2) }),
            ("half rupee rounds up", new[] { ("GD Water", 1) }),
            ("12.5 % discount, odd price", new[] { ("GE Cake", 7) }),
            ("mixed GST + VAT: two documents", new[] { ("GF Beer", 2), ("GA Tea", 1), ("GB Wrap", 1) }),
            ("VAT only with discount", new[] { ("GG Wine", 3) }),
            ("many lines", new[] { ("GA Tea", 4), ("GB Wrap", 5), ("GC Juice", 3), ("GE Cake", 2), ("GD Water", 6) }),
        };
        List<object> output = new();
        // Confirmation prompts that start with "Are you sure" are answered Yes automatically while
        // the cases are billed. The answer is cleared again after the loop.
        E2E.AnswerWhen("Are you sure", DialogResult.Yes);
        foreach (var (name, lines) in cases)
        {
            // Documents are found by ID above the largest one before the sale. The mixed GST and
            // VAT case saves more than one document from a single sale.
            int lastId = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
            frmQsrSale sale = await E2E.Open<frmQsrSale>();
            await E2E.Idle(300);
            await E2E.Click((ButtonBase)Tile(E2E.C<System.Windows.Controls.Panel>(sale, "panel4"), "Golden"), "golden: group");
            foreach (var (item, qty) in lines)
            {
                await E2E.Click((ButtonBase)Tile(E2E.C<System.Windows.Controls.Panel>(sale, "panel5"), item), "golden: " + item);
                // A tile click adds one unit; for larger quantities, column 5 of the row just
                // added is edited to the quantity.
                if (qty > 1)
                    await E2E.GridEdit(sale, "dgvPurchase1", 5, E2E.C<TORRAVIO.Controls.DataGridView>(sale, "dgvPurchase1").Rows.Count - 1,
                        qty.ToString(CultureInfo.InvariantCulture));
            }
            System.Windows.Controls.Button save = E2E.C<System.Windows.Controls.Button>(sale, "btnSave");
            // The click is raised as a routed event; the save is allowed up to 60000 ms.
            await E2E.Do("golden: save '" + name + "'", () => save.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, save)), 60000);
            await E2E.Idle(500);
            System.Data.DataTable documents = E2E.Q($"select ID, BillNo, SubTotal, GrandTotal, DocKind from tblTranMaster where ID>{lastId} order by ID");
            E2E.Check("golden '" + name + "': saved", documents.Rows.Count >= 1, documents.Rows.Count + " document(s)");
            List<object> saved = new();
            foreach (System.Data.DataRow document in documents.Rows)
            {
                System.Data.DataTable details = E2E.Q("select i.ItemName, d.Qty, d.Rate, d.DiscountPer, d.DiscountAmount, d.TaxPer, d.TaxAmount, d.Amount, d.CGSTPer, d.CGSTAmt, d.SGSTPer, d.SGSTAmt, d.IGSTPer, d.IGSTAmt " +
                    $"from tblTranDetail d, tblItem i where d.ItemID=i.ID and d.TranID={document["ID"]} order by d.ID");
                saved.Add(new
                {
                    DocKind = Convert.ToString(document["DocKind"]),
                    BillNo = Convert.ToString(document["BillNo"]),
                    SubTotal = E2E.Num(document["SubTotal"]),
                    GrandTotal = E2E.Num(document["GrandTotal"]),
                    Lines = details.Rows.Cast<System.Data.DataRow>().Select(l => new
                    {
                        ItemName = Convert.ToString(l["ItemName"]),
                        Qty = E2E.Num(l["Qty"]),
                        Rate = E2E.Num(l["Rate"]),
                        DiscountPer = E2E.Num(l["DiscountPer"]),
                        DiscountAmount = E2E.Num(l["DiscountAmount"]),
                        TaxPer = E2E.Num(l["TaxPer"]),
                        TaxAmount = E2E.Num(l["TaxAmount"]),
                        Amount = E2E.Num(l["Amount"]),
                        CGSTPer = E2E.Num(l["CGSTPer"]),
                        CGSTAmt = E2E.Num(l["CGSTAmt"]),
                        SGSTPer = E2E.Num(l["SGSTPer"]),
                        SGSTAmt = E2E.Num(l["SGSTAmt"]),
                        IGSTPer = E2E.Num(l["IGSTPer"]),
                        IGSTAmt = E2E.Num(l["IGSTAmt"]),
                    }).ToList(),
                });
            }
            output.Add(new
            {
                Name = name,
                Lines = lines.Select(l => new { l.Item, l.Qty }).ToList(),
                Documents = saved,
            });
            await E2E.CloseAll();
        }
        E2E.AnswerWhen("Are you sure", null);
        var goldenItems = items.Select(i => new { i.Name, i.Rate, i.Discount, i.Hsn }).ToList();
        var goldenRates = hsns.Select(h => new
        {
            Hsn = h.Code,
            Rates = h.Rates.Select(r => new { Tax = r.Tax == vat ? "VAT" : r.Tax == cgst ? "CGST" : "SGST", r.Rate }).ToList(),
        }).ToList();
        string path = Path.Combine(Path.GetDirectoryName(E2E.OutDir)!, "golden_counter.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Source = "Windows RetailKey counter sale (frmDirectSale.Counter.cs, R-D15)",
            Items = goldenItems,
            Hsns = goldenRates,
            Cases = output,
        }, new JsonSerializerOptions { WriteIndented = true }));
        E2E.Log("  golden cases written: " + path);
    }
}
