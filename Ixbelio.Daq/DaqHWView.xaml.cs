/*
 * Code-behind for the DAQ hardware view, which only loads its XAML layout.
 */
namespace Ixbelio.Daq
{
    using System.Windows.Controls;

    public partial class DaqHWView : UserControl
    {
        public DaqHWView()
        {
            this.InitializeComponent();
        }
    }
}
