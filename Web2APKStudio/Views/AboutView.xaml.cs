/*
 * Code-behind for the About user control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
