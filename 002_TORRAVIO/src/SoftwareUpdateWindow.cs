/*
 * Shows software update state for the server and this workstation, and lets an admin act on it, in
 * one WPF window. Each server request runs on a worker thread through GatewayClient, and each
 * status it returns goes through Show. Show stores that status in Current and redraws the status
 * card, release details, button visibility, settings fields and history. Refresh runs on Loaded,
 * UpdateWatcher.Changed pushes later statuses while the window is visible, and the handler is
 * detached on Closed. Scheduling and saving settings first need an admin password from
 * AskPassword, while UpdateThisPc works from the status an earlier Show stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Restaurant.Contracts;

namespace TORRAVIO
{
    // Software update: the server and every billing PC check for a new version. The admin decides when a
    // new version is installed - tonight at the configured time (when no bill is open) or right away.
    // Installs are verified, a backup is taken first and the previous version is put back if the new one
    // does not start; without internet everything keeps working as before.
    public class SoftwareUpdateWindow : TORRAVIO.Controls.FormWindow
    {
        /// <summary>
        /// Headline text picked from the phase in Show; when Refresh fails it gets a fixed text
        /// instead, and _message gets the exception text.
        /// </summary>
        private readonly TextBlock _state = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 14 };
        private readonly TextBlock _versions = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Its background brush is chosen per status in Show: danger, warning or success.
        /// </summary>
        private readonly Border _statusCard = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14) };
        private readonly StackPanel _release = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        private readonly TextBlock _releaseTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _notes = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        /// <summary>
        /// Maximum is 1, so Value is a fraction: Show sets downloaded bytes divided by size, and
        /// UpdateThisPc writes its progress reports straight into it.
        /// </summary>
        private readonly ProgressBar _progress = new ProgressBar { Height = 8, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        private readonly Button _check = new Button { Content = "Check now", MinWidth = 120 };
        private readonly Button _tonight = new Button { Content = "Install tonight", MinWidth = 140, Margin = new Thickness(8, 0, 0, 0) };
        private readonly Button _now = new Button { Content = "Install now", MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
        private readonly Button _later = new Button { Content = "Later", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        private readonly Button _cancel = new Button { Content = "Cancel installation", MinWidth = 150, Margin = new Thickness(8, 0, 0, 0) };
        private readonly Button _thisPc = new Button { Content = "Update this PC", MinWidth = 140, Margin = new Thickness(8, 0, 0, 0) };
        /// <summary>
        /// AutoCheck, Channel and InstallTime are filled by Show only while keyboard focus is
        /// outside the window, and SaveSettings reads them back.
        /// </summary>
        internal readonly CheckBox AutoCheck = new CheckBox { Content = "Check for new versions automatically", VerticalAlignment = System.Windows.VerticalAlignment.Center };
        internal readonly ComboBox Channel = new ComboBox { Width = 170, Margin = new Thickness(14, 0, 0, 0) };
        internal readonly TextBox InstallTime = new TextBox { Width = 70, Margin = new Thickness(6, 0, 0, 0) };
        private readonly TextBlock _result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };
        private readonly StackPanel _history = new StackPanel();
        /// <summary>
        /// Last status passed to Show; it stays null until a request succeeds, and UpdateThisPc
        /// does nothing while it is null.
        /// </summary>
        internal SoftwareUpdateStatus Current { get; private set; }
        internal string ResultText => _result.Text;
        /// <summary>
        /// When non-null, AskPassword returns this value without opening the confirmation dialog.
        /// </summary>
        internal string TestPassword { get; set; }

        public SoftwareUpdateWindow()
        {
            Title = "SOFTWARE UPDATE";
            Subtitle = "New versions of RetailKey Dine, installed safely";
            Glyph = "\uE895";
            Width = 820;
            // Width is fixed at 820 and cannot be resized; only the height follows the content, so
            // the window grows as the release panel or buttons appear.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            StackPanel root = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            StackPanel statusBody = new StackPanel();
            statusBody.Children.Add(_state);
            statusBody.Children.Add(_message);
            statusBody.Children.Add(_versions);
            _statusCard.Child = statusBody;
            root.Children.Add(_statusCard);
            _release.Children.Add(_releaseTitle);
            _release.Children.Add(_notes);
            _release.Children.Add(_progress);
            root.Children.Add(_release);
            _tonight.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            _now.SetResourceReference(FrameworkElement.StyleProperty, "SuccessButton");

            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            // Array order sets the left-to-right order of the action buttons.
            foreach (Button b in new[] { _check, _tonight, _now, _later, _cancel, _thisPc })
                actions.Children.Add(b);
            root.Children.Add(actions);
            _check.Click += async (s, e) => await CheckNow();
            // These action strings go to ScheduleUpdate unchanged; Schedule also switches on them,
            // and "cancel" falls into its default case.
            _tonight.Click += async (s, e) => await Schedule("tonight");
            _now.Click += async (s, e) => await Schedule("now");
            _later.Click += async (s, e) => await Schedule("later");
            _cancel.Click += async (s, e) => await Schedule("cancel");
            _thisPc.Click += async (s, e) => await UpdateThisPc();
            root.Children.Add(_result);

            root.Children.Add(Label("SETTINGS", 18));
            WrapPanel settings = new WrapPanel();
            settings.Children.Add(AutoCheck);
            // Item order matters: index 1 is mapped to "beta" in both Show and SaveSettings, and
            // any other index means stable.
            Channel.Items.Add("Stable versions");
            Channel.Items.Add("Beta (test) versions");
            settings.Children.Add(Channel);
            settings.Children.Add(new TextBlock { Text = "Install tonight at", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
            settings.Children.Add(InstallTime);
            Button saveBtn = new Button { Content = "Save settings", MinWidth = 120, Margin = new Thickness(14, 0, 0, 0) };
            saveBtn.Click += async (s, e) => await SaveSettings();
            settings.Children.Add(saveBtn);
            root.Children.Add(settings);
            TextBlock info = new TextBlock
            {
                Text = "Updates come from TORRAVIO Infotech and are checked with TORRAVIO's digital signature. They are installed only when no bill is open, after a verified backup. If the new version does not start correctly, the previous version is put back automatically. Without internet the program keeps working normally.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            info.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            root.Children.Add(info);

            root.Children.Add(Label("HISTORY", 18));
            // History scrolls once it is taller than 170.
            root.Children.Add(new ScrollViewer { Content = _history, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Button close = new Button { Content = "Close", MinWidth = 100, IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            close.Click += (s, e) => Close();
            root.Children.Add(close);
            Content = root;

            Loaded += async (s, e) => await Refresh();
            // The event is static, so the handler is removed on Closed; otherwise the closed
            // window would stay referenced and keep receiving statuses.
            TORRAVIO.Data.UpdateWatcher.Changed += OnChanged;
            Closed += (s, e) => TORRAVIO.Data.UpdateWatcher.Changed -= OnChanged;
        }

        /// <summary>
        /// Pushed statuses are drawn only while the window is visible; hidden windows ignore them
        /// and keep the older Current.
        /// </summary>
        private void OnChanged(SoftwareUpdateStatus s) { if (IsVisible) Show(s); }

        private static TextBlock Label(string text, double top)
        {
            var t = new TextBlock { Text = text, Margin = new Thickness(2, top, 0, 6) };
            t.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            return t;
        }

        internal async System.Threading.Tasks.Task Refresh()
        {
            try
            {
                // The gateway call runs on a worker thread so the UI stays responsive; the await
                // resumes on the UI thread, where Show may touch the controls.
                SoftwareUpdateStatus s = await System.Threading.Tasks.Task.Run<SoftwareUpdateStatus>(() => TORRAVIO.Data.GatewayClient.Call(g => g.GetUpdateStatus(false)));
                Show(s);
            }
            catch (Exception ex)
            {
                // On failure Current and the rest of the window keep their previous contents.
                _state.Text = "Update information not available";
                _message.Text = ex.Message;
            }
        }

        private void Show(SoftwareUpdateStatus s)
        {
            Current = s;
            // An empty AvailableVersion means there is no new version.
            bool hasNew = s.AvailableVersion.Length > 0;
            // A set ScheduledFor time counts as scheduled even in another phase.
            bool scheduled = s.ScheduledFor != null || s.Phase == "Announced" || s.Phase == "Waiting";
            // Phases are tested in order: Installing, then Announced or Waiting, Scheduled,
            // Downloading, Failed. Any other phase, for example Checking with a non-empty
            // AvailableVersion, falls through to the "is available" or "up to date" text.
            _state.Text = s.Phase == "Installing" ? "The server is being updated"
                : (s.Phase == "Announced" || s.Phase == "Waiting") ? "Update about to start" : s.Phase == "Scheduled" ? "Update planned"
                : s.Phase == "Downloading" ? "Downloading the new version"
                : s.Phase == "Failed" ? "The last update did not complete"
                : hasNew ? "Version " + s.AvailableVersion + " is available" : "RetailKey Dine is up to date";
            // Failed wins over everything; otherwise a new or scheduled version gives the warning
            // brush, and only an idle, current server gives success.
            _statusCard.SetResourceReference(Border.BackgroundProperty, s.Phase == "Failed" ? "DangerSoftBrush" : hasNew || scheduled ? "WarningSoftBrush" : "SuccessSoftBrush");
            // The status Message takes priority; the last check's message is shown only when
            // Message is empty.
            _message.Text = s.Message.Length > 0 ? s.Message : s.LastCheckMessage;
            // A missing LastCheck gives "not checked yet"; a failed check appends "(failed)" to
            // its time.
            string check = s.LastCheck != null ? $"last check {s.LastCheck:dd/MM/yyyy HH:mm}{(s.LastCheckOk ? "" : " (failed)")}" : "not checked yet";
            // Shows the server's installed version next to this PC's own version, which is what
            // ThisPcBehind compares below.
            _versions.Text = $"Server PC: version {s.InstalledVersion} · This PC: version {TORRAVIO.Data.UpdateWatcher.ThisVersion} · {check}"
                + (s.FeedConfigured ? "" : " · update checks are not set up in this program");
            _release.Visibility = hasNew ? Visibility.Visible : Visibility.Collapsed;
            // Size is shown in MB of 1048576 bytes, so 52428800 bytes becomes "50.0 MB"; the tags
            // after it add required, downloaded, planned and postponed states.
            _releaseTitle.Text = hasNew ? $"Version {s.AvailableVersion} · {s.AvailableDate} · {s.AvailableSize / 1048576.0:0.0} MB"
                + (s.Mandatory ? " · REQUIRED UPDATE" : "") + (s.Ready ? " · downloaded and checked" : "")
                + (s.ScheduledFor != null ? $" · planned for {s.ScheduledFor:dd/MM/yyyy HH:mm}" : "")
                + (s.DeferredUntil != null ? $" · postponed until {s.DeferredUntil:dd/MM/yyyy}" : "") : "";
            _notes.Text = s.AvailableNotes;
            // The bar shows only while downloading with a known size.
            _progress.Visibility = s.Phase == "Downloading" && s.AvailableSize > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The size check prevents a division by zero, and Math.Min caps the fraction at 1; 30
            // MB of 60 MB gives 0.5.
            if (s.AvailableSize > 0)
                _progress.Value = Math.Min(1, s.DownloadedBytes / (double)s.AvailableSize);
            // During these phases the check and install buttons are disabled.
            bool busy = s.Phase == "Installing" || s.Phase == "Checking" || s.Phase == "Downloading";
            // Checking is also blocked while an install is scheduled or when the server has no
            // update feed set up.
            _check.IsEnabled = !busy && !scheduled && s.FeedConfigured;
            // Install buttons appear only for a new version that is downloaded and checked (Ready)
            // and not yet scheduled.
            _tonight.Visibility = _now.Visibility = hasNew && s.Ready && !scheduled ? Visibility.Visible : Visibility.Collapsed;
            _tonight.IsEnabled = _now.IsEnabled = !busy;
            // Postponing is offered only for optional versions that have not already been
            // postponed.
            _later.Visibility = hasNew && s.Ready && !scheduled && !s.Mandatory && s.DeferredUntil == null ? Visibility.Visible : Visibility.Collapsed;
            // A schedule can be cancelled until installation actually begins.
            _cancel.Visibility = scheduled && s.Phase != "Installing" ? Visibility.Visible : Visibility.Collapsed;
            // Manual update for a workstation that is behind the server's version
            _thisPc.Visibility = TORRAVIO.Data.UpdateWatcher.ThisPcBehind(s) ? Visibility.Visible : Visibility.Collapsed;
            // A status without settings shows default settings.
            var st = s.Settings ?? new UpdateSettings();
            // Skipped while the user is typing in the window, so a pushed status does not
            // overwrite an edit in progress.
            if (!IsKeyboardFocusWithin)
            {
                AutoCheck.IsChecked = st.AutoCheck;
                Channel.SelectedIndex = st.Channel == "beta" ? 1 : 0;
                InstallTime.Text = st.InstallTime;
            }
            // History is rebuilt from scratch on every Show.
            _history.Children.Clear();
            foreach (UpdateHistoryItem h in s.History)
            {
                TextBlock t = new TextBlock
                {
                    Text = $"{h.Time:dd/MM/yyyy HH:mm}  {h.Event}" + (h.Version.Length > 0 ? " " + h.Version : "") + (h.User.Length > 0 ? " (" + h.User + ")" : "") + ": " + h.Message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                // Failed history entries are drawn in the danger brush.
                if (!h.Success)
                    t.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                _history.Children.Add(t);
            }
            if (s.History.Length == 0)
                _history.Children.Add(new TextBlock { Text = "No updates yet." });
        }

        internal async System.Threading.Tasks.Task<SoftwareUpdateStatus> CheckNow()
        {
            // The check button is disabled during the request and re-enabled in finally, whatever
            // the outcome.
            _result.Text = "Checking ...";
            _check.IsEnabled = false;
            try
            {
                string user = ClsUtility.UserName ?? "";
                // The user name is captured before Task.Run; an unknown user is sent as an empty
                // string.
                SoftwareUpdateStatus s = await System.Threading.Tasks.Task.Run<SoftwareUpdateStatus>(() => TORRAVIO.Data.GatewayClient.CallLong(g => g.CheckForUpdates(user)));
                Show(s);
                // The same message choice as in Show is repeated in the result line below the
                // buttons.
                _result.Text = s.Message.Length > 0 ? s.Message : s.LastCheckMessage;
                return s;
            }
            catch (Exception ex)
            {
                _result.Text = ex.Message;
                // Null tells callers the check failed; the result line already shows the exception
                // text.
                return null;
            }
            finally
            {
                _check.IsEnabled = true;
            }
        }

        private string AskPassword(string title, string intro)
        {
            // This bypass also skips the version field and the OK or cancel choice.
            if (TestPassword != null) return TestPassword;
            // The dialog shows the version being acted on, or an empty value if no status has been
            // shown yet.
            var fields = new System.Collections.Generic.List<(string Label, string Value)> { ("Version", Current?.AvailableVersion ?? "") };
            var box = new AdminConfirmWindow(title, intro, fields, null, null, "OK", false) { Owner = this };
            // Any result other than OK returns null, which Schedule and SaveSettings treat as
            // cancelled, sending nothing to the server.
            if (box.ShowDialog() != TORRAVIO.DialogResult.OK)
                return null;
            return box.Password;
        }

        internal async System.Threading.Tasks.Task<SoftwareUpdateStatus> Schedule(string action)
        {
            string intro;
            // The switch only picks the explanation shown in the password dialog; any unknown
            // action gets the cancellation text.
            switch (action)
            {
                case "now":
                    intro = "The update starts in about 2 minutes. Billing PCs are told to finish their bills; it waits for any bill that is still open, makes a verified backup and then installs. The program is back in a few minutes.";
                    break;
                case "tonight":
                    intro = "The update is installed tonight at the time set below, when no bill is open, after a verified backup.";
                    break;
                case "later":
                    intro = "This version is offered again in 7 days.";
                    break;
                default:
                    intro = "The planned installation is cancelled.";
                    break;
            }
            // Only "cancel" gets its own dialog title; "later" shares the install title.
            string password = AskPassword(action == "cancel" ? "Cancel the installation" : "Install the update", intro);
            if (password == null)
                return null;
            try
            {
                string user = ClsUtility.UserName ?? "";
                // Action, user name and entered password go to the server together.
                SoftwareUpdateStatus s = await System.Threading.Tasks.Task.Run<SoftwareUpdateStatus>(() => TORRAVIO.Data.GatewayClient.Call(g => g.ScheduleUpdate(action, user, password)));
                Show(s);
                // Unlike CheckNow, only the status Message is shown here, even when it is empty.
                _result.Text = s.Message;
                return s;
            }
            catch (Exception ex)
            {
                _result.Text = ex.Message;
                return null;
            }
        }

        internal async System.Threading.Tasks.Task<SoftwareUpdateStatus> SaveSettings()
        {
            // Values are read before the password dialog, so they reflect the fields at the moment
            // of the click. An unselected channel (-1) is saved as "stable", and the install time
            // is only trimmed.
            var settings = new UpdateSettings
            {
                AutoCheck = AutoCheck.IsChecked == true,
                Channel = Channel.SelectedIndex == 1 ? "beta" : "stable",
                InstallTime = InstallTime.Text.Trim()
            };
            string password = AskPassword("Save update settings", "Enter the admin password to save the update settings.");
            if (password == null)
                return null;
            try
            {
                string user = ClsUtility.UserName ?? "";
                SoftwareUpdateStatus s = await System.Threading.Tasks.Task.Run<SoftwareUpdateStatus>(() => TORRAVIO.Data.GatewayClient.Call(g => g.SaveUpdateSettings(settings, user, password)));
                Show(s);
                // A fixed confirmation replaces whatever message the returned status carries.
                _result.Text = "Settings saved.";
                return s;
            }
            catch (Exception ex)
            {
                _result.Text = ex.Message;
                return null;
            }
        }

        private async System.Threading.Tasks.Task UpdateThisPc()
        {
            // Works from the last shown status; its InstalledVersion is the server's version that
            // this PC copies.
            SoftwareUpdateStatus s = Current;
            if (s == null)
                return;
            // Updating the program closes the billing screen, so finish any bill in progress first
            if (TORRAVIO.Data.UpdateWatcher.Busy())
            {
                _result.Text = "Close the open bill and other screens first.";
                return;
            }
            // The button stays disabled until finally, so a second click cannot start a parallel
            // copy.
            _thisPc.IsEnabled = false;
            // The bar is forced visible here; it is hidden again only by the next Show.
            _progress.Visibility = System.Windows.Visibility.Visible;
            try
            {
                _result.Text = "Copying version " + s.InstalledVersion + " from the server PC ...";
                // The Progress is created on the UI thread, so its callbacks can set the bar
                // directly; reported values are fractions for the 0 to 1 bar.
                string path = await TORRAVIO.Data.UpdateWatcher.DownloadForThisPc(s,
                    new System.Progress<double>(p => _progress.Value = p));
                _result.Text = "Checked. Windows asks for permission to install; the program then closes and opens again.";
                // Installing needs a Yes. On No the copied file is left unused and the result line
                // keeps the checked message.
                if (TORRAVIO.MessageBox.Show(this, "Install version " + s.InstalledVersion + " on this PC now? The program closes and opens again in about a minute.", "RetailKey Dine", TORRAVIO.MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                    TORRAVIO.Data.UpdateWatcher.InstallOnThisPc(path);
            }
            catch (Exception ex)
            {
                // Any copy, check or install error ends up in the result line.
                _result.Text = ex.Message;
            }
            finally
            {
                // Re-enabled even after an error so the user can retry.
                _thisPc.IsEnabled = true;
            }
        }
    }
}
