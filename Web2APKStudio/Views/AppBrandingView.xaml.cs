/*
 * Code-behind for the app branding control; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class AppBrandingView : UserControl
    {
        public AppBrandingView()
        {
            InitializeComponent();
        }
    }
}
