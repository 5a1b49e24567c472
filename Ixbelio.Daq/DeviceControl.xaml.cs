/*
 * WPF user control whose constructor loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace Ixbelio.Daq {
    public partial class DeviceControl : UserControl {
        public DeviceControl( ) {
            InitializeComponent( ); } } }
