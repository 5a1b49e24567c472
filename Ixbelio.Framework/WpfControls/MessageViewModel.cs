using System;
using System.Windows.Input;
using Ixbelio.Framework;

namespace Ixbelio.WpfControls
{
    /// <summary>
    /// A message window: the caption is the Name; after it closes, ButtonNum is the button pressed
    /// (0 = Yes/OK, 1 = No, 2 = Cancel or closed).
    /// </summary>
    public class MessageViewModel : WindowViewModel
    {
        private RelayCommand _buttonCommand;

        public MessageViewModel(string message, string caption = "", MessageButtons buttons = MessageButtons.OK,
            MessageIcon icon = MessageIcon.None, bool topmost = false)
        {
            Message = message;
            Name = caption;
            Buttons = buttons;
            Icon = icon;
            Topmost = topmost;
            // Starts at 2, so closing the window without pressing a button reads as Cancel.
            ButtonNum = 2;
        }

        public MessageViewModel(string message, string caption, MessageIcon icon)
            : this(message, caption, MessageButtons.OK, icon)
        {
        }

        public string Message { get; private set; }
        public MessageButtons Buttons { get; private set; }
        public MessageIcon Icon { get; private set; }

        /// <summary>
        /// Keeps the window above the others (questions that wait for an answer).
        /// </summary>
        public bool Topmost { get; private set; }

        /// <summary>
        /// Text of the first button: Yes or OK.
        /// </summary>
        public string OKText => HasNo ? "Yes" : "OK";
        /// <summary>
        /// Only the YesNo kinds show a No button; OKCancel does not.
        /// </summary>
        public bool HasNo => Buttons == MessageButtons.YesNo || Buttons == MessageButtons.YesNoCancel;
        public bool HasCancel => Buttons == MessageButtons.OKCancel || Buttons == MessageButtons.YesNoCancel;

        public int ButtonNum { get; private set; }
        /// <summary>
        /// True only for button 0, which is Yes or OK.
        /// </summary>
        public bool OK => ButtonNum == 0;

        /// <summary>
        /// Command of the buttons; its parameter is the button number.
        /// </summary>
        public ICommand ButtonCommand => _buttonCommand ?? (_buttonCommand = new RelayCommand(x =>
        {
            // Convert.ToInt32 accepts a number or numeric text, so the parameter may be given as a
            // string in XAML.
            ButtonNum = Convert.ToInt32(x);
            // ButtonNum is set before closing, so it can be read once the window has closed.
            CloseViewCommand.Execute(null);
        }));
    }
}
