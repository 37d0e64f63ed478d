/*
 * Code-behind for the signing keystore control; it only loads XAML.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class SigningKeystoreView : UserControl
    {
        public SigningKeystoreView()
        {
            InitializeComponent();
        }
    }
}
