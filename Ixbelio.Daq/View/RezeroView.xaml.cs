/*
 * Window bound to the RezeroViewModel it is given, which becomes its DataContext once
 * InitializeComponent has loaded the XAML.
 */
namespace Ixbelio.Daq.View
{
	using System.Windows;
	using System.Windows.Controls;
	using ViewModel;
	
	/// <summary>
	/// Interaction logic for RezeroView.xaml
	/// </summary>
	public partial class RezeroView : Window
	{
        private RezeroViewModel _model;
        public RezeroView(RezeroViewModel model)
        {
            InitializeComponent();
            DataContext = _model = model;
        }
	}
}
