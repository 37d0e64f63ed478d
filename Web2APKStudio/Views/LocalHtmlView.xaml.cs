/*
 * Code-behind for the local HTML control; it only loads XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class LocalHtmlView : UserControl
    {
        public LocalHtmlView()
        {
            InitializeComponent();
        }
    }
}
