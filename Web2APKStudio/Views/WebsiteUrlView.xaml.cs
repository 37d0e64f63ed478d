/*
 * Code-behind for the website URL control; InitializeComponent loads its XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class WebsiteUrlView : UserControl
    {
        public WebsiteUrlView()
        {
            InitializeComponent();
        }
    }
}
