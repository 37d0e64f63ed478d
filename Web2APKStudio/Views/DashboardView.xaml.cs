/*
 * Code-behind for the dashboard control; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
        }
    }
}
