using System.Windows;
using System.Windows.Threading;
using TORRAVIO.Data;

namespace TORRAVIO
{
    /// <summary>
    /// The start: the skin of this PC, then a snapshot or an end-to-end run when the command line
    /// asks for one, else the sign-in window (which opens the menu).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ThemeManager.Apply(string.IsNullOrEmpty(GatewayClient.Settings.Skin) ? "ModernLight" : GatewayClient.Settings.Skin);
            if (Snapshot.TryRun(e.Args)) return;
            if (E2E.TryRun(e.Args)) return;

            DispatcherUnhandledException += OnUnhandled;
            new frmLogin().Show();
        }

        /// <summary>A failure no screen caught (the server gone, for one) is told, and the program goes on.</summary>
        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
            MessageBox.Show(e.Exception.Message, "RetailKey Dine", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
