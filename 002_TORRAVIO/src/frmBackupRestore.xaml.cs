/*
 * Drives backup, verification, restore, deletion and automatic-backup settings for backups held by
 * the gateway; apart from Explorer and the file and folder dialogs, it touches no files itself.
 * LoadList fetches a BackupOverview on a worker thread, stores it in Overview, and Show rebuilds
 * both grids, the status labels, the warnings and the settings fields from it. Each button handler
 * starts an async flow and stores its task in LastOperation. The gateway call in each flow goes
 * through Busy, which shows progress and disables the buttons until the worker returns, and most
 * flows then reload the list. Both restore paths verify the backup before asking for admin
 * confirmation, and they restart the application after a successful restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Restaurant.Contracts;
using TORRAVIO.Data;

namespace TORRAVIO;

/// <summary>
/// Backup and Restore. Every operation runs on the gateway that owns the files; this window
/// only sends requests.
/// </summary>
public partial class frmBackupRestore : TORRAVIO.Controls.FormWindow
{
    /// <summary>
    /// Latest overview from the gateway. It is null until the first LoadList succeeds, and a failed
    /// reload keeps the previous value. OnServerPc and SetButtons both test it for null.
    /// </summary>
    internal BackupOverview Overview { get; private set; }

    /// <summary>
    /// Task of the most recently started flow. It begins as a completed task, so awaiting it before
    /// any flow has run returns at once.
    /// </summary>
    internal Task LastOperation { get; private set; } = Task.CompletedTask;

    public frmBackupRestore()
    {
        InitializeComponent();
    }

    private bool OnServerPc
    {
        // Compares machine names case-insensitively. It is false while no overview has arrived
        // yet.
        get { return Overview != null && string.Equals(Overview.ServerMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase); }
    }

    private void frmBackupRestore_Load(object sender, RoutedEventArgs e)
    {
        // Not awaited here; the flow reports its own errors and is kept in LastOperation.
        LastOperation = LoadList();
    }

    internal async Task LoadList()
    {
        try
        {
            // The gateway call runs on the thread pool so the window stays responsive. The await
            // resumes on the UI thread, so Show can touch controls.
            var overview = await Task.Run(() => GatewayClient.Call(g => g.GetBackupOverview()));
            // Overview is assigned before Show runs, so OnServerPc inside Show already sees the
            // new server name.
            Overview = overview;
            Show(Overview);
        }
        catch (Exception ex)
        {
            // On failure, the grids and labels keep what they showed before.
            MessageBox.Show(this, "Could not read the backup information: " + ex.Message, "Backup",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Show(BackupOverview o)
    {
        // The new rows are new objects, so the old selection is remembered by file name and
        // matched again below. If no new row has that name, nothing stays selected.
        string selected = (dgvBackups.SelectedItem as BackupRow)?.FileName;
        var rows = o.Backups.Select(b => new BackupRow { Entry = b }).ToList();
        dgvBackups.ItemsSource = rows;
        dgvBackups.SelectedItem = rows.FirstOrDefault(r => r.FileName == selected);
        dgvHistory.ItemsSource = o.History.Select(h => new HistoryRow { Item = h }).ToList();

        lblFolder.Text = "Main folder on " + o.ServerMachine + ": " + o.PrimaryFolder;

        if (o.LastSuccess.HasValue)
        {
            var t = o.LastSuccess.Value;
            lblLast.Text = t.ToString("dd/MM/yyyy hh:mm tt");
            var age = DateTime.Now - t;
            // For example, a backup from 5.5 hours ago shows "5 hour(s) ago", and one from 30
            // hours ago (1.25 days) shows "1 day(s) ago".
            lblLastDetail.Text = age.TotalHours < 1 ? "less than an hour ago"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours} hour(s) ago"
                : $"{(int)age.TotalDays} day(s) ago";
            // Turns red only after more than two days. For example, 49 hours is 2.04 days, which
            // is shown in danger colour.
            lblLast.SetResourceReference(Control.ForegroundProperty, age.TotalDays > 2 ? "DangerBrush" : "SuccessBrush");
        }
        else
        {
            lblLast.Text = "Never";
            lblLastDetail.Text = "Make a backup now";
            lblLast.SetResourceReference(Control.ForegroundProperty, "DangerBrush");
        }

        // Shows "Due now" when the scheduled time is at most one minute ahead or already past. It
        // shows "Off" when automatic backup is disabled or the gateway gave no next time.
        lblNext.Text = o.Settings.AutoEnabled && o.NextAutomatic.HasValue
            ? (o.NextAutomatic.Value <= DateTime.Now.AddMinutes(1) ? "Due now" : o.NextAutomatic.Value.ToString("dd/MM/yyyy hh:mm tt"))
            : "Off";
        lblNextDetail.Text = o.Settings.AutoEnabled
            ? $"Daily at {o.Settings.DailyTime}, keeps {o.Settings.KeepAutomatic}" + (o.Settings.SecondFolder.Length > 0 ? ", 2nd copy on" : "")
            : "Automatic backup is switched off";

        if (o.LastFailure != null)
        {
            lblFailure.Text = o.LastFailure.Time.ToString("dd/MM/yyyy hh:mm tt");
            lblFailureDetail.Text = o.LastFailure.Operation + ": " + o.LastFailure.Error;
            lblFailure.SetResourceReference(Control.ForegroundProperty, "DangerBrush");
        }
        else
        {
            lblFailure.Text = "None";
            lblFailureDetail.Text = "";
            lblFailure.SetResourceReference(Control.ForegroundProperty, "SuccessBrush");
        }

        // The warnings panel is collapsed when there are no warnings, and each warning is prefixed
        // with "!" on its own line.
        pnlWarnings.Visibility = o.Warnings.Length != 0 ? Visibility.Visible : Visibility.Collapsed;
        lblWarnings.Text = string.Join(Environment.NewLine, o.Warnings.Select(w => "!  " + w));

        // The settings fields are overwritten from the server on every reload, so unsaved edits in
        // them do not survive any flow that calls LoadList.
        chkAuto.IsChecked = o.Settings.AutoEnabled;
        txtTime.Text = o.Settings.DailyTime;
        txtKeep.Text = o.Settings.KeepAutomatic.ToString(System.Globalization.CultureInfo.InvariantCulture);
        txtSecond.Text = o.Settings.SecondFolder;
        // Browsing for a folder, opening Explorer and choosing a file to restore all work with
        // paths on this PC, so these buttons are enabled only on the server machine. The tooltip
        // names that machine otherwise.
        btnBrowse.IsEnabled = btnOpenFolder.IsEnabled = btnRestoreFile.IsEnabled = OnServerPc;
        btnBrowse.ToolTip = btnRestoreFile.ToolTip = OnServerPc ? null : "Available on the server PC (" + o.ServerMachine + ")";
    }

    /// <summary>
    /// The two tab buttons act as a pair: the one clicked becomes checked, and the backup action
    /// buttons are hidden while history is shown.
    /// </summary>
    private void tab_Click(object sender, RoutedEventArgs e)
    {
        bool history = sender == tabHistory;
        tabBackups.IsChecked = !history;
        tabHistory.IsChecked = history;
        dgvBackups.Visibility = history ? Visibility.Collapsed : Visibility.Visible;
        dgvHistory.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
        pnlBackupButtons.Visibility = history ? Visibility.Collapsed : Visibility.Visible;
    }

    // Runs an operation in a worker and keeps the buttons disabled meanwhile - RunBackup can
    // take a few minutes on a big data file.
    private async Task<T> Busy<T>(string text, Func<T> work)
    {
        prgBusy.Visibility = Visibility.Visible;
        lblBusy.Text = text;
        SetButtons(false);   // also the re-entry guard - the button is disabled for the run
        try
        {
            // Any exception from the work reaches the caller's await only after the finally block
            // has restored the progress bar and the buttons.
            return await Task.Run(work);
        }
        finally
        {
            prgBusy.Visibility = Visibility.Collapsed;
            lblBusy.Text = "";
            SetButtons(true);
        }
    }

    private void SetButtons(bool enabled)
    {
        // Only these buttons are disabled during a run; btnBrowse and btnOpenFolder stay as they
        // are.
        foreach (Control c in new Control[] { btnBackup, btnVerify, btnRestore, btnDelete, btnSaveSettings, btnTest, btnRestoreFile })
        {
            c.IsEnabled = enabled;
        }
        if (enabled && Overview != null)
        {
            // After a run, restoring from a file is limited to the server PC again.
            btnRestoreFile.IsEnabled = OnServerPc;
        }
    }

    private void btnBackup_Click(object sender, RoutedEventArgs e)
    {
        LastOperation = BackupNowClick();
    }

    private async Task BackupNowClick()
    {
        BackupResult result;
        try
        {
            // A thrown error is turned into a failed result, so the list below is reloaded whether
            // the backup succeeded or not.
            result = await BackupNow();
        }
        catch (Exception ex)
        {
            result = new BackupResult { Success = false, Message = "The backup was not created: " + ex.Message };
        }
        // Reloads before the message, so the new backup is already in the grid behind the dialog.
        await LoadList();
        if (result.Success)
        {
            // If any warning text contains "not made", the message uses the exclamation icon
            // instead of information.
            MessageBox.Show(this, "Backup created and verified." + Environment.NewLine + Environment.NewLine
                + "File:  " + result.Backup.FileName + Environment.NewLine
                + "Folder:  " + result.Backup.Folder + Environment.NewLine
                + "Time:  " + result.Backup.Created.ToString("dd/MM/yyyy hh:mm:ss tt") + Environment.NewLine
                + "Size:  " + Size(result.Backup.SizeBytes)
                + (result.Warnings.Length != 0 ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings) : ""),
                "Backup", MessageBoxButtons.OK,
                result.Warnings.Any(w => w.Contains("not made")) ? MessageBoxIcon.Exclamation : MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show(this, result.Message, "Backup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    internal Task<BackupResult> BackupNow()
    {
        // The user name is read here on the UI thread, before the work moves to the worker.
        string user = ClsUtility.UserName;
        return Busy("Making the backup - please wait...", () => GatewayClient.CallLong(g => g.RunBackup(user)));
    }

    /// <summary>
    /// Returns the selected row, or tells the operator to select one and returns null.
    /// </summary>
    private BackupRow Selected()
    {
        if (dgvBackups.SelectedItem is BackupRow row)
        {
            return row;
        }
        MessageBox.Show(this, "Select a backup in the list first.", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return null;
    }

    private void btnVerify_Click(object sender, RoutedEventArgs e)
    {
        LastOperation = VerifyClick();
    }

    private async Task VerifyClick()
    {
        var row = Selected();
        if (row == null)
        {
            return;
        }
        BackupCheck check;
        try
        {
            // Runs a test restore of the chosen backup on the gateway.
            check = await Verify(row.Entry.FullPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The backup could not be checked: " + ex.Message, "Verify", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        await LoadList();  // the backup now records itself as verified
        // The "Test restore passed" prefix is added only when the check is valid; otherwise the
        // gateway's message is shown on its own with an error icon.
        MessageBox.Show(this, (check.Valid ? "Test restore passed: " : "") + check.Message, "Verify " + row.FileName,
            MessageBoxButtons.OK, check.Valid ? MessageBoxIcon.Information : MessageBoxIcon.Error);
    }

    internal Task<BackupCheck> Verify(string path)
    {
        return Busy("Checking the backup (test restore to a temporary folder)...",
            () => GatewayClient.CallLong(g => g.VerifyBackup(path)));
    }

    private void btnRestore_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row != null)
        {
            LastOperation = RestoreClick(row.Entry.FullPath);
        }
    }

    private void btnRestoreFile_Click(object sender, RoutedEventArgs e)
    {
        // The chosen path is local to this PC and is sent to the gateway unchanged, which is why
        // this button is enabled only on the server PC.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a backup to restore",
            Filter = "Backups (RetailKey_Backup_*.zip; *.mdb)|*.zip;*.mdb",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            LastOperation = RestoreClick(dialog.FileName);
        }
    }

    /// <summary>
    /// Restore runs in a fixed order: verify the file, stop with "Nothing was changed" if it is
    /// invalid, ask for confirmation and the admin password, restore through the gateway, then
    /// restart.
    /// </summary>
    private async Task RestoreClick(string path)
    {
        BackupCheck check;
        try
        {
            check = await Verify(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The backup could not be checked: " + ex.Message, "Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!check.Valid)
        {
            await LoadList();   // the failed check records itself on the backup
            MessageBox.Show(this, check.Message + Environment.NewLine + Environment.NewLine + "Nothing was changed.",
                "Restore not possible", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The confirmation is built from the verification result, so it shows the backup's details
        // next to the current database figures.
        var window = RestoreConfirmation(check);
        window.Owner = this;
        // Any result other than OK, including closing the window, cancels the restore.
        if (window.ShowDialog() != TORRAVIO.DialogResult.OK)
        {
            return;
        }

        BackupResult result;
        try
        {
            result = await Restore(path, window.Password);
        }
        catch (Exception ex)
        {
            result = new BackupResult { Success = false, Message = ex.Message };
        }
        if (!result.Success)
        {
            // The list is reloaded on failure so the grid and history show the current state.
            await LoadList();
            MessageBox.Show(this, "The backup was not restored: " + result.Message, "Restore failed",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        MessageBox.Show(this, result.Message
            + (result.Warnings.Length != 0 ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, result.Warnings) : "")
            + Environment.NewLine + Environment.NewLine
            + "RetailKey Dine will now restart. Restart it on the other billing terminals too.",
            "Restore complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Only a successful restore reaches this point.
        RestartApplication();
    }

    /// <summary>
    /// Builds the confirmation that compares the backup with the current data. For example, Bills
    /// 120 with an empty LastBill shows just "120", and a non-empty LastBill appends "last bill"
    /// plus its date when one is present.
    /// </summary>
    internal static AdminConfirmWindow RestoreConfirmation(BackupCheck c)
    {
        var b = c.Backup;
        string made = b.Created.ToString("dd/MM/yyyy hh:mm tt");
        var items = new List<(string Label, string Value)>
        {
            ("Backup", b.FileName),
            ("Made on", made + "  (" + KindName(b.Kind) + (string.IsNullOrEmpty(b.CreatedBy) ? "" : ", by " + b.CreatedBy) + ")"),
            ("Program version", b.AppVersion),
            ("Bills in the backup", b.Bills + (string.IsNullOrEmpty(b.LastBill) ? "" : "   last bill " + b.LastBill + (b.LastBillDate.HasValue ? " of " + b.LastBillDate.Value.ToString("dd/MM/yyyy") : ""))),
            ("Bills now", c.CurrentBills + (string.IsNullOrEmpty(c.CurrentLastBill) ? "" : "   last bill " + c.CurrentLastBill + (c.CurrentLastBillDate.HasValue ? " of " + c.CurrentLastBillDate.Value.ToString("dd/MM/yyyy") : ""))),
        };
        return new AdminConfirmWindow("Restore a backup",
            "The current database will be replaced by this backup. A safety backup of the current data is made first, so this can be undone by restoring that safety backup.",
            items,
            "Everything entered after " + made + " will be removed: bills, KOTs, stock entries and changes to items, rates and settings. Bill numbers will continue from the backup" + (string.IsNullOrEmpty(b.LastBill) ? "." : " (after bill " + b.LastBill + ").") + " Every billing terminal must restart afterwards.",
            "I understand that the current data will be replaced by the data of " + made + ".",
            "RESTORE", true);
    }

    internal Task<BackupResult> Restore(string path, string password)
    {
        string user = ClsUtility.UserName;
        return Busy("Restoring - billing on all terminals waits until this is done...",
            () => GatewayClient.CallLong(g => g.RestoreFromBackup(path, user, password)));
    }

    // After a restore the data has been replaced underneath this process; restarting is the
    // simplest guarantee that no screen still holds something from before.
    private static void RestartApplication()
    {
        // While E2E.Active is set, this method returns without starting a new process or shutting
        // down.
        if (E2E.Active)
        {
            return;
        }
        try
        {
            // Starts a new instance of the same executable before this one shuts down.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false });
        }
        catch
        {
            // If the program cannot be restarted the operator can simply start it again.
        }
        // Shutdown happens even if starting the new instance failed.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Deletion needs the selection and then the admin confirmation before any gateway call is
    /// made.
    /// </summary>
    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected();
        if (row == null)
        {
            return;
        }
        var window = new AdminConfirmWindow("Delete a backup",
            "This backup file will be deleted permanently. Other backups are not affected.",
            new List<(string, string)> { ("Backup", row.FileName), ("Made on", row.Created.ToString("dd/MM/yyyy hh:mm tt")), ("Type", row.KindText) },
            null, null, "DELETE", true) { Owner = this };
        if (window.ShowDialog() != TORRAVIO.DialogResult.OK)
        {
            return;
        }
        LastOperation = DeleteClick(row.Entry.FullPath, window.Password);
    }

    /// <summary>
    /// The list is reloaded after both success and failure.
    /// </summary>
    private async Task DeleteClick(string path, string password)
    {
        try
        {
            await Delete(path, password);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The backup was not deleted: " + ex.Message, "Delete", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        await LoadList();
    }

    /// <summary>
    /// Busy needs a result type, so the gateway's delete is wrapped to return 0.
    /// </summary>
    internal Task<int> Delete(string path, string password)
    {
        string user = ClsUtility.UserName;
        return Busy("Deleting...", () =>
        {
            GatewayClient.CallLong(g => { g.DeleteBackup(path, user, password); return 0; });
            return 0;
        });
    }

    private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!OnServerPc)
        {
            return;
        }
        try
        {
            if (dgvBackups.SelectedItem is BackupRow row)
            {
                // With a backup selected, Explorer opens its folder with that file highlighted;
                // otherwise it opens the main folder. Paths are quoted because they may contain
                // spaces.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + row.Entry.FullPath + "\"");
            }
            else
            {
                System.Diagnostics.Process.Start("explorer.exe", "\"" + Overview.PrimaryFolder + "\"");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // If a folder is already entered, the dialog starts there. A chosen folder is tested at
        // once, but it is saved only through btnSaveSettings.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the folder for the second backup copy (USB, external or network drive)" };
        if (txtSecond.Text.Length > 0)
        {
            dialog.InitialDirectory = txtSecond.Text;
        }
        if (dialog.ShowDialog(this) == true)
        {
            txtSecond.Text = dialog.FolderName;
            LastOperation = TestFolder();
        }
    }

    private void btnTest_Click(object sender, RoutedEventArgs e)
    {
        LastOperation = TestFolder();
    }

    internal async Task TestFolder()
    {
        // An empty folder after trimming gives a message and makes no gateway call.
        string folder = txtSecond.Text.Trim();
        if (folder.Length == 0)
        {
            lblDestination.Text = "No second copy folder chosen.";
            return;
        }
        try
        {
            var status = await Busy("Testing the folder...", () => GatewayClient.CallLong(g => g.TestBackupDestination(folder)));
            lblDestination.Text = status.Message;
            // Red when the test failed, warning colour when the folder is on the same disk as the
            // database, green otherwise.
            lblDestination.SetResourceReference(Control.ForegroundProperty, !status.Ok ? "DangerBrush" : status.SameDiskAsDatabase ? "WarningBrush" : "SuccessBrush");
        }
        catch (Exception ex)
        {
            // The error text is shown, but the label colour stays as it was.
            lblDestination.Text = ex.Message;
        }
    }

    private void btnSaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Settings are validated locally before the password window opens, so invalid input never
        // reaches the gateway.
        var settings = ReadSettings(out string error);
        if (settings == null)
        {
            MessageBox.Show(this, error, "Automatic backup", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return;
        }
        var window = new AdminConfirmWindow("Save backup settings", "Enter the admin password to save the backup settings.",
            new List<(string, string)>
            {
                ("Automatic backup", settings.AutoEnabled ? "Every day at " + settings.DailyTime : "Off"),
                ("Keep", settings.KeepAutomatic + " automatic backups"),
                ("Second copy", settings.SecondFolder.Length > 0 ? settings.SecondFolder : "None"),
            },
            null, null, "SAVE", false) { Owner = this };
        if (window.ShowDialog() != TORRAVIO.DialogResult.OK)
        {
            return;
        }
        LastOperation = SaveSettingsClick(settings, window.Password);
    }

    private async Task SaveSettingsClick(BackupSettings settings, string password)
    {
        try
        {
            // The list is reloaded and success reported only if saving did not throw.
            await SaveSettings(settings, password);
            await LoadList();
            MessageBox.Show(this, "Backup settings saved.", "Automatic backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The settings were not saved: " + ex.Message, "Automatic backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // Null with the message shown to the operator when a setting is not valid.
    internal BackupSettings ReadSettings(out string error)
    {
        error = null;
        // Accepts "7:05" or "07:05". Anything that does not parse, or is 24 hours or more, is
        // rejected.
        if (!TimeSpan.TryParseExact(txtTime.Text.Trim(), ["hh\\:mm", "h\\:mm"],
            System.Globalization.CultureInfo.InvariantCulture, out var t) || t.TotalHours >= 24)
        {
            error = "Enter the time as HH:MM (24 hours), for example 23:30.";
            return null;
        }
        // The keep count must be 3 to 365 inclusive; for example, "2" or "400" is rejected.
        if (!int.TryParse(txtKeep.Text.Trim(), out int keep) || keep < 3 || keep > 365)
        {
            error = "Keep between 3 and 365 automatic backups.";
            return null;
        }
        // The time is stored normalized to two-digit hours, so "7:05" becomes "07:05", and the
        // folder is trimmed.
        return new BackupSettings
        {
            AutoEnabled = chkAuto.IsChecked == true,
            DailyTime = t.ToString(@"hh\:mm"),
            KeepAutomatic = keep,
            SecondFolder = txtSecond.Text.Trim()
        };
    }

    internal Task<BackupSettings> SaveSettings(BackupSettings settings, string password)
    {
        string user = ClsUtility.UserName;
        return Busy("Saving...", () => GatewayClient.CallLong(g => g.SaveBackupSettings(settings, user, password)));
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Maps a stored backup kind to display text. Unknown kinds are shown as they are.
    /// </summary>
    internal static string KindName(string kind)
    {
        switch (kind)
        {
            case "Manual":
                return "Manual";
            case "Automatic":
                return "Automatic";
            case "BeforeRestore":
                return "Safety (before restore)";
            case "BeforeUpdate":
                return "Before program update";
            case "Legacy":
                return "Older version (2.1)";
            case "Second copy":
                return "Second copy";
            case "Unreadable":
                return "Unreadable";
            default:
                return kind;
        }
    }

    /// <summary>
    /// Sizes under 1 MiB are rounded up to whole KB: 1500 bytes gives (1500+1023)/1024 = 2 KB, and
    /// 0 gives 0 KB. Larger sizes use MB with one decimal, so 1572864 bytes gives 1.5 MB.
    /// </summary>
    private static string Size(long bytes)
    {
        if (bytes < 1024L * 1024L)
        {
            return $"{(bytes + 1023L) / 1024L} KB";
        }
        return $"{bytes / 1048576.0:0.0} MB";
    }

    /// <summary>
    /// Wraps a BackupEntry with the columns the backups grid binds to. Every property reads Entry,
    /// so Entry must be set.
    /// </summary>
    internal sealed class BackupRow
    {
        public BackupEntry Entry { get; init; }

        public string FileName => Entry.FileName;

        public DateTime Created => Entry.Created;

        public int Bills => Entry.Bills;

        public string KindText => KindName(Entry.Kind);

        /// <summary>
        /// Empty when there is no last bill; the short date is appended only when one exists.
        /// </summary>
        public string LastBillText => string.IsNullOrEmpty(Entry.LastBill)
            ? ""
            : Entry.LastBill + (Entry.LastBillDate.HasValue ? "  " + Entry.LastBillDate.Value.ToString("dd/MM/yy") : "");

        public string SizeText => Size(Entry.SizeBytes);

        public string CopiesText => Entry.SecondCopy ? "Main + 2nd" : "Main";
    }

    /// <summary>
    /// Wraps a BackupHistoryItem with the columns the history grid binds to.
    /// </summary>
    internal sealed class HistoryRow
    {
        public BackupHistoryItem Item { get; init; }

        public DateTime Time => Item.Time;

        public string User => Item.User;

        public string OperationText => Item.Operation + (string.IsNullOrEmpty(Item.Kind) ? "" : " - " + KindName(Item.Kind));

        public string ResultText => Item.Success ? "OK" : "FAILED";

        /// <summary>
        /// A success shows the verification text and a failure shows the error. Empty parts are
        /// dropped, and the rest are joined with " | ".
        /// </summary>
        public string Details => string.Join("  |  ",
            new[] { Item.FileName, Item.Success ? Item.Verification : Item.Error, Item.Destination }.Where(s => !string.IsNullOrEmpty(s)));
    }
}
