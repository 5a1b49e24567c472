using System.Windows;

namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The window of a MessageViewModel.
    /// </summary>
    public partial class MessageView : Window
    {
        /// <summary>
        /// WindowController creates this through its parameterless constructor, then sets
        /// DataContext.
        /// </summary>
        public MessageView()
        {
            InitializeComponent();
        }
    }
}
