/*
 * Code-behind for the build and export control; it only loads XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class BuildExportView : UserControl
    {
        public BuildExportView()
        {
            InitializeComponent();
        }
    }
}
