using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the DeviceCalDateViewModel.
    /// </summary>
    public partial class DeviceCalDateView : Window
    {
        /// <summary>
        /// Only loads the XAML; no data context is set here.
        /// </summary>
        public DeviceCalDateView()
        {
            InitializeComponent();
        }
    }
}
