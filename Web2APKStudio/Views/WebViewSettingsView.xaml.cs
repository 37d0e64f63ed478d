/*
 * Code-behind for the WebView settings control; it only loads XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class WebViewSettingsView : UserControl
    {
        public WebViewSettingsView()
        {
            InitializeComponent();
        }
    }
}
