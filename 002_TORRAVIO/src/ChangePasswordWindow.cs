/*
 * Dialog that changes the logged-in user's password by sending the user name, the current password
 * and the new one to the server. The constructor builds the layout in code. Save checks the new
 * password locally, stopping at the first rule it breaks and showing that rule's message inline.
 * Only when every rule passes does it make the server call. The dialog closes with OK only after
 * the server call succeeds, and any exception keeps it open with the error shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using Restaurant.Contracts;

namespace TORRAVIO
{
    /// <summary>Lets the logged-in user change their own password.</summary>
    public class ChangePasswordWindow : FormWindow
    {
        /// <summary>The factory-default password. It may not be used as a new password.</summary>
        public const string FactoryPassword = "admin";

        /// <summary>True when the password is the shipped default.</summary>
        public static bool IsFactoryPassword(string password)
        {
            // Ordinal comparison is case-sensitive, so "Admin" does not count as the default.
            return string.Equals(password, FactoryPassword, StringComparison.Ordinal);
        }

        /// <summary>
        /// The current password is kept only so Save can send it to the server along with the new
        /// one.
        /// </summary>
        private readonly string _userName, _currentPassword;
        private readonly PasswordBox _new = new PasswordBox();
        private readonly PasswordBox _confirm = new PasswordBox();
        private readonly TextBlock _error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed
        };

        public ChangePasswordWindow(string userName, string currentPassword, bool forced)
        {
            _userName = userName;
            _currentPassword = currentPassword;
            Title = "Set a new password";
            // The forced flag changes only this subtitle, and the dialog behaves the same either
            // way.
            Subtitle = forced ? "The default password must be changed before first use"
                              : "Change your password";
            Glyph = "\uE72E";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 8) };
            panel.Children.Add(new TextBlock
            {
                Text = "User: " + userName + ". Choose a password of at least 6 characters that is not \"admin\". Keep it safe - there is no password recovery.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
            panel.Children.Add(Label("NEW PASSWORD"));
            panel.Children.Add(_new);
            // The 14 top margin puts space between the first password box and the second label.
            panel.Children.Add(Label("CONFIRM NEW PASSWORD", 14));
            panel.Children.Add(_confirm);
            _error.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            panel.Children.Add(_error);

            // IsDefault makes Enter run Save, and IsCancel on the Cancel button makes Escape close
            // the dialog without saving.
            var save = new Button { Content = "Save password", IsDefault = true, MinWidth = 130 };
            save.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            save.Click += (s, e) => Save();
            var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90,
                                      Margin = new Thickness(8, 0, 0, 0) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal,
                                           HorizontalAlignment = HorizontalAlignment.Right,
                                           Margin = new Thickness(24, 12, 24, 20) };
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            var root = new StackPanel();
            root.Children.Add(panel);
            root.Children.Add(buttons);
            Content = root;
            Loaded += (s, e) => _new.Focus();
        }

        /// <summary>
        /// Builds a field label styled from the FieldLabel resource; top is the extra space above
        /// the label.
        /// </summary>
        private static TextBlock Label(string text, double top = 0)
        {
            var l = new TextBlock { Text = text, Margin = new Thickness(2, top, 0, 4) };
            l.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            return l;
        }

        private void ShowError(string text) { _error.Text = text; _error.Visibility = Visibility.Visible; }

        private void Save()
        {
            string pwd = _new.Password;
            if (pwd.Length < 6) { ShowError("The password must have at least 6 characters."); return; }
            // The factory default may not be chosen as the new password, and leading/
            // trailing spaces are rejected so the login never silently trims them away.
            if (IsFactoryPassword(pwd.Trim())) { ShowError("Choose a password different from the default one."); return; }
            if (pwd != pwd.Trim()) { ShowError("The password cannot start or end with a space."); return; }
            // The new password must match the confirmation exactly; both come from
            // PasswordBox.Password with no trimming.
            if (pwd != _confirm.Password) { ShowError("The two passwords do not match."); return; }
            if (pwd.Contains("'")) { ShowError("The password cannot contain an apostrophe (').");
                return; }

            // The connection is opened before the gateway call, and finally closes it whether the
            // call succeeds or throws.
            var conn = new OleDbConnection("TORRAVIO Restaurant Service");
            try
            {
                conn.Open();
                // Through the server.
                GatewayClient.Call(g => { g.ChangeOwnPassword(_userName, _currentPassword, pwd); return 0; });
            }
            catch (Exception ex) { ShowError("The password could not be changed: " + ex.Message); return; }
            finally { conn.Close(); }

            MessageBox.Show(this, "Password changed. Use the new password from now on.",
                            "Password", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult to OK is what tells the caller the password was changed.
            DialogResult = DialogResult.OK;
        }
    }
}
