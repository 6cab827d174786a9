using System.Windows;

namespace TORRAVIO
{
    /// <summary>The program's version and build, as the sidebar shows them.</summary>
    public partial class frmAbout : Controls.FormWindow
    {
        public frmAbout(Window owner)
        {
            InitializeComponent();
            // A window that is not shown cannot own another.
            if (owner != null && owner.IsVisible) Owner = owner;
        }

        private void frmAbout_Load(object sender, RoutedEventArgs e)
        {
            lblVersion.Text = AppVersion.Display;
            lblBuildDate.Text = AppVersion.BuildDate == "" ? "" : "Built " + AppVersion.BuildDate;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
