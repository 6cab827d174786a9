namespace TORRAVIO
{
    // The element fields of this screen are declared in frmTableWiseSale.xaml.cs and connected in
    // TableWiseSale.xaml.cs, so the code the markup compiler writes for frmTableWiseSale.xaml is
    // left out of the build (TORRAVIO.csproj) and only the loading of the view is kept here.
    public partial class frmTableWiseSale
    {
        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/TORRAVIO;component/src/frmtablewisesale.xaml", System.UriKind.Relative));
        }
    }
}
