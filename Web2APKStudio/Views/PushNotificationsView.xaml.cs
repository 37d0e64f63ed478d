/*
 * Code-behind for the push notifications control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class PushNotificationsView : UserControl
    {
        public PushNotificationsView()
        {
            InitializeComponent();
        }
    }
}
