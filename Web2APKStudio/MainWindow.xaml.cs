/*
 * Main window code-behind; InitializeComponent only loads its XAML layout.
 */
using System.Windows;

namespace Web2APKStudio
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
