/*
 * Code-behind for the monetization control; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class MonetizationView : UserControl
    {
        public MonetizationView()
        {
            InitializeComponent();
        }
    }
}
