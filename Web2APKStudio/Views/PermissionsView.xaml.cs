/*
 * Code-behind for the permissions control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class PermissionsView : UserControl
    {
        public PermissionsView()
        {
            InitializeComponent();
        }
    }
}
