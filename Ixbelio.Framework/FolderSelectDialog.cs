using System.Windows.Forms;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Lets the user choose a folder for an OpenFileDialog.
    /// </summary>
    public static class FolderSelectDialog
    {
        /// <summary>
        /// Shows a folder picker at the dialog's InitialDirectory; the chosen folder goes into its FileName.
        /// </summary>
        public static bool? ShowDialog(OpenFileDialog dialog)
        {
            // The OpenFileDialog is never shown. Its Title and InitialDirectory only carry
            // settings into the folder picker.
            using (var folderDialog = new FolderBrowserDialog { Description = dialog.Title, SelectedPath = dialog.InitialDirectory })
            {
                // Cancelling or closing the picker returns false and leaves FileName unchanged.
                if (folderDialog.ShowDialog() != DialogResult.OK)
                    return false;

                dialog.FileName = folderDialog.SelectedPath;
                return true;
            }
        }
    }
}
