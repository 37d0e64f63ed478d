/*
 * Code-behind for the settings control; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
