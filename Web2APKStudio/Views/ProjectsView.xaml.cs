/*
 * Code-behind for the projects control; InitializeComponent loads its XAML layout.
 */
using System.Windows.Controls;

namespace Web2APKStudio.Views
{
    public partial class ProjectsView : UserControl
    {
        public ProjectsView()
        {
            InitializeComponent();
        }
    }
}
