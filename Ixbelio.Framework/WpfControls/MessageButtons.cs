namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The buttons of a message window.
    /// </summary>
    public enum MessageButtons
    {
        /// <summary>
        /// Selects which of the Yes/OK, No and Cancel buttons MessageViewModel shows.
        /// </summary>
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }
}
