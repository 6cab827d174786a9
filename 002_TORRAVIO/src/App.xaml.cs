using System.Windows;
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

            new frmLogin().Show();
        }
    }
}
