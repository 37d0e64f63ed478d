using System.Windows.Controls;
using Web2APKStudio.ViewModels;

namespace Web2APKStudio.Views
{
    public partial class DeviceManagerView : UserControl
    {
        public DeviceManagerView()
        {
            InitializeComponent();
            // Each time the screen opens it loads the ADB status and the device list.
            Loaded += async (s, e) =>
            {
                if (DataContext is DeviceManagerViewModel viewModel)
                {
                    await viewModel.InitializeAsync();
                }
            };
        }
    }
}
