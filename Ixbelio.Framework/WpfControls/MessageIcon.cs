namespace Ixbelio.WpfControls
{
    /// <summary>
    /// The kind of a message, shown in its window.
    /// </summary>
    public enum MessageIcon
    {
        /// <summary>
        /// Passed to MessageViewModel, where None is the default.
        /// </summary>
        None,
        Information,
        Question,
        Warning,
        Exclamation,
        Error
    }
}
