/*
 * Runs the sign-in window of a WPF client. On load it starts the data update watcher and checks
 * the server on a background thread, then colours a status dot and fills status labels from the
 * connection, database, version and licence results. Sign-in first checks the fields and the
 * validity table, then verifies the user. A factory password forces a password change before the
 * menu window opens with this window as its argument. A one-second timer keeps the clock labels
 * current, and the on-screen keyboard is resized whenever it is toggled or the window is resized.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using TORRAVIO.Controls;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TORRAVIO
{
    public partial class frmLogin : Window
    {
        /// <summary>
        /// Used both to verify credentials and to read the validity table during field checks.
        /// </summary>
        ClsUtility Util;
        /// <summary>
        /// Ticks once a second to refresh the time and date labels.
        /// </summary>
        DispatcherTimer timer;

        /// <summary>
        /// Set by CheckServer from the server's factory-password query, and set to false if that
        /// query throws; here it only changes the two field captions.
        /// </summary>
        internal bool FirstSignIn { get; private set; }

        public frmLogin()
        {
            InitializeComponent();
            Controls.FormWindow.FitToWorkArea(this);
            SizeChanged += (o, e) => FitKeyboard();
            Util = new ClsUtility();
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += timer1_Tick;
            timer.Start();
            // Called once directly so the clock labels are filled at once rather than after the
            // first one-second tick.
            timer1_Tick(null, null);
        }

        private void frmLogin_Load(object sender, RoutedEventArgs e)
        {
            TORRAVIO.Data.UpdateWatcher.Start();
            txtUserName.Focus();
            CheckServer();
        }

        // Pings the server off the UI thread and reports connection, database and licence state.
        private async void CheckServer()
        {
            lblVersion.Text = AppVersion.Display;
            lblServer.Text = "Connecting to " + TORRAVIO.Data.GatewayClient.Settings.Server + "...";
            statusDot.SetResourceReference(Shape.FillProperty, "NeutralBrush");

            // The three ping results are packed into a tuple so they can come back to the UI
            // thread after the await.
            var ping = await Task.Run(() =>
            {
                Restaurant.Contracts.ServerInfo info;
                string detail;
                bool ok = TORRAVIO.Data.GatewayClient.TryPing(out info, out detail);
                return (ok, info, detail);
            });

            // The database check comes first. An empty DatabaseStatus counts as healthy and falls
            // through to the connected branch.
            if (ping.ok && !string.IsNullOrEmpty(ping.info.DatabaseStatus) && ping.info.DatabaseStatus != "Ok")
            {
                lblServer.Text = "Server " + ping.info.MachineName + ": database " + ping.info.DatabaseStatus.ToLowerInvariant();
                statusDot.SetResourceReference(Shape.FillProperty, "DangerBrush");
                MessageBox.Show(this, ping.info.DatabaseMessage, "Database problem", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (ping.ok)
            {
                lblServer.Text = "Connected to server " + ping.info.MachineName;
                ShowVersionMismatch(ping.info.Version);
                try
                {
                    // These gateway calls run synchronously on the UI thread after the await. A
                    // failure keeps the default captions.
                    FirstSignIn = TORRAVIO.Data.GatewayClient.Call<bool>(g => g.AdminHasFactoryPassword());
                    lblUserLabel.Text = FirstSignIn ? "USER NAME  ·  FIRST SIGN-IN: admin" : "USER NAME";
                    lblPasswordLabel.Text = FirstSignIn ? "PASSWORD  ·  FIRST SIGN-IN: admin" : "PASSWORD";
                }
                catch
                {
                    FirstSignIn = false;
                }
                try
                {
                    // Only the states "Trial" and "TrialExpired" add text. Any exception is
                    // swallowed so the dot still turns green.
                    var licence = TORRAVIO.Data.GatewayClient.Call<Restaurant.Contracts.LicenceStatus>(g => g.GetLicenceStatus());
                    if (licence.State == "Trial")
                        lblServer.Text += $" · Trial: {licence.DaysLeft} day(s) left";
                    else if (licence.State == "TrialExpired")
                        lblServer.Text += " · Trial ended: licence key needed for billing";
                }
                catch
                {
                }
                statusDot.SetResourceReference(Shape.FillProperty, "SuccessBrush");
            }
            else
            {
                // Shows the configured host and port so the user can spot a wrong setting.
                lblServer.Text = "Server not reachable (" + TORRAVIO.Data.GatewayClient.Settings.Server + ":" + TORRAVIO.Data.GatewayClient.Settings.Port.ToString() + ") - click the gear to configure";
                statusDot.SetResourceReference(Shape.FillProperty, "DangerBrush");
            }
        }

        internal void ShowVersionMismatch(string serviceVersion)
        {
            // Mismatch returns null when the versions agree. Otherwise its text goes on a second
            // line in the warning colour.
            string mismatch = AppVersion.Mismatch(serviceVersion);
            lblVersion.Text = AppVersion.Display + (mismatch == null ? "" : Environment.NewLine + mismatch);
            if (mismatch == null)
            {
                // A fixed brush replaces any earlier warning resource reference, so a later
                // matching check restores the normal colour.
                lblVersion.Foreground = new SolidColorBrush(Color.FromRgb(169, 164, 196));
                return;
            }
            lblVersion.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Are you sure you want to exit?", "RetailKey Dine", MessageBoxButtons.YesNo) == TORRAVIO.DialogResult.Yes)
                Application.Current.Shutdown();
        }

        private void btnENTER_Click(object sender, RoutedEventArgs e)
        {
            // An empty string means every check passed. Otherwise the text is the message to show.
            string message = ValidateFields();
            if (message != "")
            {
                MessageBox.Show(message);
                return;
            }

            // Both values are trimmed for verification, so surrounding spaces typed by the user
            // are ignored.
            if (Util.Verifyuser(txtUserName.Text.Trim(), txtPassword.Password.Trim()))
            {
                lblError.Visibility = Visibility.Collapsed;
                // If the change-password dialog is cancelled, the user stays here with the
                // password cleared and the menu is not opened.
                if (ChangePasswordWindow.IsFactoryPassword(txtPassword.Password.Trim()))
                {
                    var change = new ChangePasswordWindow(txtUserName.Text.Trim(), txtPassword.Password.Trim(), true) { Owner = this };
                    if (change.ShowDialog() != TORRAVIO.DialogResult.OK)
                    {
                        txtPassword.Clear();
                        txtPassword.Focus();
                        return;
                    }
                }
                MenuTest menu = new MenuTest(this);
                menu.Show();
                return;
            }

            // On failure both fields are cleared and the error label is shown.
            txtUserName.Clear();
            txtPassword.Clear();
            txtUserName.Focus();
            lblError.Visibility = Visibility.Visible;
        }

        private void txtUserName_Enter(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtUserName.SelectAll();
        }

        private string ValidateFields()
        {
            // Only an exactly empty string is rejected here. Whitespace-only input passes this
            // check and is trimmed before verification.
            if (txtUserName.Text == "")
            {
                txtUserName.Focus();
                return "Please enter your user name";
            }
            if (txtPassword.Password == "")
            {
                txtPassword.Focus();
                return "Please Enter Password";
            }
            // Expects at least one row in tblValidity. A Validity date earlier than now blocks
            // sign-in.
            DataTable validity = Util.SelectParticular("tblValidity", "Validity,AMCCheck", "1=1");
            if (Convert.ToDateTime(DateTime.Now) > Convert.ToDateTime(validity.Rows[0]["Validity"].ToString()))
                return "Your AMC has expired. Please contact the technical team.";
            // Re-reads the table for AMCCheck alone. A value of "1" blocks sign-in with the same
            // message as an expired date.
            validity = Util.SelectParticular("tblValidity", "AMCCheck", "1=1");
            if (validity.Rows[0]["AMCCheck"].ToString() == "1")
                return "Your AMC has expired. Please contact the technical team.";
            return "";
        }

        private void KeyBoard_UserKeyPressed(object sender, TouchKeyEventArgs e)
        {
            // A key pressed while neither field has focus sends focus to the user name.
            IInputElement target = KeyBoard.Target();
            if (target != txtUserName && target != txtPassword)
                txtUserName.Focus();
            // Enter on the password field signs in. BeginInvoke defers this until the current key
            // event has finished.
            if (e.KeyboardKeyPressed == "{ENTER}" && KeyBoard.Target() == txtPassword)
                Dispatcher.BeginInvoke(new Action(() => btnENTER_Click(btnENTER, new RoutedEventArgs())));
        }

        private void btnKeyboard_Changed(object sender, RoutedEventArgs e)
        {
            // Showing the keyboard hides the subtitle, welcome panel and credit to free height,
            // then refits the keys.
            bool on = btnKeyboard.IsChecked.GetValueOrDefault();
            pnlKeyboard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            lblSubtitle.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            pnlWelcome.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            lblCredit.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            FitKeyboard();
            if (KeyBoard.Target() != txtPassword)
                txtUserName.Focus();
        }

        // Shrinks the keys (down to 40) and then drops the title so the keyboard fits the window.
        internal void FitKeyboard()
        {
            // Height needed is a fixed 335 with the title or 283 without it, plus five key rows of
            // key+6, plus 34. For example, key 52 with the title needs 335+290+34=659.
            double Need(double key, bool withTitle) => (withTitle ? 335d : 283d) + 5d * (key + 6d) + 34d;

            bool shown = pnlKeyboard.Visibility == Visibility.Visible;
            // ActualHeight is 0 before the first layout, so the declared Height is used instead.
            double available = ActualHeight > 0 ? ActualHeight : Height;
            double keyHeight = 52;
            bool showTitle = true;
            if (shown)
            {
                // Keys shrink by 2 from 52 and stop at 40. With 600 available, key 42 needs 609
                // and key 40 needs 599, so 40 fits and the title stays.
                while (Need(keyHeight, showTitle) > available && keyHeight > 40)
                    keyHeight -= 2;
                // With 550 available, key 40 still needs 599, so the title is dropped and the need
                // becomes 283+230+34=547.
                if (Need(keyHeight, showTitle) > available)
                    showTitle = false;
            }
            // When the keyboard is hidden, the keys return to 52 and the title is shown.
            if (KeyBoard.KeyHeight != keyHeight)
                KeyBoard.KeyHeight = keyHeight;
            lblSignIn.Visibility = showTitle ? Visibility.Visible : Visibility.Collapsed;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            label5.Text = DateTime.Now.ToLongTimeString();
            label6.Text = DateTime.Now.ToLongDateString();
        }

        private void Field_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the user name field moves focus to the password. Enter in the password
            // field is not handled here.
            if (e.Key == Key.Enter && sender == txtUserName)
            {
                txtPassword.Focus();
                e.Handled = true;
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The server is checked again only when the settings dialog returns OK.
            if (new ServerSettingsWindow { Owner = this }.ShowDialog() == TORRAVIO.DialogResult.OK)
                CheckServer();
        }

        private void Brand_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        internal void ShowAgain()
        {
            // Resets the fields and error label before showing and focusing the window again.
            txtUserName.Clear();
            txtPassword.Clear();
            lblError.Visibility = Visibility.Collapsed;
            Show();
            Activate();
            txtUserName.Focus();
        }
    }
}
